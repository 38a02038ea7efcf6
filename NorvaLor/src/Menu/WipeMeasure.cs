using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>Measures the wipe in the captured picture, frame by frame. On frames with a wipe it checks two things.
    /// The live picture must end where the wipe's computed edge is. Both must sit on the middle of the yellow tape
    /// found in the picture. On frames without a wipe the picture must be untouched, measured against the renderer's
    /// own render-to-render change. Dispose() after Finish().</summary>
    public sealed class WipeMeasure : IDisposable
    {
        // the largest distance (px) allowed between an edge and the tape's middle: at the 95th percentile, and at most
        public const float EdgeP95 = 3f;
        public const float EdgeMax = 3f;
        readonly string dir, framesDir;
        /// <summary>
        /// Each range is a first and last frame, both inclusive, as Wants reads them.
        /// </summary>
        readonly List<Vector2Int> ranges = new List<Vector2Int>();    // frame spans to measure
        readonly StringBuilder log = new StringBuilder();
        readonly List<float> allDiffs = new List<float>();
        public bool Any => ranges.Count > 0;
        Texture2D frame;
        int frames, activeFrames, untouchedFrames, failures, measuredRows;
        float worst;

        /// <summary>spec is a list of story time ranges, "a-b" in seconds, space or comma separated, empty for none.
        /// dir is the run folder.</summary>
        public WipeMeasure(string dir, string spec)
        {
            this.dir = dir;
            framesDir = Path.Combine(dir, "frames");
            if (string.IsNullOrEmpty(spec)) return;
            foreach (string word in spec.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A word that doesn't split into exactly two numbers, or ends before it starts, is
                // dropped without a message. A minus sign inside a number breaks the split, so
                // negative and exponent forms are dropped too.
                string[] p = word.Split('-');
                if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float a)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float b) && b >= a)
                    ranges.Add(new Vector2Int(MenuStoryboard.FrameOf(a), MenuStoryboard.FrameOf(b)));
            }
            // Frame writes its jpegs into frames/, which exists only when at least one range
            // parsed, so Frame belongs to runs where Any holds.
            if (ranges.Count > 0) Directory.CreateDirectory(framesDir);
            log.Append("# frame story_s, the wipe's time; where the tape is found in the frame, the edge found in the picture against the tape's middle, and the computed edge against it (px);")
               .Append("\n# the old picture right of the edge (exact), the live picture left of it, and the frames with no wipe untouched (both against the renderer's own render-to-render change:")
               .Append("\n# a pixel counts as changed when a channel steps over ").Append(Grain)
               .Append(", and up to 0.05 % of the pixels changed, the falling snow's sprites, is the same picture)\n");
        }

        /// <summary>Whether this frame lies in one of the measured ranges.</summary>
        public bool Wants(int f)
        {
            foreach (Vector2Int r in ranges) if (f >= r.x && f <= r.y) return true;
            return false;
        }

        /// <summary>A pixel counts as changed between two renders when one of its channels steps by more than this.</summary>
        public const int Grain = 24;

        /// <summary>One frame: captured into frames/ as jpegs (p_ as rendered, f_ with the overlay), then measured. With a
        /// wipe under way the live picture is compared against the frozen one, the computed edge and the tape. Without
        /// one, a second render must leave the picture untouched, and a third shows the renderer against itself.</summary>
        public void Frame(Look.OffscreenCapture capture, Camera cam, int f, Vector2 units)
        {
            // A missing camera is not counted as a frame at all.
            if (cam == null) return;
            frames++;
            PictureWipe w = PictureWipe.Current;
            // The wipe counts only when it runs on this same camera and has a frozen picture to
            // compare against.
            bool active = w != null && w.Camera == cam && w.Frozen != null;
            float wt = active ? w.Time : -1f;
            Texture2D cap = capture.Render(cam, false);
            int W = cap.width, H = cap.height;
            // ToArray copies the bytes out, so later renders cannot change this first picture.
            byte[] ob = cap.GetRawTextureData<byte>().ToArray();
            PictureWipe.Suppressed = true;             // the second render, with the wipe held off
            byte[] ob2;
            // The finally puts the wipe back even when a render throws; without it every later
            // frame would render with the wipe held off.
            try { ob2 = capture.Render(cam, false).GetRawTextureData<byte>().ToArray(); }
            finally { PictureWipe.Suppressed = false; }
            if (frame == null || frame.width != W || frame.height != H)
            {
                if (frame != null) UnityEngine.Object.Destroy(frame);
                frame = new Texture2D(W, H, TextureFormat.RGB24, false);
            }
            // The capture's raw data goes into an RGB24 texture, so it must be 3 bytes a pixel at
            // the capture's size. The row arithmetic below relies on the same layout.
            frame.SetPixelData(ob, 0);
            frame.Apply(false);
            string stem = f.ToString("00000", CultureInfo.InvariantCulture);
            File.WriteAllBytes(Path.Combine(framesDir, "p_" + stem + ".jpg"), frame.EncodeToJPG(88));
            // From here px holds the picture with the overlay, and the tape is searched there. The
            // edge and the change counts use the raw renders ob and ob2.
            Look.OffscreenCapture.ApplyOverlay(frame, true);
            frame.Apply(false);
            File.WriteAllBytes(Path.Combine(framesDir, "f_" + stem + ".jpg"), frame.EncodeToJPG(88));
            var px = frame.GetRawTextureData<byte>();
            // Story seconds at 60 frames a second: frame 90 is "1.500".
            string at = (f / 60f).ToString("0.000", CultureInfo.InvariantCulture);

            if (!active)
            {
                // no wipe: the first render against the second, then the second against a third (the renderer against itself)
                Delta(ob, ob2, 0, ob.Length, out int moved, out int maxd);
                PictureWipe.Suppressed = true;
                byte[] ob3;
                try { ob3 = capture.Render(cam, false).GetRawTextureData<byte>().ToArray(); }
                finally { PictureWipe.Suppressed = false; }
                Delta(ob2, ob3, 0, ob2.Length, out int vm, out int vmd);
                untouchedFrames++;
                // Only the first render against the second decides the frame; the third is logged
                // as a reference and judged by nothing. At 1920×1080 the allowance is 1036 pixels.
                bool ok = moved <= Speckle(W * H);
                if (!ok) failures++;
                log.Append(f).Append(' ').Append(at)
                   .Append(" none | | | untouched: ").Append(moved)
                   .Append(" pixels changed (largest step ").Append(maxd)
                   .Append("); the renderer against itself ").Append(vm)
                   .Append(" (largest step ").Append(vmd).Append(')').Append(ok ? "" : " FAIL").Append('\n');
                return;
            }
            activeFrames++;

            // the frozen picture; compared pixel by pixel only when it has the capture's size
            var frozen = w.Frozen.GetRawTextureData<byte>();
            // When the sizes differ, every row's found edge stays at W.
            bool sameSurface = w.Frozen.width == W && w.Frozen.height == H;

            float pph = H / units.y;                               // picture pixels per frame unit
            float landX = 54f / Mathf.Sin(1.361357f) * pph;        // the tape's half width, in picture pixels
            int oldTo = 0, seam = 0, rowsWithTape = 0, tapeSplit = 0;
            int liveMoved = 0, liveMaxd = 0;
            List<float> diffs = new List<float>(), cdiffs = new List<float>(), widths = new List<float>();
            float worstEdge = -1;
            string worstWhere = "";
            for (int y = 0; y < H; y++)      // the texture's own rows (GL order); px counts from the bottom
            {
                // y = 0 reads the buffer's last row: at 1920×1080 its offset is 1079 × 5760 =
                // 6215040 bytes.
                int row = (H - 1 - y) * W * 3, to = W;
                if (sameSurface)             // the live picture's edge along this row: its right end
                {
                    int live = W - 1;
                    while (live >= 0 && ob[row + live * 3] == frozen[row + live * 3] && ob[row + live * 3 + 1] == frozen[row + live * 3 + 1] && ob[row + live * 3 + 2] == frozen[row + live * 3 + 2]) live--;
                    // This is the rightmost pixel differing from the frozen picture, plus one; a
                    // row equal to it throughout gives 0.
                    to = live + 1;
                }
                // the edge the wipe computed along this row
                int taped = PictureWipe.FirstOldColumn(wt, units, W, H, y);
                // seam is only logged; it never fails a frame.
                if (to < taped) seam++;                // the live picture ends before the computed edge
                // Any live pixel right of the computed edge fails the frame, since oldTo must stay
                // 0.
                if (to > taped) oldTo += to - taped;   // live picture where the old one should be, right of the edge
                // Left of both edges the render with the wipe must match the one with it held off,
                // within Grain and Speckle.
                Delta(ob, ob2, row, row + Mathf.Min(to, taped) * 3, out int pm, out int pmd);
                liveMoved += pm; liveMaxd = Mathf.Max(liveMaxd, pmd);
                // the tape, found in the picture itself, in a window around the computed edge
                float wy = pph * PictureWipe.EdgeUnits(wt, units, (y + 0.5f) / pph);
                // The window is the tape's full width plus 40 px on either side of the computed
                // edge.
                int y0 = Mathf.FloorToInt(wy - landX - 40f), y1 = Mathf.CeilToInt(wy + landX + 40f);
                // Rows whose window reaches the picture's first or last column are left out and
                // don't count in rowsWithTape.
                if (y0 <= 0 || y1 >= W - 1) continue;
                rowsWithTape++;
                int first = -1, last = -1;
                for (int x = y0; x <= y1; x++)
                {
                    if (Yellow(px, row + x * 3)) { if (first < 0) first = x; last = x; }
                }
                if (first < 0 || first == y0 || last == y1) continue;  // no tape, or it runs past the window's ends
                // The yellow run must be within 4 px of the wanted width 2 × landX.
                if (Mathf.Abs(last + 1 - first - 2f * landX) > 4f) { tapeSplit++; continue; }  // other yellow touches the tape here
                // The middle is taken in pixel edges: first 100 and last 139 give a 40 px tape
                // centred at 120.
                float u = 0.5f * (first + last + 1);
                float d = Mathf.Abs(to - u);
                diffs.Add(d);
                cdiffs.Add(Mathf.Abs(taped - u));
                widths.Add(last + 1 - first);
                if (d > worstEdge) { worstEdge = d; worstWhere = "row " + y + ": found " + to + ", computed " + taped + ", tape " + first + " to " + last; }
            }
            diffs.Sort(); cdiffs.Sort(); widths.Sort();
            float p50 = Pct(diffs, 0.5f), p95 = Pct(diffs, 0.95f), pmax = Pct(diffs, 1), cp95 = Pct(cdiffs, 0.95f), cmax = Pct(cdiffs, 1);
            // Under 20 tape rows the count test is skipped, and with no rows found the edge tests
            // are skipped too. Otherwise at least half must be found, 22 of 45 by integer
            // division. Only p95 of the found edge and the max of the computed edge are judged;
            // pmax is logged only.
            bool pass = (rowsWithTape < 20 || diffs.Count >= rowsWithTape / 2) // the tape found in most of its rows
                     && (diffs.Count == 0 || (p95 <= EdgeP95 && cmax <= EdgeMax))
                     && oldTo == 0 && liveMoved <= Speckle(W * H);
            if (!pass) failures++;
            // worst keeps the largest computed-edge distance over all frames for the summary.
            worst = Mathf.Max(worst, cmax); measuredRows += diffs.Count; allDiffs.AddRange(diffs);
            log.Append(f).Append(' ').Append(at).Append(" wipe ").Append(wt.ToString("0.0000", CultureInfo.InvariantCulture))
               .Append(" | tape in ").Append(diffs.Count).Append('/').Append(rowsWithTape).Append(" rows (").Append(tapeSplit).Append(" touched by other yellow, left out); edge found to the tape's middle p50 ")
               .Append(F1(p50)).Append(" p95 ").Append(F1(p95)).Append(" max ").Append(F1(pmax))
               .Append(" px; computed edge to it p95 ").Append(F1(cp95)).Append(" max ").Append(F1(cmax)).Append("; tape ")
               .Append(widths.Count > 0 ? widths[widths.Count / 2].ToString("0", CultureInfo.InvariantCulture) : "-")
               .Append(" px wide (").Append((2f * landX).ToString("0", CultureInfo.InvariantCulture)).Append(" wanted)")
               .Append(" | old picture right of the edge: ").Append(oldTo)
               .Append(" pixels wrong; rows where a new pixel equals the old one at the edge ").Append(seam)
               .Append(" | live left of it: ").Append(liveMoved).Append(" pixels beyond grain (largest step ").Append(liveMaxd).Append(')')
               .Append(worstWhere.Length > 0 ? " | worst " + worstWhere : "").Append(pass ? "" : " FAIL").Append('\n');
        }

        static float Pct(List<float> sorted, float q)
        {
            // An empty list gives 0, so a frame with no tape rows reads as 0 px.
            if (sorted.Count == 0) return 0;
            // Nearest rank by truncation: of 10 values, q 0.5 takes index 5 and q 0.95 takes index
            // 9.
            return sorted[Mathf.Clamp((int)(sorted.Count * q), 0, sorted.Count - 1)];
        }

        static string F1(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>How many changed pixels still count as the same picture: one in 2000.</summary>
        static int Speckle(int pixels) => pixels / 2000;

        /// <summary>Compares two RGB24 buffers over [from, to): how many pixels step by more than Grain in any channel,
        /// and the largest step.</summary>
        static void Delta(byte[] a, byte[] b, int from, int to, out int moved, out int maxDelta)
        {
            moved = 0; maxDelta = 0;
            // i + 2 < to takes only whole pixels; from must sit on a pixel boundary, as the row
            // offsets do.
            for (int i = from; i + 2 < to; i += 3)
            {
                // The step is the largest channel difference: (10,40,0) against (10,10,0) is 30,
                // which counts as changed.
                int d = Mathf.Max(Mathf.Abs(a[i] - b[i]), Mathf.Max(Mathf.Abs(a[i + 1] - b[i + 1]), Mathf.Abs(a[i + 2] - b[i + 2])));
                if (d > maxDelta) maxDelta = d;
                if (d > Grain) moved++;
            }
        }

        // the tape's yellow
        static bool Yellow(Unity.Collections.NativeArray<byte> p, int i)
        { return p[i] >= 225 && p[i + 1] >= 190 && p[i + 1] <= 245 && p[i + 2] <= 80; }

        /// <summary>Writes the run's summary, finishes wipe.txt, and says whether the run passed.</summary>
        public bool Finish(out string summary)
        {
            allDiffs.Sort();
            // Picked by the same truncated rank as Pct, and 0 when no row was measured.
            float p95 = allDiffs.Count > 0 ? allDiffs[Mathf.Min(allDiffs.Count - 1, (int)(allDiffs.Count * 0.95f))] : 0;
            // A run without failures still fails unless it saw at least one wipe frame, one
            // untouched frame and one row with the tape found.
            bool pass = failures == 0 && activeFrames > 0 && untouchedFrames > 0 && measuredRows > 0;
            summary = (pass ? "PASS" : "FAIL") + ": " + frames + " frames, " + activeFrames + " with the wipe (" + measuredRows + " rows where the tape was found: the edge found from the tape's middle p95 " + p95.ToString("0.0", CultureInfo.InvariantCulture) + " px; the computed edge from it, worst row " + worst.ToString("0.0", CultureInfo.InvariantCulture) + " px), " + untouchedFrames + " without (untouched), " + failures + " failing";
            log.Append("RESULT ").Append(summary).Append('\n');
            // The log reaches disk only here; a run that never calls Finish leaves no wipe.txt.
            File.WriteAllText(Path.Combine(dir, "wipe.txt"), log.ToString());
            return pass;
        }

        public void Dispose()
        {
            if (frame != null) UnityEngine.Object.Destroy(frame);
            frame = null;
        }
    }
}
