using System;
using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// The snapshots that have arrived for one rider, held for displaying a little
    /// in the past so there is usually one on either side of the playback time.
    /// </summary>
    /// <remarks>
    /// The playback time comes from a <see cref="SnapshotClock"/> that advances
    /// at one second a second and is steered gently, so nothing jitters at
    /// arrival. A snapshot no newer than the newest held is not stored.
    /// </remarks>
    public sealed class SnapshotBuffer
    {
        /// <summary>How far past the newest snapshot the root is carried on (seconds).</summary>
        public const float MaxExtrapolation = 0.1f;
        /// <summary>How long without an arrival before the rider counts as stale (seconds).</summary>
        public const float StaleAfter = 2f;

        /// <summary>How far in the past snapshots are displayed (seconds).</summary>
        public float Delay = 0.1f;

        readonly RiderSnapshot[] ring;
        readonly SnapshotClock clock = new SnapshotClock();
        int start, count;
        float newestArrivedAt = float.NegativeInfinity;

        public SnapshotBuffer(int capacity = 64)
        {
            // At least two, so there can be a pair to interpolate between.
            ring = new RiderSnapshot[Mathf.Max(2, capacity)];
            for (int i = 0; i < ring.Length; i++)
                ring[i] = new RiderSnapshot();
        }

        public int Count => count;
        public int Capacity => ring.Length;

        /// <summary>The oldest held, or null.</summary>
        public RiderSnapshot Oldest => count == 0 ? null : ring[start];
        /// <summary>The newest held, or null.</summary>
        public RiderSnapshot Newest => count == 0 ? null : At(count - 1);

        /// <summary>How often the sender restarted, counted from this view.</summary>
        public int Resets { get; private set; }
        public SnapshotClock Clock => clock;

        RiderSnapshot At(int i) => ring[(start + i) % ring.Length];

        public void Clear()
        {
            start = count = 0;
            newestArrivedAt = float.NegativeInfinity;
            clock.Reset();
        }

        /// <summary><paramref name="localTime"/> is this node's <see cref="Time.realtimeSinceStartup"/>.</summary>
        public void Add(RiderSnapshot s, float localTime = 0f)
        {
            if (count > 0)
            {
                RiderSnapshot last = Newest;
                // Checked before time, so a restarted sender whose times start lower again is not
                // dropped as old.
                if (s.resetCount != last.resetCount)
                {
                    // His side restarted: none of what is held continues into it.
                    Clear();
                    Resets++;
                }
                else if (s.time <= last.time)
                {
                    // Not newer than what is held: the clock hears of it, the ring does not.
                    clock.Arrived(s.time, localTime);
                    return;
                }
            }
            clock.Arrived(s.time, localTime);

            if (count == ring.Length)
            {
                start = (start + 1) % ring.Length;     // the oldest is the most in the past, and loses
                count--;
            }
            // Copied into a slot allocated up front, so arrivals allocate nothing and the caller
            // may reuse s.
            ring[(start + count) % ring.Length].CopyFrom(s);
            count++;
            newestArrivedAt = localTime;
        }

        // ------------------------------------------------------------------
        // Time
        // ------------------------------------------------------------------

        /// <summary>Where to sample at a local moment, or 0 while nothing is held.</summary>
        public float PlayTime(float localTime) => count == 0 ? 0f : clock.At(localTime, Delay);

        /// <summary>The newest snapshot's time moved on by the time since it arrived, less the delay.</summary>
        public float RawPlayTime(float localTime) =>
            count == 0 ? 0f : Newest.time + (localTime - newestArrivedAt) - Delay;

        /// <summary>
        /// True once nothing has arrived for <see cref="StaleAfter"/> seconds, or when
        /// nothing has arrived at all.
        /// </summary>
        public bool StaleAt(float localTime) => count == 0 || localTime - newestArrivedAt > StaleAfter;

        /// <summary>
        /// What the snapshot should be at a playback time: between the two held on
        /// either side of it, or the nearer end when it is outside them. Past the
        /// newest, the root is carried on at its last velocity for at most
        /// <see cref="MaxExtrapolation"/> seconds.
        /// </summary>
        public Sampled Sample(float t, RiderSnapshot o)
        {
            if (count == 0)
                return Sampled.None;

            RiderSnapshot oldest = Oldest;
            RiderSnapshot newest = Newest;
            // Before the oldest, the oldest is held as is; nothing is carried backwards.
            if (t <= oldest.time)
            {
                o.CopyFrom(oldest);
                return Sampled.Before;
            }
            if (t >= newest.time)
            {
                float over = t - newest.time;
                o.CopyFrom(newest);
                // Only the root moves on, at the velocity of the last two held; everything else
                // stays at the newest. For example, (0,0,0) at 1.00 and (1,0,0) at 1.10 give 10
                // m/s; 0.05 s over adds 0.5 m, and 0.3 s over adds only 1 m.
                if (count >= 2 && over > 0f)
                {
                    RiderSnapshot prev = At(count - 2);
                    float span = newest.time - prev.time;
                    if (span > 1e-5f && prev.mode == newest.mode && newest.mode != SnapshotMode.Absent)
                    {
                        Vector3 vel = (newest.rootPosition - prev.rootPosition) / span;
                        o.rootPosition = newest.rootPosition + vel * Mathf.Min(over, MaxExtrapolation);
                    }
                }
                // Stamped with the asked time even though the pose is the newest's.
                o.time = t;
                // An exact hit on the newest (over 0) counts as interpolated.
                if (over > StaleAfter)
                    return Sampled.Stale;
                else if (over > MaxExtrapolation)
                    return Sampled.Held;
                else if (over > 0f)
                    return Sampled.Extrapolated;
                else
                    return Sampled.Interpolated;
            }

            // Times held strictly increase, because Add refuses any snapshot not newer. The search
            // keeps At(lo).time <= t < At(hi).time and stops when lo and hi are adjacent.
            int lo = 0, hi = count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (At(mid).time <= t)
                    lo = mid;
                else
                    hi = mid;
            }
            RiderSnapshot a = At(lo), b = At(hi);
            // The floor guards the division; w then lies in 0..1.
            float span2 = Mathf.Max(b.time - a.time, 1e-6f);
            o.Blend(a, b, (t - a.time) / span2);
            o.time = t;
            return Sampled.Interpolated;
        }

        /// <summary>
        /// Root velocity at a playback time, from the two held snapshots around it
        /// (or the nearest pair at either end); zero across a change of mode.
        /// </summary>
        public Vector3 VelocityAt(float t)
        {
            if (count < 2)
                return Vector3.zero;
            int lo = 0, hi = count - 1;
            // Outside the held range the pair at that end is used, so the end velocity is that of
            // the nearest two.
            if (t <= Oldest.time)
                hi = 1;
            else if (t >= Newest.time)
                lo = count - 2;
            else
            {
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) >> 1;
                    if (At(mid).time <= t)
                        lo = mid;
                    else
                        hi = mid;
                }
            }
            RiderSnapshot a = At(lo), b = At(hi);
            // Root motion across a change of mode is a jump, not a velocity.
            if (a.mode != b.mode)
                return Vector3.zero;
            float dt = b.time - a.time;
            if (dt <= 1e-5f)
                return Vector3.zero;
            return (b.rootPosition - a.rootPosition) / dt;
        }

        /// <summary>What <see cref="Sample"/> found, in order of how clean it was.</summary>
        public enum Sampled { None, Before, Interpolated, Extrapolated, Held, Stale, Empty = None }
    }

    /// <summary>
    /// The timebase the snapshots are sampled against: one clock per rider.
    /// </summary>
    /// <remarks>
    /// <para>
    /// It advances at one second a second. Each arrival records the gap between
    /// local time and the time its sender stamped; the smallest gap inside a
    /// rolling window is the estimate the clock is steered toward, at a limited
    /// rate (<see cref="WarmSlew"/> for <see cref="WarmFor"/> seconds after a snap,
    /// <see cref="MaxSlew"/> after that).
    /// </para>
    /// <para>
    /// The clock snaps straight to the estimate on the first arrival, after a gap
    /// in arrivals longer than <see cref="GapSnap"/>, and when it is more than
    /// <see cref="ErrorSnap"/> seconds off.
    /// </para>
    /// </remarks>
    public sealed class SnapshotClock
    {
        /// <summary>The rolling window the estimate is the minimum over (seconds).</summary>
        public const float Window = 2f;
        /// <summary>The steady-state rate (seconds per second).</summary>
        public const float MaxSlew = 0.02f;
        /// <summary>The rate right after a (re)start (seconds per second).</summary>
        public const float WarmSlew = 0.1f;
        /// <summary>For how long the faster rate applies after a (re)start (seconds).</summary>
        public const float WarmFor = 1f;
        /// <summary>How hard the clock is steered toward the estimate, 1/seconds.</summary>
        public const float Gain = 2f;
        /// <summary>A gap between arrivals, over which the window is emptied (seconds).</summary>
        public const float GapSnap = 1f;
        /// <summary>
        /// How far the display clock may be from the estimate before it snaps
        /// rather than slewing the rest of the way (seconds).
        /// </summary>
        public const float ErrorSnap = 0.25f;

        /// <summary>
        /// Once 256 entries are held, each arrival overwrites the oldest, even one still inside the
        /// window.
        /// </summary>
        const int Ring = 256;
        readonly float[] offAt = new float[Ring];
        /// <summary>
        /// Double because an offset is local time minus sender time, and the two can be far apart.
        /// Float would lose the small differences compared here.
        /// </summary>
        readonly double[] offVal = new double[Ring];
        int head, n;

        /// <summary>The offset taken from local time, steered toward <see cref="aim"/>.</summary>
        double off;
        double aim;
        /// <summary>
        /// NaN until the first At call, which then steers with dt 0.
        /// </summary>
        float lastLocal = float.NaN;
        float lastArrival = float.NaN;
        bool running;
        bool pending;                              // a gap in arrivals emptied the window
        float warmUntil;

        // ------------------------------------------------------------------
        // What it did, where a log can see it
        // ------------------------------------------------------------------

        public int Snaps => SnapsStart + SnapsGap + SnapsError;

        /// <summary>Snapped because the clock was not yet running.</summary>
        public int SnapsStart { get; private set; }
        /// <summary>Snapped after a gap in arrivals.</summary>
        public int SnapsGap { get; private set; }
        /// <summary>Snapped because the clock was more than <see cref="ErrorSnap"/> from the estimate.</summary>
        public int SnapsError { get; private set; }

        /// <summary>The current clock - estimate (seconds).</summary>
        public float Error { get; private set; }
        /// <summary>Largest |<see cref="Error"/>| seen outside the warm-up after a snap.</summary>
        public float ErrorWorst { get; private set; }
        /// <summary>The rate right now (seconds per second).</summary>
        public float Slew { get; private set; }
        /// <summary>Largest |<see cref="Slew"/>| seen outside the warm-up after a snap.</summary>
        public float SlewWorst { get; private set; }
        /// <summary>
        /// How long the display clock spent slewing rather than following.
        /// Divided by <see cref="RunSeconds"/> it is the share of the run the clock
        /// was not steady.
        /// </summary>
        public float SlewedSeconds { get; private set; }
        /// <summary>How much real time the clock was running for at all (seconds).</summary>
        public float RunSeconds { get; private set; }
        /// <summary>The delay plus the current <see cref="Error"/> (seconds).</summary>
        public float BehindFastest { get; private set; }

        /// <summary>Why the most recent snap happened.</summary>
        public SnapWhy LastSnap { get; private set; }
        public enum SnapWhy { Start, Gap, Error }
        /// <summary>How far the clock was from the estimate when the last snap happened.</summary>
        public float LastSnapSize { get; private set; }

        /// <summary>
        /// Only the window and the running state are cleared; off, aim and the counters stay until
        /// the next start snap replaces off.
        /// </summary>
        public void Reset()
        {
            n = head = 0;
            running = pending = false;
            lastArrival = float.NaN;
        }

        /// <summary>Zero the counters (between runs, with the clock left where it is).</summary>
        public void ClearCounters()
        {
            SnapsStart = SnapsGap = SnapsError = 0;
            ErrorWorst = SlewWorst = SlewedSeconds = RunSeconds = 0f;
        }

        public void Arrived(float senderTime, float localTime)
        {
            // An arrival more than GapSnap after the previous one empties the window. A clock not
            // yet running needs no pending flag, since it start-snaps anyway.
            if (!float.IsNaN(lastArrival) && localTime - lastArrival > GapSnap)
            {
                n = 0;             // the window is empty whether or not all of it aged out
                head = 0;
                if (running)
                    pending = true;
            }
            // Only moves forward, so an out-of-order local time cannot shorten the next gap.
            if (float.IsNaN(lastArrival) || localTime > lastArrival)
                lastArrival = localTime;

            offAt[head] = localTime;
            // The smallest offset is the arrival that took least time in transit. For example,
            // sender 10.00 arriving at local 15.03 gives 5.03, and 10.02 arriving at 15.08 gives
            // 5.06; the estimate is 5.03.
            offVal[head] = localTime - (double)senderTime;
            head = (head + 1) % Ring;
            if (n < Ring)
                n++;
        }

        public bool Ready => n > 0 || running;

        /// <summary>The playback time at a local moment.</summary>
        public float At(float localTime, float delay)
        {
            bool any = false;
            double min = double.PositiveInfinity;
            // n counts every entry held; those older than Window are skipped here, not removed.
            float cutoff = localTime - Window;
            for (int i = 0; i < n; i++)
            {
                // Walks from the newest entry backwards.
                int j = (head - 1 - i + Ring) % Ring;
                if (offAt[j] < cutoff)
                    continue;
                if (offVal[j] < min)
                    min = offVal[j];
                any = true;
            }
            // With nothing inside the window, aim keeps its last value and the clock keeps
            // steering toward it.
            if (any)
                aim = min;

            if (!running)
            {
                // Not running and no estimate: the playback time is 0.
                if (!any)
                    return 0f;
                Snap(SnapWhy.Start, localTime);
                running = true;
            }
            else if (pending && any)
            {
                // Arrivals resumed after a gap: start again from the new estimate.
                pending = false;
                Snap(SnapWhy.Gap, localTime);
            }
            else
            {
                // A negative dt counts as 0, so time running backwards never moves the clock.
                float dt = float.IsNaN(lastLocal) ? 0f : localTime - lastLocal;
                if (dt < 0f) dt = 0f;
                double err = off - aim;

                // Checked even when dt is 0, so a large error snaps on the very next call.
                if (Math.Abs(err) > ErrorSnap)
                {
                    // Too far off to slew in any useful time.
                    Snap(SnapWhy.Error, localTime);
                }
                else if (dt > 0f)
                {
                    bool warm = localTime < warmUntil;
                    double cap = warm ? WarmSlew : MaxSlew;
                    // For example, err 0.05 × Gain 2 wants 0.1 s/s. Steady state caps it at 0.02,
                    // so playback runs at 1.02 s per second until caught up.
                    double want = err * Gain;
                    if (want > cap) want = cap;
                    else if (want < -cap) want = -cap;
                    double move = want * dt;
                    if (Math.Abs(move) >= Math.Abs(err))
                    {
                        move = err;                          // never overshoot the estimate
                        want = err / dt;
                    }
                    // Playback is local minus delay minus off, so lowering off moves playback
                    // forward.
                    off -= move;
                    Slew = (float)want;
                    RunSeconds += dt;
                    // Rates at or below 1e-3 s/s count as following, not slewing.
                    if (Math.Abs(want) > 1e-3) SlewedSeconds += dt;
                    if (!warm)
                    {
                        // Only settled rates and errors count toward the worst seen.
                        if (Math.Abs(want) > SlewWorst) SlewWorst = (float)Math.Abs(want);
                        if (Math.Abs(off - aim) > ErrorWorst) ErrorWorst = (float)Math.Abs(off - aim);
                    }
                }
            }

            lastLocal = localTime;
            Error = (float)(off - aim);
            BehindFastest = delay + Error;
            return (float)((double)localTime - delay - off);
        }

        void Snap(SnapWhy why, float localTime)
        {
            LastSnap = why;
            // A start snap has no previous clock to compare with, so its size is 0.
            LastSnapSize = running ? (float)(off - aim) : 0f;
            off = aim;
            Slew = 0f;
            // Every snap, whatever its cause, begins a warm spell at the faster rate.
            warmUntil = localTime + WarmFor;
            switch (why)
            {
                case SnapWhy.Start: SnapsStart++; break;
                case SnapWhy.Gap: SnapsGap++; break;
                default: SnapsError++; break;
            }
        }
    }
}
