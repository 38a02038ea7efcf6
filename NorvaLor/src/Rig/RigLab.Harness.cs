/*
 * Runs a headless measurement and photo pass over the player rig, started only when the command
 * line carries -riglab. Awake turns the command-line flags into settings, finds the rig and strips
 * the scene so that nothing else moves, lights or films it. Start then launches Run, which drives
 * RunInner one step at a time. RunInner waits two frames, binds the rig in SetupRig, then works
 * through the self-test or the warm-up, poses, turntable, scenarios, garment pass and reel, each
 * narrowed by -labOnly. Faults go into errors and notes and set labFailed instead of stopping the
 * run, and Finish is called when the pass ends, whether it ran through or faulted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Rig
{
    // RigLab: batch harness for the player rig. The rider is placed in a fixed stance in a
    // fixed studio and is measured and photographed in every pose and scenario the library
    // and the scripted input define. No human input anywhere: scripted input drives the rig.
    public sealed partial class RigLab : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, as soon as the harness component exists; only this class can set it.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Built in SetupRig from the RiderRig form extensions' description plus any -formOnly and
        /// -formOff lists, and then copied into notes.
        /// </summary>
        string formDescription;

        /// <summary>
        /// AddComponent runs Awake at once, and this hook fires after the first scene has loaded,
        /// so FindRig and PrepareScene see that scene's objects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Only a command line carrying -riglab gets the harness.
            string[] args = Environment.GetCommandLineArgs();
            // Array.IndexOf matches the whole argument exactly and case-sensitively, so "-RigLab"
            // or "-riglab=1" do not start the harness.
            if (Array.IndexOf(args, "-riglab") < 0) return;
            var go = new GameObject("RigLab");
            // Keeps the harness object alive if another scene is loaded while the coroutine runs.
            DontDestroyOnLoad(go);
            go.AddComponent<RigLab>();
        }

        /// <summary>
        /// Returns the argument that follows the first occurrence of key. With ["app", "-labSize",
        /// "512"] and "-labSize" it returns "512". It returns null when the key is absent or is the
        /// last argument, and it returns the next flag's text as-is if a value was left out.
        /// </summary>
        static string ArgValue(string[] a, string key)
        {
            int i = Array.IndexOf(a, key);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        // ------------------------------------------------------------------ setup

        // Reads the command line, finds the rig and strips the scene down; a failure here is
        // recorded rather than thrown.
        void Awake()
        {
            // Set before anything that can throw, so it is true even when setup fails.
            Active = true;
            // Output is parsed as text; pin the invariant culture before anything is measured
            // or written.
            try { CultureInfo.CurrentCulture = CultureInfo.InvariantCulture; }
            catch (Exception) { /* platform without a standard culture table */ }
            // Kept in a field because GarmentReel reads -reelPane from it later.
            args = Environment.GetCommandLineArgs();
            // Keeps frames coming, and with them the coroutine, while the player window is
            // unfocused.
            Application.runInBackground = true;
            outDir = ArgValue(args, "-labOut");
            if (string.IsNullOrEmpty(outDir))
                outDir = Path.Combine(Application.persistentDataPath, "riglab");
            posesPath = ArgValue(args, "-poses");
            string onlyArg = ArgValue(args, "-labOnly");
            if (!string.IsNullOrEmpty(onlyArg))
            {
                // Entries are trimmed, lower-cased and empty ones dropped, so "Pose_A, ,turntable"
                // becomes {"pose_a", "turntable"}.
                only = new HashSet<string>();
                foreach (string s in onlyArg.Split(','))
                    if (s.Trim().Length > 0) only.Add(s.Trim().ToLowerInvariant());
            }
            int ls;
            // TryParse fails on a null value, so a missing flag keeps the default size; a parsed
            // value is clamped to 128..4096, so 100 becomes 128.
            if (int.TryParse(ArgValue(args, "-labSize"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ls))
                labSize = Mathf.Clamp(ls, 128, 4096);
            int ss;
            // Supersampling factor is clamped to 1..4; a missing or bad value keeps the default.
            if (int.TryParse(ArgValue(args, "-labSS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ss))
                superSample = Mathf.Clamp(ss, 1, 4);
            // Flags that take no value: the presence of the flag anywhere on the command line
            // turns the setting on.
            selfTest = Array.IndexOf(args, "-labSelfTest") >= 0;
            trace = Array.IndexOf(args, "-labTrace") >= 0;
            noImages = Array.IndexOf(args, "-labNoImages") >= 0;
            probeDump = Array.IndexOf(args, "-labProbes") >= 0;
            // A static on RigProbes: mask images go to the output folder only when -labMaskPng is
            // given, and null otherwise.
            RigProbes.MaskPngDir = Array.IndexOf(args, "-labMaskPng") >= 0 ? outDir : null;
            strict = Array.IndexOf(args, "-labStrict") >= 0;
            // Unlike -labOnly, these ids are trimmed but keep their case.
            formOnly = SplitIds(ArgValue(args, "-formOnly"));
            formOff = SplitIds(ArgValue(args, "-formOff"));
            try
            {
                // The output folder is created first, so there is somewhere to write even when
                // finding or preparing the rig throws next.
                Directory.CreateDirectory(outDir);
                FindRig();
                PrepareScene();
            }
            catch (Exception e)
            {
                // The run still has to finish so a report gets written.
                errors.Add("setup: " + e.Message);
                // RunInner checks this after its two opening frames and stops, leaving the pass to
                // Run's Finish call.
                labFailed = true;
            }
        }

        void Start()
        {
            // The pass runs as a coroutine, because the stages need frames to pass between steps.
            StartCoroutine(Run());
        }

        /// <summary>
        /// Returns null, not an empty array, when the flag is absent or empty; "a, b,,c" gives
        /// ["a", "b", "c"], while ",," gives an empty array.
        /// </summary>
        static string[] SplitIds(string v)
        {
            if (string.IsNullOrEmpty(v)) return null;
            var list = new List<string>();
            foreach (string p in v.Split(',')) if (p.Trim().Length > 0) list.Add(p.Trim());
            return list.ToArray();
        }

        // The first behaviour in the scene, inactive ones included, that implements IRiderRig.
        void FindRig()
        {
            foreach (MonoBehaviour m in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include))
            {
                // Only the rig interface matters here, so a rig on an inactive object is accepted
                // too.
                IRiderRig r = m as IRiderRig;
                if (r == null) continue;
                rig = r;
                return;
            }
            // Reaching here means no behaviour implements IRiderRig; RunInner sees noRig and ends,
            // and the reason is kept for the report.
            noRig = true;
            noRigReason = "No RiderRig (IRiderRig) found in the scene.";
        }

        void PrepareScene()
        {
            // Physics is stepped by script only; nothing else may step it.
            UnityEngine.Physics.simulationMode = SimulationMode.Script;
            // The rig is switched to manual stepping as well, to match the script-only physics
            // above.
            if (rig != null) rig.ManualStep = true;
            var scene = FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include);
            RiderController rider = null;
            foreach (MonoBehaviour m in scene)
            {
                if (m == null || m == this) continue;
                // The first RiderController found supplies the rider root; it is still disabled by
                // the check below.
                if (m is RiderController && rider == null) rider = (RiderController)m;
                // Game flow, HUD, camera, input and autopilot behaviours are switched off so that
                // only scripted input from the harness drives the rig.
                if (m is RunManager || m is Hud || m is Autopilot || m is RiderController
                    || m is RiderPresenter || m is CameraRig || m is RiderInput
                    || m is TrickTracker || m is IRigInputSource)
                    m.enabled = false;
            }
            Transform c = rig != null ? rig.CharacterRoot : null;
            // Rider root is the RiderController's transform, else CharacterRoot's parent, else
            // CharacterRoot itself.
            if (rider != null) riderRoot = rider.transform;
            else if (c != null) riderRoot = c.parent != null ? c.parent : c;
            if (riderRoot != null)
            {
                var body = riderRoot.GetComponent<Rigidbody>();
                if (body != null)
                {
                    // Velocities are cleared only while the body is still dynamic, before it
                    // becomes kinematic, because Unity does not support setting velocity on a
                    // kinematic body.
                    if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                    // With the body kinematic, uninterpolated and without collisions, positions
                    // the harness writes are shown exactly as set.
                    body.isKinematic = true; body.interpolation = RigidbodyInterpolation.None;
                    body.detectCollisions = false;
                }
            }
            Transform board = rig != null ? rig.BoardRoot : null;
            foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsInactive.Include))
            {
                Transform t = r.transform;
                // && binds tighter than ||, so each null check guards its own IsChildOf; renderers
                // under the rider, the character or the board stay on, and every other renderer is
                // hidden.
                bool handled = riderRoot != null && t.IsChildOf(riderRoot)
                    || c != null && t.IsChildOf(c)
                    || board != null && t.IsChildOf(board);
                if (!handled) r.enabled = false;
            }
            // All scene lights and cameras are switched off, inactive ones included, so they
            // cannot act on the images.
            foreach (Light l in FindObjectsByType<Light>(FindObjectsInactive.Include)) l.enabled = false;
            foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsInactive.Include)) cam.enabled = false;
        }

        // ------------------------------------------------------------------ the pass

        // Any exception ends the pass, and the report is written all the same.
        IEnumerator Run()
        {
            // C# forbids yield return inside a try that has a catch, so MoveNext is called inside
            // the try and the yield happens outside it.
            IEnumerator inner = RunInner();
            while (true)
            {
                bool more;
                try { more = inner.MoveNext(); }
                catch (Exception e)
                {
                    // The stack trace is cut to 900 characters for the report; the loop then
                    // stops, and Finish still runs below.
                    errors.Add("lab exception: " + Trim(e.ToString(), 900));
                    labFailed = true;
                    break;
                }
                if (!more) break;
                // Whatever RunInner yields is passed on unchanged to Unity.
                yield return inner.Current;
            }
            // Reached on a normal end, on an early yield break and after an exception alike.
            Finish();
        }

        IEnumerator RunInner()
        {
            // Two frames pass before any work; all later stages depend on this order, and setup
            // must succeed before them.
            yield return null; // let Awake's scene cleanup settle
            yield return null;
            // labFailed at this point can only come from Awake's setup catch.
            if (labFailed || noRig) yield break; // Finish writes the report
            if (!SetupRig()) yield break;
            // The self-test replaces the whole measuring pass; none of the stages below run.
            if (selfTest) Guard("probe self-test", RunSelfTest);
            else
            {
                Guard("warm-up pass", WarmUp);
                // The required poses first, then any other pose the library holds.
                var poseNames = new List<string>(PoseLibrary.RequiredPoses);
                // The required names keep their order; library poses with no name, or with a name
                // already in the list (case-sensitive match), are skipped.
                for (int p = 0; p < lib.poses.Count; p++)
                {
                    RiderPose rp = lib.poses[p];
                    if (rp != null && !string.IsNullOrEmpty(rp.name) && !poseNames.Contains(rp.name))
                        poseNames.Add(rp.name);
                }
                foreach (string poseName in poseNames)
                {
                    // Pose names are lower-cased before lookup, so matching against the
                    // lower-cased -labOnly entries ignores case.
                    if (only != null && !only.Contains(poseName.ToLowerInvariant())) continue;
                    // Each stage is advanced once per frame; what the stage itself yields is
                    // replaced by null.
                    IEnumerator stage = Guarded("pose " + poseName, RunPose(poseName));
                    while (stage.MoveNext()) yield return null;
                }
                // The turntable is skipped under -labNoImages and otherwise runs unless -labOnly
                // leaves it out.
                if (!noImages && (only == null || only.Contains("turntable")))
                {
                    IEnumerator stage = Guarded("turntable", RunTurntable());
                    while (stage.MoveNext()) yield return null;
                }
                foreach (string scn in ScriptedRigInput.AllScenarioNames)
                {
                    if (only != null && !only.Contains(scn)) continue;
                    IEnumerator stage = Guarded("scenario " + scn, RunScenario(scn));
                    while (stage.MoveNext()) yield return null;
                }
                // The garment pass runs by default, whereas the reel at the next step runs only
                // when -labOnly names "reel" and images are on.
                if (only == null || only.Contains("garment"))
                {
                    IEnumerator stage = Guarded("garment pass", GarmentPass());
                    while (stage.MoveNext()) yield return null;
                }
                if (only != null && only.Contains("reel") && !noImages)
                {
                    IEnumerator stage = Guarded("garment reel", GarmentReel());
                    while (stage.MoveNext()) yield return null;
                }
                // Unknown -labOnly entries are only noted, not counted as errors. Scenario names
                // are checked with IsScenario and pose names without regard to case.
                if (only != null)
                {
                    foreach (string name in only)
                    {
                        bool known = ScriptedRigInput.IsScenario(name) || name == "garment" || name == "turntable" || name == "reel";
                        for (int p = 0; p < poseNames.Count && !known; p++)
                            if (string.Equals(poseNames[p], name, StringComparison.OrdinalIgnoreCase)) known = true;
                        if (!known) notes.Add("-labOnly entry '" + name + "' matches no pose or scenario");
                    }
                }
            }
        }

        // Any faulted step marks the run failed.
        IEnumerator Guarded(string what, IEnumerator inner)
        {
            // A fault ends only the stage it is wrapping; RunInner goes on to the next stage, with
            // labFailed already set.
            while (true)
            {
                bool more;
                try { more = inner.MoveNext(); }
                catch (Exception e)
                {
                    errors.Add(what + ": " + Trim(e.ToString(), 700));
                    labFailed = true;
                    Debug.LogError("[RigLab] " + what + " failed: " + e);
                    yield break;
                }
                if (!more) yield break;
                yield return inner.Current;
            }
        }

        // A step that faults is recorded and the rest still runs.
        void Guard(string what, Action a)
        {
            // Synchronous counterpart of Guarded, used for the self-test and the warm-up.
            try { a(); }
            catch (Exception e)
            {
                errors.Add(what + ": " + Trim(e.ToString(), 700));
                labFailed = true;
                Debug.LogError("[RigLab] " + what + " failed: " + e);
            }
        }

        /// <summary>
        /// Returns false, with noRig and a reason set, when there is no rig, no CharacterRoot, or
        /// Bind fails; RunInner then ends the pass.
        /// </summary>
        bool SetupRig()
        {
            if (rig == null || rig.CharacterRoot == null)
            {
                noRig = true;
                noRigReason = rig == null ? "No RiderRig (IRiderRig) found in the scene."
                    : "RiderRig has no CharacterRoot.";
                return false;
            }
            string err;
            if (!rig.Bind(out err))
            {
                noRig = true;
                noRigReason = "RiderRig.Bind failed: " + err;
                return false;
            }
            // Without -poses the library loads from a null path, and the note reports
            // PoseLibrary.DefaultPath as the source.
            lib = PoseLibrary.Load(string.IsNullOrEmpty(posesPath) ? null : posesPath);
            rig.SetLibrary(lib);
            string posesUsed = string.IsNullOrEmpty(posesPath) ? PoseLibrary.DefaultPath : posesPath;
            notes.Add("pose library: " + posesUsed + " (" + lib.poses.Count + " poses)");
            // An empty library is recorded as an error, but setup goes on and the pass still runs.
            if (lib.poses.Count == 0)
                errors.Add("pose library is empty or missing: " + posesUsed);
            BuildBones();
            // Springs exist only on the concrete RiderRig; for any other rig gSprings stays null
            // and no garment note is written.
            gSprings = (rig as RiderRig) != null ? ((RiderRig)rig).springs : null;
            if (gSprings != null)
                notes.Add("garment chains: " + gSprings.GarmentChainCount + "; " + gSprings.GarmentReport.Replace("\n", " | "));
            // Array.IndexOf gives -1 for a bone name missing from boneNames.
            headBone = Array.IndexOf(boneNames, "Head");
            upperArmL = Array.IndexOf(boneNames, RigNames.Side("UpperArm", true));
            upperArmR = Array.IndexOf(boneNames, RigNames.Side("UpperArm", false));
            // Counts every transform under the character whose name starts with "Sec_" (ordinal
            // match), inactive ones included.
            chainBones = 0;
            foreach (Transform t in rig.CharacterRoot.GetComponentsInChildren<Transform>(true))
                if (t.name.StartsWith("Sec_", StringComparison.Ordinal)) chainBones++;
            // The self-test result is kept in allocValid, and its detail text always goes into
            // notes.
            allocValid = AllocationProbe.SelfTest(out allocDetail, true);
            notes.Add("allocation probe self-test: " + allocDetail);
            // Fallback for when PrepareScene found no rider root.
            if (riderRoot == null)
                riderRoot = rig.CharacterRoot.parent != null ? rig.CharacterRoot.parent : rig.CharacterRoot;
            // The rider is placed at StudioOrigin facing world forward, so every measurement
            // starts from the same spot.
            riderRoot.rotation = Quaternion.identity;
            riderRoot.position = StudioOrigin;
            var rr2 = rig as RiderRig;
            if (rr2 != null)
            {
                stance = rr2.stance;
                rr2.Form.SetFilter(formOnly, formOff);
                // The filter was applied on the line before, so the description is built after
                // filtering, and the -formOnly and -formOff lists are appended to it.
                formDescription = rr2.Form.Describe(lib.tuning)
                    + (formOnly != null ? "  (-formOnly " + string.Join(",", formOnly) + ")" : "")
                    + (formOff != null ? "  (-formOff " + string.Join(",", formOff) + ")" : "");
            }
            else formDescription = "rig is not a RiderRig";
            notes.Add("form extensions: " + formDescription);
            if (rr2 != null)
            {
                var e1 = rr2.Form.Find("E1") as NorvaLor.Rig.Form.E1LeanEdge;
                // The note names the boot-out source: the override when e1BootOutOverride exceeds
                // 1, with the measured value, or n/a, beside it; otherwise the measured value, or
                // the fallback when the measurement is NaN.
                if (e1 != null)
                    notes.Add("E1 boot-out: theta_bo " + e1.BootOutDeg(lib.tuning).ToString("0.0", CultureInfo.InvariantCulture)
                        + " deg (" + (lib.tuning.e1BootOutOverride > 1f ? "e1BootOutOverride; the boot mesh measures "
                            + (float.IsNaN(e1.MeasuredBootOutDeg) ? "n/a" : e1.MeasuredBootOutDeg.ToString("0.0", CultureInfo.InvariantCulture))
                        : float.IsNaN(e1.MeasuredBootOutDeg) ? "fallback: boot mesh not measurable" : "measured from the boot mesh")
                        + "), edgeVisualMax " + e1.EdgeVisualMax(lib.tuning).ToString("0.0", CultureInfo.InvariantCulture) + " deg");
            }
            // A probe layer that throws while being built is counted in probeFailures and noted;
            // probes is then null and setup still returns true.
            try
            {
                probes = new RigProbes(rig, bones, boneNames, stance);
                notes.Add("probe layer: " + (probes.Valid ? "ready (leg length " + probes.LegLength.ToString("0.000", CultureInfo.InvariantCulture)
                    + " m, ankle " + probes.AnkleHeight.ToString("0.000", CultureInfo.InvariantCulture)
                    + " m, binding " + probes.BindingHeight.ToString("0.000", CultureInfo.InvariantCulture)
                    + " m, dread chains " + probes.DreadChains + ", board bones "
                    + (probes.HasBoardBones ? "found" : "missing") + ")" : "NOT VALID: " + probes.Note));
            }
            catch (Exception e)
            {
                probes = null; probeFailures++;
                notes.Add("probe layer could not be built: " + Trim(e.ToString(), 500));
            }
            // The studio is built with half the lab size, using integer division: a lab size of
            // 1024 gives 512, and 129 gives 64.
            RelaxSkinBounds(rig.CharacterRoot);
            RelaxSkinBounds(rig.BoardRoot);
            // Studio images come out at half the lab size.
            studio = new LabStudio(labSize / 2, superSample, StudioOrigin);
            return true;
        }

        // Skinned meshes under the root stop recomputing their bounds and get a fixed,
        // generous 8 m box instead, so culling never hides the hand-posed rider.
        static void RelaxSkinBounds(Transform root)
        {
            // With updateWhenOffscreen off, Unity uses localBounds as given instead of recomputing
            // them; the box is centred on each renderer's local origin and is 8 units on each
            // side.
            if (root == null) return;
            var skins = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skins.Length; i++)
            {
                skins[i].updateWhenOffscreen = false;
                skins[i].localBounds = new Bounds(Vector3.zero, new Vector3(8f, 8f, 8f));
            }
        }

        // ------------------------------------------------------------------ garment reel

        // Frame-by-frame reel of the garment scenarios: one pane per tuning, one frame per
        // solver step inside each scenario's window, with the garment numbers burnt in and
        // written beside the frames as CSV. Title cards and a manifest go to the reel folder.
        IEnumerator GarmentReel()
        {
            // With no garment chains the reel is only noted and ends without writing anything.
            if (!SetUpGarmentLab())
            {
                notes.Add("reel: no garment chains on this rider");
                yield break;
            }
            List<GTuning> tunings = GarmentTunings();
            // With a single tuning the reel still runs, giving one pane per scenario.
            if (tunings.Count < 2)
                notes.Add("reel: one tuning only; -garmentCompare FILE adds the second pane");
            // Pane size defaults to 960x1008. -reelPane "1280x720" sets 1280 by 720, each side
            // clamped to 160..2048; anything that is not two integers separated by 'x' keeps the
            // default.
            int W = 960, H = 1008;
            string pane = ArgValue(args, "-reelPane");
            if (!string.IsNullOrEmpty(pane))
            {
                string[] wh = pane.Split('x');
                int pw, ph;
                if (wh.Length == 2 && int.TryParse(wh[0], out pw) && int.TryParse(wh[1], out ph))
                {
                    W = Mathf.Clamp(pw, 160, 2048);
                    H = Mathf.Clamp(ph, 160, 2048);
                }
            }
            string root = Path.Combine(outDir, "reel");
            Directory.CreateDirectory(root);
            var manifest = new StringBuilder();
            manifest.AppendLine(string.Format(Inv, "pane {0}x{1}; 120 steps per second of scenario time, one frame per step; tunings: {2}",
                W, H, string.Join(", ", tunings.ConvertAll(tn => tn.name + (string.IsNullOrEmpty(tn.path) ? " (shipped)" : " (" + tn.path + ")")))));
            // The solver runs at 120 steps per second. The camera distance comes from the 28 deg
            // field of view: half of 28 deg is 0.2443461 rad, and 1.05 / tan(14 deg) is about 4.21
            // m.
            const float Step = 1f / 120f;
            // Distance that fits 2.1 m into a 28 deg field of view.
            float dist = 1.05f / Mathf.Tan(0.2443461f);
            foreach (string scn in ReelScenarios)
            {
                // This instance is used only to work out the time window; each tuning gets a fresh
                // scenario below, so every pane starts from the same input state.
                ScriptedRigInput scenario = ScriptedRigInput.Scenario(scn, StudioOrigin);
                if (scenario == null) continue;
                float tA, tB;
                ReelWindow(scn, scenario, out tA, out tB);
                int frames = 0;
                for (int ti = 0; ti < tunings.Count; ti++)
                {
                    GTuning tu = tunings[ti];
                    UseTuning(tu);
                    string dir = Path.Combine(root, scn, tu.name);
                    Directory.CreateDirectory(dir);
                    // Old frames are deleted so that a shorter run leaves no stale frames behind.
                    foreach (string old in Directory.GetFiles(dir, "f_*.jpg")) File.Delete(old);
                    var csv = new StringBuilder("frame,step,t,state,hem_cm,lift_cm,back_out_cm,outside_out_cm,speed_ms\n");
                    ScriptedRigInput input = ScriptedRigInput.Scenario(scn, StudioOrigin);
                    studio.SetProps(input.Props, StudioOrigin);
                    rig.ForcePose(null);
                    rig.ResetState();
                    rig.SetInputSource(input);
                    // Measuring is switched off while the reel steps the rig and is restored once
                    // this tuning's frames are done.
                    bool keep = measuring;
                    measuring = false;
                    BeginRun("reel " + scn + " " + tu.name);
                    // K steps of Step seconds cover the scenario; the loop runs from 0 to K
                    // inclusive, so a 6 s scenario gives K = 720 and 721 steps.
                    int K = Mathf.RoundToInt(input.Duration / Step);
                    Vector3 camDir = Vector3.zero;
                    int f = 0;
                    for (int k = 0; k <= K; k++)
                    {
                        // Every step is simulated, even outside the window, so the garment state
                        // at tA matches a full run.
                        StepOnce(input, Step);
                        float t = k * Step;
                        RigInput last = input.Last;
                        Vector3 vel = Flat(last.velocity);
                        // Travel follows velocity above 1 m/s (squared magnitude above 1), else
                        // the heading; when both are near zero it falls back to world forward.
                        Vector3 travel = (vel.sqrMagnitude > 1f ? vel : Flat(last.heading)).normalized;
                        if (travel.sqrMagnitude < 0.01f) travel = Vector3.forward;
                        Vector3 across, along;
                        BoardAxes(out across, out along);
                        // The heel side is taken as the opposite of the board's flattened across
                        // axis; when that is degenerate, the cross of up with travel is used
                        // instead.
                        Vector3 heel = -Flat(across);
                        heel = heel.sqrMagnitude > 0.0001f ? heel.normalized : Vector3.Cross(Vector3.up, travel);
                        Vector3 want;
                        // Camera direction per scenario: s_turns looks from straight behind,
                        // steady_wind from the heel side turned 25 deg (0.43633232 rad) toward
                        // behind, and the rest from the heel side and behind combined.
                        if (scn == "s_turns") want = -travel;
                        else if (scn == "steady_wind") want = (heel * Mathf.Cos(0.43633232f) - travel * Mathf.Sin(0.43633232f)).normalized; // 25 deg toward behind
                        else want = (heel - travel).normalized;
                        // The first step snaps to the target direction; after that each step moves
                        // 1 - e^-0.025, about 2.5%, of the way, which is a time constant of 40
                        // steps or a third of a second.
                        camDir = camDir == Vector3.zero ? want : Vector3.Slerp(camDir, want, 1f - Mathf.Exp(-0.025000002f)).normalized;
                        // The camera keeps smoothing through every step, but frames are taken only
                        // inside [tA, tB], with a 0.0001 s tolerance on each end.
                        if (t < tA - 0.0001f || t > tB + 0.0001f) continue;

                        // One frame passes per recorded image, before it is rendered.
                        yield return null;
                        Transform head = Bone("Head"), hips = Bone("Hips");
                        Transform footL = Bone(RigNames.Side("Foot", true)), footR = Bone(RigNames.Side("Foot", false));
                        Vector3 aim = riderRoot.position + Vector3.up * 0.8f;
                        if (head != null && hips != null && footL != null && footR != null)
                        {
                            // Aim is the mean of head, hips and both feet; its height is midway
                            // between 0.2 above the head and 0.12 below the lower foot. With the
                            // head at 1.6 and the feet at 0.1 that gives 0.5 * (1.8 - 0.02) =
                            // 0.89.
                            aim = (head.position + hips.position + footL.position + footR.position) * 0.25f;
                            aim.y = 0.5f * (head.position.y + 0.2f + Mathf.Min(footL.position.y, footR.position.y) - 0.12f);
                        }
                        // Camera 8 deg above the horizon.
                        Vector3 eye = aim + (camDir * Mathf.Cos(0.13962634f) + Vector3.up * Mathf.Sin(0.13962634f)) * dist;
                        // The eye sits 8 deg (0.13962634 rad) above the horizon at the fitted
                        // distance, and the render uses the same 28 deg field of view.
                        Color32[] pixels = studio.RenderRect(W, H, eye, aim, 28f, aim);
                        UpdateRestWorld();
                        Vector3 up = TorsoUp();
                        float hem = 0f;
                        int n = 0;
                        // Hem is the mean of each present panel's probe displacement along torso
                        // up; negative panel indices mean the panel is absent and are left out.
                        // With no panels it is 0.
                        foreach (int g in new[] { gFront, gBack, gLeft, gRight })
                            if (g >= 0) { hem += Vector3.Dot(ProbeDisp(ProbeOf(g), Vector3.zero, false), up); n++; }
                        hem = n > 0 ? hem / n : 0f;
                        float lift = 0f;
                        if (gLift >= 0)
                        {
                            SpringChains.GarmentView view;
                            gSprings.GetGarment(gLift, out view);
                            lift = view.garment.offset;
                        }
                        // Back-hem outward displacement is 0 when there is no back panel.
                        float backOut = gBack >= 0 ? Vector3.Dot(ProbeDisp(ProbeOf(gBack), Vector3.zero, false), PanelOut(gBack)) : 0f;
                        // The outside panel is the one facing away from the sideways acceleration.
                        float outsideOut = float.NaN;
                        Vector3 side = Vector3.Cross(Vector3.up, travel);
                        Vector3 lateral = side * Vector3.Dot(last.acceleration, side);
                        float best = -2f;
                        // Needs sideways acceleration above 0.5 m/s² (squared magnitude 0.25);
                        // below that outsideOut stays NaN, which the CSV writes as "NaN" and the
                        // card shows as "-".
                        if (lateral.sqrMagnitude > 0.25f)
                        {
                            foreach (int g in new[] { gFront, gBack, gLeft, gRight })
                            {
                                if (g < 0) continue;
                                Vector3 outward = PanelOut(g);
                                // The panel whose outward normal points most against the sideways
                                // acceleration wins. best starts at -2, below any possible dot
                                // product, so the first present panel always sets a value.
                                float facing = -Vector3.Dot(outward, lateral.normalized);
                                if (facing > best)
                                {
                                    best = facing;
                                    outsideOut = Vector3.Dot(ProbeDisp(ProbeOf(g), Vector3.zero, false), outward);
                                }
                            }
                        }
                        float speed = Flat(last.velocity).magnitude;

                        var img = new LabImage(W, H, new Color32(0, 0, 0, 255));
                        img.Blit(pixels, W, H, 0, 0);
                        // Text scales follow the pane height: at 1008 they are big 6, mid 3 and
                        // small 4, each at least 2.
                        int big = Mathf.Max(2, H / 168), mid = Mathf.Max(2, H / 280), small = Mathf.Max(2, H / 250);
                        var white = new Color32(255, 255, 255, 255);
                        // The first tuning's title is tinted blue and every later tuning's orange,
                        // so the panes can be told apart.
                        Color32 tint = ti == 0 ? new Color32(150, 210, 255, 255) : new Color32(255, 200, 120, 255);
                        img.DrawText(tu.name.ToUpperInvariant(), 18, 18, big, tint, true);
                        img.DrawText(string.Format(Inv, "{0}  T={1:0.000} S  {2}", scn.ToUpperInvariant(), t, last.state.ToString().ToUpperInvariant()),
                            18, 18 + 9 * big, mid, white, true);
                        // Bottom lines stack upward: the scenario-specific line goes lowest, and
                        // the hem line sits 9 * small + 6 pixels above it.
                        int y = H - 18 - 7 * small;
                        string hemLine = string.Format(Inv, "HEM {0:+0.0;-0.0} CM   LIFT {1:+0.0;-0.0} CM", hem * 100f, lift * 100f);
                        // steady_wind reports back-hem outward and speed, s_turns reports the
                        // outside panel, and other scenarios add no line.
                        string extra = scn == "steady_wind" ? string.Format(Inv, "BACK HEM OUT {0:+0.0;-0.0} CM  AT {1:0.0} M/S", backOut * 100f, speed)
                            : scn == "s_turns" ? (float.IsNaN(outsideOut) ? "OUTSIDE PANEL OUT -" : string.Format(Inv, "OUTSIDE PANEL OUT {0:+0.0;-0.0} CM", outsideOut * 100f))
                            : "";
                        if (extra.Length > 0)
                        {
                            img.DrawText(extra, 18, y, small, white, true);
                            y -= 9 * small + 6;
                        }
                        img.DrawText(hemLine, 18, y, small, white, true);
                        string path = Path.Combine(dir, string.Format(Inv, "f_{0:00000}.jpg", f));
                        string saveErr;
                        // A write failure at JPEG quality 92 is recorded and ends the whole reel.
                        if (!img.SaveJpg(path, 92, out saveErr))
                        {
                            errors.Add("reel: could not write " + path + ": " + saveErr);
                            yield break;
                        }
                        // One row per written frame, with displacements in cm; f counts frames and
                        // k counts solver steps.
                        csv.AppendLine(string.Format(Inv, "{0},{1},{2:0.0000},{3},{4:0.000},{5:0.000},{6:0.000},{7:0.000},{8:0.00}",
                            f, k, t, last.state, hem * 100f, lift * 100f, backOut * 100f, outsideOut * 100f, speed));
                        f++;
                    }
                    measuring = keep;
                    File.WriteAllText(Path.Combine(dir, "numbers.csv"), csv.ToString());
                    // The first tuning sets the frame count per scenario, and every later tuning
                    // must produce the same count or an error is recorded.
                    if (ti == 0) frames = f;
                    else if (f != frames)
                        errors.Add(string.Format(Inv, "reel {0}: {1} frames for {2}, {3} for {4}", scn, frames, tunings[0].name, f, tu.name));
                }
                // The manifest's duration is frames divided by 120, matching one frame per solver
                // step.
                manifest.AppendLine(string.Format(Inv, "{0}: {1} frames per tuning, {2:0.000} to {3:0.000} s ({4:0.00} s), camera {5}",
                    scn, frames, tA, tB, frames / 120f,
                    scn == "s_turns" ? "from behind" : scn == "steady_wind" ? "heel side, 25 deg toward behind" : "three-quarter from behind, heel side"));
                // Two title cards per scenario, 1920 by 72 with centred scale-4 text, for the real
                // and quarter pace; a failed card save is not reported.
                foreach (string pace in new[] { "real", "quarter" })
                {
                    var label = new LabImage(1920, 72, new Color32(16, 18, 22, 255));
                    string text = ReelTitle(scn) + (pace == "real" ? "    REAL SPEED" : "    QUARTER SPEED (EVERY SOLVER STEP)");
                    label.DrawText(text, (1920 - LabImage.TextWidth(text, 4)) / 2, 22, 4, new Color32(255, 255, 255, 255), false);
                    string labelErr;
                    label.Save(Path.Combine(root, "label_" + scn + "_" + pace + ".png"), out labelErr);
                }
                // Props are cleared so the next scenario starts with a bare studio.
                studio.ClearProps();
            }
            // Puts the first tuning back once every scenario has been filmed.
            UseTuning(tunings[0]);
            File.WriteAllText(Path.Combine(root, "manifest.txt"), manifest.ToString());
            // Recorded relative to the output folder.
            files.Add("reel/manifest.txt");
            notes.Add("reel: " + manifest.ToString().Replace("\n", "; ").TrimEnd(' ', ';'));
        }
    }
}
