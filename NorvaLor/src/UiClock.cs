using UnityEngine;

namespace NorvaLor
{
    /// Time that keeps moving when the game is paused by time scale zero.
    /// Each frame advances by Time.captureDeltaTime when one is set, otherwise
    /// by the unscaled delta capped at MaxStep, so hitches and background
    /// alt-tabs do not make it jump.
    public static class UiClock
    {
        public const float MaxStep = 0.1f;

        static int frame = -1;
        static float now, step;

        /// Pure step: capture interval when one is set, otherwise the
        /// unscaled delta up to MaxStep (zero when it is not positive).
        public static float Step(float unscaledDeltaTime, float captureDeltaTime)
        {
            // A capture interval gives fixed steps, so recorded frames advance evenly however
            // slowly they render.
            if (captureDeltaTime > 0f) return captureDeltaTime;
            // NaN fails this test too and gives zero.
            if (!(unscaledDeltaTime > 0f)) return 0f;
            return unscaledDeltaTime > MaxStep ? MaxStep : unscaledDeltaTime;
        }

        public static float Now
        {
            get
            {
                int f = Time.frameCount;
                // Advances at most once per frame, however many callers read it.
                if (f != frame)
                {
                    // The first read only records the frame, so the clock starts at zero instead
                    // of taking that frame's delta.
                    step = frame >= 0 ? Step(Time.unscaledDeltaTime, Time.captureDeltaTime) : 0f;
                    now += step;
                    frame = f;
                }
                return now;
            }
        }

        /// The current frame's step, advancing the clock first if the frame
        /// is new.
        public static float Step()
        {
            _ = Now;
            return step;
        }
    }
}
