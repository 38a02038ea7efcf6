// Stand-in for Unity.Profiling.ProfilerRecorder: a profiler counter reader (reads zero).
namespace Unity.Profiling
{
    public struct ProfilerRecorder
    {
    }
}
