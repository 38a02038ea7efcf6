/*
 * Records one take tick by tick so it can be replayed and queried at any time. Capture fills lists
 * indexed by tick with the local pose of every sampled transform, the rider root's world pose, a
 * padded world-space box, the ride state and the feedback input, growing the lists with
 * placeholders for skipped ticks. Finish must run once, after the last Capture and before any time
 * query: it fills the gaps, drops transforms that never move, and derives box centres, smoothed
 * feet height and a travel direction. The time queries turn seconds into two neighbouring samples
 * and blend them, while Feed and FeedUntil rebuild feedback input for an interval or a full
 * replay. CamSetup holds settings and tallies for one candidate shot, with a weighted Score and a
 * text Report.
 */
using System.Collections.Generic;
using NorvaLor.Feedback;
using UnityEngine;

namespace NorvaLor.Tapes
{
    // Records every tick of a take so the whole run can be played back and a shot can ask for
    // `State(tick)` / `Feed` at any time.
    public sealed class FilmBake
    {
        /// <summary>
        /// Seconds per tick, so a time t maps to sample t / dt.
        /// </summary>
        public readonly float dt;
        readonly Transform root;
        /// <summary>
        /// Descendants of the rider root, excluding the root itself, plus the extra roots and their
        /// descendants that are not already under the rider root; an index here names one transform
        /// in pos and rot until Finish compacts them.
        /// </summary>
        readonly Transform[] all;
        readonly Renderer[] boardRenderers;
        /// <summary>
        /// Indices into all whose world positions bound the box.
        /// </summary>
        readonly int[] boxIdx;
        /// <summary>
        /// Set by Finish to the indices into all whose local pose changes at some tick; after
        /// Finish each pos and rot entry holds only these transforms, in this order.
        /// </summary>
        int[] moving;

        readonly List<Vector3[]> pos = new();
        readonly List<Quaternion[]> rot = new();
        readonly List<Vector3> rootPos = new();
        readonly List<Quaternion> rootRot = new();
        readonly List<Vector3> boxMin = new(), boxMax = new();
        readonly List<RideState> states = new();

        // Every tick's feedback input is kept, so a slow-motion clip can ask what happened between
        // any two sim ticks and play the same events back stretched.
        readonly List<RideFeedbackInput> feed = new();
        /// <summary>
        /// Marks the ticks Capture actually wrote, so Finish can tell real samples from
        /// placeholders.
        /// </summary>
        readonly List<bool> have = new();

        public FilmBake(Transform riderRoot, Transform[] extraRoots, float tickSeconds)
        {
            dt = tickSeconds;
            root = riderRoot;

            // The root is skipped because its world pose is stored separately in rootPos and
            // rootRot.
            var list = new List<Transform>();
            foreach (var t in riderRoot.GetComponentsInChildren<Transform>(true))
                if (t != riderRoot) list.Add(t);
            var boards = new List<Renderer>();
            foreach (var extra in extraRoots)
            {
                if (extra == null) continue;
                // An extra root under the rider root is already in the list, so adding it again
                // would duplicate entries.
                if (!extra.IsChildOf(riderRoot))
                    foreach (var t in extra.GetComponentsInChildren<Transform>(true)) list.Add(t);
                // Every renderer on the board is read each sample; skinned and particle renderers are
                // excluded from the bounds.
                foreach (var r in extra.GetComponentsInChildren<Renderer>(true))
                    if (r is not SkinnedMeshRenderer && r is not ParticleSystemRenderer) boards.Add(r);
            }
            all = list.ToArray();
            boardRenderers = boards.ToArray();

            // The box is measured from the transforms under the extra roots; without any, from all of them.
            var inside = new List<int>();
            // IsChildOf is also true for the extra root itself, so each extra root counts toward
            // the box.
            for (int i = 0; i < all.Length; i++)
                foreach (var extra in extraRoots)
                    if (extra != null && all[i].IsChildOf(extra)) { inside.Add(i); break; }
            if (inside.Count == 0)
                for (int i = 0; i < all.Length; i++) inside.Add(i);
            boxIdx = inside.ToArray();
        }

