// Stand-in for UnityEngine.FrameTiming: one frame's timings.
namespace UnityEngine
{
    public struct FrameTiming
    {
        public double cpuFrameTime;
        public double cpuMainThreadFrameTime;
        public double cpuRenderThreadFrameTime;
        public double gpuFrameTime;
        public ulong frameStartTimestamp;
    }
}
