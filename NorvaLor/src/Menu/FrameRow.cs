using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>One row of the frame ledger: five numbers and two counts over a
    /// list of frame times, worst taken from the sorted sample. Pure logic, no
    /// Unity API except Mathf.Clamp/CeilToInt.</summary>
    public struct FrameRow
    {
        public int frames;
        public float mean, p95, p99, worst;
        public int over16, over33;

        public const string Header = "section               frames     mean      p95      p99    worst   >16.7   >33.3";

        public static FrameRow Of(IList<float> ms)
        {
            var r = new FrameRow { frames = ms.Count };
            if (ms.Count == 0) return r;
            // Sorts a copy, leaving the caller's list in its order.
            var sorted = new List<float>(ms);
            sorted.Sort();
            // Summed in double to limit rounding over long runs.
            double total = 0;
            for (int i = 0; i < sorted.Count; i++)
            {
                total += sorted[i];
                // Strict thresholds; a frame over 33.3 is counted in both columns.
                if (sorted[i] > 16.7f) r.over16++;
                if (sorted[i] > 33.3f) r.over33++;
            }
            r.mean = (float)(total / sorted.Count);
            r.p95 = Percentile(sorted, 0.95f);
            r.p99 = Percentile(sorted, 0.99f);
            r.worst = sorted[sorted.Count - 1];
            return r;
        }

        /// <summary>Nearest-rank: the value at ceil(p * N) after sorting, so it
        /// is always one of the samples and never interpolated.</summary>
        public static float Percentile(IList<float> sorted, float p)
        {
            if (sorted.Count == 0) return 0f;
            // 100 samples at p95 give rank 95, so sorted[94]; 10 samples at p99 give ceil(9.9) =
            // 10, the worst.
            int rank = Mathf.Clamp(Mathf.CeilToInt(p * sorted.Count), 1, sorted.Count);
            return sorted[rank - 1];
        }

        public string Line(string label)
        {
            var inv = CultureInfo.InvariantCulture;
            // Widths 22, 6, 9 and 8 line up with the Header columns; invariant culture keeps a
            // decimal point on every machine.
            return label.PadRight(22)
                + frames.ToString(inv).PadLeft(6)
                + mean.ToString("0.00", inv).PadLeft(9)
                + p95.ToString("0.00", inv).PadLeft(9)
                + p99.ToString("0.00", inv).PadLeft(9)
                + worst.ToString("0.00", inv).PadLeft(9)
                + over16.ToString(inv).PadLeft(8)
                + over33.ToString(inv).PadLeft(8);
        }
    }
}