        public void Capture(int tick, RideState state, in RideFeedbackInput frame)
        {
            if (tick < 0) return;
            // Grows every list in step so tick is a valid index, e.g. with 3 samples and tick 5,
            // placeholders are added for 3, 4 and 5. Placeholders keep have false; a repeated tick
            // simply overwrites its slot.
            while (states.Count <= tick)
            {
                pos.Add(null); rot.Add(null); rootPos.Add(default); rootRot.Add(Quaternion.identity);
                boxMin.Add(default); boxMax.Add(default); states.Add(state); feed.Add(default); have.Add(false);
            }

            var p = new Vector3[all.Length];
            var r = new Quaternion[all.Length];
            var mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var mx = -mn;
            for (int i = 0; i < all.Length; i++)
            {
                // Local values are stored because Pose writes them back beneath a root whose world
                // pose is set separately.
                all[i].GetLocalPositionAndRotation(out p[i], out r[i]);
            }
            // Measured in world space, including the board's renderer bounds.
            foreach (var i in boxIdx)
            {
                var t = all[i];
                var w = t.position;
                mn = Vector3.Min(mn, w); mx = Vector3.Max(mx, w);
            }
            foreach (var bnd in boardRenderers)
            {
                if (bnd == null || !bnd.enabled) continue;
                var b = bnd.bounds;
                mn = Vector3.Min(mn, b.min); mx = Vector3.Max(mx, b.max);
            }
            pos[tick] = p;
            rot[tick] = r;
            root.GetPositionAndRotation(out var rp, out var rr);
            rootPos[tick] = rp;
            rootRot[tick] = rr;
            // Widens the box by Pad on each side, e.g. a lowest point at y 0 gives boxMin.y -0.12.
            var pad = new Vector3(Pad, Pad, Pad);
            boxMin[tick] = mn - pad;
            boxMax[tick] = mx + pad;
            states[tick] = state;
            feed[tick] = frame;
            have[tick] = true;
        }

        // Hold the last captured pose through any gap.
        public void Finish()
        {
            // Runs once, after the last Capture; Pose and the time queries read the compacted
            // arrays and derived data it builds.
            int n = states.Count;
            for (int i = 0; i < n; i++)
            {
                if (have[i]) continue;
                // Prefers the nearest captured tick before the gap, else the nearest after; with
                // have [F,T,F,F,T], tick 0 copies tick 1, and ticks 2 and 3 also copy tick 1.
                int prev = i - 1; while (prev >= 0 && !have[prev]) prev--;
                int next = i + 1; while (next < n && !have[next]) next++;
                int src = prev >= 0 ? prev : next;
                // With no captured tick at all, nothing is copied.
                if (src < 0 || src >= n) continue;
                pos[i] = pos[src]; rot[i] = rot[src];
                rootPos[i] = rootPos[src]; rootRot[i] = rootRot[src];
                boxMin[i] = boxMin[src]; boxMax[i] = boxMax[src]; states[i] = states[src];
                // A filled sample carries no events of its own.
                var f = feed[src];
                f.events = RideFeedbackEvents.None;
                feed[i] = f;
            }

            var changed = new List<int>();
            // Unity's == on Vector3 and Quaternion tolerates tiny differences, so jitter below
            // that counts as still; with a single sample no transform is marked moving.
            for (int j = 0; j < all.Length; j++)
                for (int k = 1; k < n; k++)
                    if (pos[k][j] != pos[0][j] || rot[k][j] != rot[0][j]) { changed.Add(j); break; }
            moving = changed.ToArray();
            // After this, pos[i][k] belongs to all[moving[k]]; transforms left out keep whatever
            // pose the scene gives them during Pose.
            for (int i = 0; i < n; i++)
            {
                var p = new Vector3[moving.Length];
                var r = new Quaternion[moving.Length];
                for (int k = 0; k < moving.Length; k++) { p[k] = pos[i][moving[k]]; r[k] = rot[i][moving[k]]; }
                pos[i] = p; rot[i] = r;
            }

            centre = new Vector3[n];
            for (int i = 0; i < n; i++) centre[i] = 0.5f * (boxMin[i] + boxMax[i]);
            // A window of 15 ticks each side, up to 31 samples, shortened at the ends.
            smoothCentre = Smooth(centre, 15);

            // The feet height, averaged over a window of ticks.
            var rawFeet = new float[n];
            // Adding Pad back cancels the padding, so this is the box's real lowest point.
            for (int i = 0; i < n; i++) rawFeet[i] = boxMin[i].y + Pad;
            smoothFeet = new float[n];
            for (int i = 0; i < n; i++)
            {
                float s = 0; int c = 0;
                for (int k = Mathf.Max(0, i - 15); k <= Mathf.Min(n - 1, i + 15); k++) { s += rawFeet[k]; c++; }
                smoothFeet[i] = s / c;
            }

            travel = new Vector3[n];
            var lastTravel = Vector3.forward;
            for (int i = 0; i < n; i++)
            {
                // Heads from the smoothed centre 10 ticks behind to 10 ahead, flattened; the
                // result is used only when its horizontal length exceeds 0.2. Otherwise the
                // previous direction is held, and only tick 0 is seeded from the root's forward
                // axis.
                const int lagSamples = 10;
                var from = smoothCentre[Mathf.Max(0, i - lagSamples)];
                var to = smoothCentre[Mathf.Min(n - 1, i + lagSamples)];
                var leg = to - from; leg.y = 0f;
                if (leg.sqrMagnitude > 0.04f) lastTravel = leg.normalized;
                else
                {
                    var h = rootRot[i] * Vector3.forward; h.y = 0f;
                    if (i == 0 && h.sqrMagnitude > 0.0001f) lastTravel = h.normalized;
                }
                travel[i] = lastTravel;
            }
            // Opposite directions can average to nearly zero, which falls back to world forward.
            travel = Smooth(travel, 12);
            for (int i = 0; i < n; i++)
                travel[i] = travel[i].sqrMagnitude > 1e-6f ? travel[i].normalized : Vector3.forward;
        }

