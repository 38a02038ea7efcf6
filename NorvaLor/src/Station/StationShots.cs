/*
 * Drives an automated capture-and-check run of the station, from startup to quit. Boot runs once
 * after the first scene loads and reads the command line, and only then adds this component. Start
 * resolves the station, rig and camera, then starts the Shots coroutine, which sequences every
 * step frame by frame. LateUpdate reapplies the hold pose while the holding flag is set, so the
 * rider stays posed across all the yields in Shots. Every check writes its line into the shared
 * report and clears the shared allPass flag on failure, and the finally block of Shots writes
 * counters.csv and station-check.txt before the application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Rig;
using Unity.Profiling;
using UnityEngine;

namespace NorvaLor.Station
{
    /// <summary>
    /// The station's shots and checks, run from the command line:
    ///
    ///   -stationShots [OUT_DIR] [-stationOverlay <ui.png>]
    ///
    /// holds the run, takes the street stills, records two runs, enters the station, then:
    ///
    /// - checks the player's rider and board and every crowd rider against the station's solids
    ///   (vertices under the floor, inside a solid, two bodies' vertices sharing 4 cm cells),
    ///   standing and after the move;
    /// - measures the held pose;
    /// - writes the profiler's rendering counters for each still (draw calls, set-pass, triangles);
    /// - takes the views, close-ups, train and beat stills, the places maps and the move clip's
    ///   frames, and after Leave compares the street's settings and pixels with those before Enter,
    ///   against the noise floor of two renders before Enter;
    ///
    /// then writes PASS or FAIL and quits. Passing -stationOverlay draws that PNG over each wide
    /// view still as an extra ui_ image.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class StationShots : MonoBehaviour
    {
        /// <summary>
        /// Matched as an exact string among the command-line arguments in Boot. The argument after
        /// it, unless it begins with a dash, becomes the output directory.
        /// </summary>
        public const string Flag = "-stationShots";
        /// <summary>
        /// Only read when an argument follows it. That argument is taken as a path with no dash
        /// check, and a missing or undecodable file leaves the overlay off.
        /// </summary>
        public const string OverlayFlag = "-stationOverlay"; // a PNG drawn over the wide view stills

        /// <summary>
        /// Set by Boot before Start runs; Start and Hold read its rider and camera rig from it.
        /// </summary>
        private RunManager run;
        /// <summary>
        /// Output directory for every PNG, the move folder, records.json, places.txt, counters.csv
        /// and station-check.txt; created in Start.
        /// </summary>
        private string dir;
        private string overlayPath;
        /// <summary>
        /// Resolved in Start. Shots fails the whole run without checking anything when st, a bound
        /// rig or cam is missing.
        /// </summary>
        private StationRoot st;
        private RiderRig rig;
        private Camera cam;
        /// <summary>
        /// Stays null unless the overlay PNG decodes, and in that case Still writes no ui_ images.
        /// </summary>
        private Texture2D overlay;
        /// <summary>
        /// Collects every line passed to Log, and is written together with the verdict to
        /// station-check.txt in the finally block of Shots.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// Starts true and is only ever cleared, so any single failed check anywhere turns the
        /// final verdict to FAIL.
        /// </summary>
        private bool allPass = true;
        /// <summary>
        /// CSV with its header row already in place. Still appends one row per still; the move
        /// clip's frames go through RenderPng and add no rows.
        /// </summary>
        private readonly StringBuilder counters = new StringBuilder("still,draw_calls,setpass_calls,triangles\n");
        /// <summary>
        /// Started in Shots with a capacity of one sample, so LastValue is the latest frame's
        /// value. They are disposed in the finally block.
        /// </summary>
        private ProfilerRecorder recDraw;
        private ProfilerRecorder recSetPass;
        private ProfilerRecorder recTris;

        /// <summary>
        /// Number indexes this table by digit value. Each entry holds fifteen characters read as
        /// five rows of three cells, where '1' lights a cell.
        /// </summary>
        private static readonly string[] Digits = new[]
        {
            // 5x3 bitmaps, top row first
            "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
            "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111",
        };

        /// <summary>
        /// Runs once after the first scene has loaded. It creates nothing unless the flag is
        /// present, none of the listed other run flags is given, and a RunManager with a rider
        /// exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flag);
            if (i < 0)
            {
                return;
            }

            // the station check runs alone
            foreach (var other in new[] { "-menuShots", "-menuStoryboard", "-menuHold", "-autopilot", "-shopShots" })
            {
                if (Array.IndexOf(args, other) >= 0)
                {
                    Debug.LogWarning("[StationShots] " + Flag + " runs alone (not with " + other + "): ignored");
                    return;
                }
            }

            var run = RunManager.Instance;
            // A run without a rider cannot be held or checked, so nothing is set up and the scene
            // runs normally.
            if (run == null || run.rider == null)
            {
                Debug.LogWarning("[StationShots] no RunManager in the scene");
                return;
            }

            // the run starts held
            RunManager.StartHeld = true;
            // The new object's Start is deferred until after Boot returns, by which point run, dir
            // and overlayPath are already filled in.
            var go = new GameObject("StationShots");
            var shots = go.AddComponent<StationShots>();
            shots.run = run;
            // Example: "-stationShots out" writes to out, while "-stationShots -stationOverlay
            // ui.png" takes no directory from the next argument and falls back to stationshots
            // under persistentDataPath.
            shots.dir = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)
                ? args[i + 1]
                : Path.Combine(Application.persistentDataPath, "stationshots");
            int o = Array.IndexOf(args, OverlayFlag);
            if (o >= 0 && o + 1 < args.Length)
            {
                shots.overlayPath = args[o + 1];
            }
        }

        /// <summary>
        /// Every check line goes both to the Unity console and to the report that becomes
        /// station-check.txt.
        /// </summary>
        void Log(string line)
        {
            Debug.Log(line);
            report.AppendLine(line);
        }

        void Start()
        {
            // The move subfolder is created here so that the clip loop can write frame files
            // without checking for it.
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(dir, "move"));
            st = StationRoot.Instance;
            // The true argument finds the rig even on an inactive child.
            rig = run.rider.GetComponentInChildren<RiderRig>(true);
            // Falls back to Camera.main when the run has no camera rig; a null result fails the
            // run in Shots.
            cam = run.cameraRig != null ? run.cameraRig.GetComponent<Camera>() : Camera.main;
            if (!String.IsNullOrEmpty(overlayPath) && File.Exists(overlayPath))
            {
                // The 2x2 texture is a placeholder that LoadImage resizes to the PNG's size. If
                // decoding fails, the overlay is dropped.
                overlay = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!overlay.LoadImage(File.ReadAllBytes(overlayPath)))
                {
                    overlay = null;
                }
            }

            StartCoroutine(Shots());
        }

        // the held pose: the rider reset to the station's stand, its controller, body and camera
        // rig stopped, and the menu's hold pose applied every frame
        MenuHoldPose hold;
        /// <summary>
        /// Gates LateUpdate. Hold sets it, and Shots clears it just before Leave, so the pose stops
        /// being forced once the station is left.
        /// </summary>
        bool holding;

        /// <summary>
        /// Called twice, once on the street and again right after Enter. The MenuHoldPose is
        /// created on the first call and reset on each call, so the second call starts the pose
        /// over at the station's stand.
        /// </summary>
        void Hold()
        {
            var rider = run.rider;
            rider.ResetTo(st.Stand, st.Facing * Vector3.forward);
            // With the controller disabled and the body kinematic, only the hold pose moves the
            // rider while stills are taken.
            rider.enabled = false;
            var body = rider.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Velocities are cleared before the switch to kinematic, so no motion carries
                // over.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }

            if (run.cameraRig != null)
            {
                // A disabled MonoBehaviour gets no Update or LateUpdate calls, so its own updates
                // stop while Place and PlaceStreet set the camera.
                run.cameraRig.enabled = false;
            }

            if (rig != null)
            {
                rig.ManualStep = true;
                if (rig.springs != null)
                {
                    // Spring state is cleared so that springs from the ride before the hold do not
                    // swing the pose.
                    rig.springs.ResetState();
                }
            }

            if (hold == null && rig != null)
            {
                // The ground test handed to the pose is the station's own Ground, the same one
                // Against uses for its under-the-floor count.
                hold = new MenuHoldPose(rig, new MenuHoldCheck.Ground(st.Ground));
            }

            hold?.Reset();
            holding = true;
        }

        /// <summary>
        /// DefaultExecutionOrder(120) puts this after components of lower order in the same frame,
        /// so the hold pose lands on top of what they did. Nothing happens until Hold has run and
        /// the rig is bound.
        /// </summary>
        void LateUpdate()
        {
            if (!holding || hold == null || rig == null || !rig.IsBound)
            {
                return;
            }

            hold.Apply(st.Stand, st.Facing);
            // Springs advance by the frame's delta. While Shots fixes captureFramerate, that delta
            // is the same every frame (1/60 or 1/30 s); a zero delta skips the step.
            if (rig.springs != null && Time.deltaTime > 0f)
            {
                rig.springs.Simulate(Time.deltaTime);
            }
        }

        Transform Bone(int b)
        {
            // Indexes the rig skeleton's bone array directly, with no range check.
            return rig.Skeleton.bones[b];
        }

        // every vertex a body renders, the skinned ones baked at the pose they hold now
        const float Cell = 0.04f;

        /// <summary>
        /// Gathers world-space positions from every enabled renderer under each root, in the order
        /// the roots are given. Null roots are skipped, and an empty result makes Against report
        /// FAIL.
        /// </summary>
        static List<Vector3> Vertices(params Transform[] roots)
        {
            var list = new List<Vector3>();
            // One scratch mesh is reused for every skinned renderer's bake and destroyed once at
            // the end.
            var baked = new Mesh();
            foreach (var root in roots)
            {
                if (root == null)
                {
                    continue;
                }

                // The false argument leaves out renderers on inactive objects. Disabled renderers
                // and any whose name ends in _LOD1 are skipped below.
                foreach (var r in root.GetComponentsInChildren<Renderer>(false))
                {
                    if (!r.enabled || r.name.EndsWith("_LOD1", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    Vector3[] src;
                    Matrix4x4 local;
                    if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                    {
                        // BakeMesh with useScale true already applies the renderer's scale, so the
                        // baked vertices reach world space by position and rotation alone.
                        // localToWorldMatrix would apply the scale twice.
                        smr.BakeMesh(baked, true);
                        src = baked.vertices;
                        local = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                    }
                    else if (r is MeshRenderer && r.GetComponent<MeshFilter>() != null
                                               && r.GetComponent<MeshFilter>().sharedMesh != null
                                               && r.GetComponent<MeshFilter>().sharedMesh.isReadable)
                    {
                        // Static meshes must be readable for their vertices to be read here. Their
                        // full local-to-world matrix applies position, rotation and scale.
                        src = r.GetComponent<MeshFilter>().sharedMesh.vertices;
                        local = r.transform.localToWorldMatrix;
                    }
                    else
                    {
                        // a non-readable mesh is left out of the checks
                        continue;
                    }

                    foreach (var v in src)
                    {
                        list.Add(local.MultiplyPoint3x4(v));
                    }
                }
            }

            UnityEngine.Object.Destroy(baked);
            return list;
        }

        // what a set of vertices has against the station: under the floor, inside a solid, nearest
        // solid
        string Against(List<Vector3> verts, out bool pass, out float lowest)
        {
            // For each vertex, this takes the height over FloorY and counts the vertex as below
            // when the station's Ground test hits there and it is more than 3 mm under. It counts
            // the vertex as inside when SolidAt returns a solid, and tracks the closest solid over
            // all vertices. Example: a vertex at FloorY - 0.005 over ground counts as below; one
            // at FloorY - 0.002 does not.
            int below = 0, inside = 0;
            lowest = float.MaxValue;
            // Sorted by solid name so the per-solid counts print in the same order from run to
            // run.
            var per = new SortedDictionary<string, int>();
            float nearest = float.MaxValue;
            // With no solids at all, the nearest name stays empty and the distance stays at
            // float.MaxValue.
            string solid = "";
            foreach (var v in verts)
            {
                float above = v.y - st.FloorY;
                lowest = Mathf.Min(lowest, above);
                if (st.Ground(v, out _) && above < -0.003f)
                {
                    below++;
                }

                int which = st.SolidAt(v, 0.001f);
                if (which >= 0)
                {
                    inside++;
                    // Falls back to a numbered label when the solid index lies beyond the names
                    // array.
                    string name = which < st.solidNames.Length ? st.solidNames[which] : "solid " + which;
                    per.TryGetValue(name, out int c);
                    per[name] = c + 1;
                }

                for (int s = 0; s < st.solids.Length; s++)
                {
                    // The distance to every solid is taken for every vertex, so the cost grows
                    // with vertices times solids.
                    float d = Mathf.Sqrt(st.solids[s].SqrDistance(v));
                    if (d < nearest)
                    {
                        nearest = d;
                        solid = s < st.solidNames.Length ? st.solidNames[s] : "solid " + s;
                    }
                }
            }

            // An empty vertex list never passes, so a body with no readable meshes shows up as
            // FAIL.
            pass = below == 0 && inside == 0 && verts.Count > 0;
            var sb = new StringBuilder();
            // lowest is in metres and is printed in millimetres: 0.0123 prints as 12.3 mm.
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "vertices {0}; lowest {1:0.0} mm over the floor; under the floor {2}; inside a solid {3}",
                verts.Count, lowest * 1000f, below, inside);
            foreach (var kv in per)
            {
                sb.Append(" (" + kv.Key + " " + kv.Value + ")");
            }

            sb.AppendFormat(CultureInfo.InvariantCulture, "; nearest solid {0} at {1:0} mm", solid, nearest * 1000f);
            return sb.ToString();
        }

        /// <summary>
        /// Floors each coordinate divided by the 4 cm cell, so negative values round down: x = 0.05
        /// gives 1, and x = -0.01 gives -1.
        /// </summary>
        static Vector3Int Key(Vector3 p)
        {
            return new Vector3Int(
                Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.y / Cell), Mathf.FloorToInt(p.z / Cell));
        }

        // the whole station's checks, against its own crowd's riders as well
        void CheckAll(string when)
        {
            // Runs in three stages: the held-pose measurement, then each body against the
            // station's solids, then every pair of bodies against each other's cells. Each failing
            // stage clears allPass.
            var measure = MenuHoldCheck.Measure(
                rig.CharacterRoot, rig.BoardRoot, st.Facing, Bone(RigSkeleton.SideBone(3, false)),
                Bone(1), new MenuHoldCheck.Ground(st.Ground));
            Log("[StationShots] held-pose check " + when + ": " + measure.Line());
            if (!measure.Pass)
            {
                allPass = false;
            }

            // the player's objects first, then the crowd's
            var player = Vertices(rig.CharacterRoot, rig.BoardRoot);
            bool pass;
            float lowest;
            string playerLine = Against(player, out pass, out lowest);
            Log("[StationShots] station check, the player's rider and board " + when + ": "
                + (pass ? "PASS" : "FAIL") + " " + playerLine);
            if (!pass)
            {
                allPass = false;
            }

            // Three parallel lists, one entry per body: its cell set, its name for the log, and
            // its raw vertices.
            var crowd = new List<HashSet<Vector3Int>>();
            var crowdNames = new List<string>();
            var crowdVerts = new List<List<Vector3>>();
            foreach (var m in st.crowd)
            {
                // m.body may be null here. Vertices skips a null root, and Against then reports
                // that rider with zero vertices as FAIL.
                var verts = Vertices(m.body);
                bool cpass;
                float clow;
                string line = Against(verts, out cpass, out clow);
                Log("[StationShots] station check, " + m.name + " " + when + ": "
                    + (cpass ? "PASS" : "FAIL") + " " + line);
                if (!cpass)
                {
                    allPass = false;
                }

                var set = new HashSet<Vector3Int>();
                foreach (var p in verts)
                {
                    set.Add(Key(p));
                }

                crowd.Add(set);
                crowdNames.Add(m.name);
                crowdVerts.Add(verts);
            }

            // and the player's cells among the crowd's, one by one
            var playerSet = new HashSet<Vector3Int>();
            foreach (var v in player)
            {
                playerSet.Add(Key(v));
            }

            // The player is appended last, so the pair loop below compares the player with every
            // crowd rider as well as the riders with each other.
            crowd.Add(playerSet);
            crowdNames.Add("the player");
            crowdVerts.Add(player);

            int shared = 0;
            // Each unordered pair is checked once by looking up b's vertices in a's cells. A hit
            // needs the exact same cell, so two vertices a centimetre apart on either side of a
            // cell boundary are not counted.
            for (int a = 0; a < crowdVerts.Count; a++)
            {
                for (int b = a + 1; b < crowdVerts.Count; b++)
                {
                    int hits = 0;
                    foreach (var v in crowdVerts[b])
                    {
                        if (crowd[a].Contains(Key(v)))
                        {
                            hits++;
                        }
                    }

                    // A pair counts once in the shared total, however many vertices it shares.
                    if (hits > 0)
                    {
                        shared++;
                        Log("[StationShots] FAIL " + crowdNames[a] + " and " + crowdNames[b] + " share " + hits
                            + " vertices' 4 cm cells " + when);
                    }
                }
            }

            // The pair total is n(n-1)/2: three crowd riders plus the player make four bodies and
            // 6 pairs.
            Log("[StationShots] riders touching each other " + when + ": " + shared + " pairs of "
                + crowdVerts.Count * (crowdVerts.Count - 1) / 2);
            if (shared > 0)
            {
                allPass = false;
            }
        }

        // the camera, aim and focus of one station shot
        void Place(Vector3 eye, Vector3 aim, float fov, float focus)
        {
            // Sets the field of view, the position and a level look rotation toward the aim, then
            // passes the focus distance to StationLook. PlaceStreet does the same without the
            // focus.
            cam.fieldOfView = fov;
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
            StationLook.SetFocus(focus);
        }

        // takes one held frame as the still: PNG plus the profiler's rendering counters of that
        // frame
        IEnumerator Still(OffscreenCapture capture, string name, bool withInterface = false)
        {
            // The render is written as PNG first. The overlay copy is made only when the caller
            // asks for it and the overlay matches the capture pixel for pixel.
            var png = capture.Render(cam, false);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), png.EncodeToPNG());
            if (withInterface && overlay != null && png.width == overlay.width && png.height == overlay.height)
            {
                // the overlay drawn over the shot, transparent where there is no UI
                var sp = png.GetPixels32();
                var op = overlay.GetPixels32();
                for (int i = 0; i < sp.Length; i++)
                {
                    // Overlay colour replaces the shot by its alpha at full opacity: alpha 255
                    // replaces the pixel, alpha 128 mixes it about half and half, and alpha 0
                    // leaves the shot untouched.
                    float a = op[i].a / 255f;
                    if (a > 0f)
                    {
                        sp[i] = Color32.Lerp(sp[i], new Color32(op[i].r, op[i].g, op[i].b, 255), a);
                    }
                }

                var framed = new Texture2D(png.width, png.height, TextureFormat.RGBA32, false);
                framed.SetPixels32(sp);
                framed.Apply(false);
                File.WriteAllBytes(Path.Combine(dir, "ui_" + name + ".png"), framed.EncodeToPNG());
                UnityEngine.Object.Destroy(framed);
            }

            // One frame is yielded before the counters are read, so LastValue comes from a frame
            // that finished after the render. The row is keyed by the still's name.
            yield return null;
            counters.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                name, recDraw.LastValue, recSetPass.LastValue, recTris.LastValue));
        }

        // the station's own framing of one shot kind, the held pose, one shot
        IEnumerator View(OffscreenCapture wide, OffscreenCapture mac, StationShotKind k, string suffix = "")
        {
            Vector3 eye, aim;
            float fov, focus;
            // Takes eye, aim, fov and focus from the station's own framing for the kind and passes
            // the kind to StationLook. One frame passes before rendering, and file names carry the
            // kind and suffix, as in view_Main_notrain.
            st.Frame(k, out eye, out aim, out fov, out focus);
            StationLook.SetShot(k);
            Place(eye, aim, fov, focus);
            yield return null;
            // Only the wide still gets the overlay copy; the mac still never does.
            yield return Still(wide, "view_" + k + suffix, true);
            yield return Still(mac, "mac_" + k + suffix, false);
            Log(string.Format(CultureInfo.InvariantCulture,
                "[StationShots] view {0}{6}: eye {1:F2} aim {2:F2} fov {3:0} focus {4:0.00} m, room behind the eye {5:0.00} m",
                k, eye, aim, fov, focus, st.Room(k), suffix));
        }

        // a contact close-up, framed from five angles around the point, the eye kept above the floor
        IEnumerator Around(OffscreenCapture capture, string name, Vector3 focus, float dist = 0.7f)
        {
            // Four views circle the point at 12 degrees down, with yaw 20, 110, 200 and 290
            // degrees from the station's facing. The fifth looks steeply down at 70 degrees with
            // yaw 30.
            var basis = st.Facing;
            for (int i = 0; i < 5; i++)
            {
                var down = i == 4 ? 70f : 12f;
                var yaw = i == 4 ? 30f : i * 90f + 20f;
                var dir = basis * Quaternion.Euler(down, yaw, 0f);
                // The eye sits dist back along the rotated forward, and its height is raised to at
                // least one 4 cm cell over the floor. Focus stays at dist, even when that raise
                // moves the eye.
                var eye = focus + dir * new Vector3(0f, 0f, -dist);
                eye.y = Mathf.Max(eye.y, st.FloorY + Cell);
                Place(eye, focus, 30f, dist);
                yield return Still(capture, name + "_" + i, false);
            }
        }

        IEnumerator Shots()
        {
            // A fixed capture frame rate makes Time.deltaTime constant whatever the real render
            // time, so spring steps and timing repeat from run to run. runInBackground keeps the
            // coroutine going without window focus.
            Time.captureFramerate = 60; // the clip at 30
            Application.runInBackground = true;
            // The three render counters Still reads; a capacity of one keeps only the latest
            // sample.
            recDraw = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1,
                ProfilerRecorderOptions.Default);
            recSetPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1,
                ProfilerRecorderOptions.Default);
            recTris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1,
                ProfilerRecorderOptions.Default);
            // Four offscreen targets: wide for the main stills, mac for the second copy of each
            // view, square for close-ups, and clip for the move frames. All are disposed in
            // finally.
            const int rw = 1600, rh = 900;
            const int mw = 1512, mh = 982; // the narrow display strip
            var wide = new OffscreenCapture(rw, rh);
            var mac = new OffscreenCapture(mw, mh);
            var square = new OffscreenCapture(1000, 1000);
            var clip = new OffscreenCapture(1280, 720);
            // One WaitForEndOfFrame instance is reused for every end-of-frame wait.
            var end = new WaitForEndOfFrame();
            // The finally block writes the counters and the report and disposes every capture and
            // recorder on any exit from this block, including the early failure branch.
            try
            {
                if (st == null || rig == null || !rig.IsBound || cam == null)
                {
                    Log("[StationShots] no station, no bound rig or no camera: nothing to check (" + "station "
                        + (st != null) + ", rig " + (rig != null && rig.IsBound) + ", camera " + (cam != null) + ")");
                    // A missing piece fails the run with no checks performed; control still passes
                    // through finally before Quit.
                    allPass = false;
                }
                else
                {
                    // The true argument counts colliders on inactive children too. Any collider at
                    // all fails the run.
                    int collidersBefore = st.GetComponentsInChildren<Collider>(true).Length;
                    Log("[StationShots] mood " + StreetLookConfig.Tuning.mood + "; the station's colliders "
                        + collidersBefore + "; overlay " + (overlay != null ? overlayPath : "none"));
                    if (collidersBefore > 0)
                    {
                        allPass = false;
                    }

                    // a record file of its own for the runs recorded below
                    StationRecords.UsePath(Path.Combine(dir, "records.json"));
                    // UsePath comes before the two RecordRun calls, so both runs land in this
                    // run's records.json. Then 30 frames pass before the pose is held.
                    for (int i = 0; i < 30; i++)
                    {
                        yield return null; // the street settles
                    }

                    Hold();
                    for (int i = 0; i < 10; i++)
                    {
                        yield return null; // the held pose is in place
                    }

                    // the street before Enter, twice with the snowfall hidden: the difference
                    // between the two is the noise floor for the after-Leave diff
                    var streetEye = new Vector3(0.4f, 1.9f, 4f);
                    // The settings snapshot is taken before Enter and compared as text after
                    // Leave.
                    var streetAim = new Vector3(0f, -6f, 60f);
                    string before = Settings();
                    PlaceStreet(streetEye, streetAim);
                    yield return null;
                    yield return end;
                    // The first of two stills of the same view, 60 frames apart and both without
                    // snowfall. Their difference is the baseline for the after-Leave still.
                    var streetBefore = StreetStill(wide, "street_before");
                    for (int i = 0; i < 60; i++)
                    {
                        yield return null;
                    }

                    yield return end;
                    var noise = StreetStill(wide, "street_before_again");
                    Diff(streetBefore, noise, out int noiseDiffer, out int noiseWorst, out double noiseMean);
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "[StationShots] the street twice before Enter (the noise floor): {0} pixels differ, by {2:0.000} of 255 on average, the largest by {1}",
                        noiseDiffer, noiseWorst, noiseMean));

                    // the station's entrance from the street, taken before the runs are recorded
                    var entranceFoot = st.Stand - new Vector3(1.15f, 0f, 0.75f);
                    // entranceFoot is the same offset from the stand as rfoot below. The eye takes
                    // an absolute x of -4, and its height and depth are set from that foot, high
                    // and well behind it.
                    Place(new Vector3(-4f, entranceFoot.y + 16.2f, entranceFoot.z - 26f),
                        new Vector3(3.5f, entranceFoot.y + 14.6f, entranceFoot.z - 7f), 45f, 20f);
                    yield return Still(wide, "street_entrance", false);

                    // two runs on the noticeboard
                    int best = StationRecords.RecordRun("RIDER", 6800, 52.3f, true);
                    // RecordRun returns a rank, which is logged as is for both runs.
                    int ten = StationRecords.RecordRun("RIDER", 3950, 58.1f, false);
                    Log("[StationShots] two runs recorded in " + Path.Combine(dir, "records.json") + ": ranks "
                        + best + " and " + ten);

                    // Hold right after Enter puts the rider back on the stand and restarts the
                    // pose. The overrides pin the train time to 14 and the beat to 0.05, so the
                    // checks and views all see one fixed moment.
                    StationLook.Enter();
                    Hold();
                    st.trainTimeOverride = 14f;
                    st.beatOverride = 0.05;
                    for (int i = 0; i < 120; i++)
                    {
                        yield return null; // the station settles
                    }

                    // The standing checks run at end of frame, after 120 settling frames, on the
                    // pose LateUpdate has applied.
                    yield return end;
                    CheckAll("standing");
                    foreach (var k in new[] { StationShotKind.Main, StationShotKind.Board, StationShotKind.Booth,
                                 StationShotKind.Train, })
                    {
                        // Each of the four kinds gives a wide and a mac still, plus a ui_ copy
                        // when the overlay applies.
                        yield return View(wide, mac, k);
                    }

                    st.trainTimeOverride = 39f; // the same Main shot without the train
                    yield return null;
                    yield return View(wide, mac, StationShotKind.Main, "_notrain");

                    st.trainTimeOverride = 14f;
                    // The hand close-up centres on the same side bone that CheckAll measures. The
                    // feet close-up centres on a point 6 cm over the stand, seen from 0.9 m.
                    var hand = Bone(RigSkeleton.SideBone(3, false));
                    yield return Around(square, "contact_hand", hand.position);
                    yield return Around(square, "contact_feet", st.Stand + Vector3.up * 0.06f, 0.9f);

                    // the crowd's riders, each one's upper body and feet close
                    foreach (var m in st.crowd)
                    {
                        // A crowd rider without a body gets no close-ups.
                        if (m.body == null)
                        {
                            continue;
                        }

                        // The chest point is 0.9 m above the body's pivot. The eye is 2.2 m out
                        // and 0.25 m up along the rider's own yaw plus 35 degrees, so each shot
                        // follows how that rider stands.
                        var chest = m.body.position + Vector3.up * 0.9f;
                        var eye = chest + Quaternion.Euler(0f, m.body.eulerAngles.y + 35f, 0f)
                            * new Vector3(0f, 0.25f, 2.2f);
                        Place(eye, chest, 50f, 2.2f);
                        yield return Still(square, "crowd_" + m.name.Replace(" ", "_"), false);
                        // The feet shot uses yaw plus 60, 1.1 m out at a height of 0.40 m, aimed
                        // at 12 cm over the pivot.
                        Place(m.body.position + Vector3.up * 0.25f
                            + Quaternion.Euler(0f, m.body.eulerAngles.y + 60f, 0f)
                            * new Vector3(0f, 0.15f, 1.1f), m.body.position + Vector3.up * 0.12f, 40f, 1.1f);
                        yield return Still(square, "crowd_feet_" + m.name.Replace(" ", "_"), false);
                    }

                    // the train at six moments, from the Train shot and from the Main shot
                    var moments = new float[] { 4f, 8f, 11f, 14f, 26.5f, 32f };
                    // Both framings are fetched once, then each moment renders the Train framing
                    // and the Main framing. Names carry the index and the time, so moment 4 gives
                    // train_4_26.5 and train_main_4_26.5.
                    st.Frame(StationShotKind.Train, out var tstartEye, out var tstartAim, out var tstartFov,
                        out var tstartFocus);
                    st.Frame(StationShotKind.Main, out var smEye, out var smAim, out var smFov, out var smFocus);
                    for (int i = 0; i < moments.Length; i++)
                    {
                        st.trainTimeOverride = moments[i];
                        Place(tstartEye, tstartAim, tstartFov, tstartFocus);
                        yield return null;
                        yield return Still(wide, "train_" + i + "_" + moments[i].ToString("0.0",
                            CultureInfo.InvariantCulture), false);
                        Place(smEye, smAim, smFov, smFocus);
                        yield return null;
                        yield return Still(wide, "train_main_" + i + "_" + moments[i].ToString("0.0",
                            CultureInfo.InvariantCulture), false);
                    }

                    st.trainTimeOverride = 14f;

                    // the staff's lines at four beats, from the Booth shot
                    st.Frame(StationShotKind.Booth, out var protEye, out var protAim, out var protFov, out var protFocus);
                    // The third still is named beat_2_1.02. After the loop, beatOverride returns
                    // to 0.05.
                    var beats = new double[] { 0.02, 0.5, 1.02, 3.75 };
                    for (int i = 0; i < beats.Length; i++)
                    {
                        st.beatOverride = beats[i];
                        Place(protEye, protAim, protFov, protFocus);
                        yield return null;
                        yield return Still(wide, "beat_" + i + "_" + beats[i].ToString("0.00", CultureInfo.InvariantCulture),
                            false);
                    }

                    st.beatOverride = 0.05;

                    // five looks around the room, then the board close
                    var rfoot = st.Stand - new Vector3(1.15f, 0f, 0.75f);
                    // Eye and aim are offsets from rfoot, so the focus, taken as the distance
                    // between the two offsets, equals the distance between the world points.
                    var lookAts = new[]
                    {
                        ("room_from_stair", new Vector3(-1.4f, 2.2f, -4.6f), new Vector3(1.5f, 0.8f, 4.5f), 70f),
                        ("room_from_track", new Vector3(3.6f, 1.75f, 4.8f), new Vector3(-3.5f, 1.0f, -3.5f), 72f),
                        ("room_far_wall", new Vector3(-0.5f, 1.7f, 0.5f), new Vector3(8f, 1.6f, 0f), 72f),
                        ("room_stair_foot", new Vector3(0.6f, 1.6f, 0.8f), new Vector3(-3f, 0.8f, -3.5f), 60f),
                        ("room_ceiling", new Vector3(0.5f, 1.4f, 4.5f), new Vector3(1.5f, 3.6f, -3f), 75f),
                    };
                    foreach (var (name, at, to, fov) in lookAts)
                    {
                        Place(rfoot + at, rfoot + to, fov, Vector3.Distance(at, to));
                        yield return null;
                        yield return Still(wide, name, false);
                    }

                    Place(rfoot + new Vector3(0.5f, 2.9f, -1.6f), rfoot + new Vector3(0.5f, 3f, -3.4f), 50f, 1.8f);
                    yield return null;
                    yield return Still(wide, "board_close", false);

                    // the places maps, drawn straight from the rectangles with their boxed numbers,
                    // and the list of places beside them
                    yield return PlacesMap(wide, "places_platform", rfoot + new Vector3(1.9f, 2f, 5.6f),
                        rfoot + new Vector3(-1.5f, 1.4f, -3f), 78f);
                    // Both maps use the same numbering as places.txt, written below.
                    yield return PlacesMap(wide, "places_far", rfoot + new Vector3(-2.2f, 1.9f, 0.5f),
                        rfoot + new Vector3(8f, 1.8f, 0f), 80f);
                    // Numbers here are i + 1, the same numbers PlacesMap draws, so places.txt is
                    // the key to both maps.
                    var placeList = new StringBuilder();
                    for (int i = 0; i < st.places.Length; i++)
                    {
                        placeList.AppendLine(string.Format(CultureInfo.InvariantCulture,
                            "{0} {1} at {2:F2}, {3:F2} m{4}", i + 1, st.places[i].id, st.places[i].centre,
                            st.places[i].size, st.places[i].filled ? " (filled)" : ""));
                    }

                    File.WriteAllText(Path.Combine(dir, "places.txt"), placeList.ToString());

                    // the move clip, frame by frame: the camera eased across the room while the
                    // train and the beats run on
                    Time.captureFramerate = 30;
                    // 150 frames at 30 per second make a five-second clip. tc runs from 0 to 1
                    // inclusive and tz is its smoothstep, so the camera eases in and out (tc 0.25
                    // gives tz 0.15625). Train time runs from 6.5 to 13.5 and the beat from 0 to
                    // 7.5.
                    for (int i = 0; i < 150; i++)
                    {
                        float tc = i / 149f;
                        float tz = tc * tc * (3f - 2f * tc);
                        st.trainTimeOverride = 6.5f + tc * 7f;
                        st.beatOverride = tc * 5d * 1.5;
                        var tEye = rfoot + UnityEngine.Vector3.Lerp(
                                       new Vector3(-2.3f, 1.7f, 5.4f), new Vector3(1.6f, 1.55f, 3.6f), tz);
                        var tAim = rfoot + UnityEngine.Vector3.Lerp(
                                       new Vector3(1f, 1.0f, -2f), new Vector3(-2.2f, 1.2f, -2.4f), tz);
                        // Focus tracks the distance to a point 1 m over the stand as the eye
                        // moves.
                        Place(tEye, tAim, 55f, UnityEngine.Vector3.Distance(tEye, st.Stand + UnityEngine.Vector3.up));
                        yield return end;
                        // Each frame renders at end of frame straight to a file, then one more
                        // frame is yielded, so every clip frame follows its own step.
                        clip.RenderPng(cam, Path.Combine(dir, "move", "frame_" + i.ToString("000") + ".png"), false);
                        yield return null;
                    }

                    // Back to 60 before the after-move checks.
                    Time.captureFramerate = 60;
                    CheckAll("after the move");

                    // the way back out: the hold released, the station left, the overrides cleared
                    holding = false;
                    // holding is already cleared, so LateUpdate stops forcing the pose. Five
                    // frames pass after Leave and the override reset before the settings are read
                    // again.
                    StationLook.Leave();
                    st.trainTimeOverride = -1f;
                    st.beatOverride = -1d;
                    for (int i = 0; i < 5; i++)
                    {
                        yield return null;
                    }

                    // Exact string equality: a change in any printed digit of any setting counts
                    // as DIFFERENT, and both strings are logged.
                    string after = Settings();
                    bool same = before == after;
                    Log("[StationShots] the street's settings after Leave: "
                        + (same ? "the same as before Enter" : "DIFFERENT\n  before " + before + "\n  after  " + after));
                    if (!same)
                    {
                        allPass = false;
                    }

                    // the street after Leave, the snowfall hidden, measured against the noise floor
                    // of the two before-streets
                    PlaceStreet(streetEye, streetAim);
                    yield return null;
                    yield return end;
                    var streetAfter = StreetStill(wide, "street_after");
                    Diff(streetBefore, streetAfter, out int diffs, out int worst, out double mean);
                    // Both thresholds scale the noise floor by 1.25 and add some slack. With 400
                    // noisy pixels and a 0.2 mean, up to 600 differing pixels and a 0.26 mean
                    // still pass.
                    bool within = diffs <= noiseDiffer * 1.25f + 100 && mean <= noiseMean * 1.25 + 0.01;
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "[StationShots] the street before Enter and after Leave (the falling snow hidden): {0} of {1} pixels differ, by {3:0.000} of 255 on average, the largest by {2}: {4}",
                        diffs, streetBefore.Length, worst, mean,
                        within ? "within the noise floor" : "MORE than the noise floor"));
                    if (!within)
                    {
                        allPass = false;
                    }

                    Log("[StationShots] the station switched off after Leave: " + (st.interior != null && !st.interior.activeSelf));
                    if (st.interior != null && st.interior.activeSelf)
                    {
                        // The station interior still active after Leave fails the run.
                        allPass = false;
                    }
                }
            }
            finally
            {
                // station-check.txt gets every logged line plus the verdict, and the verdict also
                // goes straight to the console.
                File.WriteAllText(Path.Combine(dir, "counters.csv"), counters.ToString());
                string verdict = "[StationShots] summary: " + (allPass ? "PASS" : "FAIL") + " (stills and station-check.txt in " + dir + ")";
                report.AppendLine(verdict);
                File.WriteAllText(Path.Combine(dir, "station-check.txt"), report.ToString());
                Debug.Log(verdict);
                wide.Dispose();
                mac.Dispose();
                square.Dispose();
                clip.Dispose();
                recDraw.Dispose();
                recSetPass.Dispose();
                recTris.Dispose();
            }

            // Reached after the finally block, so the run ends on its own.
            Application.Quit();
        }

        // how far two renders of the same street differ pixel by pixel
        static void Diff(Color32[] a, Color32[] b, out int differ, out int worst, out double mean)
        {
            // A pixel's difference is the largest of its red, green and blue differences, with
            // alpha ignored: (10,20,30) against (12,15,30) gives 5. Only the shorter array's
            // length is compared, and the mean is over those pixels (0 when there are none).
            differ = 0;
            worst = 0;
            double sum = 0;
            int n = Mathf.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int d = Mathf.Max(Mathf.Abs(a[i].r - b[i].r), Mathf.Max(Mathf.Abs(a[i].g - b[i].g), Mathf.Abs(a[i].b - b[i].b)));
                if (d > 0)
                {
                    differ++;
                }

                if (d > worst)
                {
                    worst = d;
                }

                sum += d;
            }

            mean = n > 0 ? sum / n : 0;
        }

        // the places map: every place's rectangle traced in thick yellow with its boxed number
        IEnumerator PlacesMap(OffscreenCapture capture, string name, Vector3 eye, Vector3 aim, float fov)
        {
            // The focus is fixed at 30 m. One frame and an end-of-frame wait pass before the
            // render.
            Place(eye, aim, fov, 30f);
            yield return null;
            yield return new WaitForEndOfFrame();
            var shot = capture.Render(cam, false);
            float keepAspect = cam.aspect;
            // The camera's aspect is set to the capture's so that WorldToViewportPoint projects
            // the way the rendered image was framed. It is restored once drawing is done.
            cam.aspect = (float)capture.Width / capture.Height; // the same projection as the capture
            int w = capture.Width, h = capture.Height;
            var px = shot.GetPixels32();
            for (int pi = 0; pi < st.places.Length; pi++)
            {
                var m = st.places[pi];
                var c = m.centre;
                // Each extent is at least 3 cm, so a flat or zero-size place still yields a
                // visible box. The sizes are halved to give half-extents.
                var e = new Vector3(Mathf.Max(0.03f, m.size.x), Mathf.Max(0.03f, m.size.y),
                    Mathf.Max(0.03f, m.size.z)) * 0.5f;
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                bool behind = false;
                // The eight corners come from the three low bits of i, each bit choosing minus or
                // plus on one axis. The screen box is the min and max of their projections.
                for (int i = 0; i < 8; i++)
                {
                    var pt = c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y,
                        (i & 4) != 0 ? e.z : -e.z);
                    var vp = cam.WorldToViewportPoint(pt);
                    // A corner at or under 0.05 view depth drops the whole place rather than
                    // drawing a box from a projection near or behind the eye.
                    if (vp.z <= 0.05f)
                    {
                        behind = true;
                        break;
                    }

                    x0 = Mathf.Min(x0, vp.x * w);
                    x1 = Mathf.Max(x1, vp.x * w);
                    y0 = Mathf.Min(y0, vp.y * h);
                    y1 = Mathf.Max(y1, vp.y * h);
                }

                // A box wholly past any edge is skipped. A partly visible box is drawn, and Put
                // clips it.
                if (behind || x1 < 0 || y1 < 0 || x0 > w || y0 > h)
                {
                    continue; // off the shot
                }

                int ix0 = Mathf.RoundToInt(x0), iy0 = Mathf.RoundToInt(y0), ix1 = Mathf.RoundToInt(x1),
                    iy1 = Mathf.RoundToInt(y1);
                Box(px, w, h, ix0, iy0, ix1, iy1);
                // The label goes 4 pixels past the box's upper y, aligned with its left edge.
                // GetPixels32 rows run bottom to top, so a larger y is higher in the image.
                Number(px, w, h, pi + 1, ix0, iy1 + 4);
            }

            cam.aspect = keepAspect;
            var image = new Texture2D(w, h, TextureFormat.RGBA32, false);
            image.SetPixels32(px);
            image.Apply(false);
            // Written under the map's name next to the other stills; the temporary texture is
            // destroyed right after.
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), image.EncodeToPNG());
            UnityEngine.Object.Destroy(image);
        }

        /// <summary>
        /// Row-major index with rows bottom to top. Points outside the image are dropped silently,
        /// which lets Box and Number draw across edges.
        /// </summary>
        static void Put(Color32[] px, int w, int h, int x, int y, Color32 c)
        {
            if (x < 0 || y < 0 || x >= w || y >= h)
            {
                return;
            }

            px[y * w + x] = c;
        }

        // three pixels wide, in yellow
        static void Box(Color32[] px, int w, int h, int x0, int y0, int x1, int y1)
        {
            // Three passes draw each edge one pixel further inward, so the border is three pixels
            // thick inside the box and never outside it.
            var yellow = new Color32(255, 229, 0, 255);
            for (int t = 0; t < 3; t++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    Put(px, w, h, x, y0 + t, yellow);
                    Put(px, w, h, x, y1 - t, yellow);
                }

                for (int y = y0; y <= y1; y++)
                {
                    Put(px, w, h, x0 + t, y, yellow);
                    Put(px, w, h, x1 - t, y, yellow);
                }
            }
        }

        // the place's number in white on a black plate, five pixels per bitmap cell
        static void Number(Color32[] px, int w, int h, int n, int x, int y)
        {
            // Each digit takes three 5-px cells plus a one-cell gap, 20 px, with a 5 px margin
            // around the plate. The number 7 gets a 25 by 35 plate and 12 gets 45 by 35. The plate
            // is pulled back inside the top and right edges, and x is kept at zero or more.
            string text = n.ToString(CultureInfo.InvariantCulture);
            int cw = text.Length * 4 * 5 + 5;
            int ch = 5 * 5 + 10;
            if (y + ch > h)
            {
                y = h - ch;
            }

            if (x + cw > w)
            {
                x = w - cw;
            }

            x = Mathf.Max(0, x);
            var black = new Color32(11, 11, 12, 255);
            var white = new Color32(255, 255, 255, 255);
            for (int yy = 0; yy < ch; yy++)
            {
                for (int xx = 0; xx < cw; xx++)
                {
                    Put(px, w, h, x + xx, y + yy, black);
                }
            }

            for (int i = 0; i < text.Length; i++)
            {
                // n is a positive place number, so text holds only digits and text[i] - '0'
                // indexes Digits directly.
                string glyph = Digits[text[i] - '0'];
                for (int gy = 0; gy < 5; gy++)
                {
                    for (int gx = 0; gx < 3; gx++)
                    {
                        if (glyph[gy * 3 + gx] != '1')
                        {
                            continue;
                        }

                        for (int yy = 0; yy < 5; yy++)
                        {
                            for (int xx = 0; xx < 5; xx++)
                            {
                                // 4 - gy flips the bitmap rows, since Digits stores the top row
                                // first and pixel y grows upward.
                                Put(px, w, h, x + 5 + i * 4 * 5 + gx * 5 + xx, y + 5 + (4 - gy) * 5 + yy, white);
                            }
                        }
                    }
                }
            }
        }

        // a street view at 55 degrees, for the street stills
        void PlaceStreet(Vector3 eye, Vector3 aim)
        {
            // Unlike Place, this sets no focus distance.
            cam.fieldOfView = 55f;
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
        }

        // the street's still with the snowfall hidden for the render
        Color32[] StreetStill(OffscreenCapture capture, string name)
        {
            // The renderer is hidden only for this render and then restored to its earlier state,
            // so the moving snowfall stays out of the pixel comparison.
            var fall = st.snowfall != null ? st.snowfall.GetComponent<Renderer>() : null;
            bool was = fall != null && fall.enabled;
            if (fall != null)
            {
                fall.enabled = false;
            }

            var png = capture.Render(cam, false);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), png.EncodeToPNG());
            // The pixels are returned for Diff, and the PNG is kept for viewing.
            var px = png.GetPixels32();
            if (fall != null)
            {
                fall.enabled = was;
            }

            return px;
        }

        // the values a street frame reads against: the ambient, the reflections, the fog, the sun,
        // the key and rim lights, the switches
        string Settings()
        {
            // Floats use fixed decimals so the before and after strings compare as text. Sun, key
            // and rim appear only when those lights exist, and the last three flags show whether
            // the station, its volume and the snowfall are active.
            var s = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("ambient ").Append(RenderSettings.ambientMode).Append(' ')
                .Append(RenderSettings.ambientSkyColor.ToString("F4")).Append(' ')
                .Append(RenderSettings.ambientEquatorColor.ToString("F4")).Append(' ')
                .Append(RenderSettings.ambientGroundColor.ToString("F4")).Append(" reflection ")
                .Append(RenderSettings.reflectionIntensity.ToString("F4", s))
                .Append(" fog ").Append(RenderSettings.fog).Append(' ').Append(RenderSettings.fogMode).Append(' ')
                .Append(RenderSettings.fogDensity.ToString("F4", s)).Append(' ')
                .Append(RenderSettings.fogColor.ToString("F4"));
            if (st.sun != null)
            {
                sb.Append(" sun ").Append(st.sun.intensity.ToString("F4", s)).Append(' ')
                    .Append(st.sun.transform.rotation.eulerAngles.ToString("F2"));
            }

            if (st.riderKey != null)
            {
                sb.Append(" key ").Append(st.riderKey.intensity.ToString("F4", s)).Append(' ')
                    .Append(st.riderKey.color.ToString("F3")).Append(' ')
                    .Append(st.riderKey.transform.rotation.eulerAngles.ToString("F2"));
            }

            if (st.riderRim != null)
            {
                sb.Append(" rim ").Append(st.riderRim.intensity.ToString("F4", s)).Append(' ')
                    .Append(st.riderRim.color.ToString("F3")).Append(' ')
                    .Append(st.riderRim.transform.rotation.eulerAngles.ToString("F2"));
            }

            sb.Append(" station ").Append(st.interior != null && st.interior.activeSelf)
                .Append(" volume ").Append(st.volume != null && st.volume.enabled)
                .Append(" snowing ").Append(st.snowfall != null && st.snowfall.isPlaying);
            return sb.ToString();
        }
    }
}
