/*
 * Turns a finished lab run into its outputs. It derives cross-scenario form rows from per-scenario
 * scalars, judges the cost gate, folds every result's gates into one pass flag and an exit code,
 * then writes report.txt and (unless there is no rig) metrics.json before quitting. Finish drives
 * the order: BuildFormSummary must run before BuildReport, which reads formSummary. The text
 * helpers feed report.txt, and Num, Str and the Append*Json helpers emit hand-built JSON
 * fragments. All of it reads shared class state: results, notes, errors, infoFailures, formSummary
 * and the cost and allocation counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Rig
{
    public sealed partial class RigLab : MonoBehaviour
    {
        // ------------------------------------------------------- form summary + band verdicts (RIG_SPEC 12.8)

        /// <summary>The FORM 6 rows the groups ship against, computed from the scenarios that measured them.</summary>
        private void BuildFormSummary()
        {
            // Clearing first means a second call rebuilds the rows instead of appending
            // duplicates.
            formSummary.Clear();
            // FORM 1, over the three scenarios that depend on it: the worse of the two mitten means,
            // and a spell inside the torso mask longer than 0.5 s puts the row out of band.
            float frames = 0f, okL = 0f, okR = 0f, runInside1 = 0f;
            // Counts only scenarios that produced a p1_frames number; a NaN there skips the
            // scenario entirely, including its ok counts and its inside run.
            int measured = 0;
            foreach (string n in new[] { "glide", "carve_sweep_v2", "pop_air_land" })
            {
                var r = FindScenario(n);
                float f = Scalar(r, "p1_frames");
                if (float.IsNaN(f)) continue;
                measured++;
                // Frames and ok counts are pooled, so each scenario weighs by its frame count. For
                // example, 90 ok of 100 frames plus 150 ok of 300 gives 240/400 = 0.60, not the
                // 0.70 average of the two means.
                frames += f;
                okL += Scalar(r, "p1_ok_l");
                okR += Scalar(r, "p1_ok_r");
                // The inside spell is the longest single spell across the scenarios, not their
                // sum.
                runInside1 = Mathf.Max(runInside1, Scalar(r, "p1_run_inside_s"));
            }
            // The frames > 0 check keeps the means from dividing by zero when every measured
            // scenario reported zero frames.
            if (measured > 0 && frames > 0f)
            {
                float meanL = okL / frames, meanR = okR / frames;
                // The row is judged on the weaker side. With left 0.80 and right 0.65 the value is
                // 0.65, which is out of band however short the inside spell was.
                float mean = Mathf.Min(meanL, meanR);
                formSummary.Add(new FormRow
                {
                    id = "P1.all", name = "mitten at least 0.12 m outside the torso mask over glide, carve_sweep_v2 and pop_air_land (worse mitten)",
                    value = mean, unit = "fraction", band = ">= 0.70, never inside the torso mask for more than 0.5 s",
                    inBand = (mean >= 0.70f && runInside1 <= 0.5f) ? 1 : 0,
                    note = measured + " of 3 scenarios, " + (int)frames + " frames; left " + meanL.ToString("0.00", CultureInfo.InvariantCulture)
                           + ", right " + meanR.ToString("0.00", CultureInfo.InvariantCulture)
                           + "; longest inside " + runInside1.ToString("0.00", CultureInfo.InvariantCulture) + " s",
                });
            }
            else
            {
                // The fallback row sets only id, name and note, so it carries no value, unit or
                // band text.
                formSummary.Add(new FormRow { id = "P1.all", name = "mitten clearance over three scenarios", note = "not measured: no silhouette frames (mesh not readable or no renderer found)" });
            }
            // FORM 4 amplitude is not measurable: the style knob it is measured at does not exist.
            formSummary.Add(new FormRow { id = "P4", name = "amplitude 1.0 against 1.15", note = "not measured: the style knob `amplitude` does not exist yet (RIG_SPEC 12.5)" });
            // FORM 11.
            var flat = FindScenario("land_flat_4ms");
            // peak_drop_L is the landing depth read from each of the four landing scenarios. Any
            // of them may be NaN, and each check below tests for that.
            var slope = FindScenario("land_slope_4ms");
            var v2d = FindScenario("land_kicker_v2");
            var v1d = FindScenario("land_kicker_v1");
            float depthFlat = Scalar(flat, "peak_drop_L"), depthSlope = Scalar(slope, "peak_drop_L");
            float depthV2 = Scalar(v2d, "peak_drop_L"), depthV1 = Scalar(v1d, "peak_drop_L");
            // The ratio needs both depths, and a flat depth above 1e-4 so the division stays
            // finite. Example: slope 0.090 and flat 0.180 give 0.50, which is in band.
            if (!float.IsNaN(depthFlat) && !float.IsNaN(depthSlope) && depthFlat > 1e-4f)
            {
                float ratio = depthSlope / depthFlat;
                formSummary.Add(new FormRow
                {
                    id = "E11.slope_ratio", name = "17 deg landing depth over flat landing depth",
                    value = ratio, unit = "ratio", band = "<= 0.60",
                    inBand = ratio <= 0.60f ? 1 : 0,
                    note = "slope " + depthSlope.ToString("0.000", CultureInfo.InvariantCulture) + " L, flat " + depthFlat.ToString("0.000", CultureInfo.InvariantCulture) + " L",
                });
            }
            // Collects (v_perp, depth) pairs; the Key is v_perp and the Value is depth.
            var pts = new List<KeyValuePair<float, float>>();
            AddPoint(pts, slope, depthSlope);
            AddPoint(pts, flat, depthFlat);
            AddPoint(pts, v2d, depthV2);
            AddPoint(pts, v1d, depthV1);
            // Fewer than three usable points emit no monotonic row at all, rather than a failing
            // one.
            if (pts.Count >= 3)
            {
                // Sorting by v_perp lets the loop check order with one comparison against the
                // previous point only.
                pts.Sort((a, b) => a.Key.CompareTo(b.Key));
                bool mono = true;
                var parts = new StringBuilder();
                for (int i = 0; i < pts.Count; i++)
                {
                    parts.Append("v_perp " + pts[i].Key.ToString("0.0", CultureInfo.InvariantCulture) + ": " + pts[i].Value.ToString("0.000", CultureInfo.InvariantCulture) + " L; ");
                    // Only neighbouring points are compared. A drop from 0.120 to 0.116 (0.004)
                    // still counts as non-decreasing, while 0.120 to 0.110 clears mono.
                    if (i > 0 && pts[i].Value < pts[i - 1].Value - 0.005f) mono = false;   // 5 mm of noise allowed
                }
                formSummary.Add(new FormRow
                {
                    id = "E11.monotonic", name = "landing depth is non-decreasing in v_perp",
                    value = mono ? 1f : 0f, unit = "bool", band = "yes", inBand = mono ? 1 : 0, note = parts.ToString(),
                });
            }
        }

        /// <summary>
        /// Adds a point only when the scenario has both a v_perp and a depth; otherwise it is
        /// silently left out.
        /// </summary>
        private static void AddPoint(List<KeyValuePair<float, float>> pts, ItemResult r, float depth)
        {
            float v = Scalar(r, "v_perp");
            if (!float.IsNaN(v) && !float.IsNaN(depth)) pts.Add(new KeyValuePair<float, float>(v, depth));
        }

        /// <summary>
        /// Three states: 1 is in band, 0 is out, and any other value prints a dash.
        /// </summary>
        private static string BandMark(int inBand) { return inBand == 1 ? "in band" : (inBand == 0 ? "OUT of band" : "-"); }

        private static string ValText(float v)
        {
            // NaN and infinities print n/a. Otherwise up to three decimals with trailing zeros
            // dropped, so 0.70 prints as 0.7.
            return float.IsNaN(v) || float.IsInfinity(v) ? "n/a" : v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void AppendRowText(StringBuilder sb, FormRow r, string pad)
        {
            // Fixed columns keep rows aligned: id is left-aligned in 18 characters, the value
            // right-aligned in 9, and the unit left-aligned in 10. Name and note follow unpadded.
            sb.AppendLine(pad + string.Format(CultureInfo.InvariantCulture, "{0,-18} {1,9} {2,-10} band {3}  [{4}]  {5}  {6}",
                r.id, ValText(r.value), r.unit, r.band, BandMark(r.inBand), r.name, r.note));
        }

        private static void AppendFormText(StringBuilder sb, FormBlock fb)
        {
            // A null block prints one explanatory line instead of rows and notes.
            if (fb == null) { sb.AppendLine("      form: no probe data (probe layer off or the probe pass failed)"); return; }
            sb.AppendLine("      form (" + fb.status + "):");
            foreach (var r in fb.rows) AppendRowText(sb, r, "        ");
            foreach (var n in fb.notes) sb.AppendLine("        note: " + n);
        }

        private static void AppendRowJson(StringBuilder sb, FormRow r)
        {
            // inBand maps to JSON true or false for 1 or 0, and to null for any other value,
            // matching BandMark's dash.
            sb.Append("{ \"id\": ").Append(Str(r.id)).Append(", \"name\": ").Append(Str(r.name))
              .Append(", \"value\": ").Append(Num(r.value)).Append(", \"unit\": ").Append(Str(r.unit))
              .Append(", \"band\": ").Append(Str(r.band))
              .Append(", \"inBand\": ").Append(r.inBand == 1 ? "true" : (r.inBand == 0 ? "false" : "null"))
              .Append(", \"note\": ").Append(Str(r.note)).Append(" }");
        }

        private static void AppendForm(StringBuilder sb, FormBlock fb)
        {
            if (fb == null) { sb.Append("\"form\": null"); return; }
            sb.Append("\"form\": { \"status\": ").Append(Str(fb.status)).Append(", \"rows\": [");
            // The first row is preceded by a newline and indent and later rows by a comma; the
            // closing bracket gets its own line only when rows exist, so an empty list prints as
            // [].
            for (int i = 0; i < fb.rows.Count; i++) { sb.Append(i == 0 ? "\n        " : ",\n        "); AppendRowJson(sb, fb.rows[i]); }
            sb.Append(fb.rows.Count == 0 ? "]" : "\n      ]");
            sb.Append(", \"scalars\": {");
            bool first = true;
            foreach (var kv in fb.scalars)
            {
                // first switches the separator from a space to a comma. If the dictionary is
                // empty, the object closes with no inner space.
                sb.Append(first ? " " : ", ").Append(Str(kv.Key)).Append(": ").Append(Num(kv.Value));
                first = false;
            }
            sb.Append(first ? "}" : " }");
            sb.Append(", \"notes\": [");
            // Notes are written as a single-line JSON array of escaped strings.
            for (int i = 0; i < fb.notes.Count; i++) sb.Append(i == 0 ? "" : ", ").Append(Str(fb.notes[i]));
            sb.Append("] }");
        }

        /// <summary>Writes the probe block for one run (null when the run carried none).</summary>
        private static void AppendPoseProbes(StringBuilder sb, ItemResult r)
        {
            // The null case ends with the same comma and newline as the full block, so the fields
            // the caller writes next stay valid JSON.
            if (r.poseProbe == null) { sb.Append("      \"probes\": null,\n"); return; }
            var v = r.poseProbe;
            // Each field reads a fixed slot of poseProbe by index, so any change to that array's
            // slot order must be mirrored here.
            sb.Append("      \"probes\": { ")
              .Append("\"kneeFrontDeg\": ").Append(Num(v[13])).Append(", \"kneeRearDeg\": ").Append(Num(v[14]))
              .Append(", \"shankFrontDeg\": ").Append(Num(v[15])).Append(", \"shankRearDeg\": ").Append(Num(v[16]))
              .Append(", \"leanDeg\": ").Append(Num(v[1])).Append(", \"leanWorldDeg\": ").Append(Num(v[2]))
              .Append(", \"pelvisHeightL\": ").Append(Num(v[12]))
              .Append(", \"hipsFrameKM\": [").Append(Num(v[9])).Append(", ").Append(Num(v[10])).Append(", ").Append(Num(v[11])).Append("]")
              .Append(", \"headWorldElevationDeg\": ").Append(Num(v[17]))
              .Append(", \"chestFoldDeg\": ").Append(Num(v[27])).Append(", \"boardRollDeg\": ").Append(Num(v[3])).Append(", \"boardPitchDeg\": ").Append(Num(v[4])).Append(" },\n");
        }

        // ------------------------------------------------------------------------------------ gate logic

        private Gate G7()
        {
            if (costSteps == 0) return Gate.NotMeasured;     // costOver is a judgement, not a "not measured"
            // Any allocating step fails the gate before timings are looked at, but only when the
            // allocation probe passed its self-test.
            if (allocValid && allocSteps > 0) return Gate.Fail;
            // RIG_SPEC 12.5: the on-ground budget is gated on the step means (rig + chains <= 0.25 ms,
            // chains <= 0.15 ms); the max step is reported, not gated.
            if (gSprings != null && gSprings.GarmentChainCount > 0)
            {
                // The budget is a mean over measured steps. Example: 30 ms over 100 steps is 0.30
                // ms, which fails against 0.25.
                if (costSumMs / costSteps > 0.25) return Gate.Fail;
                if (chainSumMs / costSteps > 0.15) return Gate.Fail;
            }
            else if (costOver > 0) return Gate.Fail;
            // Timings alone cannot pass the gate; without a valid allocation probe the result
            // stays NotMeasured.
            return allocValid ? Gate.Pass : Gate.NotMeasured;
        }

        /// <summary>
        /// The format arguments are not in placeholder order: slots 7 to 9 come after the
        /// allocation text. The rig mean is total minus chain time per step, and each mean falls
        /// back to 0 when no steps were costed.
        /// </summary>
        private string G7Text()
        {
            // Mean excluding the warm-up window (CLOTH_SPEC 12.5: gated on the means).
            return string.Format(CultureInfo.InvariantCulture,
                "{0} steps after warm-up: mean {1:0.0000} ms (rig {7:0.0000}, chains {8:0.0000} ms for {9} chain bones), max {2:0.0000} ms ({3}), {4} over {5} ms; allocations: {6}",
                costSteps, costSteps > 0 ? costSumMs / costSteps : 0, costMaxMs, costMaxWhere, costOver, CostLimitMs,
                !allocValid ? "not measured (probe failed its self-test)"
                    : (allocSteps == 0 ? "0 bytes in every step"
                       : allocSteps + " steps allocated " + allocBytes + " bytes, worst " + allocWorst + " B at " + allocWhere),
                costSteps > 0 ? (costSumMs - chainSumMs) / costSteps : 0,
                costSteps > 0 ? chainSumMs / costSteps : 0,
                chainBones)
              + "; " + GarmentCostLine()
              + (gSprings != null && gSprings.GarmentChainCount > 0
                    ? " (CLOTH_SPEC 12.5: gated on the means, rig + chains <= 0.25 ms, chains <= 0.15 ms; the slowest step is reported)"
                    : "");
        }

        /// <summary>
        /// Runs once at the end of a lab run and ends the process through Application.Quit; nothing
        /// after it in this class runs.
        /// </summary>
        private void Finish()
        {
            // Self-test mode hands off entirely and writes none of these reports here.
            if (selfTest)
            {
                FinishSelfTest();
                return;
            }

            int code;
            bool allPassed = true;
            // A failing summary is counted as a probe failure and noted, and the report is still
            // written.
            try { BuildFormSummary(); }
            catch (Exception ex) { probeFailures++; notes.Add("form summary failed: " + Trim(ex.Message, 300)); }

            foreach (var r in results)
            {
                // G1, G2 and G5 always count against the exit code, for poses and every scenario.
                bool boxPass = Passed(r.g1) && Passed(r.g2) && Passed(r.g5);
                bool riderPass = Passed(r.g3) && Passed(r.g4) && Passed(r.g6) && Passed(r.g8);
                if (!boxPass) allPassed = false;
                // For a v1.2 scenario outside -labStrict, rider-gate failures are only listed in
                // infoFailures. Any other failed rider gate clears allPassed.
                if (!riderPass && r.v12 && !strict) infoFailures.Add(r.name + ": G3 " + GateText(r.g3) + ", G4 " + GateText(r.g4) + ", G6 " + GateText(r.g6));
                else if (!riderPass) allPassed = false;
            }
            // An empty result list never passes, so a run that measured nothing cannot exit 0.
            if (results.Count == 0) allPassed = false;
            if (G7() != Gate.Pass) allPassed = false;
            if (rigDead) allPassed = false;    // fell back to the placeholder: never green, whatever else measured

            // noRig is tested first, so exit code 3 wins over labFailed (4). Code 0 needs
            // allPassed; everything else is 2.
            if (noRig) code = 3;
            else if (labFailed) code = 4;
            else code = allPassed ? 0 : 2;

            // A write failure is only logged, so the process still quits with the computed code.
            try { File.WriteAllText(Path.Combine(outDir, "report.txt"), BuildReport(code, allPassed)); }
            catch (Exception ex) { Debug.LogError("[RigLab] cannot write report.txt: " + ex.Message); }
            // With no rig there are no metrics to write, so only report.txt is produced.
            if (!noRig)
            {
                try { File.WriteAllText(Path.Combine(outDir, "metrics.json"), BuildJson(code, allPassed)); }
                catch (Exception ex) { Debug.LogError("[RigLab] cannot write metrics.json: " + ex.Message); }
            }

            Debug.Log("[RigLab] finished, exit code " + code + ", output " + outDir);
            if (studio != null) studio.Dispose();
            // The code passed to Quit becomes the process exit status that callers read.
            Application.Quit(code);
        }

        // --------------------------------------------------------------------------------- report.txt

        private string BuildReport(int code, bool allPassed)
        {
            var sb = new StringBuilder();
            sb.AppendLine("RIG LAB REPORT");
            sb.AppendLine("generated      " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            sb.AppendLine("unity          " + Application.unityVersion + "  " + Application.platform);
            sb.AppendLine("graphics       " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceType + ")");
            sb.AppendLine("arguments      " + string.Join(" ", args));
            sb.AppendLine("output         " + outDir);
            // The view size is half the pose sheet width, using integer division.
            sb.AppendLine("image size     pose sheet " + labSize + " px wide, view " + (labSize / 2) + " px, supersample " + superSample + "x, render path " + renderPath);
            sb.AppendLine("form           " + formDescription);
            sb.AppendLine();
            // A no-rig report stops after the reason and exit code, plus the notes, errors and
            // file lists.
            if (noRig)
            {
                sb.AppendLine("RESULT: NO RIG. " + noRigReason);
                sb.AppendLine("EXIT CODE: " + code);
                AppendLists(sb);
                return sb.ToString();
            }
            // Code 3 never reaches this line, so any code other than 0 and 2 is printed as a lab
            // failure.
            sb.AppendLine("RESULT: " + (code == 0 ? "ALL GATES PASSED" : (code == 2 ? "GATES FAILED OR NOT MEASURED" : "LAB FAILURE (see errors)")) + "   exit code " + code);
            sb.AppendLine("Gates evaluated by the lab (RIG_SPEC 9 as restated in 11): G1 feet, G2 legs, G3 grabs, G4 continuity, G5 sanity, G6 frame rate, G7 cost, G8m the measurable part of form.");
            sb.AppendLine("Not evaluated here: the rest of G8 (review the images by eye), G9 (game: needs an autopilot run).");
            sb.AppendLine("A gate with no measurement is reported NOT MEASURED and counts as not passed.");
            sb.AppendLine();
            sb.AppendLine("Method");
            sb.AppendLine("  Poses: ForcePose, 1.5 s at 60 fps (" + Mathf.RoundToInt(1.5f * 60f) + " steps), rider held on a scripted input (6 m/s on the snow, 0 for Idle, steady 10 m/s turn for Carve_*, hover 1.4 m for air poses, rail for Rail_*).");
            sb.AppendLine("  Pose G4 counts steps after " + PoseSettle.ToString("0.00", CultureInfo.InvariantCulture) + " s only. Scenarios run at 30, 60 and 120 fps; G6 compares world bone rotations at every 1/30 s.");
            sb.AppendLine("  G4: (a) no bone faster than " + BoneSpeedLimit + " deg/s; (b) no isolated spike: a step where a bone is above " + SpikeMinDegPerSec + " deg/s and more than " + 4f + "x the larger of its speeds in the steps just before and after (per bone, every frame rate).");
            sb.AppendLine("  G7: every step after the first " + WarmupSteps + " of each run (poses, scenario runs, capture passes): solve time <= " + CostLimitMs + " ms and 0 managed bytes, counted by a probe that first passed a deliberate-allocation self-test.");
            sb.AppendLine("  G8m (poses, settled hold after " + PoseSettle.ToString("0.00", CultureInfo.InvariantCulture) + " s): Air_Neutral knee >= " + AirKneeMin + "; Pop_Extend knee <= Ride_Neutral - " + 8f + "; Indy/Mute/Melon/Stalefish/Tail/Nose fold (pelvisPitch + chestPitch) <= " + GrabFoldMax + ", Head joint >= " + 0.6f + " m from the board plane and above the shoulder joints' midpoint (D1C); Grab_Method Head joint >= " + 0.6f + " m from the board plane (art review) and above the shoulders. Knee = smaller of the two knees.");
            sb.AppendLine("  Camera views are anchored to the board (toe edge = chest side). Regular stance assumed for Carve_* steer sign.");
            sb.AppendLine("  v1.2 (RIG_SPEC 12.8): " + ScriptedRigInput.V12ScenarioNames.Length + " new scenarios and " + ScriptedRigInput.ProbeScenarioNames.Length
                + " probe helpers run after the seven. Each also gets a probe pass at 120 fps; its FORM 6 measurements are listed under 'form' and are NOT GATED yet.");
            sb.AppendLine("  Exit code: poses and the seven scenarios count G1-G8m; a v1.2 scenario counts G1, G2, G5"
                + (strict ? ", G3, G4, G6 (-labStrict)" : " (G3, G4, G6 informational; -labStrict counts them)") + "; G7 over all runs.");
            sb.AppendLine();
            sb.AppendLine("POSES");
            foreach (var r in results)
            {
                if (!r.isPose) continue;
                // A missing pose prints only its note and skips the measurement line.
                if (r.missing) { sb.AppendLine(string.Format("  {0,-16} {1}   [{2}]", r.name, "MISSING", r.note)); continue; }
                // Poses are read from their first run only, while scenarios below list every run.
                var run = r.runs[0];
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0,-16} {1,-9} G1 {2,-12} G2 {3,-12} G3 {4,-12} G4 {5,-12} G5 {6,-12} G8m {7}",
                    r.name, r.labState, GateText(r.g1), GateText(r.g2), GateText(r.g3), GateText(r.g4), GateText(r.g5), GateText(r.g8)));
                // Foot position is scaled from metres to millimetres and grab from metres to
                // centimetres. Grab prints n/a when no grab samples were taken.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "      foot {0:0.000} mm / {1:0.000} deg   knee min {2:0.0} deg   reach max {3:0.0000}   grab {4}   bone speed own {5:0} rig {6:0} deg/s   solve max {7:0.000} ms   {8}",
                    r.footPos * 1000f, r.footRot, r.minKnee, r.maxReach, r.grabSamples > 0 ? (r.maxGrab * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " cm" : "n/a", r.ownMaxSpeed, r.rigMaxSpeed, run.maxSolveMs, r.image));
                sb.AppendLine("      form: " + r.g8Note + (run.spikes > 0 ? "   G4 spike: " + run.spikeWhere : ""));
                if (!string.IsNullOrEmpty(r.probeText)) sb.AppendLine("      probes: " + r.probeText);
            }
            sb.AppendLine();
            sb.AppendLine("SCENARIOS");
            foreach (var r in results)
            {
                if (r.isPose) continue;
                if (r.missing) { sb.AppendLine("  " + r.name + "   " + r.note); continue; }
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0,-16} G1 {1,-12} G2 {2,-12} G3 {3,-12} G4 {4,-12} G5 {5,-12} G6 {6}   {7}",
                    r.name, GateText(r.g1), GateText(r.g2), GateText(r.g3), GateText(r.g4), GateText(r.g5), GateText(r.g6), r.image));
                // One line per frame rate the scenario ran at, each with its own G4 verdict and
                // worst spike.
                foreach (var run in r.runs)
                {
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "      {0,3} fps  {1,4} steps  foot {2:0.000} mm {3:0.000} deg  knee min {4:0.0}  reach {5:0.0000}  grab {6}  step speed median {7:0} max {8:0} deg/s  rig max {9:0}  spikes {10}  G4 {11}  fastest {12}{13}",
                        run.fps, run.frames, run.footPos * 1000f, run.footRot, run.minKnee, run.maxReach, run.grabSamples > 0 ? (run.maxGrab * 100f).ToString("0.00", CultureInfo.InvariantCulture) + " cm" : "n/a",
                        run.medianStepSpeed, run.maxStepSpeed, run.rigMaxSpeed, run.spikes, run.g4 ? "ok" : "FAIL", run.fastestWhere, run.spikes > 0 ? "  worst spike " + run.spikeWhere : ""));
                }
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "      G6 worst bone-orientation difference {0:0.00} deg (limit {1:0.0}): {2}", r.g6Max, 2f, r.g6Where));
                if (r.v12) sb.AppendLine("      v1.2 scenario: G1, G2, G5 count in the exit code; G3, G4, G6 are " + (strict ? "counted (-labStrict)" : "informational"));
                AppendFormText(sb, r.form);
            }
            sb.AppendLine();
            // The summary section is printed only when BuildFormSummary added at least one row.
            if (formSummary.Count > 0)
            {
                sb.AppendLine("FORM SUMMARY (across scenarios; not yet gated)");
                foreach (var r in formSummary) AppendRowText(sb, r, "  ");
                sb.AppendLine();
            }
            if (infoFailures.Count > 0)
            {
                sb.AppendLine("V1.2 SCENARIO GATES THAT FAILED BUT ARE INFORMATIONAL");
                foreach (var s in infoFailures) sb.AppendLine("  " + s);
                sb.AppendLine();
            }
            // probeFailures includes a failed form summary, since Finish counts that as a probe
            // failure too.
            sb.AppendLine("PROBE LAYER   " + (probes == null ? "not created" : (probes.Valid ? "valid" : "NOT VALID: " + probes.Note))
                + (probeFailures > 0 ? "   " + probeFailures + " probe pass(es) failed (see NOTES)" : ""));
            if (probes != null && probes.Silhouette != null)
            {
                sb.AppendLine("  silhouette masks " + 12 + " regions at " + 960 + "x" + 540 + ", " + probes.Silhouette.TriangleCount + " triangles, chase camera 5.24 m, vFOV 65 deg");
                foreach (var n in probes.Silhouette.Notes) sb.AppendLine("  silhouette: " + n);
            }
            else sb.AppendLine("  silhouette masks were not built (no scenario asked for them, or the probe layer is not valid)");
            sb.AppendLine("  run -labSelfTest for the probe layer's own check (1 cm hip and 5 degree knee injection)");
            sb.AppendLine();
            sb.AppendLine("G7 COST   " + GateText(G7()));
            sb.AppendLine("  " + G7Text());
            sb.AppendLine("  probe: " + allocDetail);
            sb.AppendLine("  before every measured run and after every captured frame the lab runs GC.Collect + WaitForPendingFinalizers and sleeps 20 ms, so the process-wide counter does not pick up the finalizer thread.");
            if (allocValid)
            {
                // The control brackets hold no work, so bytes seen there are background
                // allocation. That is the baseline against which the measured steps' bytes are
                // read.
                sb.AppendLine("  control (empty bracket of the same length after each measured step): " + controlSteps + " of " + costSteps + " brackets saw " + controlBytes + " bytes");
                foreach (var l in allocLog) sb.AppendLine("    " + l);
            }
            sb.AppendLine("  unmeasured passes (warm-up: every pose 30 steps, every scenario once; v1.2 probe passes: every scenario once at 120 fps): "
                + (allocValid ? warmAllocBytes + " bytes allocated (first-execution costs and the probes' own bookkeeping)" : "allocations not measured"));
            // The mean falls back to 0.0000 when no steps were solved, avoiding a division by
            // zero.
            sb.AppendLine("  all steps incl. warm-up (informational): mean " + (solveSteps > 0 ? (totalSolveMs / solveSteps).ToString("0.0000", CultureInfo.InvariantCulture) : "0.0000") + " ms, max " + maxSolveMs.ToString("0.0000", CultureInfo.InvariantCulture) + " ms over " + solveSteps + " steps");
            sb.AppendLine();
            AppendLists(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Shared by the full and the no-rig report; the file list always ends with metrics.json
        /// and report.txt.
        /// </summary>
        private void AppendLists(StringBuilder sb)
        {
            if (notes.Count > 0)
            {
                sb.AppendLine("NOTES");
                foreach (var n in notes) sb.AppendLine("  " + n);
                sb.AppendLine();
            }
            if (errors.Count > 0)
            {
                sb.AppendLine("ERRORS");
                foreach (var e in errors) sb.AppendLine("  " + e);
                sb.AppendLine();
            }
            sb.AppendLine("FILES");
            foreach (var f in files) sb.AppendLine("  " + f);
            sb.AppendLine("  metrics.json");
            sb.AppendLine("  report.txt");
        }

        // --------------------------------------------------------------------------------- metrics.json

        private static string Num(float v)
        {
            // JSON has no NaN or Infinity, so values failing Finite, and magnitudes above 1e30,
            // are written as null.
            if (!Finite(v) || Mathf.Abs(v) > 1e30f) return "null";
            // Up to five decimals, invariant culture, so a decimal comma never appears in the
            // JSON.
            return v.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        private static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            // A null string is written as an empty quoted string.
            foreach (char c in s ?? "")
            {
                // Only the quote and the backslash are escaped. Control characters, newlines
                // included, become spaces, so multi-line notes stay on one line.
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append(' ');
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
