/*
 * Measures how many bytes managed code allocates between two reads, so callers can check that a
 * code path allocates nothing. SelfTest chooses the reading source and stores it in shared static
 * state (source, boehmLib, frameAlloc). Bytes then reads from that source, and Least brackets a
 * caller's action with two reads. Until SelfTest succeeds, Bytes returns 0 and every Least round
 * measures 0, and each SelfTest call clears the previous choice before testing. Exact tells
 * whether a single bracket can be trusted or only sums over many brackets.
 */
using System;
using System.Runtime.InteropServices;
using Unity.Profiling;

namespace NorvaLor.Rig
{
    // Allocation probe for zero-allocation checks. SelfTest tries, in order, the per-thread
    // allocated byte count, the profiler's 'GC Allocated In Frame' counter and Boehm's
    // GC_get_total_bytes, and keeps the first source that sees 64-byte arrays and reads
    // empty brackets as 0.
    public static class AllocationProbe
    {
        /// <summary>
        /// The three imports name one native export in three places; BindBoehm picks the one that
        /// can be called, and boehmLib records which.
        /// </summary>
        [DllImport("__Internal", EntryPoint = "GC_get_total_bytes")]
        private static extern nuint GcTotalInternal();
        [DllImport("@executable_path/../Frameworks/libmonobdwgc-2.0.dylib", EntryPoint = "GC_get_total_bytes")]
        private static extern nuint GcTotalPlayer();
        [DllImport("@executable_path/../Frameworks/MonoBleedingEdge/MonoEmbedRuntime/osx/libmonobdwgc-2.0.dylib", EntryPoint = "GC_get_total_bytes")]
        private static extern nuint GcTotalEditor();

        private enum Source { None, ThreadBytes, FrameCounter, BoehmTotal }

        private static Source source = Source.None;
        private static int boehmLib = -1;   // 0 internal, 1 player dylib, 2 editor dylib
        private static object sink;
        private static ProfilerRecorder frameAlloc;

        /// <summary>
        /// Valid is true once SelfTest has kept a source; Exact is true only if that source also
        /// passed the per-step checks.
        /// </summary>
        public static bool Valid { get { return (int)source != 0; } }
        public static bool Exact { get; private set; }
        public static string SourceName { get { return SourceLabel(source); } }

        private static string SourceLabel(Source s)
        {
            switch (s)
            {
                case Source.ThreadBytes: return "GC.GetAllocatedBytesForCurrentThread";
                case Source.FrameCounter: return "ProfilerRecorder 'GC Allocated In Frame'";
                case Source.BoehmTotal: return "Boehm GC_get_total_bytes";
                default: return "none";
            }
        }

        /// <summary>
        /// ThreadBytes and BoehmTotal give running totals, while FrameCounter gives the recorder's
        /// current value, so only the difference between two reads around the measured code is
        /// meaningful. With no source, or an invalid recorder, the result is 0.
        /// </summary>
        public static long Bytes()
        {
            switch (source)
            {
                case Source.ThreadBytes: return GC.GetAllocatedBytesForCurrentThread();
                case Source.FrameCounter: return frameAlloc.Valid ? frameAlloc.CurrentValue : 0;
                case Source.BoehmTotal: return BoehmBytes();
                default: return 0;
            }
        }

        private static long BoehmBytes()
        {
            switch (boehmLib)
            {
                case 0: return (long)GcTotalInternal();
                case 1: return (long)GcTotalPlayer();
                case 2: return (long)GcTotalEditor();
                default: return 0;
            }
        }

        private static void BindBoehm()
        {
            // Tries indices 0, 1 and 2 in order and stops at the first call that does not throw; a
            // failed call resets boehmLib to -1 so the next index is tried. Once a library is
            // bound, later calls skip the loop.
            for (int i = 0; i < 3 && boehmLib < 0; i++)
            {
                try { boehmLib = i; BoehmBytes(); }
                catch (Exception) { boehmLib = -1; }
            }
            if (boehmLib < 0)
            {
                throw new DllNotFoundException("GC_get_total_bytes not found (__Internal, player and editor Mono paths)");
            }
        }

