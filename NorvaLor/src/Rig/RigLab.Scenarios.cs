/*
 * Runs each named scenario's scripted ride at every rate in ScenarioFps and folds the per-run
 * statistics into an ItemResult. It grades that result against the hard gates, then may add a 120
 * Hz probe pass and a 60 Hz capture pass that renders an eight-frame thumbnail sheet. The
 * simulation passes (SimulateScenario, CapturePass, ProbePass, RunSelfTest) reset in the same
 * order before they step: clear the forced pose, reset rig state, install the input, then call
 * StepOnce once per step. Shared fields such as traceSb, measuring, results, notes and errors
 * carry state between the methods; measuring is switched off for probe and self-test passes and
 * restored in finally blocks. Probe-pass failures become notes through SoftGuard instead of
 * stopping the scenario, and the self-test path holds four poses and writes its own report and
 * exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Headless rig verification for rider rigs. Drives scripted scenarios and
    /// discrete pose holds, reports pass/fail against fixed numeric limits, and
    /// renders 2x4 thumbnail sheets.
    /// </summary>
    public sealed partial class RigLab : MonoBehaviour
    {
        /// <summary>
        /// Coroutine for one scenario item: measures, gates, optionally probes, then draws and
        /// saves its sheet. The result is added to results before anything can fail, so an unknown
        /// scenario still appears in the report.
        /// </summary>
        private IEnumerator RunScenario(string name)
        {
            ItemResult res = new ItemResult { isPose = false, name = name };
            results.Add(res);
            // This first instance only supplies props, duration and markers; each measured rate
            // below builds its own instance, so no run steps an input that another run has already
            // advanced.
            ScriptedRigInput probe = ScriptedRigInput.Scenario(name, StudioOrigin);
            if (probe == null)
            {
                // Evaluate sees missing and sets G1-G5 to NotMeasured and G6 to N/A, so the sheet
                // and report still list the item.
                res.missing = true;
                res.note = "unknown scenario";
                Evaluate(res);
                yield break;
            }
            studio.SetProps(probe.Props, StudioOrigin);
            res.labState = "scripted";
            // A fresh trace buffer per scenario; the runs append to it through TraceRow, and
            // WriteTrace flushes it once all rates are done.
            traceSb = trace ? NewTrace() : null;
            foreach (int fps in ScenarioFps)
            {
                ScriptedRigInput input = ScriptedRigInput.Scenario(name, StudioOrigin);
                // Only the run whose rate equals PoseFps tracks the framing radius that the image
                // pass later reads.
                RunStats run = SimulateScenario(input, fps, fps == PoseFps);
                FinishStats(run, true);
                res.runs.Add(run);
            }
            // Only the first run is checked for a skeleton that never moves; CheckAlive reports
            // that at most once per lab.
            CheckAlive(res.runs[0]);
            // CompareFps must run before Evaluate, because gate 6 reads the g6Max it fills.
            CompareFps(res);
            Evaluate(res);
            // Set after the gates, so Evaluate does not look at this flag.
            res.v12 = !ScriptedRigInput.IsCoreScenario(name);
            if (traceSb != null) WriteTrace(name);

            // The probe pass is wrapped so an exception inside it becomes a note and this
            // coroutine still goes on to the image pass; each inner yield is passed on as one
            // frame.
            if (probes != null && probes.Valid)
            {
                IEnumerator pp = SoftGuard("probe pass " + name, ProbePass(name, res));
                while (pp.MoveNext()) yield return null;
            }

            if (noImages) yield break;

            // -- Image pass (60 FPS defines the image): a fresh run captures eight frames.
            RunStats radiusRun = res.runs[1];
            // Example: a 2.00 s scenario gives lastStep 120 and default capture steps 0, 17, 34,
            // 51, 69, 86, 103, 120.
            int lastStep = Mathf.RoundToInt(probe.Duration * 60f);
            Capture cap = new Capture
            {
                indices = new int[8],
                radius = Mathf.Max(0.8f, radiusRun.maxRadius),
                cells = new Color32[8][],
                labels = new string[8]
            };
            for (int n = 0; n < 8; n++)
                cap.indices[n] = Mathf.RoundToInt(n * lastStep / 7f);
            if (Array.IndexOf(ScriptedRigInput.GrabScenarioNames, name) >= 0 &&
                probe.TryMarker("takeoff", out float take) && probe.TryMarker("landing", out float land))
            {
                // Grab scenarios spread the frames from takeoff to just after landing.
                float last = Mathf.Min(probe.Duration, land + 0.45f);
                for (int n = 0; n < 8; n++)
                    cap.indices[n] = Mathf.Clamp(Mathf.RoundToInt((take + n * (last - take) / 7f) * 60f), 0, lastStep);
            }
            // A third fresh input instance, so the capture pass replays the script from its start
            // at 60 Hz.
            IEnumerator pass = CapturePass(ScriptedRigInput.Scenario(name, StudioOrigin), cap);
            while (pass.MoveNext()) yield return null;

            int panel = studio.CellSize;
            // Text scale grows with the cell size: a 340 px cell gives header scale 2 and label
            // scale 1, a 512 px cell gives 3 and 2.
            int ts2 = Mathf.Max(2, panel / 170);
            int hint = Mathf.Max(1, ts2 - 1);
            int hdr = HeaderHeight(ts2, hint);
            // Four cells across, two down, plus the header band on top.
            LabImage sheet = new LabImage(panel * 4, panel * 2 + hdr,
                new Color32(22, 24, 28, 255));
            for (int n = 0; n < 8; n++)
            {
                // Cell n sits in column n % 4 and row n / 4, so n = 5 lands in column 1 of the
                // lower row.
                int x = (n % 4) * panel;
                int y = hdr + (n / 4) * panel;
                sheet.Blit(cap.cells[n], panel, panel, x, y);
                sheet.DrawText(cap.labels[n], x + 8, y + 8, hint, new Color32(255, 255, 255, 255), true);
            }
            DrawGrid(sheet, panel, hdr, 4, 2);
            // Header line one at scale ts2; the two lines below step down by nine pixels per
            // text-scale unit.
            sheet.DrawText("SCENARIO " + name + "   " + probe.Duration.ToString("0.00", CultureInfo.InvariantCulture)
                           + " S   8 FRAMES", 8, 4, ts2, new Color32(255, 255, 255, 255), false);
            sheet.DrawText(GateLine(res), 8, 4 + 9 * ts2, hint, new Color32(200, 220, 255, 255), false);
            // footPos is in metres and is printed in millimetres, so 0.0012 shows as 1.20mm.
            sheet.DrawText(string.Format(CultureInfo.InvariantCulture,
                    "G6 worst {0:0.00}deg   60FPS step speed max {1:0} median {2:0} deg/s   foot {3:0.00}mm {4:0.00}deg",
                    res.g6Max, radiusRun.maxStepSpeed, radiusRun.medianStepSpeed,
                    res.footPos * 1000f, res.footRot),
                8, 4 + 9 * ts2 + 9 * hint, hint, new Color32(200, 220, 255, 255), false);
            // Written only when images are enabled; SaveImage records the file or an error and
            // sets labFailed.
            SaveImage(sheet, "scn_" + name + ".png", res);
        }

        /// <summary>One full simulation of a scripted run at the given rate, collecting
        /// the run statistics. Leaves the input installed afterwards.</summary>
        private RunStats SimulateScenario(ScriptedRigInput input, int fps, bool trackRadius)
        {
            // Same reset order as the other passes, so every rate starts from an identical rider
            // state.
            rig.ForcePose(null);
            rig.ResetState();
            rig.SetInputSource(input);
            float dt = 1f / fps;
            // Steps run from 0 to lastStep inclusive, so a 2.00 s scenario at 60 fps advances 121
            // times.
            int lastStep = Mathf.RoundToInt(input.Duration * fps);
            // Measurement stride per 30 Hz sample: 2 at 60 fps, 4 at 120 fps.
            int measureStride = fps / 30;
            // Pose samples are kept at 30 Hz whatever the rate, which lets CompareFps match sample
            // s across runs; 2.00 s gives 61 samples.
            int boneSamples = Mathf.RoundToInt(input.Duration * 30f) + 1;
            RunStats st = NewStats(fps, boneSamples);
            st.trackRadius = trackRadius;
            st.traceOn = trace;
            BeginRun("scenario " + input.Name + " @" + fps);
            for (int k = 0; k <= lastStep; k++)
            {
                StepOnce(input, dt);
                Observe(st, k, dt, measureStride, 0f);
            }
            return st;
        }

        /// <summary>The dedicated capture simulation: advances exactly like a
        /// measurement run, stops at each capture step, renders from the rider's own
        /// state, and carries on.</summary>
        private IEnumerator CapturePass(ScriptedRigInput input, Capture cap)
        {
            // Repeats the measurement reset so the captured frames follow the same trajectory as
            // the 60 fps run.
            rig.ForcePose(null);
            rig.ResetState();
            rig.SetInputSource(input);
            const float dt = 1f / 60f;
            int lastStep = Mathf.RoundToInt(input.Duration * 60f);
            BeginRun("capture " + input.Name);
            for (int k = 0; k <= lastStep; k++)
            {
                StepOnce(input, dt);
                // Indices are consumed in order through cap.next; a step matches only the next
                // pending capture index.
                if (cap.next < cap.indices.Length && k == cap.indices[cap.next])
                {
                    // Yielding before the render gives the engine a frame with the rider already
                    // at step k.
                    yield return null;
                    CaptureFrame(input, cap, k, dt);
                    cap.next++;
                    QuietOtherThreads();
                }
            }
        }

        /// <summary>Renders one thumbnail from live rider state, no access to any rig internal.
        /// The framing radius is fixed for the whole run; the orbit direction is up-biased,
        /// sits behind the travel, and always has the board's own side axis on the same side
        /// of the screen for all frames - a toe stays a toe.</summary>
        private void CaptureFrame(ScriptedRigInput input, Capture cap, int k, float dt)
        {
            // Framing needs live bounds; without them the capture cannot be placed, so this
            // throws.
            if (!LabStudio.MeasureBounds(rig.CharacterRoot, rig.BoardRoot, out Bounds bounds))
                throw new InvalidOperationException("cannot measure the rider bounds for framing");
            RigInput last = input.Last;
            // Travel comes from horizontal velocity when its speed is at least 1, otherwise from
            // the heading, and as a last resort from the previous frame's direction.
            Vector3 travel = Flat(last.velocity);
            if (travel.magnitude < 1f) travel = Flat(last.heading);
            if (travel.magnitude < 0.1f) travel = cap.lastTravel;
            travel.Normalize();
            cap.lastTravel = travel;
            BoardAxes(out Vector3 toe, out _);
            // The toe side of the first captured frame becomes the reference for the whole sheet.
            if (!cap.hasRef)
            {
                cap.toeRef = toe;
                cap.hasRef = true;
            }
            Vector3 side = Vector3.Cross(Vector3.up, travel);
            // The camera side flips to whichever side the reference toe axis points to, so toe and
            // heel stay on the same screen side in every frame.
            if (Vector3.Dot(side, cap.toeRef) < 0f) side = -side;
            // Camera offset: behind the travel by 0.75, to the toe side by 0.65 and up by 0.45,
            // before the studio scales it.
            Vector3 offset = -travel * 0.75f + side * 0.65f + Vector3.up * 0.45f;
            cap.cells[cap.next] = studio.RenderView(bounds.center, cap.radius, offset);
            cap.labels[cap.next] = string.Format(CultureInfo.InvariantCulture,
                "T={0:0.00}S {1}", k * dt, last.state.ToString().ToUpperInvariant());
        }

        /// <summary>Fills the pairwise fps comparison fields of a result.</summary>
        private void CompareFps(ItemResult r)
        {
            // g6Max and g6Where are rebuilt from scratch on each call.
            r.g6Max = 0f;
            r.g6Where = "";
            // Runs store samples as consecutive blocks of count quaternions per 30 Hz sample, so
            // index s * count + b is bone b at sample s.
            int count = bones.Length;        // compare the rig's own canonical bones across rates
            float[] perBone = new float[count];
            float[] perTime = new float[count];
            // Every pair of runs is compared, so three rates give three pairs; perBone keeps each
            // bone's worst angle across all pairs.
            for (int i = 0; i < r.runs.Count; i++)
                for (int j = i + 1; j < r.runs.Count; j++)
                {
                    Quaternion[] a = r.runs[i].samples, c = r.runs[j].samples;
                    if (a == null || c == null) continue;
                    // Runs of different length are compared only over their common samples.
                    int n = Mathf.Min(a.Length, c.Length) / count;   // pose samples
                    for (int s = 0; s < n; s++)
                        for (int b = 0; b < count; b++)
                        {
                            float ang = Quaternion.Angle(a[s * count + b], c[s * count + b]);
                            if (ang > perBone[b])
                            {
                                perBone[b] = ang;
                                perTime[b] = s / 30f;
                            }
                            // A NaN angle is stored as g6Max and then fails the <= 2 check in
                            // Evaluate, so a NaN pose fails gate 6.
                            if (ang > r.g6Max || float.IsNaN(ang))
                            {
                                r.g6Max = ang;
                                r.g6Where = string.Format(CultureInfo.InvariantCulture,
                                    "{0} vs {1} fps at t={2:0.000}s bone {3}",
                                    r.runs[i].fps, r.runs[j].fps, s / 30f, boneNames[b]);
                            }
                        }
                }
            // Also record the four bones with the largest difference and when it occurred.
            List<int> order = new List<int>();
            for (int b = 0; b < count; b++) order.Add(b);
            // Sorted descending by worst angle; the first four bones are appended to g6Where as
            // name angle@time.
            order.Sort((x, y) => perBone[y].CompareTo(perBone[x]));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Mathf.Min(4, count); i++)
            {
                sb.Append(i == 0 ? "; top: " : ", ").Append(boneNames[order[i]]).Append(' ')
                  .Append(perBone[order[i]].ToString("0.00", CultureInfo.InvariantCulture)).Append("@")
                  .Append(perTime[order[i]].ToString("0.000", CultureInfo.InvariantCulture));
            }
            r.g6Where += sb.ToString();
        }

        // -- Hard gates 1-6 ---------------------------------------------------

        private static Gate LE(float v, float limit)
        {
            return v <= limit ? Gate.Pass : Gate.Fail;
        }

        /// <summary>
        /// Combines all runs of an item and sets gates 1-6; gate 8 is set separately by
        /// EvaluateForm.
        /// </summary>
        private void Evaluate(ItemResult r)
        {
            // A missing item or one without runs is not graded: G1-G5 become NotMeasured and G6
            // N/A.
            if (r.missing || r.runs.Count == 0)
            {
                r.g1 = r.g2 = r.g3 = r.g4 = r.g5 = Gate.NotMeasured;
                r.g6 = Gate.NA;
                return;
            }
            bool nanSeen = false, badQuatSeen = false, continuityOk = true;
            // Each aggregate keeps the worst case across runs: largest for foot errors, reach,
            // grab and speeds, smallest for knee angles and head clearances.
            foreach (RunStats st in r.runs)
            {
                if (st.footPos > r.footPos) r.footPos = st.footPos;
                if (st.footRot > r.footRot) r.footRot = st.footRot;
                if (st.minKnee < r.minKnee) r.minKnee = st.minKnee;
                if (st.settledKnee < r.settledKnee) r.settledKnee = st.settledKnee;
                if (st.headPlaneMin < r.headPlaneMin) r.headPlaneMin = st.headPlaneMin;
                if (st.headOverShoulderMin < r.headOverShoulderMin) r.headOverShoulderMin = st.headOverShoulderMin;
                if (st.maxReach > r.maxReach) r.maxReach = st.maxReach;
                if (st.maxGrab > r.maxGrab) r.maxGrab = st.maxGrab;
                if (st.ownMaxSpeed > r.ownMaxSpeed) r.ownMaxSpeed = st.ownMaxSpeed;
                if (st.rigMaxSpeed > r.rigMaxSpeed) r.rigMaxSpeed = st.rigMaxSpeed;
                r.grabSamples += st.grabSamples;
                nanSeen |= st.nan;
                badQuatSeen |= st.badQuat;
                // Gate 4 passes only if every run passed its own continuity check.
                continuityOk &= st.g4;
            }
            r.g1 = (r.footPos <= FootPosLimit && r.footRot <= 0.5f) ? Gate.Pass : Gate.Fail;
            // Leg reach limit comes from the pose library's tuning when present, otherwise 0.985;
            // a 0.0001 tolerance absorbs rounding at the limit.
            float legDist = lib != null && lib.tuning != null ? lib.tuning.maxLegReach : 0.985f;
            r.g2 = (r.minKnee >= 5f && r.maxReach <= legDist + 0.0001f) ? Gate.Pass : Gate.Fail;
            bool grabScenario = r.name.StartsWith("Grab_", StringComparison.Ordinal)
                || r.name == "spin360_indy" || r.name == "spin360_flat_grab"
                || r.name == "spin_max" || r.name == "air_indy_tailbone";
            // Gate 3 is graded only when grab samples exist; a grab scenario with none is
            // NotMeasured, and any other scenario is N/A.
            if (r.grabSamples > 0)
                r.g3 = LE(r.maxGrab, GrabLimit);
            else
                r.g3 = grabScenario ? Gate.NotMeasured : Gate.NA;
            r.g4 = continuityOk ? Gate.Pass : Gate.Fail;
            r.g5 = (!nanSeen && !badQuatSeen) ? Gate.Pass : Gate.Fail;
            // Pose holds have no rate comparison, so gate 6 is N/A for them; for scenarios the
            // worst cross-rate angle must be at most 2 degrees.
            r.g6 = r.isPose ? Gate.NA : (r.g6Max <= 2f) ? Gate.Pass : Gate.Fail;
            // No samples in the first run means CompareFps had nothing to compare, so a Pass or
            // Fail set just above is replaced with NotMeasured.
            if (!r.isPose && r.runs[0].samples == null) r.g6 = Gate.NotMeasured;
        }

        /// <summary>Gate 8 (manual): posture checks from the settled metrics of a pose hold.</summary>
        private void EvaluateForm(ItemResult r, RiderPose pose)
        {
            // Torso fold is the pose's pelvis pitch plus chest pitch, for example 20 plus 35 gives
            // 55 degrees.
            r.torsoFold = pose.pelvisPitch + pose.chestPitch;
            string basis = string.Format(CultureInfo.InvariantCulture,
                "settled knee {0:0.0} deg, head {1:0.000} m from the board plane, torso fold {2:0} deg, head {3:0.000} m above the shoulder line",
                r.settledKnee, r.headPlaneMin, r.torsoFold, r.headOverShoulderMin);
            if (r.name == "Air_Neutral")
            {
                r.g8 = r.settledKnee >= AirKneeMin ? Gate.Pass : Gate.Fail;
                r.g8Note = basis + string.Format(CultureInfo.InvariantCulture,
                    " (needs knee >= {0:0})", AirKneeMin);
                return;
            }
            if (r.name == "Pop_Extend")
            {
                // Pop_Extend is judged against the Ride_Neutral pose result already in results, so
                // it needs that pose to have run first.
                ItemResult neutral = results.Find(x => x.isPose && x.name == "Ride_Neutral" && !x.missing && x.runs.Count > 0);
                if (neutral == null)
                {
                    r.g8 = Gate.NotMeasured;
                    r.g8Note = basis + " (Ride_Neutral not run)";
                    return;
                }
                // Example: a Ride_Neutral settled knee of 40.0 requires Pop_Extend to settle at
                // 32.0 or less.
                r.g8 = r.settledKnee <= neutral.settledKnee - 8f ? Gate.Pass : Gate.Fail;
                r.g8Note = basis + string.Format(CultureInfo.InvariantCulture,
                    " (needs knee <= Ride_Neutral {0:0.0} - {1:0})", neutral.settledKnee, 8f);
                return;
            }
            // Grabs in FoldGrabs need a limited fold, the head at least 0.6 m from the board plane
            // and above the shoulder line; Grab_Method below skips the fold check.
            if (Array.IndexOf(FoldGrabs, r.name) >= 0)
            {
                r.g8 = (r.torsoFold <= GrabFoldMax && r.headPlaneMin >= 0.6f && r.headOverShoulderMin > 0f)
                    ? Gate.Pass : Gate.Fail;
                r.g8Note = basis + string.Format(CultureInfo.InvariantCulture,
                    " (needs fold <= {0:0}, head >= {1:0.00} m, head above the shoulder line)",
                    GrabFoldMax, 0.6f);
                return;
            }
            if (r.name == "Grab_Method")
            {
                r.g8 = (r.headPlaneMin >= 0.6f && r.headOverShoulderMin > 0f) ? Gate.Pass : Gate.Fail;
                r.g8Note = basis + string.Format(CultureInfo.InvariantCulture,
                    " (needs head >= {0:0.00} m, head above the shoulder line)", 0.6f);
                return;
            }
            // Every other pose is judged by eye only, so gate 8 is N/A with the metrics kept as a
            // note.
            r.g8 = Gate.NA;
            r.g8Note = basis + " (by eye only)";
        }

        private void CheckAlive(RunStats st)
        {
            // Less than 0.01 of movement over the whole first run counts as a skeleton that was
            // never driven; rigDead keeps the error from repeating for later scenarios.
            if (st.maxMoved < 0.01f && !rigDead)
            {
                rigDead = true;
                errors.Add("no canonical bone ever left its rest rotation: the rig's Simulate does not drive the skeleton (not bound, or a no-op); gate numbers below are not meaningful");
            }
        }

        /// <summary>
        /// Long gate labels; anything other than Pass, Fail or NotMeasured prints as N/A.
        /// </summary>
        private static string GateText(Gate g)
        {
            switch (g)
            {
                case Gate.Pass: return "PASS";
                case Gate.Fail: return "FAIL";
                case Gate.NotMeasured: return "NOT MEASURED";
                default: return "N/A";
            }
        }

        private static string GateShort(Gate g)
        {
            switch (g)
            {
                case Gate.Pass: return "OK";
                case Gate.Fail: return "FAIL";
                case Gate.NotMeasured: return "N/M";
                default: return "-";
            }
        }

        /// <summary>
        /// Compact gate summary used for the second sheet header line; gate 7 is not part of it.
        /// </summary>
        private static string GateLine(ItemResult r)
        {
            return "G1 " + GateShort(r.g1)
                + "  G2 " + GateShort(r.g2)
                + "  G3 " + GateShort(r.g3)
                + "  G4 " + GateShort(r.g4)
                + "  G5 " + GateShort(r.g5)
                + "  G6 " + GateShort(r.g6)
                + "  G8m " + GateShort(r.g8);
        }

        /// <summary>
        /// N/A counts as passing; NotMeasured does not.
        /// </summary>
        private static bool Passed(Gate g)
        {
            return g == Gate.Pass || g == Gate.NA;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        /// <summary>
        /// Gives horizontal toe and nose directions of the board; with no board, or a near-vertical
        /// axis (horizontal length 0.2 or less), world right and forward are used.
        /// </summary>
        private void BoardAxes(out Vector3 toe, out Vector3 nose)
        {
            toe = Vector3.right;
            nose = Vector3.forward;
            Transform board = rig.BoardRoot;
            if (board == null) return;
            Vector3 side = Flat(board.right), fwd = Flat(board.forward);
            if (side.sqrMagnitude > 0.04f) toe = side.normalized;
            // When the board's forward is near vertical, nose is derived from the toe axis so the
            // pair stays perpendicular.
            nose = fwd.sqrMagnitude > 0.04f ? fwd.normalized : Vector3.Cross(toe, Vector3.up).normalized;
        }

        // -- Sheet drawing ----------------------------------------------------

        private static int HeaderHeight(int ts, int ts2)
        {
            return 9 * ts + 18 * ts2 + WarmupSteps;
        }

        /// <summary>
        /// Draws 2-pixel lines on every cell edge, including the outer border; the last line is
        /// pulled back inside the image so it is not clipped.
        /// </summary>
        private static void DrawGrid(LabImage img, int cell, int hdr, int cols, int rows)
        {
            Color32 c = new Color32(WarmupSteps, 11, 14, 255);
            for (int i = 0; i <= cols; i++)
                img.FillRect(Mathf.Min(i * cell, img.Width - 2), hdr, 2, rows * cell, c, 1f);
            for (int j = 0; j <= rows; j++)
                img.FillRect(0, Mathf.Min(hdr + j * cell, img.Height - 2), cols * cell, 2, c, 1f);
        }

        /// <summary>
        /// Turns a scenario name into a file-name part by replacing every character other than
        /// letters, digits, '_' and '-' with '_', so "air/indy 2" becomes "air_indy_2".
        /// </summary>
        private static string Sanitize(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char ch in s)
                b.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
            return b.ToString();
        }

        /// <summary>
        /// A failed write is an error and marks the lab as failed; only written files are listed
        /// and linked from the result.
        /// </summary>
        private void SaveImage(LabImage img, string fileName, ItemResult res)
        {
            string path = Path.Combine(outDir, fileName);
            if (img.Save(path, out string err))
            {
                files.Add(fileName);
                res.image = fileName;
            }
            else
            {
                errors.Add("could not write " + fileName + ": " + err);
                labFailed = true;
            }
            // Records which render route the studio last used, whether or not the save worked.
            renderPath = studio.UsedRenderRequest ? "RenderPipeline.SubmitRenderRequest" : "Camera.Render";
        }

        private static string Trim(string s, int max)
        {
            // The cut text can be up to three characters longer than max because of the appended
            // "...".
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        /// <summary>Silhouette mask mode and frame stride per scenario; scenarios
        /// without masks get <c>MaskMode.None</c>.</summary>
        private static MaskMode MaskModeFor(string name, out int stride)
        {
            switch (name)
            {
                case "glide":
                case "pop_air_land":
                case "head_sweep":
                    stride = 6;
                    return MaskMode.Chase;
                case "carve_sweep_v2":
                    stride = 6;
                    return MaskMode.Chase;
                case "s_turns":
                    stride = 2;
                    return MaskMode.Chase;
                case "crouch_sweep":
                    stride = 8;
                    return MaskMode.Side;
                default:
                    stride = 1;
                    return MaskMode.None;
            }
        }

        /// <summary>One dedicated 120 Hz pass per scenario feeding the probe layer.
        /// Measurement is suspended during the pass and restored even on a failure.</summary>
        private IEnumerator ProbePass(string name, ItemResult res)
        {
            // A fresh input so the probe pass replays the script from its start at 120 Hz.
            ScriptedRigInput input = ScriptedRigInput.Scenario(name, StudioOrigin);
            if (input == null) yield break;
            rig.ForcePose(null);
            rig.ResetState();
            rig.SetInputSource(input);
            float dt = 1f / 120f;
            int lastStep = Mathf.RoundToInt(input.Duration * 120f);
            MaskMode mode = MaskModeFor(name, out int stride);
            // The probe run is sized for lastStep + 1 samples, one per step including step 0.
            ProbeRun pr = probes.BeginRun(name, dt, lastStep + 1, mode, stride);
            // Measurement is switched off so the probe steps leave the scenario's gathered stats
            // untouched; the finally restores it even when a step throws.
            measuring = false;
            try
            {
                BeginRun("probe " + name);
                for (int k = 0; k <= lastStep; k++)
                {
                    StepOnce(input, dt);
                    probes.Record(input.Last, k);
                    // Yields a frame now and then: with masks, at every eighth strided step
                    // (stride 6 gives k = 42, 90, 138); without masks, every 240 steps, about
                    // every two seconds at 120 Hz.
                    bool take = mode != MaskMode.None ? k % stride == 0 && (k / stride) % 8 == 7 : k % 240 == 239;
                    if (take) yield return null;
                }
            }
            finally
            {
                measuring = true;
            }
            // Analysis runs only after the loop completes; an exception above leaves res.form
            // unset.
            res.form = probes.Analyse(pr, input, lib != null ? lib.tuning : null);
            if (probeDump) WriteProbeDump(name, pr);
            // A mask scenario with no masks gets a note listing the silhouette layer's reasons, or
            // that no renderer was found.
            if (mode != MaskMode.None && !probes.MasksReady)
                res.form.notes.Add("silhouette masks unavailable: "
                                   + (probes.Silhouette != null && probes.Silhouette.Notes.Count > 0
                                       ? string.Join("; ", new List<string>(probes.Silhouette.Notes).ToArray())
                                       : "no renderer found"));
            if (mode != MaskMode.None && probes.MasksReady && pr.masks.Count == 0)
                res.form.notes.Add("no silhouette frame was recorded");
        }

        /// <summary>Top-level iterator guard. C# 7 iterators cannot have catch blocks
        /// (CS1626), so an inner pass failure is recorded as a note on the run and the
        /// enclosing main pass continues - a probe miss never blocks measurement.</summary>
        private IEnumerator SoftGuard(string what, IEnumerator inner)
        {
            // The try covers only MoveNext and Current, since a yield return cannot sit inside a
            // try that has a catch; the value is yielded after leaving it.
            while (true)
            {
                object next;
                try
                {
                    if (!inner.MoveNext()) yield break;
                    next = inner.Current;
                }
                catch (Exception e)
                {
                    // The failure goes to notes and ends this guard, so the caller's loop ends
                    // normally and its coroutine goes on.
                    notes.Add(what + " failed: " + e.Message);
                    yield break;
                }
                yield return next;
            }
        }

        private void WriteProbeDump(string name, ProbeRun pr)
        {
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Column names come from the int constants of ProbeCh by reflection; when two
                // constants share an index the first found keeps it, and unnamed indices show as c
                // plus the index.
                string[] byIndex = new string[69];
                foreach (FieldInfo f in typeof(ProbeCh).GetFields())
                    if (f.IsLiteral && f.FieldType == typeof(int))
                    {
                        int i = (int)f.GetRawConstantValue();
                        if (i >= 0 && i < byIndex.Length && byIndex[i] == null) byIndex[i] = f.Name;
                    }
                StringBuilder sb = new StringBuilder(64 * 1024);
                for (int c = 0; c < 69; c++)
                {
                    if (c > 0) sb.Append(',');
                    sb.Append(byIndex[c] ?? ("c" + c));
                }
                sb.Append('\n');
                // One CSV row per recorded step, up to pr.count, values with at most four decimals
                // in invariant culture.
                for (int i = 0; i < pr.count; i++)
                {
                    for (int c = 0; c < 69; c++)
                    {
                        if (c > 0) sb.Append(',');
                        sb.Append(pr.ch[c][i].ToString("0.####", inv));
                    }
                    sb.Append('\n');
                }
                File.WriteAllText(Path.Combine(outDir, "probe_" + Sanitize(name) + ".csv"), sb.ToString());
                if (pr.masks.Count > 0)
                {
                    StringBuilder sm = new StringBuilder(4096);
                    // Mask rows hold step, time and eleven values in the order of this header.
                    sm.Append("step,time,MittenL,MittenR,LensOffset,Waist,Yoke,Hem,Dread,BootMinH,KneeVis,KneeBone,HeadYaw\n");
                    foreach (MaskFrame mf in pr.masks)
                    {
                        sm.Append(mf.step).Append(',').Append(mf.time.ToString("0.####", inv));
                        for (int v = 0; v < 11; v++) sm.Append(',').Append(mf.v[v].ToString("0.####", inv));
                        sm.Append('\n');
                    }
                    File.WriteAllText(Path.Combine(outDir, "masks_" + Sanitize(name) + ".csv"), sm.ToString());
                }
            }
            catch (Exception e) { notes.Add("probe dump for " + name + " not written: " + e.Message); }
        }

        /// <summary>
        /// The header has six fixed columns plus one per bone; traceBones remembers that bone count
        /// so every row matches the header width.
        /// </summary>
        private StringBuilder NewTrace()
        {
            StringBuilder sb = new StringBuilder(64 * 1024);
            sb.Append("fps,step,t,peak_deg_s,peak_bone,rig_peak_deg_s");
            for (int b = 0; b < boneNames.Length; b++) sb.Append(',').Append(boneNames[b]);
            sb.Append('\n');
            traceBones = boneNames.Length;
            return sb;
        }

        private void TraceRow(RunStats st, int k, float dt, float stepMax, int stepArg, float rigPeak)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // stepMax is a per-step angle, so dividing by dt gives deg/s: 0.5 deg in a 1/60 s step
            // is 30.0. A negative stepArg leaves the bone column empty.
            traceSb.Append(st.fps).Append(',').Append(k).Append(',').Append((k * dt).ToString("0.0000", inv)).Append(',')
                   .Append((stepMax / dt).ToString("0.0", inv)).Append(',').Append(stepArg >= 0 ? boneNames[stepArg] : "").Append(',')
                   .Append(rigPeak.ToString("0.0", inv));
            for (int b = 0; b < traceBones && b < st.spdCur.Length; b++) traceSb.Append(',').Append(st.spdCur[b].ToString("0.0", inv));
            traceSb.Append('\n');
        }

        private void WriteTrace(string name)
        {
            try
            {
                string f = "trace_" + Sanitize(name) + ".csv";
                // A written trace is listed with the output files; a failed one only adds a note.
                File.WriteAllText(Path.Combine(outDir, f), traceSb.ToString());
                files.Add(f);
            }
            catch (Exception e) { notes.Add("trace for " + name + " not written: " + e.Message); }
            // Cleared even on failure, so no later scenario appends to this trace.
            traceSb = null;
        }

        /// <summary>Probe self-test on four held poses: each pose is held for one second
        /// and the probe layer checks itself on the settled rider. Every result line goes
        /// to the self-test report.</summary>
        private void RunSelfTest()
        {
            // Fails by default; it becomes true only if at least one pose ran and every run pose
            // passed.
            selfTestPass = false;
            if (probes == null || !probes.Valid)
            {
                selfTestLines.Add("probe layer not valid: " + (probes != null ? probes.Note : "not created"));
                return;
            }
            string[] poses = { "Ride_Neutral", "Carve_Toe", "Carve_Heel", "Air_Neutral" };
            bool all = true;
            int posesRun = 0;
            // Self-test steps must not feed scenario stats; measuring and the forced pose are
            // restored in finally.
            measuring = false;
            try
            {
                foreach (string nm in poses)
                {
                    RiderPose p = lib.Find(nm);
                    // A missing pose is skipped and logged, and does not fail the test by itself.
                    if (p == null) { selfTestLines.Add(nm + ": pose missing, skipped"); continue; }
                    RigState state = ParseState(p.labState);
                    PoseHold(nm, state, out float edge, out float countered, out float steepness, out float steer);
                    ScriptedRigInput input = ScriptedRigInput.Hold(nm, state,
                        edge, countered, steepness, steer, false, 0, StudioOrigin, PoseSeconds);
                    // Order matters: clear the forced pose, reset state, then force this pose and
                    // install its hold input.
                    rig.ForcePose(null);
                    rig.ResetState();
                    rig.ForcePose(nm);
                    rig.SetInputSource(input);
                    BeginRun("self-test " + nm);
                    // PoseFps steps of 1/PoseFps each make one simulated second.
                    for (int i = 0; i < PoseFps; i++) StepOnce(input, 1f / PoseFps);
                    bool ok = probes.SelfTest(input.Last, out List<string> lines);
                    selfTestLines.Add(nm + ": " + (ok ? "PASS" : "FAIL"));
                    foreach (string ln in lines) selfTestLines.Add("    " + ln);
                    all &= ok;
                    posesRun++;
                }
            }
            finally
            {
                measuring = true;
                rig.ForcePose(null);
            }
            selfTestPass = all && posesRun > 0;
        }

        /// <summary>Self-test run: report.txt and metrics.json from the exit code,
        /// no images, no trace and no probe CSVs.</summary>
        private void FinishSelfTest()
        {
            // Exit codes: 3 for no rig, which takes precedence; 4 for a lab failure; 0 for a
            // passing self-test; 2 for a failing one.
            int code = noRig ? 3
                : (labFailed ? 4 : (selfTestPass ? 0 : 2));
            StringBuilder v = new StringBuilder();
            v.AppendLine("RIG LAB PROBE SELF-TEST");
            v.AppendLine("generated      " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            v.AppendLine("unity          " + Application.unityVersion + "  " + Application.platform);
            v.AppendLine("arguments      " + string.Join(" ", args));
            v.AppendLine("output         " + outDir);
            v.AppendLine();
            if (noRig) v.AppendLine("RESULT: NO RIG. " + noRigReason);
            else
            {
                v.AppendLine("RESULT: " + (selfTestPass ? "PASS" : "FAIL")
                             + "   exit code " + code);
                v.AppendLine("Injected into a posed rider (Ride_Neutral, Carve_Toe, Carve_Heel, Air_Neutral): the hips moved 1.00 cm along F.up, F.right and F.forward in turn, and");
                v.AppendLine("each knee bent by 5.00 deg about the normal of its thigh-shank plane. The probes must report both within 10 percent (0.1 cm, 0.5 deg).");
                v.AppendLine();
                foreach (string l in selfTestLines) v.AppendLine(l);
            }
            v.AppendLine();
            AppendLists(v);
            // Each output file is written in its own try, so a failed report.txt still lets
            // metrics.json be written.
            try
            {
                File.WriteAllText(Path.Combine(outDir, "report.txt"), v.ToString());
            }
            catch (Exception e) { Debug.LogError("[RigLab] cannot write report.txt: " + e.Message); }
            try
            {
                StringBuilder j = new StringBuilder();
                j.Append("{\n  \"version\": 3,\n  \"selfTest\": true,\n  \"exitCode\": ").Append(code).Append(",\n  \"pass\": ")
                 .Append(selfTestPass && code == 0 ? "true" : "false")
                 .Append(",\n  \"lines\": [");
                for (int i = 0; i < selfTestLines.Count; i++) j.Append(i > 0 ? ", " : "").Append(Str(selfTestLines[i]));
                j.Append("]\n}\n");
                File.WriteAllText(Path.Combine(outDir, "metrics.json"), j.ToString());
            }
            catch (Exception e) { Debug.LogError("[RigLab] cannot write metrics.json: " + e.Message); }
            Debug.Log("[RigLab] self-test " + (selfTestPass ? "passed" : "FAILED")
                      + ", exit code " + code + ", output " + outDir);
            // The studio is disposed before the quit call that hands the exit code back to the
            // caller.
            if (studio != null) studio.Dispose();
            Application.Quit(code);
        }

        /// <summary>A scenario item by name, for a pairwise cross-gate comparison. Returns null
        /// when the scenario was not run or is missing.</summary>
        private ItemResult FindScenario(string name)
        {
            // Only scenario items count, never pose holds, and the first matching entry in results
            // wins.
            return results.Find(x => !x.isPose && x.name == name && !x.missing);
        }

        /// <summary>A scalar the probe layer reported by name, NaN when absent.</summary>
        private static float Scalar(ItemResult r, string key)
        {
            // NaN covers a missing result, a missing probe form and an absent key alike, so
            // callers must test with float.IsNaN.
            return r != null && r.form != null && r.form.scalars.TryGetValue(key, out float v) ? v : float.NaN;
        }
    }
}
