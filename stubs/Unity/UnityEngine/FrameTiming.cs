// Stand-in for UnityEngine.FrameTiming: one frame's timings (here: zero).
namespace UnityEngine
{
    public struct FrameTiming
    {
    }
}
