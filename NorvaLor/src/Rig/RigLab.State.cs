/*
 * Holds the lab's report state: result lists, garment and hood bookkeeping, and the nested record
 * types that runs fill. Helpers turn sampled series into lags, traces and swing spans. The hood
 * path needs SetUpHood to succeed before anything else, because it sets gHood and the chest, neck
 * and head bones. HoodRun then steps the rig and adds one HoodSample per step, and HoodHeight
 * reads the hood vertices live or at rest. BuildJson writes results, the cost figures, garment
 * results, form rows, notes, errors and files into metrics.json text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace NorvaLor.Rig
{
    // The lab's own state and records: the lists the report is built from, the garment and hood
    // bookkeeping, the series the gates read, the hood measurements and metrics.json.
    public sealed partial class RigLab : MonoBehaviour
    {
        /// <summary>
        /// The invariant culture prints decimals with a period whatever the machine's locale, so
        /// the report and JSON numbers parse the same everywhere.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // The studio sits away from the course, so nothing of the scene stands in its frame.
        private static readonly Vector3 StudioOrigin = new Vector3(0f, 0f, -500f);
        /// <summary>
        /// The third rate is twice PoseFps.
        /// </summary>
        private static readonly int[] ScenarioFps = { 30, 60, PoseFps * 2 };
        private static readonly string[] ReelScenarios = { "kicker", "land_flat_4ms", "s_turns", "steady_wind" };
        private static readonly string[] FoldGrabs = { "Grab_Indy", "Grab_Mute", "Grab_Melon", "Grab_Stalefish", "Grab_Tail", "Grab_Nose" };

        /// <summary>
        /// HoodRun saves this flag, clears it for its own run and puts the saved value back
        /// afterwards.
        /// </summary>
        private bool measuring = true;
        private int labSize = 2048;
        private int superSample = 1;
        private string noRigReason = "";
        private string runName = "";
        private string renderPath = "not rendered";
        private string costMaxWhere = "-";
        private string allocDetail = "", allocWhere = "-";
        private int headBone = -1, upperArmL = -1, upperArmR = -1;
        private readonly List<string> notes = new List<string>();
        private readonly List<string> errors = new List<string>();
        private readonly List<string> files = new List<string>();
        private readonly List<string> allocLog = new List<string>();
        private readonly List<string> selfTestLines = new List<string>();
        private readonly List<string> infoFailures = new List<string>();
        private readonly List<ItemResult> results = new List<ItemResult>();
        private readonly List<FormRow> formSummary = new List<FormRow>();

        // ---- garment lab ----
        private readonly StringBuilder gReport = new StringBuilder();
        /// <summary>
        /// SetUpHood sets gHood to the index of the first chain whose kind is Hood, or leaves it at
        /// -1.
        /// </summary>
        private int gFront = -1, gBack = -1, gLeft = -1, gRight = -1, gLift = -1, gHood = -1;
        private readonly List<Transform> gBones = new List<Transform>();
        private readonly List<Transform> gParent = new List<Transform>();
        private readonly List<Vector3> gRestPos = new List<Vector3>();
        private readonly List<Quaternion> gRestRot = new List<Quaternion>();
        private readonly Dictionary<Transform, int> gIndex = new Dictionary<Transform, int>();
        private readonly List<GProbe> gProbes = new List<GProbe>();
        private readonly List<GResult> gResults = new List<GResult>();
        private readonly List<GTuning> gTunings = new List<GTuning>();
        private readonly List<string> gGateLines = new List<string>();
        private readonly List<int> gLegL = new List<int>();
        private readonly List<int> gLegR = new List<int>();
        /// <summary>
        /// Report text that SetUpHood overwrites with the chain it found or with what is missing.
        /// </summary>
        private string hoodSetup = "not set up";
        /// <summary>
        /// SetUpHood assigns the hood probe's own verts list here, so the two share one list rather
        /// than holding copies.
        /// </summary>
        private List<GVert> hoodVerts = new List<GVert>();

        // ------------------------------------------------------------------ records

        private sealed class Capture
        {
            public int[] indices;
            public float radius;
            public Color32[][] cells;
            public string[] labels;
            public int next;
            public Vector3 lastTravel = Vector3.forward, toeRef;
            public bool hasRef;
        }

        // One skinning influence of a cloth vertex: the bone, its garment index (-1 outside the
        // garment chains), the weight, and the vertex in the bone's bind space.
        private sealed class GInfl
        {
            public Transform bone;
            /// <summary>
            /// Indexes gRestWorld. With -1, HoodHeight uses the bone's live matrix even when it is
            /// asked for the rest pose.
            /// </summary>
            public int g;
            public float w;
            public Vector3 pb;
        }

        private sealed class GVert
        {
            /// <summary>
            /// HoodHeight forms the vertex as the sum of weight times transformed bind point over
            /// these influences, so the weights must add up to one for the result to be a true
            /// position.
            /// </summary>
            public GInfl[] infl;
            public float y;
            public float chainW;
        }

        private sealed class GProbe
        {
            public string chain;
            public GarmentKind kind;
            public int view;
            public readonly List<GVert> verts = new List<GVert>();
        }

        private sealed class GTuning
        {
            public string name = "shipped";
            public string path;
            public GarmentPresetFile file;
        }

        private sealed class GResult
        {
            public string name = "";
            public int pass, total;
            /// <summary>
            /// BuildJson multiplies floatApex, slamLowest, back15, pp15 and swayPeak by 100 under
            /// keys ending in Cm, so these hold metres; swayLag goes out unscaled as swayLagMs.
            /// </summary>
            public float floatApex, float03, liftMax, travelPos, travelNeg, frameRms;
            public float slamMin, slamLowest, slamPastTravel, slamRebound, slamSettleAfterBody, bodyAbsorbed;
            public float back15, legL15, legR15, back9, frontShare;
            public float pp15, hz15, pp9, hz9;
            public float swayPeak, swayLag, swayCorr, swingAfter;
            public string swingAfterWhere = "", stir9 = "";
            public float stirMin9;
        }

        // One garment run sampled every step: time, the cloth readings, the body and the input.
        private sealed class GSeries
        {
            /// <summary>
            /// Trace finds an index from a time through IndexAt and reads x at that same index, so
            /// each list here has to line up with t sample for sample.
            /// </summary>
            public readonly List<float> t = new List<float>(), hemUp = new List<float>(), backOut = new List<float>(),
                frontShare = new List<float>(), outL = new List<float>(), outR = new List<float>(),
                legL = new List<float>(), legR = new List<float>(), outside = new List<float>(), sideSig = new List<float>(),
                lift = new List<float>(), rootY = new List<float>(), hipsY = new List<float>(), speed = new List<float>(),
                roll = new List<float>(), latAcc = new List<float>(), restDeg = new List<float>();
            public readonly List<string> outsideName = new List<string>();
            public readonly List<RigState> state = new List<RigState>();
            public readonly List<Vector3[]> pd = new List<Vector3[]>();
            public readonly List<float[]> su = new List<float[]>(), sv = new List<float[]>();
            public float maxRho;
            public string maxRhoWhere = "";
        }

        // The hood's first two bones, their swing (u, v) in degrees, and the chest tilt.
        private sealed class HSeries
        {
            /// <summary>
            /// HoodSample adds one entry to each list per step: u1 and v1 for the hood's first
            /// bone, u2 and v2 for its second (zeros when it has none), and tilt for the chest.
            /// </summary>
            public readonly List<float> u1 = new List<float>(), v1 = new List<float>(),
                u2 = new List<float>(), v2 = new List<float>(), tilt = new List<float>();

            /// <summary>Bone b's swing from rest at sample i, degrees.</summary>
            public float M(int i, int b)
            {
                // Returns NaN for an index outside the samples instead of throwing.
                if (i < 0 || i >= u1.Count) return float.NaN;
                // Any b other than 0 reads the second bone. Swing is the length of (u, v): for
                // example u 3 and v 4 give 5 degrees.
                return b == 0 ? Mathf.Sqrt(u1[i] * u1[i] + v1[i] * v1[i]) : Mathf.Sqrt(u2[i] * u2[i] + v2[i] * v2[i]);
            }

            /// <summary>Mean and range of both bones' u and v over [a, b).</summary>
            public string ARoot(int a, int b)
            {
                return "bone 1 u " + Span(u1, a, b) + " v " + Span(v1, a, b) + "; bone 2 u " + Span(u2, a, b) + " v " + Span(v2, a, b);
            }

            private static string Span(List<float> x, int a, int b)
            {
                // With two format sections every value shows its sign, and zero takes the first
                // section and prints as +0.00. A mean of 1.5 over a range of -0.25 to 3 prints as
                // "+1.50 [-0.25,+3.00]".
                return string.Format(Inv, "{0:+0.00;-0.00} [{1:+0.00;-0.00},{2:+0.00;-0.00}]", Mean(x, a, b), Min(x, a, b), Max(x, a, b));
            }
        }

        private sealed class RunStats
        {
            public int fps, frames, grabSamples, spikes, spdCount;
            public float footPos, footRot, maxReach, maxGrab, maxSolveMs, maxMoved, maxRadius;
            /// <summary>
            /// Minima start at float.MaxValue, so the first measured value always replaces them.
            /// </summary>
            public float minKnee = float.MaxValue, settledKnee = float.MaxValue;
            public float headPlaneMin = float.MaxValue, headOverShoulderMin = float.MaxValue;
            public double sumSolveMs;
            public bool nan, badQuat, hasPrev, g4, traceOn, trackRadius;
            public Quaternion[] prevLocal, samples;
            public float[] spdCur, spdPrev, spdPrev2;
            public float maxStepSpeed, medianStepSpeed, ownMaxSpeed, rigMaxSpeed, spikeWorst;
            public string fastestWhere = "-", spikeWhere = "-";
            public readonly List<float> stepSpeeds = new List<float>();
        }

        // One pose or scenario of the report: its runs, gates and form.
        private sealed class ItemResult
        {
            public string name = "", note = "", labState = "", caption = "", image = "", probeText = "";
            public bool isPose, missing, v12;
            public readonly List<RunStats> runs = new List<RunStats>();
            /// <summary>
            /// Each gate stays NotMeasured, and G8 stays NA, until a run sets it; BuildJson prints
            /// all of them through GateText, with g8 under the key G8m.
            /// </summary>
            public Gate g1 = Gate.NotMeasured, g2 = Gate.NotMeasured, g3 = Gate.NotMeasured, g4 = Gate.NotMeasured,
                g5 = Gate.NotMeasured, g6 = Gate.NotMeasured, g8 = Gate.NA;
            public float g6Max;
            public string g6Where = "", g8Note = "";
            /// <summary>
            /// BuildJson prints footPos times 1000 as millimetres and maxGrab times 100 as
            /// centimetres, so both hold metres.
            /// </summary>
            public float footPos, footRot, maxReach, maxGrab, ownMaxSpeed, rigMaxSpeed, torsoFold;
            public float minKnee = float.MaxValue, settledKnee = float.MaxValue;
            public float headPlaneMin = float.MaxValue, headOverShoulderMin = float.MaxValue;
            public int grabSamples;
            public FormBlock form;
            public float[] poseProbe;
        }

        // ------------------------------------------------------------------ garment helpers

        // World positions of every garment chain bone, chain by chain.
        private Vector3[] TipPositions()
        {
            var all = new List<Vector3>();
            // Bone positions go in chain order and then bone order, so a bone's index equals the
            // total bone count of the earlier chains plus its place in its own chain. Each call
            // builds a new array.
            for (int c = 0; c < gSprings.GarmentChainCount; c++)
            {
                gSprings.GetGarment(c, out SpringChains.GarmentView gv);
                foreach (Transform b in gv.bones) all.Add(b.position);
            }
            return all.ToArray();
        }

        /// <summary>Lag in ms of b behind a over [from, to) sampled at rate per second.</summary>
        private static float LagMs(List<float> a, List<float> b, int from, int to, float rate, out float corr)
        {
            // The end is inclusive and clipped to the shorter list. For counts 100 and 90 with to
            // 120, hi is 89. A negative from is raised to 0.
            int hi = Mathf.Min(Mathf.Min(a.Count, b.Count), to) - 1;
            // The factor of 1000 turns Lag's seconds into the milliseconds the summary promises,
            // and corr carries its correlation out.
            return FormAnalysis.Lag(a.ToArray(), b.ToArray(), Mathf.Max(0, from), hi, 1f / rate, 0.5f, out corr) * 1000f;
        }

        /// <summary>Values of x every `every` seconds over `span` seconds from index from, times scale.</summary>
        private static string Trace(GSeries s, List<float> x, int from, float every, float span, float scale)
        {
            var sb = new StringBuilder();
            from = Mathf.Clamp(from, 0, Mathf.Max(0, s.t.Count - 1));
            // An empty series or empty x gives " -". This check must come before s.t[from], which
            // would throw on an empty t.
            if (s.t.Count == 0 || x.Count == 0) return " -";
            float t0 = s.t[from];
            // The 1e-4 slack keeps float build-up from dropping the last step. Every 0.1 over a
            // span of 0.5 gives up to six values, t0 through t0 + 0.5.
            for (float t = t0; t <= t0 + span + 1e-4f; t += every)
            {
                int i = IndexAt(s, t);
                // Stops at the first time that maps outside x, so the trace is shorter than the
                // span when the run ends early.
                if (i < 0 || i >= x.Count) break;
                // Each value is scaled and printed signed to one decimal after a space: 0.034 at
                // scale 100 gives " +3.4".
                sb.Append(' ').Append((x[i] * scale).ToString("+0.0;-0.0", Inv));
            }
            return sb.ToString();
        }

        private static string HTrace(GSeries s, List<float> x, int from, float every, float span)
        {
            // The same trace with no scaling.
            return Trace(s, x, from, every, span, 1f);
        }

        /// <summary>The largest distance between two (u, v) samples in [a, b).</summary>
        private static float SwingPP(List<float> u, List<float> v, int a, int b)
        {
            // Compares every pair in the window, which is quadratic in its length. It keeps the
            // squared distance and takes one square root at the end, so (0, 0) and (3, 4) give 5.
            // Fewer than two samples give 0.
            float best = 0f;
            b = Mathf.Min(b, Mathf.Min(u.Count, v.Count));
            for (int i = Mathf.Max(0, a); i < b; i++)
                for (int k = i + 1; k < b; k++)
                    best = Mathf.Max(best, (u[i] - u[k]) * (u[i] - u[k]) + (v[i] - v[k]) * (v[i] - v[k]));
            return Mathf.Sqrt(best);
        }

        private static float MaxMag(HSeries s, int bone, int a, int b)
        {
            float best = 0f;
            // The loop stops at u1.Count, so M never returns NaN here; an empty window gives 0.
            for (int i = Mathf.Max(0, a); i < Mathf.Min(b, s.u1.Count); i++) best = Mathf.Max(best, s.M(i, bone));
            return best;
        }

        // ------------------------------------------------------------------ hood

        // Finds the hood chain, the bones its measurements hang off and the anorak vertices it
        // carries; hoodSetup says what was found or what is missing.
        private bool SetUpHood()
        {
            // Reset first so a failed search leaves -1 behind.
            gHood = -1;
            // With no gSprings the loop never runs and setup reports that there is no hood chain.
            // The first Hood chain wins.
            for (int c = 0; gSprings != null && c < gSprings.GarmentChainCount; c++)
            {
                gSprings.GetGarment(c, out SpringChains.GarmentView v);
                if (v.kind == GarmentKind.Hood) { gHood = c; break; }
            }
            if (gHood < 0) { hoodSetup = "no hood chain"; return false; }
            hUC = Bone("UpperChest"); hHead = Bone("Head"); hNeck = Bone("Neck");
            if (hUC == null || hHead == null || hNeck == null) { hoodSetup = "UpperChest, Neck or Head bone missing"; return false; }
            // Falls back to the rig's character root when no rider root is set.
            Transform root = riderRoot != null ? riderRoot : rig.CharacterRoot;
            // The root's right and up are stored in the upper chest's local frame, so
            // TransformDirection later gives them turned with the chest; HoodSample's tilt and
            // HoodHeight's up both read hUpLocal.
            hLatLocal = hUC.InverseTransformDirection(root.right);
            hUpLocal = hUC.InverseTransformDirection(root.up);
            // The head sphere's centre lies 0.09 m along the head's up, kept in head space; with
            // the 0.115 m radius it is the sphere that HoodHeight tests against.
            hHeadC = hHead.InverseTransformPoint(hHead.position + hHead.up * 0.09f);
            hHeadR = 0.115f;
            GProbe p = ProbeOf(gHood);
            // Without a probe the vertex list is empty, so HoodHeight returns 0 and writes nothing
            // to buf.
            hoodVerts = p != null ? p.verts : new List<GVert>();
            gSprings.GetGarment(gHood, out SpringChains.GarmentView view);
            hoodSetup = string.Format(Inv, "chain {0} on {1}, {2} bones, {3} anorak vertices", view.name,
                view.parent != null ? view.parent.name : "-", view.bones.Length, hoodVerts.Count);
            return true;
        }

        // Runs the input from a reset rig (a forced pose stays), sampling the garment and the hood
        // every step.
        private GSeries HoodRun(ScriptedRigInput input, int fps, HSeries hs)
        {
            rig.ResetState(); rig.SetInputSource(input);
            float dt = 1f / fps;
            // The loop runs while s <= steps, giving steps + 1 samples: 2 s at 60 fps gives 121
            // samples at times 0 to 2.0 s.
            int steps = Mathf.RoundToInt(input.Duration * fps);
            GSeries se = new GSeries();
            bool prev = measuring;
            measuring = false;
            BeginRun("hood " + input.Name + " @" + fps);
            for (int s = 0; s <= steps; s++)
            {
                StepOnce(input, dt);
                // The sample time is s * dt, so the first sample is taken after one step at time
                // 0.
                GSampleInto(se, s * dt, input.Last);
                HoodSample(hs);
            }
            measuring = prev;
            return se;
        }

        private void HoodSample(HSeries hs)
        {
            BoneSwings(out float[] su, out float[] sv);
            int off = 0;
            // BoneSwings returns every garment bone in one flat array, so the hood's first bone
            // sits after the bones of all earlier chains. Chains of 3 and 4 bones before it give
            // off 7.
            for (int c = 0; c < gHood; c++) { gSprings.GetGarment(c, out SpringChains.GarmentView v); off += v.state.count; }
            gSprings.GetGarment(gHood, out SpringChains.GarmentView h);
            // The second bone is read only when the hood has one and the arrays reach it;
            // otherwise zeros go in.
            bool two = h.state.count > 1 && off + 1 < su.Length;
            hs.u1.Add(off < su.Length ? su[off] : 0f); hs.v1.Add(off < sv.Length ? sv[off] : 0f);
            hs.u2.Add(two ? su[off + 1] : 0f); hs.v2.Add(two ? sv[off + 1] : 0f);
            // Tilt is the angle between the chest's carried up and world up.
            hs.tilt.Add(Vector3.Angle(hUC.TransformDirection(hUpLocal), Vector3.up));
        }

        /// <summary>
        /// The hood's highest vertex above the line of the upper back (the upper chest to the neck),
        /// along the chest's up, with the chain live or frozen at rest. buf gets two values per
        /// vertex: how far it reaches into the head sphere and into the neck cylinder.
        /// </summary>
        private float HoodHeight(bool live, float[] buf)
        {
            // Called before the loop reads gRestWorld for the frozen case.
            UpdateRestWorld();
            Vector3 up = hUC.TransformDirection(hUpLocal).normalized;
            Vector3 a = hUC.position, b = hNeck.position, head = hHead.TransformPoint(hHeadC);
            float best = 0f;
            for (int i = 0; i < hoodVerts.Count; i++)
            {
                Vector3 p = Vector3.zero;
                foreach (GInfl inf in hoodVerts[i].infl)
                {
                    if (inf.bone == null) continue;
                    // Rest mode freezes only garment bones (g >= 0); other bones always use their
                    // live matrix.
                    Matrix4x4 m = !live && inf.g >= 0 ? gRestWorld[inf.g] : inf.bone.localToWorldMatrix;
                    p += inf.w * m.MultiplyPoint3x4(inf.pb);
                }
                Vector3 onLine = SpringMath.ClosestOnSegment(a, b, p);
                // The height is measured along the chest's up from the nearest point on the
                // chest-to-neck segment. Since best starts at 0, a hood lying wholly below that
                // line reports 0.
                best = Mathf.Max(best, Vector3.Dot(p - onLine, up));
                // Depth inside the head sphere, and 0 outside it: a vertex 0.1 m from the centre
                // gives 0.115 - 0.1 = 0.015 m. buf needs at least two slots per hood vertex.
                buf[2 * i] = Mathf.Max(0f, hHeadR - (p - head).magnitude);
                // The neck cylinder runs from the neck to the head sphere's centre with radius
                // HoodNeckR.
                buf[2 * i + 1] = Mathf.Max(0f, HoodNeckR - (p - SpringMath.ClosestOnSegment(b, head, p)).magnitude);
            }
            return best;
        }

        // ------------------------------------------------------------------ metrics.json

        private string BuildJson(int code, bool allPassed)
        {
            var sb = new StringBuilder();
            // Version and selfTest are fixed. pass is true only when allPassed is set and the exit
            // code is 0.
            sb.Append("{\n  \"version\": 3,\n  \"selfTest\": false,\n  \"exitCode\": ").Append(code)
              .Append(",\n  \"pass\": ").Append(allPassed && code == 0 ? "true" : "false")
              .Append(",\n  \"arguments\": ").Append(Str(string.Join(" ", args)))
              .Append(",\n  \"form\": ").Append(Str(formDescription))
              .Append(",\n  \"items\": [");
            for (int i = 0; i < results.Count; i++)
            {
                ItemResult r = results[i];
                // Every item but the first starts with a comma, so the array never holds a stray
                // separator.
                sb.Append(i == 0 ? "\n    {\n" : ",\n    {\n");
                sb.Append("      \"name\": ").Append(Str(r.name)).Append(", \"kind\": ").Append(Str(r.isPose ? "pose" : "scenario"))
                  .Append(", \"missing\": ").Append(r.missing ? "true" : "false").Append(", \"note\": ").Append(Str(r.note))
                  .Append(", \"labState\": ").Append(Str(r.labState)).Append(", \"v12\": ").Append(r.v12 ? "true" : "false").Append(",\n");
                sb.Append("      \"gates\": { \"G1\": ").Append(Str(GateText(r.g1))).Append(", \"G2\": ").Append(Str(GateText(r.g2)))
                  .Append(", \"G3\": ").Append(Str(GateText(r.g3))).Append(", \"G4\": ").Append(Str(GateText(r.g4)))
                  .Append(", \"G5\": ").Append(Str(GateText(r.g5))).Append(", \"G6\": ").Append(Str(GateText(r.g6)))
                  .Append(", \"G8m\": ").Append(Str(GateText(r.g8))).Append(" },\n");
                // A missing item, or one with no runs, writes its measured figures as NaN through
                // Num. grabCm depends on grabSamples instead, and g6MaxDeg is NaN for poses.
                bool any = !r.missing && r.runs.Count > 0;
                sb.Append("      \"footPosMm\": ").Append(Num(any ? r.footPos * 1000f : float.NaN))
                  .Append(", \"footRotDeg\": ").Append(Num(any ? r.footRot : float.NaN))
                  .Append(", \"minKneeDeg\": ").Append(Num(any ? r.minKnee : float.NaN))
                  .Append(", \"settledKneeDeg\": ").Append(Num(any ? r.settledKnee : float.NaN))
                  .Append(", \"maxReach\": ").Append(Num(any ? r.maxReach : float.NaN))
                  .Append(", \"grabCm\": ").Append(Num(r.grabSamples > 0 ? r.maxGrab * 100f : float.NaN))
                  .Append(", \"boneSpeedOwn\": ").Append(Num(any ? r.ownMaxSpeed : float.NaN))
                  .Append(", \"boneSpeedRig\": ").Append(Num(any ? r.rigMaxSpeed : float.NaN))
                  .Append(", \"g6MaxDeg\": ").Append(Num(r.isPose ? float.NaN : r.g6Max))
                  .Append(", \"image\": ").Append(Str(r.image)).Append(",\n");
                AppendPoseProbes(sb, r);
                sb.Append("      ");
                AppendForm(sb, r.form);
                sb.Append("\n    }");
            }
            // An empty array closes as "[]" on the same line; a filled one closes on its own line.
            sb.Append(results.Count == 0 ? "]" : "\n  ]");
            // meanMs is costSumMs over costSteps, and NaN with no steps instead of a division by
            // zero: 12 ms over 400 steps gives 0.03.
            sb.Append(",\n  \"g7\": { \"gate\": ").Append(Str(GateText(G7()))).Append(", \"steps\": ").Append(costSteps)
              .Append(", \"meanMs\": ").Append(Num(costSteps > 0 ? (float)(costSumMs / costSteps) : float.NaN))
              .Append(", \"maxMs\": ").Append(Num(costMaxMs)).Append(", \"allocSteps\": ").Append(allocSteps)
              .Append(", \"allocBytes\": ").Append(allocBytes).Append(" }");
            sb.Append(",\n  \"garment\": [");
            for (int i = 0; i < gResults.Count; i++)
            {
                GResult g = gResults[i];
                sb.Append(i == 0 ? "\n    " : ",\n    ").Append("{ \"tuning\": ").Append(Str(g.name))
                  .Append(", \"pass\": ").Append(g.pass).Append(", \"total\": ").Append(g.total)
                  .Append(", \"floatApexCm\": ").Append(Num(g.floatApex * 100f)).Append(", \"slamLowestCm\": ").Append(Num(g.slamLowest * 100f))
                  .Append(", \"billow15Cm\": ").Append(Num(g.back15 * 100f)).Append(", \"flutter15Cm\": ").Append(Num(g.pp15 * 100f))
                  .Append(", \"swayCm\": ").Append(Num(g.swayPeak * 100f)).Append(", \"swayLagMs\": ").Append(Num(g.swayLag)).Append(" }");
            }
            sb.Append(gResults.Count == 0 ? "]" : "\n  ]");
            sb.Append(",\n  \"formSummary\": [");
            for (int i = 0; i < formSummary.Count; i++) { sb.Append(i == 0 ? "\n    " : ",\n    "); AppendRowJson(sb, formSummary[i]); }
            sb.Append(formSummary.Count == 0 ? "]" : "\n  ]");
            // AppendList opens with a comma, so it only fits after an earlier key, as here.
            AppendList(sb, "notes", notes);
            AppendList(sb, "errors", errors);
            AppendList(sb, "files", files);
            sb.Append("\n}\n");
            return sb.ToString();
        }

        private static void AppendList(StringBuilder sb, string key, List<string> list)
        {
            sb.Append(",\n  ").Append(Str(key)).Append(": [");
            // Entries are joined by ", " on one line.
            for (int i = 0; i < list.Count; i++) sb.Append(i == 0 ? "" : ", ").Append(Str(list[i]));
            sb.Append(']');
        }
    }
}