        public int Samples => states.Count;
        public int Transforms => all.Length;
        public int Moving => moving == null ? 0 : moving.Length;
        public RideState[] States => states.ToArray();
        /// <summary>
        /// Time from the first sample to the last, e.g. 61 samples at dt 1/60 give 1 second.
        /// </summary>
        public float Seconds => (Samples - 1) * dt;
        /// <summary>
        /// Estimated storage: 28 bytes per moving transform per sample, one Vector3 and one
        /// Quaternion, plus a fixed amount per sample.
        /// </summary>
        public long Bytes => Samples * ((long)Moving * 28 + 28 + 24 + 4 + 280 + 36 + 4);

        void At(float t, out int i, out int j, out float f)
        {
            // Clamps into the recorded range, e.g. dt 0.02 and t 0.05 give x 2.5, i 2, j 3, f 0.5;
            // times past the end give i = j = last.
            float x = Mathf.Clamp(t / dt, 0f, Samples - 1);
            i = Mathf.FloorToInt(x); j = Mathf.Min(i + 1, Samples - 1); f = x - i;
        }

        public void Pose(float t)
        {
            At(t, out var i, out var j, out var f);
            // The root is set in world space, the moving transforms in local space.
            root.SetPositionAndRotation(Vector3.LerpUnclamped(rootPos[i], rootPos[j], f), Quaternion.Slerp(rootRot[i], rootRot[j], f));
            var a = pos[i]; var b = pos[j]; var ra = rot[i]; var rb = rot[j];
            for (int k = 0; k < moving.Length; k++)
                all[moving[k]].SetLocalPositionAndRotation(Vector3.LerpUnclamped(a[k], b[k], f), Quaternion.Slerp(ra[k], rb[k], f));
        }
        public void Box(float t, out Vector3 min, out Vector3 max)
        { At(t, out var i, out var j, out var f); min = Vector3.Lerp(boxMin[i], boxMin[j], f); max = Vector3.Lerp(boxMax[i], boxMax[j], f); }
        public Vector3 Centre(float t)
        { At(t, out var i, out var j, out var f); return Vector3.Lerp(centre[i], centre[j], f); }
        public Vector3 SmoothCentre(float t)
        { At(t, out var i, out var j, out var f); return Vector3.Lerp(smoothCentre[i], smoothCentre[j], f); }
        public float SmoothFeet(float t)
        { At(t, out var i, out var j, out var f); return Mathf.Lerp(smoothFeet[i], smoothFeet[j], f); }
        public Vector3 Travel(float t)
        { At(t, out var i, out var j, out var f); var v = Vector3.Slerp(travel[i], travel[j], f); return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward; }
        public RideState State(int tick) => states[Mathf.Clamp(tick, 0, Samples - 1)];
        public float Height(float t)
        { Box(t, out var a, out var b); return b.y - a.y; }

