// Stand-in for UnityEngine.Time: frame and fixed-step clocks. deltaTime is 1/captureFramerate when that is
// set, else 1/60 (times timeScale); realtimeSinceStartup is the wall clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double m_Time, m_UnscaledTime, m_FixedTime, m_FixedUnscaledTime, m_LevelLoadTime;
        internal static float m_DeltaTime, m_UnscaledDeltaTime;
        internal static int m_FrameCount;
        internal static bool m_InFixedTimeStep;
        static float m_TimeScale = 1f;
        static float m_CaptureDeltaTime;

        public static float time => m_InFixedTimeStep ? (float)m_FixedTime : (float)m_Time;
        public static double timeAsDouble => m_InFixedTimeStep ? m_FixedTime : m_Time;
        public static float deltaTime => m_InFixedTimeStep ? fixedDeltaTime : m_DeltaTime;
        public static float unscaledTime => (float)m_UnscaledTime;
        public static double unscaledTimeAsDouble => m_UnscaledTime;
        public static float unscaledDeltaTime => m_UnscaledDeltaTime;
        /// <summary>
        /// This is the raw deltaTime here; Unity's value is smoothed over recent frames.
        /// </summary>
        public static float smoothDeltaTime => m_DeltaTime;
        public static float fixedTime => (float)m_FixedTime;
        public static double fixedTimeAsDouble => m_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static bool inFixedTimeStep => m_InFixedTimeStep;
        public static float timeSinceLevelLoad => (float)(m_Time - m_LevelLoadTime);
        public static int frameCount => m_FrameCount;
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;

        public static float timeScale
        {
            get => m_TimeScale;
            set => m_TimeScale = value < 0f ? 0f : value;
        }
        public static float captureDeltaTime
        {
            get => m_CaptureDeltaTime;
            set => m_CaptureDeltaTime = value < 0f ? 0f : value;
        }
        public static int captureFramerate
        {
            get => m_CaptureDeltaTime > 0f ? (int)System.Math.Round(1.0 / m_CaptureDeltaTime) : 0;
            set => m_CaptureDeltaTime = value > 0 ? 1f / value : 0f;
        }

        // The player's frame step: the clocks move on by one frame.
        internal static void NextFrame()
        {
            m_FrameCount++;
            // Without a capture rate each frame counts as exactly 1/60 s here; Unity measures the
            // real frame time instead.
            m_UnscaledDeltaTime = m_CaptureDeltaTime > 0f ? m_CaptureDeltaTime : 1f / 60f;
            m_DeltaTime = m_UnscaledDeltaTime * m_TimeScale;
            m_UnscaledTime += m_UnscaledDeltaTime;
            m_Time += m_DeltaTime;
        }
    }
}
