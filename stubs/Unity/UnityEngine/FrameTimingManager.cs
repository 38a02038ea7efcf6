// Stand-in for UnityEngine.FrameTimingManager: frame timings (there is no GPU here: none are captured).
namespace UnityEngine
{
    public static class FrameTimingManager
    {
        public static bool IsFeatureEnabled() => false;
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
