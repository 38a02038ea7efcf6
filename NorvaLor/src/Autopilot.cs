/*
 * Drives a RiderController from the command line for unattended runs and records what happens.
 * Awake reads the switches; without -autopilot it disables itself, otherwise it installs Drive as
 * the rider's input override. Drive appends one fixed-step trace row per call and returns an input
 * frame, built either from a lane line keyed to z position or from a parsed TrickScript. Update
 * samples telemetry, logs state changes and queues stills; coroutines at end of frame drain those
 * queues, write probe traces and JPEG frames. Once RunDone holds, EndOnTicks counts fixed steps to
 * an end shot and a quit, or, while recording, the frame writer quits after a tail of frames. Quit
 * writes every buffered trace to the output folder, once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using NorvaLor.Feedback;
using NorvaLor.Look;
using NorvaLor.Online;
using NorvaLor.Rig;
using NorvaLor.Rig.Form;
using NorvaLor.Tapes;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NorvaLor
{
    // Dev driver. With -autopilot on the command line it drives the RiderController
    // through InputOverride (a fixed lane line or a trick script) and writes
    // telemetry, events and probe traces to an output folder.
    [DefaultExecutionOrder(-90)]
    public class Autopilot : MonoBehaviour
    {
        /// <summary>
        /// Awake dereferences rider straight away (PublishSignals, InputOverride), so these
        /// references must be assigned before Awake runs.
        /// </summary>
        public RiderController rider;
        public RunManager run;
        public TrickTracker tracker;

        private enum Mode { Line, Bypass, Script }
        private enum Stills { Screen, Offscreen, Both }
        /// <summary>
        /// Set once in Awake from the word that follows -autopilot.
        /// </summary>
        private Mode mode;
        private string outDir;
        /// <summary>
        /// These buffers stay in memory for the whole run and reach disk only in Quit, so a process
        /// that never reaches Quit writes none of them.
        /// </summary>
        private StringBuilder telemetry, events, fixedTrace;
        /// <summary>
        /// Incremented once per Drive call. Drive hands the value from before the increment to
        /// EndOnTicks, and DriveScript uses fixedTick - 1 as the current step's index.
        /// </summary>
        private int fixedTick;
        /// <summary>
        /// Run time of the next telemetry row. It starts at 0, so the first Update with RunTime
        /// &gt;= 0 writes a row.
        /// </summary>
        private float nextSample;
        /// <summary>
        /// Starts at the enum's default value, so the first Update logs a STATE line if the rider
        /// begins in any other state.
        /// </summary>
        private RideState lastState;

        // AI drive state
        private bool popHeld, popReleaseQueued;
        /// <summary>
        /// Each lane-line action fires at most once per run; these flags latch when it does.
        /// </summary>
        private bool firedSmallRail, firedButter, firedKicker, firedSubwayRail;
        /// <summary>
        /// Degrees of air yaw the line mode still wants to spin; 0 means no spin is active.
        /// </summary>
        private float spinTarget;

        // Script playback
        private TrickScript script;
        private string scriptPath;
        private bool fast;
        private int shots;
        /// <summary>
        /// 8192 is only the initial capacity; the list keeps growing past it on long runs.
        /// </summary>
        private readonly List<float> frameMs = new List<float>(8192); // real-time dt per frame
        private float nextShotZ;
        /// <summary>
        /// Stays -1 until Update first sees RunDone, which makes the END log and the results-frame
        /// capture happen exactly once.
        /// </summary>
        private float resultsAt = -1f;

        /// <summary>
        /// Ascending z marks. Update takes one screen still per entry as the rider passes it, and
        /// shots advances by at most one per frame.
        /// </summary>
        private static readonly float[] ShotZ = { 4f, 40f, 84f, 118f, 168f, 172.5f, 205f, 234f };

        /// <summary>
        /// Becomes true only at the end of a successful Awake, after the input override is
        /// installed.
        /// </summary>
        public static bool Active { get; private set; }

        private void Awake()
        {
            var args = Environment.GetCommandLineArgs();
            // Without the switch the component disables itself and returns, so none of the
            // buffers, probes or overrides below are set up.
            int i = Array.IndexOf(args, "-autopilot");
            if (i < 0) { enabled = false; return; }
            // The word after -autopilot picks the mode: "bypass" or "script"; anything else,
            // including another switch or nothing, gives Line. Example: "-autopilot script
            // ride.txt" gives Script with the path at i + 2.
            mode = i + 1 < args.Length && args[i + 1] == "bypass" ? Mode.Bypass
                 : i + 1 < args.Length && args[i + 1] == "script" ? Mode.Script : Mode.Line;
            if (mode == Mode.Script)
            {
                // The script path is resolved to an absolute path, so the SCRIPT log line shows
                // the full location.
                scriptPath = i + 2 < args.Length
                    ? Path.GetFullPath(args[i + 2])
                    : "";
                // When reading or parsing fails, the error is logged and a minimal inline script
                // is parsed instead, so DriveScript always has a script to play.
                try { script = TrickScript.Parse(File.ReadAllText(scriptPath)); }
                catch (Exception e) { UnityEngine.Debug.LogError($"[Autopilot] script {scriptPath} not read: {e.Message}"); script = TrickScript.Parse("now | end"); }
                // fast-forward: a fixed capture rate decouples the ride from wall-clock
                // time. -realtime and -record don't fast-forward.
                fast = Array.IndexOf(args, "-realtime") < 0 && Array.IndexOf(args, "-record") < 0;
                // captureFramerate makes each rendered frame advance game time by 1/100 s whatever
                // the wall-clock cost, so the ride runs as fast as the machine can render.
                if (fast) UnityEngine.Time.captureFramerate = 100;
            }
            int outIndex = Array.IndexOf(args, "-autopilotOut");
            // Output goes to the value after -autopilotOut, or to an "autopilot" folder under
            // persistentDataPath.
            outDir = outIndex >= 0 && outIndex + 1 < args.Length ? args[outIndex + 1]
                   : Path.Combine(UnityEngine.Application.persistentDataPath, "autopilot");
            Directory.CreateDirectory(outDir);
            // The 21 columns must stay in step with the two format strings in Update: 9 from the
            // first Append and 12 from the second.
            telemetry = new StringBuilder("t,x,y,z,speed,state,banked,pending,mult,vPar,aLat,edge,incline,slip,sideSlip,load,gN,efh,airYaw,flexTail,tuck\n");
            events = new StringBuilder();
            // These 9 columns match the format string in Drive.
            fixedTrace = new StringBuilder("tick,t,x,y,z,vx,vy,vz,state\n");
            if (Array.IndexOf(args, "-noRideSignals") >= 0) rider.PublishSignals = false;
            int recordIndex = Array.IndexOf(args, "-record");
            if (recordIndex >= 0)
            {
                // A following word that begins with "-" is taken as the next switch rather than a
                // directory, so -record is then ignored with a warning.
                if (recordIndex + 1 < args.Length && !args[recordIndex + 1].StartsWith("-", StringComparison.Ordinal))
                {
                    try
                    {
                        recordDir = Path.GetFullPath(args[recordIndex + 1]);
                        Directory.CreateDirectory(recordDir);
                        recording = true;
                        // 120 equals RecordFps × RecordSubFrames (30 × 4). This assignment runs
                        // after the script block, so its rate wins; fast mode is already off
                        // whenever -record is present.
                        UnityEngine.Time.captureFramerate = 120;
                        // Capture only a window of the run; -recordTail keeps frames
                        // after the run is done.
                        recordFrom = FloatArg(args, "-recordFrom", -1f);
                        recordUntil = FloatArg(args, "-recordUntil", -1f);
                        float tailSeconds = FloatArg(args, "-recordTail", 2f);
                        // Tail length in rendered frames, at least 1. Example: the default 2 s
                        // gives 2 × 30 × 4 = 240 frames.
                        recordTailFrames = Mathf.Max(1, Mathf.RoundToInt(tailSeconds * RecordFps * RecordSubFrames));
                        // The audio recorder writes its wav and csv files into outDir, not
                        // recordDir, next to the other traces.
                        audioRecorder = gameObject.AddComponent<RideAudioRecorder>();
                        audioRecorder.Configure(Path.Combine(outDir, "sound.wav"), Path.Combine(outDir, "feedback.csv"),
                                                 Path.Combine(outDir, "levels.csv"));
                    }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[Autopilot] -record ignored: " + e.Message); }
                }
                else UnityEngine.Debug.LogWarning("[Autopilot] -record needs a directory");
            }
            int stillsIndex = Array.IndexOf(args, "-stills");
            string stillsArg = stillsIndex >= 0 && stillsIndex + 1 < args.Length
                             ? args[stillsIndex + 1] : null;
            // An explicit word after -stills picks the mode. Otherwise batch mode gets Offscreen
            // and an interactive run gets Screen.
            stills = stillsArg == "offscreen" ? Stills.Offscreen :
                     stillsArg == "both" ? Stills.Both :
                     stillsArg == "screen" ? Stills.Screen
                     : (Application.isBatchMode ? Stills.Offscreen : Stills.Screen);
            // capture is created only for Offscreen or Both. Its presence is what later enables
            // trick shots, track shots and offscreen recording, and the output size comes from
            // -stillSize, defaulting to 1920×1080.
            if (stills != Stills.Screen)
            {
                int sizeIndex = Array.IndexOf(args, "-stillSize");
                var size = LookViews.ParseSize(sizeIndex >= 0 && sizeIndex + 1 < args.Length ? args[sizeIndex + 1] : null,
                                               new UnityEngine.Vector2Int(1920, 1080));
                capture = new OffscreenCapture(size.x, size.y);
            }
            noShots = Array.IndexOf(args, "-noShots") >= 0;
            boardProbe = Array.IndexOf(args, "-boardProbe") >= 0;
            // The 9 header columns match the format in ProbeBoard, and the buffer exists only when
            // the probe is on, which is why Quit checks the flag before writing it.
            if (boardProbe) boardTrace = new StringBuilder("t,state,rootY,snowY,rootDepth,rigLift,boardY,snowUnderBoardY,boardAboveSnow\n");
            butterProbe = Array.IndexOf(args, "-butterProbe") >= 0;
            // 21 columns: 14 from the first format in ProbeButter and 7 from the second.
            if (butterProbe) butterTrace = new StringBuilder(
                "t,state,contact,butterNose,speed,forwardSpeed,boardYaw,butterSpinYaw,gradeDeg,rootAboveSnow,rigGap,noseH,tailH,pressedH,snowX,snowY,snowZ,lowX,lowY,lowZ,lowSnowY\n");
            grindProbe = Array.IndexOf(args, "-grindProbe") >= 0;
            // 24 columns: 18 from the first format in ProbeGrind and 6 from the second.
            if (grindProbe) grindTrace = new StringBuilder(
                "t,state,slide,spot,surface,speed,noseRay,tailRay,pressedRay,lowX,lowY,lowZ,hit,hitY,lineY,pressedLine,rootLine,colliderMinusLine,overLine,overAlong,rigGap,bridgeW,bridgePitch,bridgeLift\n");
            bodyProbe = Array.IndexOf(args, "-bodyProbe") >= 0;
            if (bodyProbe) bodyTrace = new StringBuilder(
                "t,state,speed,kneeF,kneeR,trunk,sh2board,sh2hips,noseCm,tailCm,handF,handR,span,hipsUp,hipsAlong,sh2travel,rigDt,showcase,showTime,e19w,e19r\n");
            frameTiming = Array.IndexOf(args, "-frameTiming") >= 0;
            if (frameTiming)
            {
                // uncapped: vSync off, or the display paces the frames and the
                // numbers say nothing.
                QualitySettings.vSyncCount = 0;
                // -1 removes the frame-rate target, so with vSync off the frame times measure the
                // rendering alone.
                Application.targetFrameRate = -1;
                // Profiler counters are looked up by their display names. A counter that is not
                // available reports Valid false, and Update and WriteFrameTiming then skip it.
                recDraw = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
                recBatch = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Batches Count");
                recSetPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
                recGc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
            }
            if (Array.IndexOf(args, "-lightLegacy") >= 0)
            {
                // A failure is logged and the run carries on with the lighting it had.
                try { ApplyLegacyLighting(); }
                catch (Exception e) { UnityEngine.Debug.LogError("[Autopilot] -lightLegacy failed: " + e); }
            }
            // The override is installed last, after every buffer and flag it reads is ready.
            rider.InputOverride = Drive;
            Active = true;
            // Keeps the player running when its window loses focus, so unattended runs don't
            // stall.
            UnityEngine.Application.runInBackground = true;
        }

        // -lightLegacy: pipeline, renderer, lights and bloom are set by NAME
        // through reflection, so the code holds no references to the render
        // pipeline package.
        private static void ApplyLegacyLighting()
        {
            // Collects a one-line report: each step appends name=value when applied, or
            // name=MISSING when the member is absent.
            var sb = new StringBuilder("[Autopilot] -lightLegacy:");
            // 1) pipeline asset settings
            var pipeline = GraphicsSettings.currentRenderPipeline;
            // currentRenderPipeline is null when no pipeline asset is set, and then the whole
            // asset step is skipped.
            if (pipeline != null)
            {
                var type = pipeline.GetType();
                // SetMember looks only for writable properties, so a setting that exists only as a
                // field is reported MISSING.
                sb.Append(SetMember(pipeline, type, "mainLightShadowmapResolution", 2048));
                sb.Append(SetMember(pipeline, type, "shadowDistance", 120f));
                sb.Append(SetMember(pipeline, type, "shadowCascadeCount", 4));
                sb.Append(SetMember(pipeline, type, "cascade4Split", new Vector3(0.123f, 0.2926f, 0.536f)));
                sb.Append(SetMember(pipeline, type, "shadowNormalBias", 0.5f));
                var soft = type.GetProperty("softShadowQuality", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                // Enum.ToObject turns the integer into the property's own enum type, keeping the
                // package's types out of the code.
                if (soft != null) { soft.SetValue(pipeline, Enum.ToObject(soft.PropertyType, 3)); sb.Append(" softShadowQuality=High"); }
            }
            // 2) renderer 1 on every camera
            foreach (var cam in Camera.allCameras)
            {
                // The component is looked up by its type name, giving null on cameras that lack
                // it, and those cameras are skipped.
                var data = cam.GetComponent("UniversalAdditionalCameraData");
                var setRenderer = data != null ? data.GetType().GetMethod("SetRenderer", new[] { typeof(int) }) : null;
                // Index 1 selects the second renderer in the pipeline asset's renderer list.
                if (setRenderer != null) { setRenderer.Invoke(data, new object[] { 1 }); sb.Append(" renderer=1(" + cam.name + ")"); }
            }
            // 3) rider rim and fill lights off
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                if (l.name == "Rider Rim Light" || l.name == "Rider Fill Light") { l.enabled = false; sb.Append(" " + l.name + "=off"); }
            // 4) bloom threshold 0.95 on every volume profile
            var volumeType = Type.GetType("UnityEngine.Rendering.Volume, Unity.RenderPipelines.Core.Runtime");
            if (volumeType != null)
                foreach (var volume in Object.FindObjectsByType(volumeType, FindObjectsInactive.Exclude))
                {
                    var profileField = volumeType.GetField("sharedProfile");
                    // sharedProfile is tried first as a field, then as a property.
                    var profile = profileField != null ? profileField.GetValue(volume) : volumeType.GetProperty("sharedProfile")?.GetValue(volume);
                    var components = profile != null ? profile.GetType().GetField("components").GetValue(profile) as System.Collections.IList : null;
                    // A volume without a profile, or one whose components are not an IList, is
                    // skipped.
                    if (components == null) continue;
                    foreach (var component in components)
                    {
                        // Components are matched by simple type name, so any type named Bloom
                        // qualifies.
                        if (component == null || component.GetType().Name != "Bloom") continue;
                        var threshold = component.GetType().GetField("threshold").GetValue(component);
                        // value is looked up first on the threshold parameter's own type and then
                        // on its base type, each time only among members declared there.
                        var valueProp = threshold.GetType().GetProperty("value", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                        ?? threshold.GetType().BaseType?.GetProperty("value", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (valueProp == null) { sb.Append(" bloomThreshold=MISSING"); continue; }
                        valueProp.SetValue(threshold, 0.95f);
                        sb.Append(" bloomThreshold=0.95");
                    }
                }
            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Returns a report fragment in place of throwing when the property is missing or
        /// read-only; the value is written into the fragment with its ToString.
        /// </summary>
        private static string SetMember(object o, Type t, string name, object value)
        {
            var prop = t.GetProperty(name);
            if (prop == null || !prop.CanWrite) return " " + name + "=MISSING";
            prop.SetValue(o, value);
            return " " + name + "=" + value;
        }

        private void Start()
        {
            // Mirrors Awake's early exit: nothing is subscribed or started unless the autopilot is
            // active.
            if (!enabled) return;
            // Each handler writes one events.log line through Log, which prefixes run time, z and
            // speed.
            rider.AirEnded += r => Log($"AIR_END yaw={r.netYaw:0} grab={r.bestGrabHold:0.00}s rail={r.endedOnRail} landing={r.landing}"
                                       + $" from={r.from} start={r.startYaw:0} assist={r.assistYaw:0} grabId={r.grabId}"
                                       + $" grabT={r.grabTime:0.00} flight={r.flightTime:0.00} switch={r.landedSwitch}");
            rider.RailStarted += s => Log($"RAIL_START id={s.line?.id ?? -1} slide={s.kind} yaw={s.slideYaw:0} on={s.spinOn:0} hop={s.viaHop} from={s.from} spot={s.spot} surface={s.surface}");
            rider.RailEnded += s => Log($"RAIL_END id={s.line?.id ?? -1} dur={s.duration:0.00}s slide={s.kind} exit={s.exit} spot={s.spot}");
            rider.Bonked += b => Log($"BONK {b.kind} id={b.objectId} at=({b.point.x:0.0},{b.point.y:0.00},{b.point.z:0.0})");
            rider.ButterStarted += nose => Log($"BUTTER_START {(nose ? "nose" : "tail")}");
            rider.ButterEnded += b => Log($"BUTTER_END dur={b.duration:0.00}s eligible={b.eligible} {(b.nose ? "nose" : "tail")} spin={b.spinYaw:0} pop={b.endedByPop} sinceLand={b.sinceLanding:0.00} after={b.lastFlightFrom}");
            rider.Bailed += b => Log($"BAIL {b}");
            rider.Pushed += () => Log("PUSH");
            tracker.Scorer.TrickAdded += (e, p) => Log($"TRICK {e.label} +{p}{(e.linkBonus > 0 ? " link" : "")}{(e.spotBonus > 0 ? " new" : "")} family={e.family} x{tracker.Scorer.Multiplier}");
            tracker.Scorer.PointsBanked += p => Log($"BANKED {p}");
            tracker.Scorer.PointsLost += p => Log($"LOST {p}");
            Log($"START mode={mode} {UnityEngine.Screen.width}x{UnityEngine.Screen.height} {SystemInfo.graphicsDeviceName} {SystemInfo.processorType}");
            if (script != null) Log($"SCRIPT {scriptPath} steps={script.Steps.Count} fast={fast}");
            // UseSpawn reports whether the script's spawn name was recognised, and the log line
            // records ok or unknown.
            if (script?.Spawn != null) Log($"SPAWN {script.Spawn} {(run.UseSpawn(script.Spawn) ? "ok" : "unknown")}");
            if (boardProbe)
            {
                // Looked up once. Either may be null, and ProbeBoard then writes NaN in the
                // matching columns.
                boardRig = RemoteRiderView.FindPlayer<BoardRig>();
                sampler = FindAnyObjectByType<RiderMotionSampler>();
                StartCoroutine(ProbeBoard());
            }
            if (bodyProbe) StartCoroutine(ProbeBody());
            if (butterProbe) StartCoroutine(ProbeButter());
            if (grindProbe) StartCoroutine(ProbeGrind());
            // Offscreen stills use the camera that is Camera.main at Start; OffscreenStills skips
            // frames while it is null.
            if (capture != null)
            {
                stillCam = Camera.main;
                UnityEngine.Debug.Log($"[Autopilot] stills {stills} {capture.Width}x{capture.Height}");
                StartCoroutine(OffscreenStills());
            }
            if (recording)
            {
                UnityEngine.Debug.Log($"[Autopilot] recording {RecordFps} fps JPEG frames to {recordDir}");
                StartCoroutine(RecordFrames());
            }
        }

        // -record: frames run at RecordFps × RecordSubFrames; every RecordSubFrames-th is written as a JPEG.
        private const int RecordFps = 30, RecordSubFrames = 4, RecordJpegQuality = 90;
        /// <summary>
        /// Advances only when a file is actually written, so the frame file numbers have no gaps.
        /// </summary>
        private int recordWritten;
        private bool recording;
        private string recordDir;
        private RideAudioRecorder audioRecorder;

        /// <summary>
        /// Runs once per rendered frame until the run is done and recordTailFrames more frames have
        /// passed. Example: results at frame 1000 with a tail of 240 makes the last pass
        /// recordFrame 1240; the loop then exits and calls Quit.
        /// </summary>
        private IEnumerator RecordFrames()
        {
            var endOfFrame = new WaitForEndOfFrame();
            do
            {
                yield return endOfFrame;
                if (recordFrame == 0)
                    UnityEngine.Debug.Log($"[Autopilot] frame writer frame 0 = Time.frameCount {UnityEngine.Time.frameCount}");
                // Once recordResultsFrame is set, the -recordFrom/-recordUntil window no longer
                // applies, so the tail is always written.
                bool inCaptureWindow = (recordResultsFrame >= 0)
                                       || ((recordFrom < 0f || run.RunTime >= recordFrom)
                                           && (recordUntil < 0f || run.RunTime <= recordUntil));
                if (recordFrame % RecordSubFrames == 0 && inCaptureWindow)
                {
                    string path = Path.Combine(recordDir, $"frame_{recordWritten:00000}.jpg");
                    // With an offscreen capture the frame renders through stillCam; otherwise the
                    // screen is grabbed as a texture, which is destroyed after JPEG encoding.
                    if (capture != null && stillCam != null)
                    {
                        File.WriteAllBytes(path, ImageConversion.EncodeToJPG(capture.Render(stillCam, true), RecordJpegQuality));
                        recordWritten++;
                    }
                    else
                    {
                        var tex = ScreenCapture.CaptureScreenshotAsTexture();
                        if (tex != null)
                        {
                            byte[] jpg = ImageConversion.EncodeToJPG(tex, RecordJpegQuality);
                            Object.Destroy(tex);
                            File.WriteAllBytes(path, jpg);
                            recordWritten++;
                        }
                    }
                }
                // Counted on every frame, inside the window or not, so the sub-frame phase follows
                // the frame count.
                recordFrame++;
            } while (recordResultsFrame < 0 || recordFrame <= recordResultsFrame + recordTailFrames);
            Quit();
        }
        /// <summary>
        /// -1 means the window has no bound on that side.
        /// </summary>
        private float recordFrom = -1f, recordUntil = -1f;
        /// <summary>
        /// doneTick is set by the fixed-step path (EndOnTicks); recordResultsFrame is set by
        /// Update. Both are -1 until the run is done.
        /// </summary>
        private int doneTick = -1, recordResultsFrame = -1;
        /// <summary>
        /// Replaced in Awake from -recordTail whenever recording is set up.
        /// </summary>
        private int recordTailFrames = 240;

        /// <summary>
        /// Filled by TakeStill, DriveScript and Update, and drained at the end of a frame by
        /// OffscreenStills.
        /// </summary>
        private readonly List<string> pendingStills = new List<string>();
        /// <summary>
        /// An index into LookViews.TrackZ awaiting its render, or -1 when none is pending; it holds
        /// one index at a time.
        /// </summary>
        private int pendingTrack = -1;
        private readonly List<TrickScript.Shot> pendingShots = new List<TrickScript.Shot>();
        /// <summary>
        /// Screen mode writes the PNG through ScreenCapture right away; the offscreen modes queue
        /// the name. In Both, the offscreen copy gets an "_off" suffix so the two files don't
        /// collide.
        /// </summary>
        private void TakeStill(string name)
        {
            if (stills != Stills.Offscreen) ScreenCapture.CaptureScreenshot(Path.Combine(outDir, name + ".png"));
            if (stills != Stills.Screen) pendingStills.Add(stills == Stills.Both ? name + "_off" : name);
        }

        // Offscreen stills, trick shots and track shots render at the end of the frame.
        private IEnumerator OffscreenStills()
        {
            // Loops for the rest of the run and is started only when capture exists.
            var endOfFrame = new WaitForEndOfFrame();
            int groundMask = LayerMask.GetMask("Ground");
            // Ground height at (x, z): a ray from 30 m above the rider, reaching 80 m down,
            // against the Ground layer only; a miss falls back to the rider's own height.
            Func<float, float, float> ground = (x, z) =>
                Physics.Raycast(new Vector3(x, rider.transform.position.y + 30f, z), Vector3.down,
                                out var h, 80f, groundMask, QueryTriggerInteraction.Ignore) ? h.point.y : rider.transform.position.y;
            while (true)
            {
                yield return endOfFrame;
                // While there is no camera, queued work stays queued until a later frame.
                if (stillCam == null) continue;
                for (int i = 0; i < pendingStills.Count; i++)
                    capture.RenderPng(stillCam, Path.Combine(outDir, pendingStills[i] + ".png"), true);
                pendingStills.Clear();
                if (pendingShots.Count > 0) RenderTrickShots();
                if (pendingTrack >= 0)
                {
                    var t = stillCam.transform;
                    // The camera pose and field of view are saved and put back after the track
                    // render, so the game view is left as it was.
                    var saved = (pos: t.position, rot: t.rotation);
                    float savedFov = stillCam.fieldOfView;
                    var pose = LookViews.PlaceTrack(rider.transform.position, rider.Velocity, ground);
                    t.SetPositionAndRotation(pose.position, pose.rotation);
                    stillCam.fieldOfView = 60f;
                    // Track file numbers are 1-based.
                    capture.RenderPng(stillCam, Path.Combine(outDir, $"track_{pendingTrack + 1}.png"), false);
                    t.SetPositionAndRotation(saved.pos, saved.rot);
                    stillCam.fieldOfView = savedFov;
                    pendingTrack = -1;
                }
            }
        }

        // Each pending shot renders one PNG per view; the camera is restored after each.
        private void RenderTrickShots()
        {
            // The pose is saved once before every shot, and the camera goes back to it after each
            // view, so each view is placed from the game camera's own pose.
            var t = stillCam.transform;
            var saved = (pos: t.position, rot: t.rotation);
            float savedFov = stillCam.fieldOfView;
            foreach (var shot in pendingShots)
            {
                // The pose numbers are logged once per shot, before any of its views render.
                Log(PoseLine(shot.name));
                foreach (var view in shot.views)
                {
                    var pose = LookViews.PlaceTrickShot(view, rider.transform.position, rider.Velocity, rider.Heading);
                    float fov = 40f;
                    // The board view aims at the rig's board root from the saved camera position
                    // with a 50° field of view; other views use 40°.
                    if (view == "board")
                    {
                        if (shotRig == null) shotRig = FindAnyObjectByType<RiderRig>();
                        var at = shotRig != null && shotRig.BoardRoot != null ? shotRig.BoardRoot.position : rider.transform.position;
                        pose = LookViews.PlaceBoard(at, saved.pos);
                        fov = 50f;
                    }
                    // A null pose leaves the camera where the game put it, so that view renders
                    // the game's own framing.
                    if (pose != null)
                    {
                        t.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
                        stillCam.fieldOfView = fov;
                    }
                    capture.RenderPng(stillCam, Path.Combine(outDir, $"trick_{shot.name}_{view}.png"), view == "chase");
                    t.SetPositionAndRotation(saved.pos, saved.rot);
                    stillCam.fieldOfView = savedFov;
                }
            }
            pendingShots.Clear();
        }

        // Pose numbers logged next to each trick shot.
        private string PoseLine(string name)
        {
            // The rig is found lazily and cached in shotRig, which ProbeBody and RenderTrickShots
            // share.
            if (shotRig == null) shotRig = FindAnyObjectByType<RiderRig>();
            var board = shotRig != null ? shotRig.BoardRoot : null;
            string ctl = string.Format(CultureInfo.InvariantCulture, "| ctl state={0} yaw={1:0} slide={2} grab={3} nose={4}",
                rider.State, rider.BoardYaw, rider.SlideKind, rider.GrabId, rider.ButterNose);
            if (board == null) return $"POSE {name} no rig {ctl}";
            var vel = rider.Velocity;
            var flat = new Vector3(vel.x, 0f, vel.z);
            // Below 1e-4 in squared length, which is 1 cm/s horizontal, the heading stands in for
            // the travel direction.
            if (flat.sqrMagnitude < 1e-4f) flat = new Vector3(rider.Heading.x, 0f, rider.Heading.z);
            var fw = board.forward;
            var flatFw = new Vector3(fw.x, 0f, fw.z);
            // Yaw is the signed angle about up from horizontal travel to the board's horizontal
            // forward.
            float yaw = Vector3.SignedAngle(flat, flatFw, Vector3.up);
            // Slope of travel in degrees. Example: vel (0, -3, 10) gives atan2(-3, 10) ≈ -16.7°.
            float reality = Mathf.Atan2(vel.y, Mathf.Max(flat.magnitude, 1e-3f)) * Mathf.Rad2Deg;
            // Board pitch minus the travel slope weighted by cos(yaw). A board aligned with that
            // -16.7° descent reads asin(fw.y) = -16.7, minus -16.7 × 1 = 0. At 90° yaw the slope
            // term drops out.
            float pitch = Mathf.Asin(Mathf.Clamp(fw.y, -1f, 1f)) * Mathf.Rad2Deg - reality * Mathf.Cos(yaw * Mathf.Deg2Rad);
            float roll = Mathf.Asin(Mathf.Clamp(board.right.y, -1f, 1f)) * Mathf.Rad2Deg;
            // The body section and pose channels are appended only when RigBodyMeasure can sample
            // the rig.
            string body = RigBodyMeasure.Sample(shotRig, out var bs) ? " | body " + RigBodyMeasure.Describe(bs) + PoseChannels(shotRig.WorkingPose) : "";
            return string.Format(CultureInfo.InvariantCulture, "POSE {0} yaw={1:0} pitch={2:0.0} roll={3:0.0} grabErr={4:0.0} {5}{6}",
                name, yaw, pitch, roll, shotRig.Metrics.grabError * 100f, ctl, body);
        }

        /// <summary>
        /// A null pose adds nothing to the line.
        /// </summary>
        private static string PoseChannels(RiderPose p) =>
            p == null ? ""
            : string.Format(CultureInfo.InvariantCulture, " | P height={0:0.00} shiftNose={1:0.00} shiftToe={2:0.00} chestPitch={3:0} boardPitch={4:0.0}",
                p.pelvisHeight, p.pelvisShiftNose, p.pelvisShiftToe, p.chestPitch, p.boardPitch);

        // -bodyProbe: the measured body and the form state, per frame.
        private IEnumerator ProbeBody()
        {
            // One row per rendered frame; frames without a rig, or where sampling fails, add no
            // row.
            var endOfFrame = new WaitForEndOfFrame();
            if (shotRig == null) shotRig = FindAnyObjectByType<RiderRig>();
            while (true)
            {
                yield return endOfFrame;
                if (shotRig == null) continue;
                if (!RigBodyMeasure.Sample(shotRig, out var s)) continue;
                bodyTrace.Append(run.RunTime.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                         .Append(rider.State).Append(',').Append(rider.Velocity.magnitude.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                         .Append(RigBodyMeasure.Csv(s));
                var c = shotRig.FormState;
                // The E19 entry is looked up every frame. Missing form state or entry writes -1 in
                // place of each value.
                var e19 = shotRig.Form.Find("E19") as E19Standing;
                bodyTrace.Append(string.Format(CultureInfo.InvariantCulture, ",{0:0.0000},{1},{2:0.00},{3:0.00},{4:0.00}\n",
                    c != null ? c.dt : -1f, c != null ? c.input.showcase : -1, c != null ? c.input.showcaseTime : -1f,
                    e19 != null ? e19.Weight : -1f, e19 != null ? e19.ResultsWeight : -1f));
            }
        }

        // -boardProbe: is the contact patch on the snow, and does the board sit beneath the rider?
        private bool boardProbe;
        private StringBuilder boardTrace;
        private BoardRig boardRig;
        private RiderMotionSampler sampler;

        private IEnumerator ProbeBoard()
        {
            var endOfFrame = new UnityEngine.WaitForEndOfFrame();
            // Uses the rider's own ground mask, so the board-probe rays see the same surfaces the
            // rider does.
            int mask = rider.groundMask.value;
            while (true)
            {
                yield return endOfFrame;
                var root = rider.transform.position;
                // The ray starts 0.5 m up and reaches 1.5 m, so it finds snow down to 1 m below
                // the root. A miss gives NaN, which spreads into rootDepth. Example: root y 10.0
                // and snow 9.8 give rootDepth -0.2.
                float snowY = Physics.Raycast(root + Vector3.up * 0.5f, Vector3.down, out var hit, 1.5f, mask, QueryTriggerInteraction.Ignore)
                    ? hit.point.y : float.NaN;
                var bt = boardRig != null ? boardRig.boardRoot : null;
                float boardY = bt != null ? bt.position.y : float.NaN;
                float boardSnow = float.NaN;
                if (bt != null && Physics.Raycast(bt.position + Vector3.up * 0.5f, Vector3.down, out var bh, 1.5f, mask, QueryTriggerInteraction.Ignore))
                    boardSnow = bh.point.y;
                boardTrace.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0:0.000},{1},{2:0.0000},{3:0.0000},{4:0.0000},{5:0.0000},{6:0.0000},{7:0.0000},{8:0.0000}",
                    run.RunTime, rider.State, root.y, snowY, snowY - root.y,
                    sampler != null ? sampler.LastRootLift : float.NaN, boardY, boardSnow, boardY - boardSnow));
            }
        }

        // -butterProbe: nose and tail heights over the snow, the pressed end,
        // and the root's height above the snow, per frame.
        private bool butterProbe;
        private StringBuilder butterTrace;

        private IEnumerator ProbeButter()
        {
            var endOfFrame = new WaitForEndOfFrame();
            int mask = rider.groundMask.value;
            var rig = FindAnyObjectByType<RiderRig>();
            // The mesh probe is built once from the rig's board root at start. probe.Valid reports
            // whether it found a mesh.
            var probe = new BoardMeshProbe(rig != null ? rig.BoardRoot : null);
            if (sampler == null) sampler = FindAnyObjectByType<RiderMotionSampler>();
            UnityEngine.Debug.Log("[Autopilot] butter probe: " + (probe.Valid ? probe.VertexCount + " end vertices" : "no board mesh"));
            Func<Vector3, float> snowY = p =>
                Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var h, 1.5f, mask, QueryTriggerInteraction.Ignore) ? h.point.y : float.NaN;
            while (true)
            {
                yield return endOfFrame;
                var state = rider.State;
                probe.Measure(snowY, out float noseH, out float tailH, out var nosePos, out var tailPos);
                // When noseH is NaN the comparison is false and the tail counts as the low end.
                var low = noseH < tailH ? nosePos : tailPos;
                var snowContact = sampler != null ? sampler.LastSnowUnderBoard : new Vector3(float.NaN, float.NaN, float.NaN);
                var p = rider.transform.position;
                float rootSnow = snowY(p);
                var s = rider.Signals;
                // The pressed-end height is filled only while the state is Buttering; otherwise
                // the column holds NaN.
                float pressedH = state == RideState.Buttering ? (rider.ButterNose ? noseH : tailH) : float.NaN;
                butterTrace.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0:0.000},{1},{2},{3},{4:0.00},{5:0.00},{6:0.0},{7:0.0},{8:0.00},{9:0.0000},{10:0.0000},{11:0.0000},{12:0.0000},{13:0.0000}",
                    run.RunTime, state, s.contactState, rider.ButterNose ? 1 : 0, rider.Speed, rider.ForwardSpeed,
                    rider.BoardYaw, rider.ButterSpinYaw, Vector3.Angle(rider.SurfaceNormal, Vector3.up),
                    p.y - rootSnow, rig != null ? rig.ButterGapNow : float.NaN, noseH, tailH, pressedH)
                    + string.Format(CultureInfo.InvariantCulture,
                        ",{0:0.0000},{1:0.0000},{2:0.0000},{3:0.0000},{4:0.0000},{5:0.0000},{6:0.0000}",
                        snowContact.x, snowContact.y, snowContact.z, low.x, low.y, low.z, snowY(low)));
            }
        }

        // -grindProbe: the rig's fit over a rail, per frame while grinding:
        // board ends over the surface below, the rail line under the pressed
        // end and under the root, and the rig's bridge values.
        private bool grindProbe;
        private StringBuilder grindTrace;

        private IEnumerator ProbeGrind()
        {
            var endOfFrame = new WaitForEndOfFrame();
            var rig = FindAnyObjectByType<RiderRig>();
            // Built once at start from the rig's board root; the log line reports whether a mesh
            // was found.
            var probe = new BoardMeshProbe(rig != null ? rig.BoardRoot : null, 0f);
            UnityEngine.Debug.Log("[Autopilot] grind probe: " + (probe.Valid ? probe.VertexCount + " vertices" : "no board mesh"));
            // Reused buffer: RaycastNonAlloc returns at most 16 hits, and any further hits are not
            // seen.
            var hits = new RaycastHit[16];
            var riderT = rider.transform;
            var rigT = rig != null ? rig.transform : null;
            string hitName = "";
            float rayY = float.NaN;
            // Writes hitName as a side effect, so a caller has to read hitName before the next
            // surfY call overwrites it.
            Func<Vector3, float> surfY = p =>
            {
                hitName = "";
                // A ray from 0.3 m above the point, 0.9 m long (down to 0.6 m below), against all
                // layers and ignoring triggers.
                int n = Physics.RaycastNonAlloc(p + Vector3.up * 0.3f, Vector3.down, hits, 0.9f, ~0,
                                                 QueryTriggerInteraction.Ignore);
                float best = float.NaN;
                for (int i = 0; i < n; i++)
                {
                    var c = hits[i].collider.transform;
                    // Colliders under the rider or the rig are skipped, and the highest remaining
                    // hit wins.
                    if (c.IsChildOf(riderT) || (rigT != null && c.IsChildOf(rigT))) continue;
                    if (float.IsNaN(best) || hits[i].point.y > best) { best = hits[i].point.y; hitName = hits[i].collider.name; }
                }
                return best;
            };
            while (true)
            {
                yield return endOfFrame;
                var state = rider.State;
                // Rows are written only while grinding, so grind.csv has gaps in time between
                // grinds.
                if (state != RideState.Grinding) continue;
                var slide = rider.CurrentSlide;
                probe.Measure(surfY, out float noseH, out float tailH, out var nosePos, out var tailPos);
                bool pressesAt = slide.kind == SlideKind.NosePress || slide.kind == SlideKind.Noseslide;
                bool pressesTa = slide.kind == SlideKind.TailPress || slide.kind == SlideKind.Tailslide;
                // The pressed end is chosen by slide kind. Any other kind uses the lower finite
                // end; on a tie the nose is used, and with noseH NaN the tail is used.
                float lowH = pressesAt ? noseH : pressesTa ? tailH : MinFinite(noseH, tailH);
                var lowPos = pressesAt ? nosePos : pressesTa ? tailPos : (MinFinite(noseH, tailH) == noseH ? nosePos : tailPos);
                rayY = surfY(lowPos);
                // hitName is read now because it belongs to surfY(lowPos); the surfY call two
                // lines down replaces it.
                string hit = hitName;
                float lineY = LineYUnder(slide.line, lowPos);
                float rootLine = LineYUnder(slide.line, riderT.position);
                var ol = LinePointUnder(slide.line, lowPos);
                // The surface height 1 mm above the nearest rail point, minus that point's y,
                // shows whether anything sits above the rail line there; with no hit the value is
                // NaN.
                float overEdge = surfY(ol + Vector3.up * 0.001f) - ol.y;
                // lowest board point over each rail segment; its board-local z
                // says where along the board it presses.
                float minL = float.NaN;
                Vector3 best = Vector3.zero;
                // For each segment the probe's lowest board point over it is kept; the overall
                // minimum's board-local z tells how far along the board the contact is.
                if (slide.line?.points != null)
                    for (int i = 0; i + 1 < slide.line.points.Length; i++)
                    {
                        float d = probe.LowestOverLine(slide.line.points[i], slide.line.points[i + 1], out var w);
                        if (!float.IsNaN(d) && (float.IsNaN(minL) || d < minL)) { minL = d; best = w; }
                    }
                float pressedZ = rig != null && rig.BoardRoot != null && !float.IsNaN(minL)
                    ? rig.BoardRoot.InverseTransformPoint(best).z : float.NaN;
                grindTrace.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0:0.000},{1},{2},{3},{4},{5:0.00},{6:0.0000},{7:0.0000},{8:0.0000},{9:0.0000},{10:0.0000},{11:0.0000},{12},{13:0.0000},{14:0.0000},{15:0.0000},{16:0.0000},{17:0.0000}",
                    run.RunTime, state, slide.kind, slide.spot, slide.surface, rider.Speed,
                    noseH, tailH, lowH, lowPos.x, lowPos.y, lowPos.z, hit.Replace(',', ' '), rayY, lineY,
                    lowPos.y - lineY, riderT.position.y - rootLine, overEdge)
                    + string.Format(CultureInfo.InvariantCulture, ",{0:0.0000},{1:0.000},{2:0.0000},{3:0.000},{4:0.00},{5:0.0000}",
                        minL, pressedZ,
                        rig != null ? rig.RailGapNow : float.NaN, rig != null ? rig.GrindBridgeWeight : float.NaN,
                        rig != null ? rig.GrindBridgePitch : float.NaN, rig != null ? rig.GrindBridgeLift : float.NaN));
            }
        }

        /// <summary>
        /// A NaN-aware minimum: returns the other value when one is NaN, and NaN only when both
        /// are.
        /// </summary>
        private static float MinFinite(float a, float b) => float.IsNaN(a) ? b : (float.IsNaN(b) ? a : Mathf.Min(a, b));
        /// <summary>
        /// Nearest point on the polyline measured in XZ only, with y interpolated along the
        /// segment. A null or empty line gives NaN; a single point is returned as it is. Example: a
        /// (0,1,0), b (0,1,10), p (2,0,4): t = 40/100 = 0.4, c = (0,1,4).
        /// </summary>
        private static Vector3 LinePointUnder(GrindLine line, Vector3 p)
        {
            if (line == null || line.points == null || line.points.Length == 0) return new Vector3(float.NaN, float.NaN, float.NaN);
            var best = line.points[0];
            float bestH = float.MaxValue;
            for (int i = 0; i + 1 < line.points.Length; i++)
            {
                var a = line.points[i]; var b = line.points[i + 1];
                var seg = new Vector2(b.x - a.x, b.z - a.z);
                var rel = new Vector2(p.x - a.x, p.z - a.z);
                // t is clamped to the segment; a zero-length segment uses its start point.
                float t = seg.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(rel, seg) / seg.sqrMagnitude) : 0f;
                var c = Vector3.Lerp(a, b, t);
                float d = new Vector2(p.x - c.x, p.z - c.z).sqrMagnitude;
                if (d < bestH) { bestH = d; best = c; }
            }
            return best;
        }

        private static float LineYUnder(GrindLine line, Vector3 p) => LinePointUnder(line, p).y;

        private void Log(string msg)
        {
            // Fixed-width fields (7, 6 and 5 characters) keep events.log readable in columns.
            events.AppendLine($"{run.RunTime,7:0.00} z={rider.transform.position.z,6:0.0} v={rider.Speed,5:0.0} {msg}");
        }

        // ---- the lane line ----
        private RideInputFrame Drive()
        {
            // Log the Rigidbody position and the rider's velocity each fixed step.
            var body = rider.GetComponent<Rigidbody>();
            // Positions and velocities use the "R" round-trip format so runs can be compared value
            // for value.
            var bodyPos = body.position;
            var bodyVel = rider.Velocity;
            fixedTrace.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "{0},{1:R},{2:R},{3:R},{4:R},{5:R},{6:R},{7:R},{8}",
                fixedTick++, Time.fixedTime, bodyPos.x, bodyPos.y, bodyPos.z, bodyVel.x, bodyVel.y, bodyVel.z, rider.State));
            // Passes the index of the row just written; doneTick and the quit count are measured
            // in these rows.
            EndOnTicks(fixedTick - 1);
            var frame = new RideInputFrame();
            var p = rider.transform.position;
            var state = rider.State;
            bool line = mode == Mode.Line;
            // Script mode takes its whole input from the script; the trace and end check above
            // still run first.
            if (mode == Mode.Script) return DriveScript(p, state);
            // Bypass holds x = 4 and does none of the lane-line actions below.
            float wantX = line ? LineLane(p.z) : 4f;
            // Lane steering applies only on the ground or while buttering; in the air only the
            // spin block below sets steer.
            if (state == RideState.Grounded || state == RideState.Buttering)
                frame.steer = SteerToward(p, wantX);

            // The line mode fires its actions at fixed z positions, each guarded by its fired
            // flag.
            if (line)
            {
                // Rail one: pop once past z 74.6.
                if (!firedSmallRail && p.z > 74.6f && state == RideState.Grounded)
                { firedSmallRail = true; popReleaseQueued = true; Log("AP pop for rail 1"); }

                // Hold rail through both rail sections.
                frame.railHeld = (p.z > 73.0f && p.z < 92f) || (p.z > 224f && p.z < 241f);

                // Butter between z 112 and 124 while not airborne.
                if (p.z > 112f && p.z < 124f && state != RideState.Airborne)
                {
                    frame.butterHeld = true;
                    if (!firedButter) { firedButter = true; Log("AP butter"); }
                }

                // Big kicker: hold pop on the approach, release at the lip and spin 360.
                if (p.z > 165f && p.z < 170.6f && state == RideState.Grounded) popHeld = true;
                // The kicker pop is released at the first step at or past 170.6 while popHeld is
                // set, and spinTarget arms the air spin.
                if (popHeld && p.z >= 170.6f && !firedKicker)
                {
                    firedKicker = true;
                    popHeld = false;
                    popReleaseQueued = true;
                    spinTarget = 360f;
                    Log("AP kicker pop");
                }
                // Subway rail: pop once past z 225.6.
                if (!firedSubwayRail && p.z > 225.6f && state == RideState.Grounded)
                { firedSubwayRail = true; popReleaseQueued = true; Log("AP pop for subway rail"); }
            }

            // Air spin: steer until within 40° of the target, grabbing mid-spin.
            if (state == RideState.Airborne && spinTarget > 0f)
            {
                // Example with target 360: AirYaw -200 leaves 160, so steer 1 and grab on (200 >
                // 60, 160 > 30). AirYaw 325 leaves 35, so steer 0 and the target clears. Steer is
                // always +1, whichever way the yaw sign runs.
                float remaining = spinTarget - Mathf.Abs(rider.AirYaw);
                frame.steer = remaining > 40f ? 1f : 0f;
                frame.grabHeld = Mathf.Abs(rider.AirYaw) > 60f && remaining > 30f;
                if (remaining <= 40f) spinTarget = 0f;
            }

            // Push when stalled.
            bool pastSettle = Time.fixedTime >= 2.9999f;
            if (rider.Speed < 3.5f && state == RideState.Grounded && pastSettle) frame.pushPressed = true;

            frame.popHeld = popHeld;
            // The queued release is sent for a single step, then cleared.
            if (popReleaseQueued) { frame.popReleased = true; popReleaseQueued = false; }
            return frame;
        }

        /// <summary>
        /// Parsed with the invariant culture; a missing switch, a missing value or an unparsable
        /// value gives the fallback.
        /// </summary>
        private static float FloatArg(string[] args, string name, float fallback)
        {
            int i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length &&
                float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        }

        // Lane x along the line.
        private static float LineLane(float z)
        {
            if (z < 55f) return 0f;
            if (z < 100f) return -4f;
            if (z < 140f) return 0f;
            if (z < 200f) return -4.2f;
            if (z < 215f) return 0f;
            return -4f;
        }

        private Stills stills;
        private OffscreenCapture capture;
        /// <summary>
        /// Index of the next LookViews.TrackZ mark; it advances only when capture exists.
        /// </summary>
        private int trackShots;
        private Camera stillCam;

        private bool noShots;

        private RideInputFrame DriveScript(Vector3 p, RideState s)
        {
            // The script sees time as this step's index times fixedDeltaTime, so the first Drive
            // call is time 0.
            var world = new TrickScript.World
            {
                z = p.z,
                time = (fixedTick - 1) * Time.fixedDeltaTime,
                state = s,
                airYaw = rider.AirYaw,
                butterYaw = rider.ButterSpinYaw,
                hopping = rider.RailHopping
            };
            // Advance returns notes that are logged; TakeShots returns the shots due at this step.
            foreach (var note in script.Advance(world)) Log("SCRIPT " + note);
            foreach (var shot in script.TakeShots(world))
            {
                Log("SHOT " + shot.name);
                // -noShots skips the trick stills.
                if (capture != null && !noShots) pendingShots.Add(shot);
                if (stills != Stills.Offscreen && !noShots) ScreenCapture.CaptureScreenshot(Path.Combine(outDir, "trick_" + shot.name + "_screen.png"));
            }
            var frame = new RideInputFrame();
            bool steering = s == RideState.Grounded || s == RideState.Buttering;
            // A script steer value overrides everything. Otherwise, on the ground or buttering,
            // the script lane or else LineLane is followed; in the air steer is 0.
            frame.steer = script.Steer ?? (steering ? SteerToward(p, script.Lane ?? LineLane(p.z)) : 0f);
            frame.popHeld = script.Pop;
            // TakePopRelease is read once per step, as the one-step release pulse.
            frame.popReleased = script.TakePopRelease();
            frame.railHeld = script.Rail;
            frame.grabHeld = script.Grab;
            frame.butterHeld = script.Butter;
            frame.brake = script.Brake ? 1f : 0f;
            frame.trick = script.Stick;
            // The push recovery matches the line mode's rule but only applies when the script
            // enables it.
            if (script.PushRecovery && rider.Speed < 3.5f && s == RideState.Grounded && Time.fixedTime >= 2.9999f)
                frame.pushPressed = true;
            return frame;
        }

        // Steer toward the lane, aiming 9 m ahead.
        private float SteerToward(Vector3 p, float laneX)
        {
            // Below 1 m/s of horizontal speed the heading stands in for travel.
            var vel = rider.Velocity;
            var travel = new Vector3(vel.x, 0f, vel.z);
            if (travel.magnitude < 1f) travel = new Vector3(rider.Heading.x, 0f, rider.Heading.z);
            // The aim point is 9 m ahead along +z and offset sideways to the lane.
            var toLane = new Vector3(laneX - p.x, 0f, 9f);
            // Degrees divided by 12 and clamped, so 12° or more gives full lock. Example: a lane 1
            // m to +x while travelling +z: atan(1/9) ≈ 6.3°, so steer ≈ 0.53; at 3 m the angle is
            // 18.4°, which clamps to 1.
            return Mathf.Clamp(Vector3.SignedAngle(travel.normalized, toLane.normalized, Vector3.up) / 12f, -1f, 1f);
        }

        private bool RunDone
        {
            // Done when results show, on a bail after 0.5 s of run time, after 120 s of run time,
            // or when the script has ended.
            get
            {
                if (run.Mode == RunMode.Results) return true;
                if (rider.State == RideState.Bailed && run.RunTime > 0.5f) return true;
                if (run.RunTime > 120f) return true;
                return script != null && script.Ended;
            }
        }

        // Quit EndTicks fixed steps after the drive first sees the run done; the
        // end shot is due EndShotTicks steps in. While recording, the frame
        // writer quits instead.
        private const int EndTicks = 125;
        private const int EndShotTicks = 75;

        /// <summary>
        /// doneTick latches the first step where RunDone holds, and RunRecorder is told once:
        /// "script" when the script ended without a bail, otherwise "stopped". Example: doneTick
        /// 600 sets endShotDue at step 675 and quits at 725 when not recording.
        /// </summary>
        private void EndOnTicks(int line)
        {
            if (doneTick < 0)
            {
                if (!RunDone) return;
                doneTick = line;
                RunRecorder.Instance?.EndByAutopilot(script != null && script.Ended && rider.State != RideState.Bailed ? "script" : "stopped");
                UnityEngine.Debug.Log($"[Autopilot] run done at tick {doneTick} (fixedTime {Time.fixedTime.ToString("0.00", CultureInfo.InvariantCulture)}); quit after tick {doneTick + EndTicks}{(recording ? " (recording: the frame writer ends the run)" : "")}");
            }
            // Equality makes the end shot trigger once; Update takes it on the next frame.
            if (line == doneTick + EndShotTicks) endShotDue = true;
            if (!recording && line >= doneTick + EndTicks) Quit();
        }

        private void WriteFrameTiming()
        {
            // Every sampled frame is written out raw, in order, before the summary.
            var csv = new StringBuilder("frame,ms\n");
            for (int i = 0; i < frameMs.Count; i++)
                csv.Append(i).Append(',').Append(frameMs[i].ToString("0.000", CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(Path.Combine(outDir, "frametime.csv"), csv.ToString());
            var sorted = new List<float>(frameMs);
            sorted.Sort();
            // A nearest-rank percentile over the sorted samples, and 0 when there are none.
            // Example: 1000 samples at q = 0.99 pick index ceil(990) - 1 = 989.
            float P(float q) => sorted.Count == 0 ? 0 : sorted[Mathf.Clamp(Mathf.CeilToInt(q * sorted.Count) - 1, 0, sorted.Count - 1)];
            double mean = 0;
            for (int i = 0; i < sorted.Count; i++) mean += sorted[i];
            string s = string.Format(CultureInfo.InvariantCulture,
                "frames {0}\nmean_ms {1:0.000}\np50_ms {2:0.000}\np99_ms {3:0.000}\nmax_ms {4:0.000}\nvsync {5}\nscreen {6}x{7}\nlight {8}\n",
                sorted.Count, sorted.Count > 0 ? mean / sorted.Count : 0,
                P(0.5f), P(0.99f), sorted.Count > 0 ? sorted[sorted.Count - 1] : 0, QualitySettings.vSyncCount,
                UnityEngine.Screen.width, UnityEngine.Screen.height,
                Array.IndexOf(Environment.GetCommandLineArgs(), "-lightLegacy") >= 0 ? "legacy" : "intake");
            // render counters and GC allocation per frame.
            int n = Math.Max(1, nCounted);
            s += string.Format(CultureInfo.InvariantCulture,
                "draw_calls_mean {0:0.0}\ndraw_calls_max {1}\nbatches_mean {2:0.0}\nsetpass_mean {3:0.0}\ngc_bytes_per_frame_mean {4:0.0}\ngc_bytes_frame_max {5}\ngc_frames_allocating {6}\ncounters {7}\n",
                sumDraw / n, maxDraw, sumBatch / n, sumSetPass / n, sumGc / n, maxGc, gcFrames,
                (recDraw.Valid ? "draw " : "") + (recBatch.Valid ? "batches " : "") + (recSetPass.Valid ? "setpass " : "") + (recGc.Valid ? "gc" : ""));
            File.WriteAllText(Path.Combine(outDir, "frametime.txt"), s);
        }

        private bool frameTiming;
        private const float FrameTimingWarmup = 2f;
        private Unity.Profiling.ProfilerRecorder recDraw, recBatch, recSetPass, recGc;
        private double sumDraw, sumBatch, sumSetPass, sumGc;
        private long maxDraw, maxGc;
        private int nCounted, gcFrames;
        private bool frameTimingDone;

        private bool bodyProbe;
        private StringBuilder bodyTrace;

        private void Update()
        {
            // Frames are sampled only after 2 s of real time, once the run has started and before
            // results or RunDone; frameTimingDone stops sampling for good.
            if (frameTiming && !frameTimingDone && run.Mode != RunMode.Results && Time.realtimeSinceStartup > FrameTimingWarmup && run.RunTime > 0f)
            {
                frameMs.Add(Time.unscaledDeltaTime * 1000f);
                if (recDraw.Valid) { long d = recDraw.LastValue; sumDraw += d; if (d > maxDraw) maxDraw = d; }
                if (recBatch.Valid) sumBatch += recBatch.LastValue;
                if (recSetPass.Valid) sumSetPass += recSetPass.LastValue;
                if (recGc.Valid) { long gc = recGc.LastValue; sumGc += gc; if (gc > maxGc) maxGc = gc; if (gc > 0) gcFrames++; }
                nCounted++;
            }
            // The next row is due 0.25 s after this one's run time, so rows can drift off an exact
            // quarter-second grid; no rows are written while paused.
            if (run.RunTime >= nextSample && run.Mode != RunMode.Paused)
            {
                nextSample = run.RunTime + 0.25f;
                var p = rider.transform.position;
                var scorer = tracker.Scorer;
                var signals = rider.Signals;
                telemetry.Append(string.Format(CultureInfo.InvariantCulture,
                    "{0:0.00},{1:0.00},{2:0.00},{3:0.00},{4:0.00},{5},{6},{7},{8}",
                    run.RunTime, p.x, p.y, p.z, rider.Speed, rider.State, scorer.Banked, scorer.PendingBase, scorer.Multiplier));
                telemetry.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    ",{0:0.00},{1:0.00},{2:0.0},{3:0.0},{4:0.0},{5:0.00},{6:0.00},{7:0.00},{8:0.00},{9:0},{10:0.0},{11:0.00}",
                    signals.vParallel, signals.lateralAccel, signals.edgeAngle, signals.inclination, signals.slipAngle, signals.sideSlipSpeed, signals.loadFactor, signals.normalGravity, signals.landingEFH, rider.AirYaw, signals.boardFlexTail, signals.tuck01));
            }
            if (rider.State != lastState) { Log($"STATE {lastState} -> {rider.State}"); lastState = rider.State; }

            // At most one screen still per frame, so marks passed in one frame are taken on the
            // frames that follow.
            if (shots < ShotZ.Length && rider.transform.position.z >= ShotZ[shots])
            {
                TakeStill(string.Format("shot_{0:00}_z{1:0}", shots, ShotZ[shots]));
                shots++;
            }
            // The track index is queued for OffscreenStills only when an offscreen capture exists.
            if (capture != null && trackShots < LookViews.TrackZ.Length
                && rider.transform.position.z >= LookViews.TrackZ[trackShots])
                pendingTrack = trackShots++;

            // Runs once. recordResultsFrame takes the frame writer's current count, which starts
            // the recording tail, and frame timing stops here.
            if (RunDone && resultsAt < 0f)
            {
                resultsAt = Time.unscaledTime;
                if (recordResultsFrame < 0) recordResultsFrame = recordFrame; // recording only
                frameTimingDone = true;
                Log($"END mode={run.Mode} time={run.RunTime:0.00} score={run.FinalScore} banked={tracker.Scorer.Banked} madeTrain={run.MadeTrain} state={rider.State}");
            }
            // The end-of-round shot; -noShots skips its board view.
            if (endShotDue && !endShotTaken)
            {
                endShotTaken = true;
                TakeStill("shot_99_end");
                if (capture != null && !noShots) pendingShots.Add(new TrickScript.Shot { name = "end", views = new[] { "board" } });
            }
        }

        /// <summary>
        /// quitDone guards Quit so the buffers are written once whichever path calls it.
        /// </summary>
        private bool endShotDue, endShotTaken, quitDone;
        private int recordFrame;
        /// <summary>
        /// Cached rig shared by PoseLine, RenderTrickShots and ProbeBody.
        /// </summary>
        private RiderRig shotRig;
        private void Quit()
        {
            if (quitDone) return;
            quitDone = true;
            // Audio is finished first, before the text outputs are written.
            if (audioRecorder != null) audioRecorder.Finish();
            var receipt = new StringBuilder(FeedbackCost.Summary(120));
            // The receipt adds live audio statistics when the live output is enabled, and
            // otherwise a line saying it is off plus the mode line.
            if (RideAudioOutput.Instance != null && RideAudioOutput.Instance.enabled)
                receipt.Append(RideAudioOutput.Instance.LiveStats());
            else receipt.Append("live_audio off\n").Append(RideAudioOutput.ModeLine).Append('\n');
            File.WriteAllText(Path.Combine(outDir, "feedback.txt"), receipt.ToString());
            File.WriteAllText(Path.Combine(outDir, "telemetry.csv"), telemetry.ToString());
            File.WriteAllText(Path.Combine(outDir, "events.log"), events.ToString());
            File.WriteAllText(Path.Combine(outDir, "fixed.csv"), fixedTrace.ToString());
            // Probe traces are written only when their switch was given, because their buffers
            // exist only then.
            if (boardProbe) File.WriteAllText(Path.Combine(outDir, "board.csv"), boardTrace.ToString());
            if (bodyProbe) File.WriteAllText(Path.Combine(outDir, "body.csv"), bodyTrace.ToString());
            if (butterProbe) File.WriteAllText(Path.Combine(outDir, "butter.csv"), butterTrace.ToString());
            if (grindProbe) File.WriteAllText(Path.Combine(outDir, "grind.csv"), grindTrace.ToString());
            if (frameTiming) WriteFrameTiming();
            // The offscreen capture is disposed after all files are written, then the application
            // quits.
            capture?.Dispose();
            Application.Quit();
        }
    }
}
