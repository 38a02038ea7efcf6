using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// The ghost's run clock, counted in fixed steps since the run began,
    /// plus the fraction of the current fixed step.
    /// </summary>
    public static class GhostClock
    {
        /// <summary>
        /// TapeClock's step the run began at.
        /// </summary>
        public static int StartStep { get; private set; }

        /// <summary>Whether a run has begun.</summary>
        public static bool Started { get; private set; }

        internal static void Begin()
        {
            // RunSeconds stays at or below zero while TapeClock.Step is below StartStep;
            // GhostRecorder skips negative times.
            StartStep = TapeClock.NextStep;
            Started = true;
        }

        /// <summary>
        /// Seconds since <see cref="StartStep"/>: the fixed steps since then
        /// plus the fraction of the current one, times the fixed timestep.
        /// </summary>
        public static float RunSeconds
        {
            get
            {
                float fixedDt = Time.fixedDeltaTime;
                // A zero fixed timestep gives no fraction rather than a division by zero.
                float alpha = fixedDt > 0f
                    ? Mathf.Clamp01((Time.time - Time.fixedTime) / fixedDt)   // the fixed step as a fraction, 0..1
                    : 0f;
                // E.g. fixed step 0.02 s, 10 steps since start, alpha 0.5: (10 + 0.5) × 0.02 =
                // 0.21 s.
                return (TapeClock.Step - StartStep + alpha) * fixedDt;
            }
        }
    }
}
