using NorvaLor.Online.Match;

namespace NorvaLor.Online
{
    /// The two-shot's camera framing, as data. Both people are framed; the camera holds on one of them,
    /// and when that changes it turns between the two with a cross-fade to black at the middle and
    /// nothing in between.
    ///
    /// A reel (`CrossStyle.Reel`) is the same change with no cut at all: the outgoing figure is dragged
    /// to the far corner of the row while the incoming one comes from the far corner of the row, so the
    /// two cross in the middle, and the shot reads like two photographs going through the gate.
    public sealed class WatchCam
    {
        /// <summary>
        /// 600 ms for a dip (two 300 ms halves), 900 ms for a reel.
        /// </summary>
        public int CrossMs { get { return Style == CrossStyle.Dip ? 2 * DipHalfMs : TravelMs; } }

        /// What is framed and what the line under it says, for one tick.
        public WatchSubject At { get { return at; } }
        public bool Crossing { get { return crossing; } }
        public CrossStyle Style { get; private set; }

        /// How long my own end is held before the cut to his ride.
        public const int HoldFellMs = 800;
        public const int HoldMadeItMs = 1500;
        public const int HoldGaveUpMs = 500;            // quick: the refusal is already out

        /// How the hold time is chosen, by which way the ride ran.
        public static int HoldMs(MyEnd e)
        {
            if (e == MyEnd.GaveUp) return HoldGaveUpMs;
            // Any end other than GaveUp or MadeIt holds for the fall time.
            return e == MyEnd.MadeIt ? HoldMadeItMs : HoldFellMs;
        }
        public const int DwellMs = 1000;                // ...and how long to stay there
        public const int DipHalfMs = 300;               // each half of the dip
        public const int TravelMs = 900;                // what the reel's crossing takes

        const long Never = long.MinValue;

        WatchSubject at = WatchSubject.Me, to = WatchSubject.Me;
        bool crossing;
        long crossStart = Never, watchingSince = Never, settledAt = Never;

        public WatchCam(CrossStyle style = CrossStyle.Dip) { Style = style; }

        static string HomeWhy(in WatchCamInput i)
        {
            // Checked in this order; the first reason that holds is the one said.
            if (!i.otherPresent) return "he left";
            if (i.quiet) return "nothing from him (silence)";
            if (!i.copyShown) return "his copy is not shown";
            if (i.otherDone) return "his ride is over";
            return null;
        }

        /// One tick, and what the camera shows for it.
        public WatchCamOutput Step(long nowMs, in WatchCamInput i)
        {
            string said = "";
            bool snapped = false;
            bool watched = i.state == FlowState.Watching;
            bool table = i.state == FlowState.Table || i.state == FlowState.Chosen;

            // `watchingSince` is the first tick of the current Watching stretch. Leaving Watching
            // clears it, so the hold starts over next time.
            if (watched) { if (watchingSince == Never) watchingSince = nowMs; }
            else watchingSince = Never;

            if (!watched && !table)
            {
                // Any state but Watching, Table or Chosen goes home at once with no crossing. The
                // line is said only when that actually moved the camera.
                if (at != WatchSubject.Me || crossing) { said = "home at once: " + i.state; snapped = true; }
                at = to = WatchSubject.Me;
                crossing = false;
                crossStart = Never;
            }
            else
            {
                WatchSubject want = WatchSubject.Me;
                string why;
                if (table) why = "the table";
                else
                {
                    // Home when the whole ride is mine to tell: either he is not on the wire at all, or
                    // he is there but gone quiet or never shown a copy, so the ride is the fall alone.
                    why = HomeWhy(in i);
                    // A moment of seeing my own end first, so the cut to his is said once rather than
                    // raced. The hold is sized by how the ride ended.
                    if (why == null && nowMs - watchingSince < HoldMs(i.mine)) why = "still seeing my own end";
                    if (why == null)
                    {
                        want = WatchSubject.Friend;
                        why = i.mine == MyEnd.MadeIt ? "I made it, he rides" : i.mine == MyEnd.GaveUp ? "I gave up, he rides" : "I fell, he rides";
                    }
                }

                if (crossing)
                {
                    float t = Progress(nowMs);
                    if (want != to)
                    {
                        // Turned around before arriving: come straight back from where the cut left us.
                        WatchSubject swap = at; at = to; to = swap;
                        // Restarting so that progress becomes 1 − t keeps the picture where it
                        // was. For a dip at t = 0.25 (150 ms in), the restart sits 450 ms back,
                        // giving progress 0.75 on the way home: same black level, same figure
                        // shown.
                        crossStart = nowMs - (long)((1f - t) * CrossMs);
                        said = "turned back to " + Name(to) + ": " + why;
                    }
                    else if (t >= 1f)
                    {
                        // `settledAt` starts the dwell that the next cross to the friend waits
                        // out.
                        at = to; crossing = false; crossStart = Never; settledAt = nowMs;
                        said = "on " + Name(at);
                    }
                }
                else if (want != at && (want == WatchSubject.Me || settledAt == Never || nowMs - settledAt >= DwellMs))
                {
                    // The dwell's end goes to whatever has been decided now, not to where this began: a
                    // glance back during the wait leaves the camera with nowhere to settle otherwise.
                    // Going home never waits for the dwell.
                    crossing = true; to = want; crossStart = nowMs;
                    said = "across to " + Name(want) + ": " + why;
                }
            }

            var o = new WatchCamOutput { from = at, to = crossing ? to : at, crossing = crossing, snappedHome = snapped, said = said };
            o.t = crossing ? Progress(nowMs) : 1f;
            if (crossing && Style == CrossStyle.Dip)
            {
                // Black rises from 0 to 1 over the first half and falls back over the second; t =
                // 0.25 gives 0.5.
                o.black = o.t < 0.5f ? o.t * 2f : (1f - o.t) * 2f;
                // The figure swaps at the midpoint, under full black.
                o.shown = o.t < 0.5f ? at : to;
            }
            else o.shown = crossing ? to : at;
            o.driven = crossing || at == WatchSubject.Friend;
            return o;
        }

        float Progress(long nowMs)
        {
            // CrossMs is 600 or 900, never 0.
            float p = (float)(nowMs - crossStart) / CrossMs;
            return p < 0f ? 0f : p > 1f ? 1f : p;
        }

        public static string Name(WatchSubject s) => s == WatchSubject.Me ? "me" : "the friend";

        /// Smoothstep: starts and lands with no speed, the way a camera should.
        public static float Ease(float t) { return t <= 0f ? 0f : t >= 1f ? 1f : t * t * (3f - 2f * t); }

        /// 0 at both ends, 1 in the middle, for the blocks that ride the cut.
        public static float Rise(float t, float peak) { return t <= 0f || t >= 1f ? 0f : peak * 4f * t * (1f - t); }
    }
}
