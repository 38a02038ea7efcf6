/*
 * Measures the station in batch runs controlled from the command line. Boot reads the two flags
 * before the first scene loads and, only if at least one is given, creates a persistent object
 * that holds the resolved output folders. With the walk-through folder set, Update records one
 * Frame per frame, and WriteWake turns that list into frames.csv and wake.txt, once, either 3.5 s
 * after an enter or on quit. With the cost folder set, Start launches Cost, which needs its own
 * records path, waits for the menu and warm-up, enters the station, times repeated offscreen
 * renders of each view alongside render counters and writes cost.txt before quitting. Update and
 * Cost each check only their own folder, so both can run in one launch.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Station
{
    // Two batch-mode measurements, each switched on from the command line.
    //
    // THE WALK-THROUGH: `-stationWake <dir>` logs every frame while the player walks into the station: the seconds
    // since the launch, the milliseconds a stopwatch timed since the previous frame, the inside flag and a note (warm-up
    // steps, the enter, the way back out). The log is written a few seconds after the enter, or on quit.
    //
    // THE MEASUREMENT: `-stationCost <dir>` (with its own `-stationRecords <path>`) enters the station standing still and
    // renders each of the shot kit's views, plus the stair foot, into a `W * H` texture, each render forced to finish by a
    // one-pixel read-back. For every view it logs the median and minimum time and the render counters around it.
    public sealed class StationCost : MonoBehaviour
    {
        public const string WakeFlag = "-stationWake";
        public const string CostFlag = "-stationCost";

        /// <summary>
        /// Runs before the first scene loads, so RunManager.StartHeld is already set when that
        /// scene starts. Without either flag no object is created and nothing else changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            var args = System.Environment.GetCommandLineArgs();
            var wake = Dir(args, WakeFlag);
            var cost = Dir(args, CostFlag);
            if (wake == null && cost == null) return;
            if (cost != null) RunManager.StartHeld = true; // a standing start for the cost pass
            var g = new GameObject("StationCost");
            // Keeps the component, its frame list and its coroutine alive across scene loads.
            DontDestroyOnLoad(g);
            var c = g.AddComponent<StationCost>();
            c.wakeDir = wake;
            c.costDir = cost;
        }

        /// <summary>
        /// Returns null when the flag is absent. When the flag has no value, it returns a folder
        /// under persistentDataPath named after the flag without its dash. Otherwise it returns the
        /// value made absolute. A following argument that starts with a dash counts as the next
        /// flag, so `-stationWake -stationCost out` gives persistentDataPath/stationWake for the
        /// walk-through.
        /// </summary>
        private static string Dir(string[] a, string flag)
        {
            var i = System.Array.IndexOf(a, flag);
            if (i < 0) return null;
            if (i + 1 >= a.Length || a[i + 1].StartsWith("-", System.StringComparison.Ordinal))
                return Path.Combine(Application.persistentDataPath, flag.TrimStart('-'));
            return Path.GetFullPath(a[i + 1]);
        }

        /// <summary>
        /// One walk-through sample. at is seconds since startup, ms is the stopwatch time since the
        /// previous sample (0 for the first), and note is null when nothing happened.
        /// </summary>
        private struct Frame
        {
            public float at, ms;
            public bool inside;
            public string note;
        }

        private readonly List<Frame> frames = new List<Frame>();
        private readonly Stopwatch frameWatch = new Stopwatch();
        private string wakeDir, costDir;
        private bool wasInside;
        /// <summary>
        /// The last warm-step count seen, so a warm note is added only on frames where the count
        /// changes.
        /// </summary>
        private int lastWarmSteps;
        /// <summary>
        /// The realtime of the most recent street-to-inside change, overwritten on each enter. -1
        /// means never entered, which the `&gt; 0f` and `&lt; 0f` checks rely on.
        /// </summary>
        private float enterAt = -1f;
        private string enterNote;
        private bool wakeWritten;

        private void Start()
        {
            if (costDir != null) StartCoroutine(Cost());
        }

        private void Update()
        {
            if (wakeDir == null) return; // the cost pass runs standing still, not the walk-through
            // The first frame finds the stopwatch stopped and logs 0 ms. After that, Restart makes
            // each value the wall time between consecutive Update calls, which spans a whole
            // frame.
            var ms = frameWatch.IsRunning ? (float)frameWatch.Elapsed.TotalMilliseconds : 0f;
            frameWatch.Restart();
            string note = null;
            var inside = StationLook.Inside;
            if (StationWarm.WarmSteps != lastWarmSteps)
            {
                note = "warm step " + StationWarm.WarmSteps;
                lastWarmSteps = StationWarm.WarmSteps;
            }
            // Comparing against wasInside makes the enter and leave notes appear once per change.
            // Notes from the same frame are joined with "; ".
            if (inside && !wasInside)
            {
                enterAt = Time.realtimeSinceStartup;
                // Kept apart from note so wake.txt can repeat it. A null Bound gives an empty
                // layout id through the null-conditional.
                enterNote = "wake: " + StationLook.Bound?.layoutId + ", the wake's own code "
                          + StationLook.LastEnterMs.ToString("0.0", Inv) + " ms ("
                          + StationLook.LastEnterParts + ")";
                note = (note != null ? note + "; " : "") + enterNote;
            }
            if (!inside && wasInside) note = (note != null ? note + "; " : "") + "back on the street";
            wasInside = inside;
            frames.Add(new Frame { at = Time.realtimeSinceStartup, ms = ms, inside = inside, note = note });
            // the log once the worst of the wake has passed (otherwise it is written on quit)
            if (!wakeWritten && enterAt > 0f && Time.realtimeSinceStartup > enterAt + 3.5f)
            {
                // For example, an enter at 12.0 s writes the log on the first frame after 15.5 s.
                // Later frames are still collected, but wakeWritten also blocks the quit write, so
                // they never reach the files.
                WriteWake();
                wakeWritten = true;
            }
        }

        private void OnApplicationQuit()
        {
            // Covers runs that end within 3.5 s of an enter or never enter; the second case is
            // reported as never entered.
            if (wakeDir != null && !wakeWritten) WriteWake();
        }

        private void WriteWake()
        {
            Directory.CreateDirectory(wakeDir);
            // inside is written as 1 or 0 and a missing note as an empty field. All numbers use
            // invariant formats, so decimal points are dots in any locale.
            var f = new StringBuilder("seconds,ms,inside,note\n");
            foreach (var i in frames)
                f.Append(i.at.ToString("0.000", Inv)).Append(',').Append(i.ms.ToString("0.00", Inv)).Append(',')
                 .Append(i.inside ? 1 : 0).Append(',').Append(i.note ?? "").Append('\n');
            File.WriteAllText(Path.Combine(wakeDir, "frames.csv"), f.ToString());

            var s = new StringBuilder();
            s.AppendLine("STATION WAKE LOG (real milliseconds a frame by a stopwatch; batch, no window; the layout " + StationLayouts.Chosen + ")");
            s.AppendLine("warm-up: " + (StationWarm.WarmStart < 0f ? "did not run" : "from " + StationWarm.WarmStart.ToString("0.00", Inv) + " s to " + (StationWarm.WarmEnd < 0f ? "(not finished)" : StationWarm.WarmEnd.ToString("0.00", Inv) + " s") + ", " + StationWarm.WarmSteps + " steps, " + StationWarm.WarmRenderers + " renderers, " + StationWarm.WarmKeys + " keys, slowest frame " + StationWarm.WarmWorstFrameMs.ToString("0.0", Inv) + " ms"));
            // Lists up to five frames; Min keeps the loop inside a shorter list.
            var see = Mathf.Min(5, frames.Count);
            s.Append("LAUNCH first frames (ms):");
            for (var j = 0; j < see; j++) s.Append(' ').Append(frames[j].ms.ToString("0.0", Inv));
            s.AppendLine("; first frame at " + (frames.Count > 0 ? frames[0].at.ToString("0.00", Inv) : "?") + " s since start");
            // the settled frames: the 6th frame onward to the wake (the launch's first five are its own story)
            var worst = 0f;
            float worstAt = 0f;
            var slow3 = 0;
            var slow5 = 0;
            // The summary covers frames from index 5 up to the enter, or to the last frame if the
            // station was never entered. The 33 and 50 ms limits mark frames slower than about 30
            // and 20 frames a second.
            for (var k = 5; k < frames.Count; k++)
            {
                var fr = frames[k];
                // The tolerance makes a frame whose time equals enterAt, or sits a hair below it,
                // belong to the wake and not to this range.
                if (enterAt > 0f && fr.at >= enterAt - 0.0001f) break;
                if (fr.ms > worst) { worst = fr.ms; worstAt = fr.at; }
                if (fr.ms > 33f) slow3++;
                if (fr.ms > 50f) slow5++;
            }
            s.AppendLine("BEFORE THE WAKE (menu, run; from the 6th frame): slowest " + worst.ToString("0.0", Inv) + " ms at " + worstAt.ToString("0.00", Inv) + " s; frames over 33 ms " + slow3 + ", over 50 ms " + slow5);
            // A second pass over the same range lists each frame over 33 ms with its note, below
            // the summary line.
            for (var k = 5; k < frames.Count; k++)
            {
                var fr = frames[k];
                if (enterAt > 0f && fr.at >= enterAt - 0.0001f) break;
                if (fr.ms > 33f) s.AppendLine("  over 33: " + fr.at.ToString("0.00", Inv) + " s " + fr.ms.ToString("0.0", Inv) + " ms" + (fr.note != null ? " (" + fr.note + ")" : ""));
            }
            // the wake, from 1.5 s before the station to 3 s after it
            if (enterAt < 0f) s.AppendLine("WAKE: the station was never entered");
            else
            {
                // Every frame in the window is listed and counted in n, but mx, n50 and n33 only
                // take frames from the enter on. For example, with an enter at 20.0 s, frames from
                // 18.5 s to 23.0 s are listed, and a 60 ms frame at 19.9 s appears in the list but
                // not in mx or n50.
                var mx = 0f;
                float mxAt = 0f;
                var n50 = 0;
                var n33 = 0;
                var n = 0;
                var body = new StringBuilder();
                foreach (var fr in frames)
                {
                    if (fr.at < enterAt - 1.5f || fr.at > enterAt + 3f) continue;
                    n++;
                    if (fr.at >= enterAt - 0.0001f)
                    {
                        if (fr.ms > mx) { mx = fr.ms; mxAt = fr.at; }
                        if (fr.ms > 50f) n50++;
                        if (fr.ms > 33f) n33++;
                    }
                    // Times are printed relative to the enter with an explicit sign; a frame at
                    // 19.75 s with the enter at 20 s prints -0.250.
                    body.AppendLine("  " + (fr.at - enterAt).ToString("+0.000;-0.000", Inv) + " s " + fr.ms.ToString("0.0", Inv) + " ms" + (fr.inside ? " inside" : "") + (fr.note != null ? " (" + fr.note + ")" : ""));
                }
                s.AppendLine("WAKE: " + enterNote);
                s.AppendLine("WAKE: slowest frame from the wake on " + mx.ToString("0.0", Inv) + " ms at +" + (mxAt - enterAt).ToString("0.000", Inv) + " s; frames over 50 ms " + n50 + ", over 33 ms " + n33 + " (in the 3 s after it); " + n + " frames from -1.5 s to +3 s:");
                s.Append(body);
            }
            File.WriteAllText(Path.Combine(wakeDir, "wake.txt"), s.ToString());
            Debug.Log("[StationCost] wake log written to " + wakeDir);
        }

        /// <summary>
        /// Each cost line goes both to the Unity log and to the report, so a run that stops early
        /// still leaves its lines in the player log.
        /// </summary>
        private void Log(StringBuilder r, string line)
        {
            Debug.Log("[StationCost] " + line);
            r.AppendLine(line);
        }

        /// <summary>
        /// The steps run in order. The records path is redirected before the first yield. The menu
        /// gets 20 frames and the warm-up up to 60 s; if the warm-up times out, the measurement
        /// goes ahead anyway. The station is then entered and settled for 30 frames before any view
        /// is timed. Each failure writes cost.txt and quits with code 2; success leaves the station
        /// and quits with 0.
        /// </summary>
        private IEnumerator Cost()
        {
            var r = new StringBuilder();
            Directory.CreateDirectory(costDir);
            var arg = System.Environment.GetCommandLineArgs();
            var ri = System.Array.IndexOf(arg, "-stationRecords"); // the step's own throwaway file, NEVER the player's records
            // Uses the same value rule as Dir but with no default: a missing or dash-led value
            // refuses the run instead of falling back to a folder.
            if (ri < 0 || ri + 1 >= arg.Length || arg[ri + 1].StartsWith("-", System.StringComparison.Ordinal))
            {
                Log(r, "FAIL refused: -stationCost needs its own -stationRecords PATH (never the player's records)");
                File.WriteAllText(Path.Combine(costDir, "cost.txt"), r.ToString());
                Application.Quit(2);
                yield break;
            }
            StationRecords.UsePath(Path.GetFullPath(arg[ri + 1]));
            for (var i = 0; i < 20; i++) yield return null; // the menu first
            // the warm-up, finished before the measurement (waited on for at most a minute)
            var until = Time.realtimeSinceStartup + 60f;
            while (!StationWarm.Done && Time.realtimeSinceStartup < until) yield return null;
            var st = StationRoot.Instance;
            var game = Camera.main;
            if (st == null || game == null) { Log(r, "FAIL no station or no game camera"); File.WriteAllText(Path.Combine(costDir, "cost.txt"), r.ToString()); Application.Quit(2); yield break; }
            StationLook.Enter();
            for (var i = 0; i < 30; i++) yield return null; // let the station settle
            // Pipeline settings are printed only when the active pipeline is URP. Otherwise they
            // read "?", and HDR reads False.
            var pipe = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            Log(r, "STATION COST " + st.layoutId + " (" + System.DateTime.Now.ToString("HH:mm:ss", Inv) + "): "
                 + Renders + " renders a view into " + W + " x " + H
                 + ", each forced to finish by a one-pixel read-back; the game camera as a player has it (render scale "
                 + (pipe != null ? pipe.renderScale.ToString("0.00", Inv) : "?") + ", MSAA "
                 + (pipe != null ? pipe.msaaSampleCount.ToString(Inv) : "?") + ", HDR "
                 + (pipe != null && pipe.supportsHDR) + "). "
                 + "A COMPARISON between stations and builds, NOT a window's frame time.");
            Log(r, "graphics " + SystemInfo.graphicsDeviceName + " (" + SystemInfo.graphicsDeviceType + "), screen "
                 + Screen.width + " x " + Screen.height);
            // the views: the shot kit's, plus the stair foot
            var layout = st.layout ?? StationLayout.Today();
            var stationPos = st.transform.position;
            var views = new List<(string name, Vector3 eye, Vector3 aim, float fov, bool trainOut)>();
            // Each kind whose Frame call returns true becomes a view named by its lower-case kind;
            // a rejected kind is skipped, so the table can have fewer rows. Only Train gets the
            // flag that selects the train-present time.
            foreach (var k in new[] { StationShotKind.Main, StationShotKind.Board, StationShotKind.Booth, StationShotKind.Train })
            {
                Vector3 eye, aim;
                float fov, ms;
                if (st.Frame(k, out eye, out aim, out fov, out ms))
                    views.Add((k.ToString().ToLowerInvariant(), eye, aim, fov, k == StationShotKind.Train));
            }
            if (layout.spawns.Length > 0)
            {
                var sp = layout.spawns[0];
                // The eye sits at a fixed world-axis offset from the spawn and aims 6 units along
                // the heading and 1.1 units up, with a 55° field of view.
                var fwd = Quaternion.Euler(0f, sp.yaw, 0f) * Vector3.forward;
                // the stair foot: behind and above the first spawn, looking along its heading
                views.Add(("stairfoot", stationPos + sp.at + new Vector3(0.8f, 1.95f, -2.5f), stationPos + sp.at + fwd * 6f + Vector3.up * 1.1f, 55f, false));
            }
            // the train's times: the first at which it stands at the platform, the first at which it is gone
            float trainIn = -1f, trainOut = -1f;
            // Samples the train clock every 0.25 s over 40 s. trainIn is the first sample with the
            // train on, at zero offset and full presence; trainOut is the first sample with it
            // off. Either stays -1 if no sample qualifies, and the view loop then uses time 0.
            for (var t = 0f; t < 40f; t += 0.25f)
            {
                float offset, presence, rest;
                var on = StationClock.Train(t, out offset, out presence, out rest);
                if (trainIn < 0f && on && Mathf.Abs(offset) < 0.01f && presence > 0.99f) trainIn = t;
                if (trainOut < 0f && !on) trainOut = t;
            }
            var cap = new OffscreenCapture(W, H);
            cap.Warm();
            var px = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // Each recorder keeps a single sample, so LastValue is its most recent count.
            var draws = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.Default);
            var setPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.Default);
            var tris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.Default);
            var casters = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Shadow Casters Count", 1, ProfilerRecorderOptions.Default);
            var gameOn = game.enabled;
            // A disabled camera no longer renders on its own, which leaves only the explicit
            // capture renders. Its pose and field of view are saved here and put back after the
            // loop.
            game.enabled = false;
            var keepP = game.transform.position;
            var keepR = game.transform.rotation;
            var keepF = game.fieldOfView;
            Log(r, "view       median ms   min ms   draw calls   SetPass   triangles   shadow casters   realtime lights reaching it");
            var watch = new Stopwatch();
            for (var v = 0; v < views.Count; v++)
            {
                var w = views[v];
                // The Train view is rendered at trainIn and every other view at trainOut. The
                // override holds until it is set back to -1 after the loop.
                st.trainTimeOverride = w.trainOut ? (trainIn >= 0f ? trainIn : 0f) : (trainOut >= 0f ? trainOut : 0f);
                game.transform.SetPositionAndRotation(w.eye, Quaternion.LookRotation(w.aim - w.eye, Vector3.up));
                game.fieldOfView = w.fov;
                // settle
                for (var i = 0; i < 6; i++) yield return null;
                yield return null;
                // idle counters, then the renders
                var idleDraws = draws.LastValue;
                var idleSet = setPass.LastValue;
                var idleTris = tris.LastValue;
                var times = new List<double>(Renders);
                long dSum = 0, sSum = 0, tSum = 0, cSum = 0;
                int counted = 0;
                for (var i = 0; i < Renders; i++)
                {
                    // Pose and field of view are set again before each of the 120 renders, so
                    // every render starts from the same view.
                    game.transform.SetPositionAndRotation(w.eye, Quaternion.LookRotation(w.aim - w.eye, Vector3.up));
                    game.fieldOfView = w.fov;
                    watch.Restart();
                    var tex = cap.RenderEncoded(game);
                    var prev = RenderTexture.active;
                    RenderTexture.active = tex;
                    px.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false); // FORCES the render to fully complete
                    RenderTexture.active = prev;
                    // The time covers the render plus the one-pixel read-back that waits for it,
                    // so it is wall time per capture, not a frame time.
                    times.Add(watch.Elapsed.TotalMilliseconds);
                    yield return null;
                    // The first two renders are left out of the counter sums, so 118 of the 120
                    // are averaged with integer division.
                    if (i >= 2)
                    {
                        dSum += draws.LastValue - idleDraws;
                        sSum += setPass.LastValue - idleSet;
                        tSum += tris.LastValue - idleTris;
                        cSum += casters.LastValue;
                        counted++;
                    }
                }
                // After sorting, the median is the element at Count/2, which is index 60 (the
                // upper middle) for 120 samples; the minimum is the first element.
                times.Sort();
                var median = times[times.Count / 2];
                var min = times[0];
                // LightsReaching poses the camera itself and resets its aspect afterwards.
                var al = LightsReaching(game, w.eye, w.aim, w.fov);
                Log(r, w.name.PadRight(10) + " " + median.ToString("0.00", Inv).PadLeft(9) + " " + min.ToString("0.00", Inv).PadLeft(8)
                     + " " + (counted > 0 ? (dSum / counted).ToString(Inv) : "?").PadLeft(12)
                     + " " + (counted > 0 ? (sSum / counted).ToString(Inv) : "?").PadLeft(9)
                     + " " + (counted > 0 ? (tSum / counted).ToString(Inv) : "?").PadLeft(11)
                     + " " + (counted > 0 ? (cSum / counted).ToString(Inv) : "?").PadLeft(16)
                     + " " + al.ToString(Inv).PadLeft(10));
            }
            // Puts back the train override, camera pose, field of view and enabled state before
            // the final lines.
            st.trainTimeOverride = -1f;
            game.transform.SetPositionAndRotation(keepP, keepR);
            game.fieldOfView = keepF;
            game.enabled = gameOn;
            // Only the draw-call recorder's Valid flag is checked, and it stands for all four
            // counters.
            if (!draws.Valid) Log(r, "(the render counters are not available in this player: their columns read 0 or ?)");
            draws.Dispose();
            setPass.Dispose();
            tris.Dispose();
            casters.Dispose();
            var realtimeLights = 0;
            // Counts every active, enabled light regardless of intensity or reach, unlike the
            // per-view column.
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.isActiveAndEnabled) realtimeLights++;
            Log(r, "realtime lights active in the scene while inside: " + realtimeLights + "; done " + System.DateTime.Now.ToString("HH:mm:ss", Inv));
            cap.Dispose();
            File.WriteAllText(Path.Combine(costDir, "cost.txt"), r.ToString());
            // The station is left and one more frame runs before Quit(0).
            StationLook.Leave();
            yield return null;
            Application.Quit(0);
        }

        // the active lights with intensity that reach the view: every directional one, the rest by their range's box
        private static int LightsReaching(Camera cam, Vector3 eye, Vector3 aim, float fov)
        {
            // The camera takes the view's pose and the capture's aspect just long enough to build
            // its six frustum planes; ResetAspect then returns it to the screen's aspect.
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
            cam.fieldOfView = fov;
            cam.aspect = 1.5397148f; // the capture's W x H aspect
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            cam.ResetAspect();
            var count = 0;
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Lights that are off or have zero or negative intensity never count. A
                // non-directional light counts when a cube of side twice its range, centred on the
                // light, touches the frustum; range 5 gives a 10-unit cube, which for a spot light
                // is looser than its cone.
                if (!l.isActiveAndEnabled || l.intensity <= 0f) continue;
                if (l.type == LightType.Directional) count++;
                else if (GeometryUtility.TestPlanesAABB(planes, new Bounds(l.transform.position, Vector3.one * l.range * 2f))) count++;
            }
            return count;
        }

        /// <summary>
        /// Renders per view; the W by H ratio, 3024/1964, is the aspect written into
        /// LightsReaching.
        /// </summary>
        private const int Renders = 120;
        private const int W = 3024;
        private const int H = 1964;

        /// <summary>
        /// Invariant culture keeps decimal separators and time formats the same in every locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
