// Stand-in for UnityEngine.Profiling.Profiler: the profiler (records nothing; memory figures from the .NET runtime).
namespace UnityEngine.Profiling
{
    public static class Profiler
    {

    }
}
