using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Look
{
    // Runs the falling snow ahead while it is hidden, in slices across
    // frames, so it is already falling when it is shown again.
    public static class SnowPrewarm
    {
        public const float Seconds = 7f;
        /// <summary>
        /// At 0.5 s per step, the 7 s prewarm takes 14 frames.
        /// </summary>
        public static float Slice = 0.5f;

        private static ParticleSystem system;
        private static float done;
        private static int startFrame;

        public static bool Pending => system != null;
        public static double LastFinishMs { get; private set; }

        // Clears the snow, hides it and starts the prewarm.
        public static void Begin(ParticleSystem snow)
        {
            if (snow == null) return;
            // Clearing first makes the prewarm start from an empty system.
            snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            SetShown(snow, false);
            system = snow;
            done = 0f;
            startFrame = Time.frameCount;
        }

        // One slice, from the frame after Begin onwards.
        public static void Step()
        {
            // The frame that called Begin is skipped, and steps once the 7 s are done do nothing.
            if (system == null || done >= Seconds || Time.frameCount <= startFrame) return;
            Advance(Mathf.Min(Slice, Seconds - done));
        }

        private static void Advance(float dt)
        {
            if (dt <= 0f) return;
            // Only the first slice restarts the system; later slices continue from where it
            // stopped.
            system.Simulate(dt, withChildren: true, restart: done <= 0f, fixedTimeStep: true);
            done += dt;
        }

        public static void Finish()
        {
            if (system == null) return;
            var sw = Stopwatch.StartNew();
            var left = Seconds - done;
            // Whatever is left runs in one call, so the cost here grows with the time left. The
            // log records that cost.
            if (done <= 0f) Advance(Seconds); else Advance(left);
            SetShown(system, true);
            system.Play(true);
            system = null;
            LastFinishMs = sw.Elapsed.TotalMilliseconds;
            Debug.Log("[Look] snow back: " + left.ToString("0.##") + " s of " + Seconds +
                      " left to simulate on the way out, " + LastFinishMs.ToString("0.0") + " ms");
        }

        // Abandons the prewarm in place and shows the snow again.
        public static void Cancel()
        {
            if (system == null) return;
            // A cancelled prewarm is shown stopped and empty.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            SetShown(system, true);
            system = null;
        }

        static void SetShown(ParticleSystem ps, bool on)
        {
            foreach (var r in ps.GetComponentsInChildren<ParticleSystemRenderer>(true)) r.enabled = on;
        }
    }
}
