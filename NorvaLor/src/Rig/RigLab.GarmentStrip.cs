/*
 * Measures and reports how the rider's garments behave. Report helpers format one GResult as a
 * fixed-width row or as a count of lively targets met. Static helpers run over windows of
 * per-frame float series: extremes, mean, percentile, detrend, dominant frequency and peak count.
 * GarmentStrip and InfluenceProof are coroutines that reset the rig, attach a fresh scripted input
 * and step it with measuring switched off, restoring the flag afterwards. GarmentStrip saves an
 * eight-frame, three-view image, while InfluenceProof, HoodProbe and SwingTable write to gReport
 * and gGateLines. Tips, TipNames and BoneSwings walk the garment chains in the same
 * chain-then-point order, so index i means the same garment point in all three.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Rig
{
    public sealed partial class RigLab : MonoBehaviour
    {
        /// <summary>
        /// Formats one result as a fixed-width table row, with lengths multiplied by 100 to show
        /// cm. For example, a floatApex of 0.062 prints as "+6.20". slamLowest is argument 24 but
        /// is printed as the second value of the slam pair, right after slamMin.
        /// </summary>
        private static string Row(GResult r)
        {
            return string.Format(Inv,
                "{0,-16} {1,2}/{2,-2}  {3:+0.00;-0.00} / {4:+0.00;-0.00}     {5:+0.00;-0.00} / {24:+0.00;-0.00} ({6:0.00})  {7:+0.00;-0.00}   {8:0.00} s ({9:0.00} s)   {10:0.00} / {11:0.00} {12:0.00}         {13:0.00}         {14:0.00}@{15:0.0}       {16:0.00}@{17:0.0}      {18:0.00} / {19:0} / {20:0.00}    {21:0.00} ({22})   {23}",
                r.name, r.pass, r.total,
                r.floatApex * 100f, r.float03 * 100f,
                r.slamMin * 100f, r.slamPastTravel * 100f, r.slamRebound * 100f, r.slamSettleAfterBody, r.bodyAbsorbed,
                r.back15 * 100f, r.legL15 * 100f, r.legR15 * 100f,
                r.back9 * 100f,
                r.pp15 * 100f, r.hz15,
                r.pp9 * 100f, r.hz9,
                r.swayPeak * 100f, r.swayLag, r.swayCorr,
                r.swingAfter * 100f, r.swingAfterWhere, r.stir9,
                r.slamLowest * 100f);
        }

        // Counts how many of the eight lively targets a result meets (float apex, slam depth,
        // billow and flutter at both speeds, sway, stir) and lists each value in cm.
        private static string LivelyLine(GResult r)
        {
            // Limits are in metres. The float apex needs at least 0.055 (5.5 cm).
            bool limFloat = r.floatApex >= 0.055f;
            // slamLowest is negative, so a dip of 4 cm (-0.04) passes both bounds, while -0.06
            // fails the lower one.
            bool limSlam = r.slamLowest <= -0.03f && r.slamLowest >= -0.05f;
            bool limBack = r.back15 >= 0.04f && r.back15 <= 0.06f;
            bool limBack9 = r.back9 >= 0.015f;
            bool limPp = r.pp15 >= 0.015f && r.pp15 <= 0.025f;
            bool limPp9 = r.pp9 >= 0.006f;
            bool limSway = r.swayPeak >= 0.04f && r.swayPeak <= 0.07f;
            bool limStir = r.stirMin9 >= 0.01f;
            // Each met limit adds one, giving 0 to 8.
            int met = (limFloat ? 1 : 0) + (limSlam ? 1 : 0) + (limBack ? 1 : 0) + (limBack9 ? 1 : 0)
                + (limPp ? 1 : 0) + (limPp9 ? 1 : 0) + (limSway ? 1 : 0) + (limStir ? 1 : 0);
            // The slam value is negated so that it prints as a positive depth, for example -0.04
            // prints as 4.00.
            return string.Format(Inv,
                "Lively targets (13 item 11) {0}/8: float >= 5.5 {1} ({2:0.00}); slam 3-5 (lowest) {3} ({4:0.00}); billow15 4-6 {5} ({6:0.00}); billow9 >= 1.5 {7} ({8:0.00}); flutter15 1.5-2.5 {9} ({10:0.00}); flutter9 >= 0.6 {11} ({12:0.00}); sway 4-7 {13} ({14:0.00}); sleeves and legs stir >= 1 at 9 m/s {15} (smallest {16:0.00}: {17})",
                met, OK(limFloat), r.floatApex * 100f, OK(limSlam), -r.slamLowest * 100f, OK(limBack), r.back15 * 100f, OK(limBack9), r.back9 * 100f,
                OK(limPp), r.pp15 * 100f, OK(limPp9), r.pp9 * 100f, OK(limSway), r.swayPeak * 100f,
                OK(limStir), r.stirMin9 * 100f, r.stir9);
        }

        private static string OK(bool b)
        {
            return b ? "yes" : "NO";
        }

        /// <summary>
        /// Linear search that returns the first probe with this chain name, or -1. PeakToPeak3
        /// turns -1 into NaN.
        /// </summary>
        private int ProbeIndex(string chain)
        {
            for (int i = 0; i < gProbes.Count; i++) if (gProbes[i].chain == chain) return i;
            return -1;
        }

        // Peak-to-peak of one probe's displacement inside [a, b), smoothed over lowPass frames.
        private static float PeakToPeak3(GSeries se, int probe, int a, int b, int lowPass)
        {
            // A missing probe (-1) gives NaN, so it cannot be mistaken for zero motion.
            if (probe < 0) return float.NaN;
            List<Vector3> f = new List<Vector3>();
            // The window is clipped to the recorded frames, so a range past either end shrinks
            // instead of throwing.
            for (int t = Mathf.Max(0, a); t < Mathf.Min(b, se.pd.Count); t++)
            {
                if (lowPass <= 1) f.Add(se.pd[t][probe]);
                else
                {
                    var mean = Vector3.zero;
                    int n = 0;
                    // Centred box average. With lowPass 5 at t = 10 it averages frames 8 to 12. An
                    // even lowPass of 4 averages 8 to 11, one frame early.
                    for (int k = t - lowPass / 2; k < t - lowPass / 2 + lowPass; k++)
                        if (k >= 0 && k < se.pd.Count) { mean += se.pd[k][probe]; n++; }
                    f.Add(mean / Mathf.Max(1, n));
                }
            }
            // Takes the largest distance between any two smoothed positions, the 3D spread rather
            // than a per-axis range. The pairwise loop is quadratic in the window length, and an
            // empty window returns 0.
            float best = 0f;
            for (int i = 0; i < f.Count; i++)
                for (int k = i + 1; k < f.Count; k++)
                    best = Mathf.Max(best, (f[i] - f[k]).sqrMagnitude);
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// Returns a new list with o subtracted from every value; the input list is left unchanged.
        /// </summary>
        private static List<float> Offset(List<float> x, float o)
        {
            var r = new List<float>(x.Count);
            foreach (var v in x) r.Add(v - o);
            return r;
        }

        /// <summary>
        /// Steps a scenario from the start and captures eight evenly spaced frames, each rendered
        /// from three directions, then saves them as one PNG to outDir. The file name goes to
        /// files, or an error message goes to errors.
        /// </summary>
        private IEnumerator GarmentStrip(string scn, string tuning, string suffix)
        {
            var input = ScriptedRigInput.Scenario(scn, StudioOrigin);
            // An unknown scenario ends the coroutine with no image and no error entry.
            if (input == null) yield break;
            studio.SetProps(input.Props, StudioOrigin);
            float tA = 0f;
            float tB = input.Duration;
            // Around a jump, the window starts 0.10 s before takeoff and ends 0.55 s after
            // landing, or 1.6 s after takeoff if there is no landing marker, clamped to the
            // duration. For takeoff 1.0 and landing 1.2 this gives 0.90 to 1.75 s.
            if (input.TryMarker("takeoff", out float takeoff))
            {
                tA = Mathf.Max(0f, takeoff - 0.10f);
                tB = input.TryMarker("landing", out float landing)
                    ? Mathf.Min(input.Duration, landing + 0.55f)
                    : Mathf.Min(input.Duration, takeoff + 1.6f);
                // If clamping leaves less than 0.2 s, the window is redrawn as up to 1.6 s from
                // tA.
                if (tB <= tA + 0.2f) tB = Mathf.Min(input.Duration, tA + 1.6f);
            }
            else if (scn == "steady_wind")
            {
                // No takeoff: the last 1.4 s of the scenario.
                tA = input.Duration - 1.4f;
                tB = input.Duration;
            }
            else if (scn == "s_turns")
            {
                // The turns from 1.2 s to 3.6 s.
                tA = 1.2f;
                tB = Mathf.Min(input.Duration, 3.6f);
            }
            // The last step the loop may run, using the same scale as the sample indices below.
            int K = Mathf.RoundToInt(input.Duration * AirKneeMin);
            var idx = new int[8];
            // Sample j sits at fraction j/7 of the window, so the first frame lands on tA and the
            // last on tB. Its step index is that time scaled by AirKneeMin and rounded.
            for (int j = 0; j < 8; j++) idx[j] = Mathf.RoundToInt((tA + (tB - tA) * j / 7f) * AirKneeMin);
            // Each view cell is at least 256 pixels square.
            int cell = Mathf.Max(256, studio.CellSize);
            var side = new Color32[8][];
            var heel = new Color32[8][];
            var back = new Color32[8][];
            var label = new string[8];
            // A fresh run of the scenario, stepped up to each sample frame.
            var input2 = ScriptedRigInput.Scenario(scn, StudioOrigin);
            // Order matters: clear any forced pose, reset the rig state, then attach the new input
            // so the first step starts clean.
            rig.ForcePose(null);
            rig.ResetState();
            rig.SetInputSource(input2);
            // measuring is switched off so these steps do not record; it is restored after the
            // loop.
            bool keep = measuring;
            measuring = false;
            BeginRun("garment strip " + scn);
            int next = 0;
            // Stops after K steps or eight captures. If two sample indices round to the same step,
            // only one is captured and the strip ends with fewer than eight columns.
            for (int step = 0; step <= K && next < 8; step++)
            {
                // The step runs before the index check, so frame idx[j] shows the state after that
                // step.
                StepOnce(input2, 1f / 60f);
                if (step != idx[next]) continue;
                // Waits one frame before rendering.
                yield return null;
                var last = input2.Last;
                // Face the travel direction, or the heading when nearly still.
                Vector3 fwd = Flat(last.velocity).sqrMagnitude > 1f ? Flat(last.velocity).normalized
                    : Flat(last.heading).normalized;
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                var lateral = Vector3.Cross(Vector3.up, fwd);
                var chestT = Bone("UpperChest");
                var calfL = Bone(RigNames.Side("LowerLeg", true));
                var calfR = Bone(RigNames.Side("LowerLeg", false));
                // The camera aims midway between the upper chest and the midpoint of the two
                // calves. If any of those bones is missing, it aims one unit above the rider root.
                var pT = chestT != null && calfL != null && calfR != null
                    ? (chestT.position + 0.5f * (calfL.position + calfR.position)) * 0.5f
                    : riderRoot.position + Vector3.up;
                BoardAxes(out Vector3 bx, out Vector3 bz);
                // The lateral axis is flipped to match the board's x axis, so the first view stays
                // on the same board side in every frame even when travel reverses.
                var across = Vector3.Dot(bx, lateral) >= 0f ? lateral : -lateral;
                side[next] = studio.RenderViewAt(cell, pT, 0.62f, across + Vector3.up * 0.08f);
                heel[next] = studio.RenderViewAt(cell, pT, 0.62f, -across + Vector3.up * 0.08f);
                back[next] = studio.RenderViewAt(cell, pT, 0.62f, -fwd + Vector3.up * 0.12f);
                // Called before ProbeDisp reads the panel probes below.
                UpdateRestWorld();
                // Mean hem height of the four cloth panels off their rest pose, along the rider's up.
                float hem = 0f;
                int hn = 0;
                var uT = TorsoUp();
                foreach (int pi in new[] { gFront, gBack, gLeft, gRight })
                {
                    // Panels with a negative index are skipped. If all four are missing the label
                    // shows a hem of 0.
                    if (pi < 0) continue;
                    hem += Vector3.Dot(ProbeDisp(ProbeOf(pi), Vector3.zero, false), uT);
                    hn++;
                }
                // Time is step / 60, matching the 1/60 s step, so step 72 prints "T=1.20S". The
                // hem is converted to cm.
                label[next] = string.Format(Inv, "T={0:0.00}S {1} HEM {2:+0.0;-0.0}CM",
                    step / 60f, last.state.ToString().ToUpperInvariant(), hn > 0 ? hem / hn * 100f : 0f);
                next++;
                // Runs once per captured frame, before the loop carries on to the next step.
                QuietOtherThreads();
            }
            measuring = keep;
            // Text scale follows the cell size. A 256 cell gives tile 1 from 256/170, raised to 2,
            // and gap 1. The header then holds two text lines plus WarmupSteps rows of padding.
            int tile = Mathf.Max(2, cell / 170);
            int gap = Mathf.Max(1, tile - 1);
            int header = 9 * tile + 9 * gap + WarmupSteps;
            // The canvas is eight cells wide and three cells tall plus the header, on a dark
            // background. Columns never captured stay empty.
            var baked = new LabImage(cell * 8, cell * 3 + header, new Color32(22, 24, 28, 255));
            for (int j = 0; j < next; j++)
            {
                // Row order is the first side view, then the opposite side, then the view from
                // behind along the travel.
                baked.Blit(side[j], cell, cell, j * cell, header);
                baked.Blit(heel[j], cell, cell, j * cell, header + cell);
                baked.Blit(back[j], cell, cell, j * cell, header + 2 * cell);
                baked.DrawText(label[j], j * cell + 6, header + 6, gap,
                    new Color32(255, 255, 255, 255), true);
            }
            DrawGrid(baked, cell, header, 8, 3);
            baked.DrawText("GARMENT STRIP " + scn + "   TUNING " + tuning.ToUpperInvariant()
                + "   ROWS: SIDE (CHEST), SIDE (BACK), BEHIND (ALONG THE TRAVEL)",
                8, 4, tile, new Color32(255, 255, 255, 255), false);
            baked.DrawText(string.Format(Inv, "{0:0.00} TO {1:0.00} S, 8 FRAMES. HEM = MEAN CLOTH HEIGHT OF THE FOUR PANEL HEMS FROM REST",
                tA, tB), 8, 4 + 9 * tile, gap, new Color32(200, 220, 255, 255), false);
            var nm = "garment_" + scn + suffix + ".png";
            // Save reports success. On failure the message is stored and the name is not listed.
            if (baked.Save(Path.Combine(outDir, nm), out string err)) files.Add(nm);
            else errors.Add("could not write " + nm + ": " + err);
        }

        /// <summary>
        /// Index of the first frame at or after 'from' whose state is st, or -1 if there is none. A
        /// negative from is treated as 0.
        /// </summary>
        private static int FirstState(GSeries s, RigState st, int from)
        {
            for (int i = Mathf.Max(0, from); i < s.state.Count; i++) if (s.state[i] == st) return i;
            return -1;
        }

        // The first frame from 'from' on that is not in state st, or -1.
        private static int FirstNotState(GSeries s, RigState st, int from)
        {
            for (int i = Mathf.Max(0, from); i < s.state.Count; i++) if (s.state[i] != st) return i;
            return -1;
        }

        /// <summary>
        /// First sample at or after time t, with a 1e-5 s tolerance for float drift. A time past
        /// the end returns the last index, and an empty series returns -1.
        /// </summary>
        private static int IndexAt(GSeries s, float t)
        {
            for (int i = 0; i < s.t.Count; i++) if (s.t[i] >= t - 1e-5f) return i;
            return s.t.Count - 1;
        }

        /// <summary>
        /// Index of the largest value in [a, b), or -1 if the window is empty. Ties keep the
        /// earliest index.
        /// </summary>
        private static int ArgMax(List<float> x, int a, int b)
        {
            int best = -1;
            for (int i = Mathf.Max(0, a); i < Mathf.Min(b, x.Count); i++) if (best < 0 || x[i] > x[best]) best = i;
            return best;
        }

        /// <summary>
        /// Index of the smallest value in [a, b), with ties keeping the earliest. An empty window
        /// falls back to a, clamped into the list.
        /// </summary>
        private static int ArgMin(List<float> x, int a, int b)
        {
            int best = -1;
            for (int i = Mathf.Max(0, a); i < Mathf.Min(b, x.Count); i++) if (best < 0 || x[i] < x[best]) best = i;
            return best >= 0 ? best : Mathf.Clamp(a, 0, x.Count - 1);
        }

        /// <summary>
        /// An empty window returns negative infinity.
        /// </summary>
        private static float Max(List<float> x, int a, int b)
        {
            float m = float.NegativeInfinity;
            for (int i = Mathf.Max(0, a); i < Mathf.Min(b, x.Count); i++) m = Mathf.Max(m, x[i]);
            return m;
        }

        /// <summary>
        /// An empty window returns positive infinity, so PeakToPeak over an empty window comes out
        /// as negative infinity.
        /// </summary>
        private static float Min(List<float> x, int a, int b)
        {
            float m = float.PositiveInfinity;
            for (int i = Mathf.Max(0, a); i < Mathf.Min(b, x.Count); i++) m = Mathf.Min(m, x[i]);
            return m;
        }

        /// <summary>
        /// Sums in double to limit rounding over long windows. An empty window returns NaN.
        /// </summary>
        private static float Mean(List<float> x, int a, int b)
        {
            double s = 0;
            int n = 0;
            for (int i = Mathf.Max(0, a); i < Mathf.Min(b, x.Count); i++) { s += x[i]; n++; }
            return n > 0 ? (float)(s / n) : float.NaN;
        }

        /// <summary>
        /// Range of the values in [a, b), built from Max and Min, so an empty window inherits their
        /// infinities.
        /// </summary>
        private static float PeakToPeak(List<float> x, int a, int b)
        {
            return Max(x, a, b) - Min(x, a, b);
        }

        /// <summary>
        /// Least-squares line through x[a..b), with k = 0 at a, and returns the residuals. For 1,
        /// 3, 5: slope = (3*13 - 3*9)/(3*5 - 9) = 2, c = 1, residuals all 0. Unlike the other
        /// helpers, a is not clamped at 0.
        /// </summary>
        private static List<float> Detrend(List<float> x, int a, int b)
        {
            var r = new List<float>();
            int n = Mathf.Min(b, x.Count) - a;
            // Two or fewer points return an empty list.
            if (n <= 2) return r;
            double mt = 0, my = 0, ts = 0, ty = 0;
            for (int k = 0; k < n; k++) { double v = x[a + k]; mt += k; my += v; ts += k * k; ty += k * v; }
            // The floor keeps the denominator from reaching zero.
            double slope = (n * ty - mt * my) / System.Math.Max(1e-12, n * ts - mt * mt);
            double c = (my - slope * mt) / n;
            for (int k = 0; k < n; k++) r.Add((float)(x[a + k] - (c + slope * k)));
            return r;
        }

        // Strongest frequency in [f0, f1] by direct DFT.
        private static float DominantHz(List<float> x, float rate, float f0, float f1)
        {
            // Fewer than 8 samples return 0 Hz.
            if (x.Count < 8) return 0f;
            float best = 0f, power = -1f;
            // Scans in 0.1 Hz steps; the 1e-4 slack keeps f1 itself in the scan despite float
            // drift. For each frequency it sums the series against a cosine and a sine and takes
            // the squared magnitude as the power.
            for (float f = f0; f <= f1 + 1e-4f; f += 0.1f)
            {
                double re = 0, im = 0;
                for (int i = 0; i < x.Count; i++)
                {
                    double ph = 2 * System.Math.PI * f * i / rate;
                    re += x[i] * System.Math.Cos(ph);
                    im += x[i] * System.Math.Sin(ph);
                }
                float p = (float)(re * re + im * im);
                // Strictly greater, so ties keep the lower frequency. Because power starts at -1,
                // an all-zero series returns f0.
                if (p > power) { power = p; best = f; }
            }
            return best;
        }

        /// <summary>
        /// Counts samples above 'above' that are at least as high as the sample before and higher
        /// than the one after. A flat top counts once, at its last sample.
        /// </summary>
        private static int CountPeaks(List<float> x, int a, int b, float above)
        {
            int n = 0;
            // Starts at a + 1 and stops one short of the end, so both neighbours of every
            // candidate lie inside the window.
            for (int i = Mathf.Max(1, a + 1); i < Mathf.Min(b, x.Count) - 1; i++)
                if (x[i] > above && x[i] >= x[i - 1] && x[i] > x[i + 1]) n++;
            return n;
        }

        /// <summary>
        /// Sorts a copy of the window and picks the rounded rank. With 11 values and q = 0.9 it
        /// returns index 9. q outside 0 to 1 is clamped to the ends, and an empty window gives NaN.
        /// </summary>
        private static float Percentile(List<float> x, int a, int b, float q)
        {
            var s = new List<float>();
            for (int i = Mathf.Max(0, a); i < Mathf.Min(b, x.Count); i++) s.Add(x[i]);
            if (s.Count == 0) return float.NaN;
            s.Sort();
            return s[Mathf.Clamp(Mathf.RoundToInt(q * (s.Count - 1)), 0, s.Count - 1)];
        }

        /// <summary>
        /// Returns a new list of absolute values; the input list is unchanged.
        /// </summary>
        private static List<float> Abs(List<float> x)
        {
            var r = new List<float>();
            foreach (var v in x) r.Add(Mathf.Abs(v));
            return r;
        }

        /// <summary>
        /// After 1.5 s of s_turns, reads back the GPU-skinned anorak and pants and checks that
        /// vertices with more than four bone weights match the full weighted sum of their bone
        /// matrices, and reports how far off a four-weight skin would be.
        /// </summary>
        private IEnumerator InfluenceProof()
        {
            var input = ScriptedRigInput.Scenario("s_turns", StudioOrigin);
            rig.ForcePose(null);
            rig.ResetState();
            rig.SetInputSource(input);
            bool keep = measuring;
            measuring = false;
            BeginRun("garment influence proof");
            // 90 steps of 1/60 s reach 1.50 s.
            for (int i = 0; i < 90; i++) StepOnce(input, 1f / 60f);
            measuring = keep;
            yield return null;
            // Bounds of the rider and board, used below to frame the render that fills the skinned
            // buffers.
            LabStudio.MeasureBounds(rig.CharacterRoot, rig.BoardRoot, out Bounds bb);
            var proof = new StringBuilder("8-influence proof (12.4), s_turns at 1.50 s: ");
            bool allBuffered = true;
            int proofE = 0;
            float gpuWorst = 0f, truncWorst = 0f;
            foreach (var r in rig.CharacterRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only the two garment renderers are checked; meshes that are missing or not
                // readable are skipped without a note.
                if (r.name != "Rider_Anorak" && r.name != "Rider_Pants") continue;
                var m = r.sharedMesh;
                if (m == null || !m.isReadable) continue;
                // Ask for raw access to the skinned buffer, render the whole figure once so it is
                // filled, then read the buffer back and release it.
                r.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                studio.RenderView(bb.center, bb.extents.magnitude, Vector3.forward + Vector3.up * 0.2f);
                var gb = r.GetVertexBuffer();
                if (gb == null)
                {
                    proof.Append(r.name).Append(": no GPU vertex buffer (skinned on the CPU or not rendered); ");
                    allBuffered = false;
                    continue;
                }
                // The position is read as the first three floats of each vertex's stride.
                int stride = gb.stride;
                byte[] raw = new byte[gb.count * stride];
                gb.GetData(raw);
                // The buffer is released right after copying. Every later read uses the byte copy.
                gb.Release();
                var bpv = m.GetBonesPerVertex();
                var bws = m.GetAllBoneWeights();
                var verts = m.vertices;
                var binds = m.bindposes;
                var rBones = r.bones;
                var rootB = r.rootBone != null ? r.rootBone : r.transform;
                var firstBW = new int[verts.Length];
                // Running sum of bones per vertex gives each vertex's first entry in the flat
                // weight array. For counts 3, 5, 2 the starts are 0, 3, 8.
                for (int i = 0, off = 0; i < verts.Length; off += bpv[i], i++) firstBW[i] = off;
                // The vertices whose weight set is longer than four entries: where truncating
                // to the first four would be visible.
                var pick = new List<int>();
                for (int v = 0; v < verts.Length; v++) if (bpv[v] > 4) pick.Add(v);
                // Checks at most WarmupSteps vertices. With no vertex over four influences,
                // samples is 0 and the garment adds nothing to proofE.
                int samples = Mathf.Min(WarmupSteps, pick.Count);
                float maxErr = 0f, maxTruncated = 0f;
                string bindSpace = "";
                for (int i = 0; i < samples; i++)
                {
                    // Picks evenly spaced entries. With 100 candidates and 10 samples it takes 5,
                    // 15, 25 and so on.
                    int v = pick[(int)((i + 0.5f) * pick.Count / samples)];
                    var posL = new Vector3(System.BitConverter.ToSingle(raw, v * stride),
                        System.BitConverter.ToSingle(raw, v * stride + 4),
                        System.BitConverter.ToSingle(raw, v * stride + 8));
                    // Reference: the weighted sum of bone matrix times bind pose over all weights,
                    // and over the first four only. The buffer position is taken in whichever of
                    // root-bone or renderer space lands closer to it.
                    var sumB = Vector3.zero;
                    var q4 = Vector3.zero;
                    float w4 = 0f;
                    for (int k = 0; k < bpv[v]; k++)
                    {
                        var e = bws[firstBW[v] + k];
                        // Each weight's world position is the bone's world matrix times its bind
                        // pose, applied to the rest vertex.
                        var vb = rBones[e.boneIndex].localToWorldMatrix * binds[e.boneIndex];
                        var c = vb.MultiplyPoint3x4(verts[v]);
                        sumB += e.weight * c;
                        if (k < 4) { q4 += e.weight * c; w4 += e.weight; }
                    }
                    // The first four weights are renormalised to sum to 1 before comparing, as a
                    // four-weight skin would be.
                    q4 /= Mathf.Max(1e-6f, w4);
                    var wB = rootB.TransformPoint(posL);
                    var wR = r.transform.TransformPoint(posL);
                    var sum = (wB - sumB).sqrMagnitude <= (wR - sumB).sqrMagnitude ? wB : wR;
                    // The space used is recorded from the first sample only.
                    if (i == 0) bindSpace = sum == wB ? "root bone space" : "renderer space";
                    // Errors are in metres and are reported in mm (times 1000).
                    maxErr = Mathf.Max(maxErr, (sum - sumB).magnitude);
                    maxTruncated = Mathf.Max(maxTruncated, (q4 - sumB).magnitude);
                    proofE++;
                }
                gpuWorst = Mathf.Max(gpuWorst, maxErr);
                truncWorst = Mathf.Max(truncWorst, maxTruncated);
                proof.AppendFormat(Inv,
                    "{0}: {1} of {2} vertices with more than 4 influences checked, GPU vs 8-weight sum worst {3:0.000} mm ({4}); the same vertices skinned with only their first 4 weights would be off by up to {5:0.00} mm; ",
                    r.name, samples, pick.Count, maxErr * 1000f, bindSpace, maxTruncated * 1000f);
            }
            // Needs every checked garment to have had a GPU buffer, at least 20 vertices across
            // both garments, and a worst error of 0.0005 m (0.5 mm). A garment skipped for an
            // unreadable mesh does not clear allBuffered.
            bool skinOk = allBuffered && proofE >= 20 && gpuWorst <= 0.0005f;
            gGateLines.Add(string.Format(Inv,
                "Skin8     {0}  {1} garment vertices: GPU skinning matches the weighted sum of their bone matrices within {2:0.000} mm (limit 0.5){3}",
                PF(skinOk), proofE, gpuWorst * 1000f, proofE < 20 ? " (fewer than 20 vertices with more than 4 influences)" : ""));
            // Drops the trailing "; " left by the last garment entry.
            gReport.AppendLine(proof.ToString().TrimEnd(' ', ';'));
        }

        // Each garment chain point's offset from its rest position, chain by chain.
        private Vector3[] Tips()
        {
            // Flattened chain by chain and then point by point, in the order TipNames uses.
            var all = new List<Vector3>();
            for (int c = 0; c < gSprings.GarmentChainCount; c++)
            {
                gSprings.GetGarment(c, out var c1);
                for (int i = 0; i < c1.state.count; i++) all.Add(c1.state.pos[i] - c1.state.rest[i]);
            }
            return all.ToArray();
        }

        // Reports which anorak vertices the hood chain moves, and how far the hood bones swing
        // from rest in a few held poses.
        private void HoodProbe()
        {
            // HoodState returns false when there is no hood chain, and the report says so.
            if (!gSprings.HoodState(out var root, out var bones, out float restAfter))
            {
                gReport.AppendLine("hood: no hood chain");
                return;
            }
            var sb = new StringBuilder($"hood chain on {root.name}, {bones.Length} bones");
            foreach (var r in rig.CharacterRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r.name != "Rider_Anorak" || r.sharedMesh == null || !r.sharedMesh.isReadable) continue;
                var mesh = r.sharedMesh;
                var bpv = mesh.GetBonesPerVertex();
                var bws = mesh.GetAllBoneWeights();
                var bs = r.bones;
                int touched = 0, solid = 0;
                float peak = 0f;
                // off walks the flat weight array in step with v, as in InfluenceProof.
                for (int v = 0, off = 0; v < bpv.Length; off += bpv[v], v++)
                {
                    float onHood = 0f;
                    for (int k = 0; k < bpv[v]; k++)
                    {
                        var t = bs[bws[off + k].boneIndex];
                        // Adds up the weights of influences whose bone belongs to the hood chain;
                        // null bone slots are ignored.
                        if (t != null && System.Array.IndexOf(bones, t) >= 0)
                            onHood += bws[off + k].weight;
                    }
                    // Counts a vertex as touched above 0.01 of hood weight and as solid at 0.5 or
                    // more. peak is the largest hood weight on any single vertex.
                    if (onHood > 0.01f) touched++;
                    if (onHood >= 0.5f) solid++;
                    peak = Mathf.Max(peak, onHood);
                }
                sb.AppendFormat(Inv,
                    "; {0} vertices on the hood chain: {1} (of {2}), {3} at 0.5 or more, peak {4:0.00}",
                    r.name, touched, bpv.Length, solid, peak);
            }
            // Hold each probe pose and read the hood's swing from rest and its height over the head.
            foreach (var probeName in new[] { "Ride_Crouch", "Grab_Indy", "Grab_Mute" })
            {
                // Poses missing from the library are skipped.
                if (lib.Find(probeName) == null) continue;
                var probeState = ParseState(lib.Find(probeName).labState);
                PoseHold(probeName, probeState, out float boardX, out float boardY, out float hipsX, out float hipsY);
                // A pose counts as a grab by its "Grab_" prefix. A name not found in GrabPoses
                // uses grab index 0. The hold lasts 1.6 s, longer than the 1.5 s stepped below.
                var input = ScriptedRigInput.Hold(probeName, probeState, boardX, boardY,
                    hipsX, hipsY, probeName.StartsWith("Grab_", StringComparison.Ordinal),
                    Mathf.Max(0, System.Array.IndexOf(PoseLibrary.GrabPoses, probeName)),
                    StudioOrigin, 1.6f);
                // Clears, resets, then forces the probe pose before attaching the input, so
                // springs settle from this pose and not the last one.
                rig.ForcePose(null);
                rig.ResetState();
                rig.ForcePose(probeName);
                rig.SetInputSource(input);
                bool keep = measuring;
                measuring = false;
                BeginRun("hood " + probeName);
                // Let the springs run for 1.5 s before reading them.
                for (int i = 0; i < 90; i++) StepOnce(input, 1f / 60f);
                measuring = keep;
                // Only the swing-from-rest angle is used from this second read.
                gSprings.HoodState(out var probeRoot, out _, out float restProbe);
                var head = Bone("Head");
                sb.AppendFormat(Inv,
                    "; {0}: hood bones {1:0.0} deg from rest, hood root {2:+0.00;-0.00} m / last bone {3:+0.00;-0.00} m above the head bone",
                    probeName, restProbe,
                    bones[0].position.y - (head != null ? head.position.y : 0f),
                    bones[bones.Length - 1].position.y - (head != null ? head.position.y : 0f));
                // Clears the forced pose so the next probe, and later runs, start unforced.
                rig.ForcePose(null);
            }
            gReport.AppendLine(sb.ToString());
        }

        // Per garment point: the swing (u, v) in degrees of its segment away from the rest
        // direction; pole chains report their offset in cm instead.
        private void BoneSwings(out float[] au, out float[] av)
        {
            var us = new List<float>();
            var vs = new List<float>();
            for (int c = 0; c < gSprings.GarmentChainCount; c++)
            {
                gSprings.GetGarment(c, out var h);
                var s = h.state;
                // Pole chains add one entry per chain: offset in cm as u and 0 as v, with no
                // per-point values.
                if (h.kind == GarmentKind.Pole) { us.Add(h.garment.offset * 100f); vs.Add(0f); continue; }
                var pq = h.parent.rotation;
                // Rotation carried down the chain from each segment's rest direction to its current one.
                var pFrame = Quaternion.identity;
                // The chain's u and v reference axes are taken from the parent's current rotation.
                var upF = pq * h.garment.uLocal;
                var vpF = pq * h.garment.vLocal;
                for (int i = 0; i < s.count; i++)
                {
                    // Each segment runs from the previous point, or from the anchor for the first
                    // point.
                    var prev = i == 0 ? s.anchor : s.pos[i - 1];
                    // The rest segment is turned by the rotation gathered so far, so it is
                    // measured against where its parent segment now points.
                    var restP = pFrame * (i == 0 ? s.rest[0] - s.anchor : s.rest[i] - s.rest[i - 1]);
                    var cur = s.pos[i] - prev;
                    // A zero-length rest or current segment reports 0, 0 and leaves the carried
                    // rotation unchanged.
                    if (restP.sqrMagnitude < 1e-12f || cur.sqrMagnitude < 1e-12f)
                    {
                        us.Add(0f); vs.Add(0f);
                    }
                    else
                    {
                        restP.Normalize();
                        cur.Normalize();
                        GarmentMath.Frame(restP, pFrame * upF, pFrame * vpF, out var e1, out var e2);
                        GarmentMath.Swing(cur, restP, e1, e2, out float u, out float v);
                        us.Add(u * Mathf.Rad2Deg);
                        vs.Add(v * Mathf.Rad2Deg);
                        // Adds this segment's swing to the carried rotation for the next segment
                        // in the chain.
                        pFrame = Quaternion.FromToRotation(restP, cur) * pFrame;
                    }
                }
            }
            au = us.ToArray();
            av = vs.ToArray();
        }

        // Mean and range of (u, v) per garment point over one span of the series.
        private string SwingTable(GSeries se, int a, int b)
        {
            // Assumes each frame's su and sv arrays follow the order of TipNames.
            var names = TipNames();
            var sb = new StringBuilder();
            for (int i = 0; i < names.Length; i++)
            {
                // Running sums and min/max of u and v for one garment point over the span.
                float mu = 0f, mv = 0f, pu = float.MaxValue, qu = float.MinValue, pvv = float.MaxValue, qv = float.MinValue;
                int m = 0;
                for (int t = Mathf.Max(0, a); t < Mathf.Min(b, se.su.Count); t++)
                {
                    float u = se.su[t][i], v = se.sv[t][i];
                    mu += u; mv += v; m++;
                    pu = Mathf.Min(pu, u); qu = Mathf.Max(qu, u);
                    pvv = Mathf.Min(pvv, v); qv = Mathf.Max(qv, v);
                }
                // Points with no frames in the span are left out.
                if (m > 0)
                    sb.AppendFormat(Inv, "{0} u {1:0.0} [{2:0.0},{3:0.0}] v {4:0.0} [{5:0.0},{6:0.0}]; ",
                        names[i], mu / m, pu, qu, mv / m, pvv, qv);
            }
            // Drops the trailing "; " left by the last entry.
            return sb.ToString().TrimEnd(' ', ';');
        }

        // Garment tip names in the same order Tips() writes them.
        private string[] TipNames()
        {
            var names = new List<string>();
            for (int c = 0; c < gSprings.GarmentChainCount; c++)
            {
                gSprings.GetGarment(c, out var h);
                for (int i = 0; i < h.state.count; i++)
                    names.Add(h.name + "_0" + (i + 1));
            }
            return names.ToArray();
        }

        private static string PF(bool ok)
        {
            return ok ? "pass" : "FAIL";
        }
    }
}