        // min-of-rounds per-iteration allocation: every background hiccup adds, noise is only upward
        public static long Least(int rounds, Action body)
        {
            // With rounds of zero or less the loop never runs and long.MaxValue is returned.
            // Example: three rounds measuring 96, 0 and 32 return 0.
            long least = long.MaxValue;
            for (int r = 0; r < rounds; r++)
            {
                long b = Bytes();
                body();
                long d = Bytes() - b;
                if (d < least) least = d;
            }
            return least;
        }

        public static bool SelfTest(out string detail, bool allowProfilerCounter = true)
        {
            detail = "";
            // Resets the shared state first, so a failed test leaves Valid false and Bytes
            // returning 0 instead of keeping an older source.
            source = Source.None;
            Exact = false;
            foreach (Source s in new Source[] { Source.ThreadBytes, Source.FrameCounter, Source.BoehmTotal })
            {
                // The caller can exclude the profiler counter; the other two sources are always
                // tried.
                if (s == Source.FrameCounter && !allowProfilerCounter) continue;
                try
                {
                    if (s == Source.FrameCounter && !frameAlloc.Valid)
                    {
                        frameAlloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory,
                            "GC Allocated In Frame", 1, ProfilerRecorderOptions.Default);
                    }
                    // BindBoehm throws when no library answers; the catch below records that and
                    // moves on to the next source.
                    if (s == Source.BoehmTotal) BindBoehm();
                    // source must be set before the reads, because Bytes dispatches on it.
                    source = s;
                    Bytes();
                    sink = new byte[64]; Bytes(); sink = null;   // P/Invoke JIT warm-up
                    bool exact = true, nonzero = true;
                    long single = 0;
                    // nonzero requires each of the five single-array brackets to read between 64
                    // and 1024 bytes; exact requires two reads with nothing between them to agree.
                    for (int i = 0; i < 5; i++)
                    {
                        long e0 = Bytes();         // back-to-back reads must agree
                        if (Bytes() != e0) exact = false;
                        long e1 = Bytes();
                        sink = new byte[64];
                        long v = Bytes(); sink = null;
                        single = v - e1;
                        if (single < 64 || single > 1024) nonzero = false;
                    }
                    long batchedSum = 0, emptySum = 0;
                    for (int i = 0; i < 200; i++)  // 200 brackets of one 64 B array each
                    {
                        long e0 = Bytes();
                        sink = new byte[64];
                        long e1 = Bytes();
                        batchedSum += (e1 - e0);
                    }
                    sink = null;
                    for (int i = 0; i < 200; i++)  // no cost per bracket: empty mean should be exactly 0
                    {
                        long e0 = Bytes();
                        long e1 = Bytes();
                        emptySum += (e1 - e0);
                    }
                    // A source that misses single arrays can still pass in batched form: the empty
                    // brackets must sum to exactly 0 and the 200 filled ones to at least 6400 B,
                    // half of 200 × 64 B.
                    bool realCounter = exact && emptySum == 0 && batchedSum >= 64 * 100;
                    bool ok = (exact && nonzero) || realCounter;
                    detail += (detail.Length > 0 ? "; " : "") + SourceLabel(s)
                        + string.Format(": single 64-byte array {0} B, 200 x 64 B brackets {1} B, empty brackets {2} -> {3}",
                            single, batchedSum, exact && emptySum == 0 ? "0 B" : "NOT 0",
                            ok ? (exact && nonzero ? "detects (per step)" : "detects (batched)") : "not usable");
                    // The first passing source wins, and Exact records whether it passed the
                    // per-step test.
                    if (ok)
                    {
                        Exact = exact && nonzero;
                        return true;
                    }
                }
                catch (Exception e)
                {
                    detail += (detail.Length > 0 ? "; " : "") + SourceLabel(s) + " unavailable: " + e.GetType().Name + " " + e.Message;
                }
                // Reached after a failed test or an exception, so the next candidate starts from
                // None.
                source = Source.None;
            }
            return false;
        }
    }
}
