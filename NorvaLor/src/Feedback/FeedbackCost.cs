using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Stopwatch = System.Diagnostics.Stopwatch;


namespace NorvaLor.Feedback
{
    /// <summary>
    /// Main-thread cost of the feedback passes, per frame, for benchmarks.
    ///
    /// Each Begin/End pair adds its Stopwatch ticks to the current frame and to one
    /// <see cref="Part"/>. Frames over <see cref="Limit"/> are kept with their per-part split,
    /// the thread CPU spent in the outermost spans and the count noted for the frame.
    /// Summary reports in milliseconds.
    /// </summary>
    public static class FeedbackCost
    {
        const int MaxFrames = 131072; // ~36 min at 60 fps; past it the tail is ignored
        /// <summary>
        /// With a 10 MHz Stopwatch, one tick is 0.0001 ms.
        /// </summary>
        static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        static readonly float[] perFrame = new float[MaxFrames];
        static int count;
        static int frame = -1;
        static long ticks;
        /// <summary>One part per block of the main-thread pass; over frames report each one's time.</summary>
        public enum Part { Source, Spray, Track, Rumble, Sound }
        const int PartCount = 5;
        static readonly long[] partTicks = new long[PartCount];
        /// <summary>ms/frame over which a frame counts as a hitch. Summary counts them.</summary>
        public const float Limit = 0.15f;
        /// <summary>The first frames over the limit are kept, with the frame and which parts spent
        /// the time, so a spike can be matched to what the game had just done.</summary>
        const int MaxOver = 32;
        static int overCount;
        static readonly int[] overIndex = new int[MaxOver];
        static readonly int[] overFrame = new int[MaxOver];
        static readonly float[] overMs = new float[MaxOver * PartCount];
        /// <summary>ms of main-thread CPU the over frame spent, or -1 where the clock read failed;
        /// a failed read stops the counter for the rest of the run (the flag below).</summary>
        static readonly float[] overCpuMs = new float[MaxOver];
        static readonly int[] overEmits = new int[MaxOver];
        static int depth;
        static long cpu0;
        static long frameCpuNs;
        static int frameEmits;
        static bool cpuClockFailed;
        const int ClockThreadCpu = 16; // CLOCK_THREAD_CPUTIME_ID: CPU this thread spent, not wall time.
        [DllImport("/usr/lib/libSystem.B.dylib")]
        static extern ulong clock_gettime_nsec_np(int clock);

        // The thread's own CPU time, not wall time. Where the clock is missing, 0, and the
        // flag marks the figures n/a.
        static long ThreadCpuNs()
        {
            if (cpuClockFailed) return 0;
            // The first failed call sets the flag, after which the clock is never called again and
            // every read is 0.
            try { return (long)clock_gettime_nsec_np(ClockThreadCpu); }
            catch (Exception) { cpuClockFailed = true; return 0; }
        }

        /// <summary>
        /// Starts a timed span. Nested spans read the thread CPU clock only at the outermost one.
        /// </summary>
        public static long Begin()
        {
            if (Suspended) return 0;
            // Only the outermost span reads the CPU clock. Begin and End must pair up, or depth
            // never returns to 0 and no CPU time is added.
            if (depth++ == 0) cpu0 = ThreadCpuNs();
            return Stopwatch.GetTimestamp();
        }

        public static void Note(int n) { if (!Suspended) frameEmits += n; }

        public static void End(long t0, Part part)
        {
            if (Suspended) return;
            long d = Stopwatch.GetTimestamp() - t0;
            // A span is charged to the frame in which it ends. A new frame number flushes the
            // previous one, so a frame with no End is never recorded.
            int f = Time.frameCount;
            if (f != frame) { Flush(); frame = f; }
            ticks += d;
            partTicks[(int)part] += d;
            if (depth > 0 && --depth == 0)
                frameCpuNs += ThreadCpuNs() - cpu0;
        }

        static void Flush()
        {
            // frame is -1 before the first span and after Summary, so that flush stores nothing.
            // Past MaxFrames the sums still reset, but no row is kept.
            if (frame >= 0 && count < MaxFrames)
            {
                float ms = (float)(ticks * MsPerTick);
                if (ms > Limit && overCount < MaxOver)
                {
                    // The row index lets Summary tell whether a hitch falls in the skipped rows.
                    overIndex[overCount] = count;
                    overFrame[overCount] = frame;
                    for (int i = 0; i < PartCount; i++) overMs[overCount * PartCount + i] = (float)(partTicks[i] * MsPerTick);
                    // This is -1 only once the flag is set; a frame recorded before that keeps its
                    // value.
                    overCpuMs[overCount] = cpuClockFailed ? -1f : (float)(frameCpuNs * 1e-6);
                    overEmits[overCount] = frameEmits;
                    overCount++;
                }
                perFrame[count++] = ms;
            }
            ticks = 0;
            frameCpuNs = 0;
            frameEmits = 0;
            for (int i = 0; i < PartCount; i++) partTicks[i] = 0;
        }

        public static string Summary(int skip = 120)
        {
            Flush();
            // Resetting frame makes the next End start a fresh frame instead of storing a second
            // row for the one just flushed.
            frame = -1;
            int n = count - skip;
            if (n <= 0) return "feedback main thread: no frames\n";
            var v = new float[n];
            Array.Copy(perFrame, skip, v, 0, n);
            double sum = 0;
            foreach (float ms in v) sum += ms;
            Array.Sort(v);
            // Excludes frames 0 .. `skip`-1.
            float P(float q) => v[Mathf.Clamp(Mathf.CeilToInt(q * n) - 1, 0, n - 1)];
            // Invariant culture keeps the decimal point a dot on any locale, so the lines stay
            // machine-readable.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var s = new System.Text.StringBuilder(string.Format(inv,
                "feedback_main_thread_frames {0}\nmean_ms {1:0.0000}\np50_ms {2:0.0000}\np99_ms {3:0.0000}\nmax_ms {4:0.0000}\n",
                n, sum / n, P(0.50f), P(0.99f), v[n - 1]));
            int over = 0, overInWindow = 0;
            for (int i = 0; i < overCount; i++) if (overIndex[i] >= skip) over++; else overInWindow++;
            int beyond = 0;
            // Counts every frame over the limit after the skip, not just the first MaxOver kept
            // with details.
            for (int i = skip; i < count; i++) if (perFrame[i] > Limit) beyond++;
            s.AppendFormat(inv, "frames_over_{0:0.00}ms {1}\nframes_over_{0:0.00}ms_in_first_{2} {3}\n", Limit, beyond, skip, overInWindow);
            for (int i = 0; i < overCount; i++)
            {
                int at = i * PartCount;
                s.AppendFormat(inv, "over frameCount {0} (row {1}{2}): {3:0.000} ms = source {4:0.000} spray {5:0.000} track {6:0.000} rumble {7:0.000} sound {8:0.000}; thread CPU {9} ms; spray emits {10}\n",
                    overFrame[i], overIndex[i], overIndex[i] < skip ? ", in the first " + skip + ", not in the figures above" : "",
                    overMs[at] + overMs[at + 1] + overMs[at + 2] + overMs[at + 3] + overMs[at + 4],
                    overMs[at], overMs[at + 1], overMs[at + 2], overMs[at + 3], overMs[at + 4],
                    overCpuMs[i] < 0 ? "n/a" : overCpuMs[i].ToString("0.000", inv), overEmits[i]);
            }
            return s.ToString();
        }

        /// <summary>While set, Begin, Note and End record nothing, so those frames stay out of the
        /// tables and the hitch list.</summary>
        public static bool Suspended;
    }
}
