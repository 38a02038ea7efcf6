// Stand-in for UnityEngine.Profiling.Profiler: memory figures from the .NET runtime (nothing is profiled).
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetRuntimeMemorySizeLong(UnityEngine.Object o) => 0;
    }
}
