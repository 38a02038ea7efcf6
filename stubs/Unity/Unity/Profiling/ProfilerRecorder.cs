// Stand-in for Unity.Profiling.ProfilerRecorder: reads a profiler counter: "GC Allocated In Frame" is the real count of bytes the player thread allocated (in the last frame, and so far in this one); every other counter reads zero (nothing renders).
using System;

namespace Unity.Profiling
{
    public struct ProfilerRecorder : IDisposable
    {
        static long s_FrameStart, s_LastFrame;
        static bool s_Hooked;
        string m_Name;
        bool m_Running;

        static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            s_FrameStart = GC.GetAllocatedBytesForCurrentThread();
            UnityEngine.StandIn.PlayerLoopRunner.EarlyUpdate += () =>
            {
                long now = GC.GetAllocatedBytesForCurrentThread();
                s_LastFrame = now - s_FrameStart;
                s_FrameStart = now;
            };
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            Hook();
            return new ProfilerRecorder { m_Name = statName, m_Running = true };
        }

        bool Allocations => m_Name == "GC Allocated In Frame";
        public bool Valid => m_Name != null;
        public bool IsRunning => m_Running;
        public long CurrentValue => Allocations ? GC.GetAllocatedBytesForCurrentThread() - s_FrameStart : 0;
        public long LastValue => Allocations ? s_LastFrame : 0;
        public int Count => Valid ? 1 : 0;
        public void Start() => m_Running = true;
        public void Stop() => m_Running = false;
        public void Dispose() { m_Running = false; m_Name = null; }
    }
}