        // The feedback input for one rendered interval, `from`..`to` in seconds of the take. The events
        // of every sample inside the interval are gathered, so slow motion plays them back stretched
        // instead of bursting them on one frame.
        public RideFeedbackInput Feed(float from, float to)
        {
            // Contact and ground come from the latest sample; the events are carried across the interval.
            int endSample = Mathf.Clamp(Mathf.FloorToInt(to / dt + 1e-3f), 0, Samples - 1);
            var endFrame = feed[endSample];
            endFrame.events = RideFeedbackEvents.None;

            // The start sample is excluded because the previous interval already played it; with
            // dt 0.1, from 0.2 and to 0.5, events come from ticks 3, 4 and 5.
            int startTick = Mathf.Clamp(Mathf.FloorToInt(from / dt + 1e-3f), -1, Samples - 1);
            if (to > from)
                for (int k = startTick + 1; k <= endSample; k++)
                {
                    var f = feed[k];
                    if (f.events == RideFeedbackEvents.None) continue;

                    // Reset is never passed on here; only the frame FeedUntil puts first carries
                    // it.
                    endFrame.events |= f.events & ~RideFeedbackEvents.Reset;
                    // Later samples overwrite earlier ones, so the last non-zero pop in the
                    // interval wins.
                    if (f.popStrength > 0f) endFrame.popStrength = f.popStrength;
                    if (f.landingSpeed > 0f) { endFrame.landingSpeed = f.landingSpeed; endFrame.landingQuality = f.landingQuality; }
                    // The last non-zero points, not the last sample's.
                    if (f.points != 0) endFrame.points = f.points;
                    // A bonk's point and tree are taken from the same tick as its event.
                    if ((f.events & RideFeedbackEvents.Bonked) != 0) { endFrame.bonkPoint = f.bonkPoint; endFrame.bonkTree = f.bonkTree; }
                }

            At(to, out var i, out var j, out var t);
            // The position follows the exact time `to`, not the whole sample.
            endFrame.position = Vector3.Lerp(rootPos[i], rootPos[j], t);

            endFrame.dt = Mathf.Max(0f, to - from);
            // An empty or backward interval is reported as paused with dt 0.
            endFrame.paused = !(to > from);
            return endFrame;
        }

        // Every sample up to `until`, in order, preceded by a reset frame, for a clip that redraws the
        // whole run from tick 0.
        public RideFeedbackInput[] FeedUntil(int until)
        {
            until = Mathf.Clamp(until, 0, Samples - 1);
            // One reset frame plus samples 0..until, e.g. until 3 gives 5 frames.
            var run = new RideFeedbackInput[until + 2];
            run[0] = feed[0];
            // The reset frame copies tick 0's other fields so it starts from the first recorded
            // values.
            run[0].events = RideFeedbackEvents.Reset;
            run[0].dt = dt;
            for (int k = 0; k <= until; k++)
            {
                run[k + 1] = feed[k];
                // Recorded Reset flags are stripped so only the first frame clears.
                run[k + 1].events &= ~RideFeedbackEvents.Reset;
                run[k + 1].dt = dt;
                run[k + 1].paused = false;
            }
            return run;
        }

        /// <summary>
        /// Built by Finish, one entry per sample.
        /// </summary>
        Vector3[] centre, smoothCentre, travel;
        float[] smoothFeet;
        public const float Pad = 0.12f;

        /// <summary>
        /// Box average over up to 2 * half + 1 entries, truncated at the ends, e.g. half 15 at
        /// index 0 averages 16 values.
        /// </summary>
        static Vector3[] Smooth(Vector3[] a, int half)
        {
            int n = a.Length;
            var o = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                var s = Vector3.zero; int count = 0;
                for (int k = Mathf.Max(0, i - half); k <= Mathf.Min(n - 1, i + half); k++) { s += a[k]; count++; }
                o[i] = s / count;
            }
            return o;
        }
    }

    /// <summary>
    /// Settings and tallies for one candidate camera shot.
    /// </summary>
    public sealed class CamSetup
    {
        public ShotKind kind;
        public string name = "";
        public float height;
        public float side = 1f;
        public float roll;
        public float mult = 1f;
        public bool below;
        public Vector3 fixedAt;
        public bool isFixed;
        public int style;
        public float hold = 0.42f;
        public int samples, inside, blocked, outside, voids, size, near;
        public float fracMin = 1f, fracMax;

        /// <summary>
        /// A weighted sum of the tallies, e.g. inside 1 and blocked 2 give 1400.
        /// </summary>
        public float Score => inside * 1000f + blocked * 200f + outside * 100f + voids * 20f + size * 2f + near * 50f
                              + hidden * 150f + coverOver * 150f + coverMax * 100f;

        /// <summary>
        /// The label "hidden" prints blocked; the hidden field appears only in the "seen" part,
        /// which is added when sightSamples is positive.
        /// </summary>
        public string Report => name + " (samples " + samples + ", inside " + inside + ", hidden " + blocked
                                + ", out " + outside + ", void " + voids + ", size " + size + ", near " + near
                                + ", height " + fracMin.ToString("0.00") + "-" + fracMax.ToString("0.00")
                                + (sightSamples > 0
                                    ? ", seen: hidden " + hidden + " of " + sightSamples + ", in front "
                                      + coverMax.ToString("0.00") + " max, " + coverOver + " over, deck "
                                      + deckMax.ToString("0.00")
                                    : "")
                                + ")";

        public int hidden, coverOver, sightSamples;
        public float coverMax, deckMax;
    }
}
