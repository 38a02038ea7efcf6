/*
 * Runs a capture-and-check pass over the shop scene when the command line carries the flag. A
 * static boot adds this component, which holds the rider still at the shop's facings, renders
 * stills, two frame sequences and labelled maps of the shop's places into one directory, and
 * measures the held pose against the floor and the shop's solids. All of this runs in the single
 * Shots coroutine, whose order matters: Hold comes before any Check or Around, the "before" street
 * stills before ShopLook.Enter, and Leave after the clips. Results gather in allPass and the
 * report builder, which the finally block writes out with the render counters before the
 * application quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Rig;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Shop
{
    /// <summary>
    /// The shop, seen: stills from the shot facings and around the room, two
    /// clips (a walk across the room and the menu shot held), the contact
    /// check and the render totals.
    ///
    /// Run with -shopShots &lt;dir&gt;.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class ShopShots : MonoBehaviour
    {
        /// <summary>
        /// The argument after this flag is taken as the output directory, unless it is missing or
        /// itself starts with "-".
        /// </summary>
        public const string Flag = "-shopShots";

        /// <summary>
        /// Unity calls this once after the first scene loads, so the run needs no component placed
        /// in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flag);
            // Without the flag nothing is created, and the game starts as usual.
            if (i < 0)
            {
                return;
            }

            // The other capture runs have their own boots; this one runs alone.
            foreach (string other in new[] { "-menuShots", "-menuStoryboard", "-menuHold", "-autopilot" })
            {
                // Finding any one of the other capture flags is enough to drop this run with a
                // warning.
                if (Array.IndexOf(args, other) >= 0)
                {
                    Debug.LogWarning("[ShopShots] " + Flag + " runs alone (not with " + other + "): ignored");
                    return;
                }
            }

            RunManager run = RunManager.Instance;
            // Both the RunManager and its rider are needed, since Start and Hold reach the rig and
            // controller through them.
            if (run == null || run.rider == null)
            {
                Debug.LogWarning("[ShopShots] no RunManager in the scene");
                return;
            }

            // StartHeld is raised only after every check above has passed, so a skipped boot
            // leaves it as it was.
            RunManager.StartHeld = true;
            GameObject go = new GameObject("ShopShots");
            ShopShots s = go.AddComponent<ShopShots>();
            s.run = run;
            // For example, "-shopShots out" writes to "out", while "-shopShots -x" or the flag as
            // the last argument falls back to a "shopshots" folder under persistentDataPath.
            s.dir = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)
                ? args[i + 1]
                : Path.Combine(Application.persistentDataPath, "shopshots");
        }

        /// <summary>
        /// Every Log line lands here, and the finally block writes it to shop-check.txt with the
        /// summary line at the end.
        /// </summary>
        private readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// This starts true and any failing check clears it; nothing sets it back, so a single
        /// failure makes the summary FAIL.
        /// </summary>
        private bool allPass = true;
        /// <summary>
        /// The csv header; Still adds one row per still, and the file is written in the finally
        /// block.
        /// </summary>
        private readonly StringBuilder counters = new StringBuilder("still,draw_calls,setpass_calls,triangles\n");

        private void Log(string line)
        {
            Debug.Log(line);
            report.AppendLine(line);
        }

        private RunManager run;
        private string dir;
        private ShopRoot shop;
        private RiderRig rig;
        private Camera cam;
        /// <summary>
        /// Created on the first Hold that has a rig, then reused and reset by each later Hold.
        /// </summary>
        private MenuHoldPose hold;
        /// <summary>
        /// Set by Hold; LateUpdate, Check and Around all read it as the rider's current facing.
        /// </summary>
        private Quaternion facing;
        /// <summary>
        /// Turned on by Hold and off after the clips; LateUpdate does nothing while it is false.
        /// </summary>
        private bool holding;
        /// <summary>
        /// The three recorders are started in Shots, read in Still and disposed in the finally
        /// block.
        /// </summary>
        private ProfilerRecorder recDraw;
        private ProfilerRecorder recSetPass;
        private ProfilerRecorder recTris;
        /// <summary>
        /// A cached end-of-frame wait for PlacesMap; Shots makes its own.
        /// </summary>
        private readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

        /// <summary>
        /// This is Start and not Awake because Boot assigns run and dir after AddComponent returns,
        /// and Awake would already have run inside that call.
        /// </summary>
        private void Start()
        {
            Directory.CreateDirectory(dir);
            // One directory per clip, so the frames of each stay apart.
            Directory.CreateDirectory(Path.Combine(dir, "move"));
            Directory.CreateDirectory(Path.Combine(dir, "menu"));
            // The breath stays held for every still and is released only for the held menu clip.
            ShopLook.BreathHeld = true;
            shop = ShopRoot.Instance;
            // Passing true lets the search find a rig on an inactive child.
            rig = run.rider.GetComponentInChildren<RiderRig>(true);
            // Falls back to the main camera when the run has no camera rig.
            cam = run.cameraRig != null ? run.cameraRig.GetComponent<Camera>() : Camera.main;
            StartCoroutine(Shots());
        }

        /// <summary>
        /// Pins the rider at shop.Stand facing f: the controller, body and camera rig are stilled
        /// so nothing else moves the rider or the camera, the rig's springs restart from the new
        /// stance, and holding hands each later frame to LateUpdate.
        /// </summary>
        private void Hold(Quaternion f)
        {
            facing = f;
            RiderController ctl = run.rider;
            // The facing's forward vector gives the direction the controller is reset to face.
            ctl.ResetTo(shop.Stand, f * Vector3.forward);
            ctl.enabled = false;
            Rigidbody body = ctl.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Velocities are zeroed before the body turns kinematic, so no leftover motion is
                // carried.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            if (run.cameraRig != null)
            {
                // With the camera rig off, the transforms that Place and Frame give the camera are
                // kept.
                run.cameraRig.enabled = false;
            }
            if (rig != null)
            {
                // ManualStep stops the rig from driving its own pose, leaving LateUpdate's hold
                // pose in charge.
                rig.ManualStep = true;
                if (rig.springs != null)
                {
                    // The springs start again from this stance.
                    rig.springs.ResetState();
                }
            }
            if (hold == null && rig != null)
            {
                hold = new MenuHoldPose(rig, new MenuHoldCheck.Ground(shop.Ground));
            }
            hold?.Reset();
            holding = true;
        }

        // After every LateUpdate so the settle pose and the board settle are
        // the last word; ManualStep keeps the rig from driving its own.
        private void LateUpdate()
        {
            // Skips the hold before the first Hold, after the clips end, and whenever the rig is
            // missing or unbound.
            if (!holding || hold == null || rig == null || !rig.IsBound)
            {
                return;
            }
            // The hold pose is applied first and the springs then step from it; a zero deltaTime
            // skips the step. Under captureFramerate 60 each step is 1/60 s, whatever the real
            // frame time.
            hold.Apply(shop.Stand, facing);
            if (rig.springs != null && Time.deltaTime > 0f)
            {
                rig.springs.Simulate(Time.deltaTime);
            }
        }

        /// <summary>
        /// Indexes the bound skeleton's bone array directly, so this is only valid while the rig is
        /// bound.
        /// </summary>
        private Transform Bone(int b)
        {
            return rig.Skeleton.bones[b];
        }

        /// <summary>
        /// The same totals as the menu's, and the same pass for the same
        /// seat: feet at the floor, everything over the floor, everything in
        /// a room.
        /// </summary>
        private void Check(string what)
        {
            // The ground delegate is the same shop.Ground that Contacts uses, so both checks judge
            // the floor alike.
            MenuHoldCheck c = MenuHoldCheck.Measure(rig.CharacterRoot, rig.BoardRoot, facing,
                Bone(RigSkeleton.SideBone(3, false)),
                Bone(1),
                new MenuHoldCheck.Ground(shop.Ground));
            Log("[ShopShots] held-pose check " + what + ": " + c.Line());
            if (!c.Pass)
            {
                allPass = false;
            }
            // Only logged; the extents never change allPass.
            Log("[ShopShots] the rider and board " + what + ", in the facing's frame " +
                "from the stand (x right, y up, z forward): " +
                Extents(shop.Stand, facing, rig.CharacterRoot, rig.BoardRoot));
            bool contacts;
            // A failed contact check clears allPass in the same way as a failed pose check.
            string line = Contacts(shop, rig.CharacterRoot, rig.BoardRoot, out contacts);
            Log("[ShopShots] shop check " + what + ": " + (contacts ? "PASS" : "FAIL") + " " + line);
            if (!contacts)
            {
                allPass = false;
            }
        }

        /// <summary>
        /// Vertex extents of the rider and the board, every enabled
        /// SkinnedMeshRenderer but the _LOD1 ones, relative to the stand and
        /// in the facing's frame.
        /// </summary>
        public static string Extents(Vector3 at, Quaternion facing, Transform riderRoot, Transform boardRoot)
        {
            // The bounds start at the opposite extremes, so with no qualifying renderer they come
            // out as the float limits.
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            // Rotating each offset by the inverse facing expresses it in the facing's own axes.
            // For example, with a facing of yaw 90° the facing's forward is world +x, so a vertex
            // 1 m along world +x from the stand comes out as z = 1.
            Quaternion inv = Quaternion.Inverse(facing);
            // A single scratch mesh takes every bake in turn and is destroyed once the loop ends.
            Mesh baked = new Mesh();
            foreach (Transform root in new[] { riderRoot, boardRoot })
            {
                if (root == null)
                {
                    continue;
                }
                foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (!smr.enabled || smr.sharedMesh == null || smr.name.EndsWith("_LOD1", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Baking with useScale true puts the renderer's scale into the vertices, which
                    // is why the matrix below carries position and rotation at unit scale.
                    smr.BakeMesh(baked, true);
                    Matrix4x4 l2w = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                    foreach (Vector3 v in baked.vertices)
                    {
                        Vector3 p = inv * (l2w.MultiplyPoint3x4(v) - at);
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }
                }
            }
            UnityEngine.Object.Destroy(baked);
            // The centre is the midpoint of the box and the half-size is half its span, both in
            // the stand-relative frame.
            return string.Format(CultureInfo.InvariantCulture, "min {0:F3} max {1:F3}, centre {2:F3}, half {3:F3}",
                min, max, (min + max) * 0.5f, (max - min) * 0.5f);
        }

        /// <summary>
        /// What the shop must yield: no vertex more than 3 mm under the floor
        /// where there is ground, none more than 1 mm inside a solid; with
        /// the lowest points over the floor and the nearest solid.
        /// </summary>
        public static string Contacts(ShopRoot shop, Transform riderRoot, Transform boardRoot, out bool pass)
        {
            // The lowest heights over FloorY are kept in metres, one for the rider group and one
            // for the board group.
            float riderLow = float.MaxValue;
            float boardLow = float.MaxValue;
            int underFloor = 0;
            int inSolid = 0;
            int vertices = 0;
            SortedDictionary<string, int> meshes = new SortedDictionary<string, int>();
            float nearest = float.MaxValue;
            string nearestName = "";
            Mesh baked = new Mesh();
            // The flag marks which low-point tracker each root's vertices feed.
            foreach ((Transform root, bool board) in new[] { (riderRoot, false), (boardRoot, true) })
            {
                if (root == null)
                {
                    continue;
                }
                // Unlike Extents, this takes plain MeshRenderers as well as skinned ones.
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
                foreach (Renderer r in renderers)
                {
                    if (!r.enabled || r.name.EndsWith("_LOD1", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Vector3[] verts;
                    Matrix4x4 l2w;
                    SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                    // Skinned meshes are baked with scale as in Extents. A MeshRenderer counts
                    // only with a readable shared mesh, and its raw vertices take the full
                    // localToWorldMatrix. Any other renderer is skipped and adds no vertices.
                    if (smr != null && smr.sharedMesh != null)
                    {
                        smr.BakeMesh(baked, true);
                        verts = baked.vertices;
                        l2w = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                    }
                    else if (r is MeshRenderer && r.GetComponent<MeshFilter>() != null
                             && r.GetComponent<MeshFilter>().sharedMesh != null
                             && r.GetComponent<MeshFilter>().sharedMesh.isReadable)
                    {
                        verts = r.GetComponent<MeshFilter>().sharedMesh.vertices;
                        l2w = r.transform.localToWorldMatrix;
                    }
                    else
                    {
                        continue;
                    }
                    foreach (Vector3 v in verts)
                    {
                        Vector3 p = l2w.MultiplyPoint3x4(v);
                        vertices++;
                        // This is the height over the shop's floor plane; a negative value lies
                        // below it.
                        float ov = p.y - shop.FloorY;
                        if (board)
                        {
                            boardLow = Mathf.Min(boardLow, ov);
                        }
                        else
                        {
                            riderLow = Mathf.Min(riderLow, ov);
                        }
                        // A vertex counts only where shop.Ground reports ground at it and it lies
                        // more than 3 mm under FloorY: -0.004 counts, while -0.002 does not. The
                        // returned surface is not used; depth is always measured from FloorY.
                        if (shop.Ground(p, out float surface) && ov < -0.003f)
                        {
                            underFloor++;
                        }
                        // SolidAt is given a 1 mm tolerance and returns a solid's index, or a
                        // negative value for none.
                        int solid = shop.SolidAt(p, 0.001f);
                        if (solid >= 0)
                        {
                            inSolid++;
                            // Indexes past the end of the names array are reported as "solid N".
                            string name = solid < shop.solidNames.Length
                                ? shop.solidNames[solid]
                                : "solid " + solid;
                            // For a new name TryGetValue leaves c at 0, so the first hit stores 1.
                            // The sorted dictionary lists the meshes by name in the report.
                            meshes.TryGetValue(name, out int c);
                            meshes[name] = c + 1;
                        }
                        // Every vertex is measured against every solid, so the cost is vertices
                        // times solids.
                        for (int s = 0; s < shop.solids.Length; s++)
                        {
                            float d = Mathf.Sqrt(shop.solids[s].SqrDistance(p));
                            if (d < nearest)
                            {
                                nearest = d;
                                nearestName = s < shop.solidNames.Length ? shop.solidNames[s] : "solid " + s;
                            }
                        }
                    }
                }
            }
            UnityEngine.Object.Destroy(baked);
            // Passing needs no vertex under the floor, none inside a solid, and at least one
            // vertex measured, so a run that measured nothing fails.
            pass = underFloor == 0 && inSolid == 0 && vertices > 0;
            StringBuilder sb = new StringBuilder();
            // The lows are printed in millimetres; for example a low of 0.0125 m reads as 12.5 mm.
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "vertices {0}; rider's lowest {1:0.0} mm over the floor, board's lowest {2:0.0} mm; " +
                "under the floor {3}; inside a solid {4}",
                vertices, riderLow * 1000f, boardLow * 1000f, underFloor, inSolid);
            if (meshes.Count > 0)
            {
                foreach (KeyValuePair<string, int> kv in meshes)
                {
                    sb.Append(" (").Append(kv.Key).Append(' ').Append(kv.Value).Append(')');
                }
            }
            // The nearest solid is reported in whole millimetres.
            sb.AppendFormat(CultureInfo.InvariantCulture, "; nearest solid {0} at {1:0} mm", nearestName, nearest * 1000f);
            return sb.ToString();
        }

        /// <summary>
        /// Points the camera from eye to aim with world up and sets the depth-of-field focus to the
        /// eye–aim distance; later calls to SetFocus can override that focus.
        /// </summary>
        private void Place(Vector3 eye, Vector3 aim, float fov)
        {
            cam.fieldOfView = fov;
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
            ShopLook.SetFocus(Vector3.Distance(eye, aim), fov);
        }

        /// <summary>
        /// One still through the run's own offscreen path, and its counters to
        /// the csv.
        /// </summary>
        private IEnumerator Still(OffscreenCapture capture, string name)
        {
            // Before the counters are read, one frame passes; each recorder's LastValue is the
            // total of a completed frame.
            capture.RenderPng(cam, Path.Combine(dir, name + ".png"), false);
            yield return null;
            counters.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                name, recDraw.LastValue, recSetPass.LastValue, recTris.LastValue));
        }

        private IEnumerator ShotStills(OffscreenCapture wide, OffscreenCapture mac, ShopShotKind k)
        {
            // The shop supplies the eye, aim, fov and focus for the shot kind; the focus is only
            // logged here.
            shop.Frame(k, out Vector3 eye, out Vector3 aim, out float fov, out float focus);
            // The camera before the look, so a volume's focus distance is
            // against this shot and not the last one.
            cam.fieldOfView = fov;
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
            ShopLook.SetShot(k);
            // Both sizes are rendered from the same framing, one after the other.
            yield return Still(wide, "shot_" + k);
            yield return Still(mac, "mac_" + k);
            Log(string.Format(CultureInfo.InvariantCulture,
                "[ShopShots] shot {0}: eye {1:F2} aim {2:F2} fov {3:0} focus {4:0.00} m, " +
                "room behind the eye {5:0.00} m",
                k, eye, aim, fov, focus, shop.Room(k)));
        }

        private IEnumerator Around(OffscreenCapture capture, string name, Vector3 focus, float dist = 0.7f)
        {
            // Four around, a quarter turn apart, and one from above.
            for (int i = 0; i < 5; i++)
            {
                // Each camera direction is the facing turned by a pitch and a yaw: for i = 1 that
                // is 12° down and 110° round, and i = 4 is the 70° view.
                Quaternion d = facing * Quaternion.Euler(i == 4 ? 70f : 12f, i == 4 ? 30f : i * 90f + 20f, 0f);
                // The eye sits dist back along the direction's forward, so the camera looks
                // through focus.
                Vector3 at = focus + (d * new Vector3(0f, 0f, -dist));
                // The eye is held at least 4 cm above the floor, so low views never go under it.
                at = new Vector3(at.x, Mathf.Max(at.y, shop.FloorY + 0.04f), at.z);
                Place(at, focus, 30f);
                yield return Still(capture, name + "_" + i);
            }
        }

        private IEnumerator Shots()
        {
            // Capture framerate fixes every deltaTime at 1/60 s, so springs and animation advance
            // the same per frame however slow the rendering is. runInBackground keeps the run
            // going without focus.
            Time.captureFramerate = 60;
            Application.runInBackground = true;
            // Each recorder keeps one sample: the frame's total, summed on the current thread.
            recDraw = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count", 1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.CollectOnlyOnCurrentThread);
            recSetPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count", 1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.CollectOnlyOnCurrentThread);
            recTris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count", 1, ProfilerRecorderOptions.SumAllSamplesInFrame | ProfilerRecorderOptions.CollectOnlyOnCurrentThread);
            // 16:9, and the Mac's 1512x982.
            OffscreenCapture wide = new OffscreenCapture(1600, 900);
            OffscreenCapture mac = new OffscreenCapture(1512, 982);
            // The square size is for the contact close-ups, and the 1280x720 one is for both frame
            // sequences.
            OffscreenCapture square = new OffscreenCapture(1200, 1200);
            OffscreenCapture clip = new OffscreenCapture(1280, 720);
            WaitForEndOfFrame end = new WaitForEndOfFrame();
            try
            {
                // Without these prerequisites the run fails at once, yet the finally block still
                // writes the report and counters.
                if (shop == null || rig == null || !rig.IsBound || cam == null)
                {
                    Log("[ShopShots] no shop, no bound rig or no camera: nothing to check (" +
                        "shop " + (shop != null) + ", rig " + (rig != null && rig.IsBound) +
                        ", camera " + (cam != null) + ")");
                    allPass = false;
                }
                else
                {
                    // Any collider under the shop, inactive ones included, fails the run.
                    int shopColliders = shop.GetComponentsInChildren<Collider>(true).Length;
                    Log("[ShopShots] mood " + StreetLookConfig.Tuning.mood + "; the shop's colliders " + shopColliders);
                    if (shopColliders != 0)
                    {
                        allPass = false;
                    }
                    // At 60 fps of capture, these 30 frames are half a second of game time before
                    // the first hold.
                    for (int i = 0; i < 30; i++)
                    {
                        yield return null;
                    }
                    Hold(shop.MenuFacing);
                    for (int i = 0; i < 10; i++)
                    {
                        yield return null;
                    }

                    // The street before the door opens, twice: the difference
                    // between the two is the noise floor for the comparison
                    // after Leave.
                    Vector3 streetEye = new Vector3(0.4f, 1.90f, 4f);
                    Vector3 streetAim = new Vector3(0f, -6f, 60f);
                    // This snapshot is compared as a string with the one taken after Leave.
                    string before = Settings();
                    PlaceStreet(streetEye, streetAim);
                    yield return null;
                    // The frame after the camera move is let through and its end awaited before
                    // rendering.
                    yield return end;
                    Color32[] streetBefore = StreetStill(wide, "street_before");
                    // A second of capture time separates the two stills, so any frame-to-frame
                    // change other than the hidden snow shows up as noise.
                    for (int i = 0; i < 60; i++)
                    {
                        yield return null;
                    }
                    yield return end;
                    Color32[] streetAgain = StreetStill(wide, "street_before_again");
                    Diff(streetBefore, streetAgain, out int noiseDiffer, out int noiseWorst, out double noiseMean);
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "[ShopShots] the street twice before Enter, nothing changed (the noise floor): " +
                        "{0} pixels differ, by {2:0.000} of 255 on average over the frame, the largest by {1}",
                        noiseDiffer, noiseWorst, noiseMean));
                    yield return end;

                    // The front before Enter, then the menu facing held.
                    Place(new Vector3(1.2f, 1.75f, 6.5f), new Vector3(0.6f, 2.70f, -13f), 50f);
                    yield return Still(wide, "front_off");
                    ShopLook.Enter();
                    // Hold is called again after Enter, then 120 frames, two seconds, pass before
                    // the pose is checked.
                    Hold(shop.MenuFacing);
                    for (int i = 0; i < 120; i++)
                    {
                        yield return null;
                    }
                    yield return end;
                    Check("menu facing");

                    yield return ShotStills(wide, mac, ShopShotKind.Menu);
                    yield return ShotStills(wide, mac, ShopShotKind.MenuFar);
                    // Contacts around the rider: the hand, the feet, the
                    // board's tail.
                    Transform hand = Bone(RigSkeleton.SideBone(3, false));
                    // The close-ups center on the hand bone, a point 6 cm over the stand seen from
                    // 0.9 m, and 4 cm over the board's lowest vertex.
                    yield return Around(square, "contact_menu_hand", hand.position);
                    yield return Around(square, "contact_menu_feet", shop.Stand + Vector3.up * 0.06f, 0.9f);
                    yield return Around(square, "contact_menu_boardtail", LowestBoardPoint() + Vector3.up * 0.04f);

                    // The room from its four corners, high, each looking across.
                    Vector2 min = shop.floorMin, max = shop.floorMax;
                    // The floor bounds are x,z pairs, so their y components give world z; the
                    // centre is taken 1.2 m up.
                    Vector3 mid = new Vector3((min.x + max.x) * 0.5f, 1.2f, (min.y + max.y) * 0.5f);
                    // The corners are inset 0.4 m and listed in order round the room, so (i + 2) %
                    // 4 is always the diagonally opposite corner.
                    Vector3[] corners =
                    {
                        new Vector3(min.x + 0.4f, 2.45f, min.y + 0.4f), new Vector3(max.x - 0.4f, 2.45f, min.y + 0.4f),
                        new Vector3(max.x - 0.4f, 2.45f, max.y - 0.4f), new Vector3(min.x + 0.4f, 2.45f, max.y - 0.4f),
                    };
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 at = corners[i];
                        // While a corner sits in a solid by this test, it steps 5 cm toward the
                        // centre at the same height, for at most 40 steps, which is 2 m.
                        for (int step = 0; step < 40 && shop.SolidAt(at, -0.1f) >= 0; step++)
                        {
                            at = Vector3.MoveTowards(at, new Vector3(mid.x, at.y, mid.z), 0.05f);
                        }
                        Vector3 across = corners[(i + 2) % 4];
                        // The aim is halfway between the opposite corner and the middle at 1 m
                        // high; the following SetFocus moves the focus onto the stand.
                        Place(at, new Vector3((across.x + mid.x) * 0.5f, 1f, (across.z + mid.z) * 0.5f), 78f);
                        ShopLook.SetFocus(Vector3.Distance(at, shop.Stand), 78f);
                        yield return Still(wide, "room_corner_" + i);
                    }
                    // From above, looking down into the back.
                    Place(new Vector3(0.4f, 2.85f, -15.3f), new Vector3(0.2f, 0.3f, -19.6f), 80f);
                    yield return Still(wide, "room_above");
                    // From inside the door, out to the street.
                    Place(new Vector3(0.2f, 1.6f, -14.75f), new Vector3(0.4f, 0.2f, 40f), 55f);
                    // This explicit focus replaces the eye–aim distance that Place set.
                    ShopLook.SetFocus(30f, 55f);
                    yield return Still(wide, "street_from_inside");
                    // The sign inside, from below.
                    Place(new Vector3(0.6f, 2.1f, -17.3f), new Vector3(3.45f, 2.6f, -17.6f), 62f);
                    ShopLook.SetFocus(3f, 62f);
                    yield return Still(wide, "sign_inside");
                    // The wall's boards up close, and the counter along the wall.
                    Place(new Vector3(1.85f, 1.5f, -17.05f), new Vector3(3.45f, 1.25f, -16.85f), 70f);
                    ShopLook.SetFocus(1.7f, 70f);
                    yield return Still(wide, "wall_boards");
                    Place(new Vector3(-1.15f, 1.75f, -17.1f), new Vector3(-2.9f, 1.3f, -17.75f), 70f);
                    ShopLook.SetFocus(2f, 70f);
                    yield return Still(wide, "wall_counter");
                    // The figure at the counter, close.
                    Vector3 faceEye = new Vector3(-2.15f, 1.62f, -16.45f);
                    Vector3 faceAim = new Vector3(-2.88f, 1.4f, -16.92f);
                    Place(faceEye, faceAim, 40f);
                    ShopLook.SetFocus(0.9f, 40f);
                    yield return Still(wide, "counter_figure");
                    // The sign from the street.
                    Place(new Vector3(0.7f, 2.4f, -5.5f), new Vector3(0.72f, 3.85f, -12.7f), 32f);
                    ShopLook.SetFocus(7.5f, 32f);
                    yield return Still(wide, "sign_outside");
                    // The front from the street again, now entered.
                    Place(new Vector3(1.2f, 1.75f, 6.5f), new Vector3(0.6f, 2.70f, -13f), 50f);
                    ShopLook.SetFocus(19f, 50f);
                    yield return Still(wide, "front_on");
                    // The places, boxed and numbered, from inside.
                    yield return PlacesMap(wide, "places_back", new Vector3(1.6f, 2.2f, -14.95f), new Vector3(-1.8f, 1.4f, -19.8f), 78f);
                    yield return PlacesMap(wide, "places_front", new Vector3(-2.9f, 2.3f, -19.9f), new Vector3(1.6f, 1.3f, -15f), 78f);
                    // From the street, the front places only.
                    yield return PlacesMap(wide, "places_street", new Vector3(1.2f, 1.75f, 6.5f), new Vector3(0.6f, 2.70f, -13f), 50f, true);
                    StringBuilder placeList = new StringBuilder();
                    // The list is numbered from 1, matching the numbers drawn on the place maps.
                    for (int i = 0; i < shop.places.Length; i++)
                    {
                        placeList.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} at {2:F2}, {3:F2} m{4}",
                            i + 1, shop.places[i].id, shop.places[i].centre, shop.places[i].size,
                            shop.places[i].filled ? " (filled)" : ""));
                    }
                    File.WriteAllText(Path.Combine(dir, "places.txt"), placeList.ToString());
                    // The close facing, and its shots.
                    Hold(shop.CloseFacing);
                    // The close facing gets 90 frames, a second and a half, to settle before its
                    // check.
                    for (int i = 0; i < 90; i++)
                    {
                        yield return null;
                    }
                    yield return end;
                    Check("close facing");
                    ShopShotKind[] order =
                    {
                        ShopShotKind.Rider, ShopShotKind.Goggles, ShopShotKind.Jacket, ShopShotKind.Board,
                    };
                    for (int i = 0; i < order.Length; i++)
                    {
                        yield return ShotStills(wide, mac, order[i]);
                    }
                    // The hand's position is read again, now under the close pose.
                    hand = Bone(RigSkeleton.SideBone(3, false));
                    yield return Around(square, "contact_close_hand", hand.position);
                    yield return Around(square, "contact_close_feet", shop.Stand + Vector3.up * 0.06f, 0.9f);
                    yield return Around(square, "contact_close_boardtail", LowestBoardPoint() + Vector3.up * 0.04f);
                    Transform head = Bone(6);
                    Transform chest = Bone(4);
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "[ShopShots] the rider close: head {0:F3} chest {1:F3} hips {2:F3} board {3:F3} (stand {4:F3})",
                        head.position, chest.position, Bone(1).position, rig.BoardRoot.position, shop.Stand));

                    // Settled again before the clips, so the first frames of the
                    // walk are not the hold's own pop.
                    Hold(shop.MenuFacing);
                    for (int i = 0; i < 30; i++)
                    {
                        yield return null;
                    }

                    // A walk across the room: 150 frames at 30 fps.
                    Time.captureFramerate = 30;
                    for (int i = 0; i < 150; i++)
                    {
                        // t runs from 0 to 1 inclusive over the 150 frames, and ease is
                        // smoothstep: t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
                        float t = i / 149f;
                        float ease = t * t * (3f - 2f * t);
                        Vector3 at = Vector3.Lerp(new Vector3(-2.0f, 1.65f, -14.7f), new Vector3(2.05f, 1.5f, -15.1f), ease);
                        Vector3 aim = Vector3.Lerp(new Vector3(2f, 1f, -19.6f), new Vector3(-2.5f, 1.1f, -19.2f), ease);
                        cam.fieldOfView = 55f;
                        cam.transform.SetPositionAndRotation(at, Quaternion.LookRotation(aim - at, Vector3.up));
                        // Focus follows the distance to a point 1 m over the stand.
                        ShopLook.SetFocus(Vector3.Distance(at, shop.Stand + Vector3.up * 1f), 55f);
                        // Each frame waits for the end of the frame, renders, then lets one more
                        // frame run, so every PNG is a new step at 1/30 s.
                        yield return end;
                        // The three-digit padding numbers the frames from 000 to 149, so they sort
                        // in order.
                        clip.RenderPng(cam, Path.Combine(dir, "move", "frame_" + i.ToString("000") + ".png"), false);
                        yield return null;
                    }
                    // The menu shot held for 150 frames, breathing.
                    ShopLook.BreathHeld = false;
                    // Only the camera framing comes from Frame; the breath is what moves during
                    // this clip.
                    shop.Frame(ShopShotKind.Menu, out Vector3 doorEye, out Vector3 doorAim, out float doorFov, out float doorFocus);
                    cam.fieldOfView = doorFov;
                    cam.transform.SetPositionAndRotation(doorEye, Quaternion.LookRotation(doorAim - doorEye, Vector3.up));
                    ShopLook.SetShot(ShopShotKind.Menu);
                    for (int i = 0; i < 150; i++)
                    {
                        yield return end;
                        clip.RenderPng(cam, Path.Combine(dir, "menu", "frame_" + i.ToString("000") + ".png"), false);
                        yield return null;
                    }
                    // Only LateUpdate's hold stops here; the controller, camera rig and ManualStep
                    // stay as Hold left them.
                    ShopLook.BreathHeld = true;
                    Time.captureFramerate = 60;
                    holding = false;

                    // Leave, and the street again: the same settings and,
                    // within the noise floor, the same pixels.
                    ShopLook.Leave();
                    // Five frames pass after Leave before the settings are read.
                    for (int i = 0; i < 5; i++)
                    {
                        yield return null;
                    }
                    string after = Settings();
                    // Any change that shows at the printed precision makes the settings differ.
                    bool settingsBack = before == after;
                    Log("[ShopShots] the street's settings after Leave: " + (settingsBack
                        ? "the same as before Enter"
                        : "DIFFERENT\n  before " + before + "\n  after  " + after));
                    if (!settingsBack)
                    {
                        allPass = false;
                    }
                    PlaceStreet(streetEye, streetAim);
                    yield return null;
                    yield return end;
                    Color32[] streetAfter = StreetStill(wide, "street_after");
                    Diff(streetBefore, streetAfter, out int afterDiffer, out int afterWorst, out double afterMean);
                    // After Leave may differ by up to 1.25 times the noise plus 100 pixels, and by
                    // up to 1.25 times the noise mean plus 0.01. For example, a noise of 400
                    // pixels at a mean of 0.02 allows 600 pixels and a mean of 0.035.
                    bool same = afterDiffer <= noiseDiffer * 1.25f + 100 && afterMean <= noiseMean * 1.25 + 0.01;
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "[ShopShots] the street before Enter and after Leave (the falling snow hidden): " +
                        "{0} of {1} pixels differ, by {3:0.000} of 255 on average, the largest by {2}: {4}",
                        afterDiffer, streetBefore.Length, afterWorst, afterMean, same ? "within the noise floor" : "MORE than the noise floor"));
                    if (!same)
                    {
                        allPass = false;
                    }
                }
            }
            finally
            {
                // The counters, the report and the summary are written on the way out of the try,
                // whether it ends early or fails.
                File.WriteAllText(Path.Combine(dir, "counters.csv"), counters.ToString());
                string line = "[ShopShots] summary: " + (allPass ? "PASS" : "FAIL") + " (stills and shop-check.txt in " + dir + ")";
                report.AppendLine(line);
                File.WriteAllText(Path.Combine(dir, "shop-check.txt"), report.ToString());
                Debug.Log(line);
                wide.Dispose();
                mac.Dispose();
                square.Dispose();
                clip.Dispose();
                recDraw.Dispose();
                recSetPass.Dispose();
                recTris.Dispose();
            }
            // This is reached only when the coroutine finishes without an exception.
            Application.Quit();
        }

        /// <summary>
        /// Ten 15-character strings, indexed by digit value; Number reads each one as five rows of
        /// three bits, the first row at the top.
        /// </summary>
        private static readonly string[] Digits =
        {
            "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
            "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111",
        };

        /// <summary>
        /// Each pixel's difference is its largest r, g or b gap, and alpha is ignored: (10,20,30)
        /// against (12,25,30) gives 5. Only the shorter array's length is compared, and an empty
        /// pair gives a mean of 0.
        /// </summary>
        private static void Diff(Color32[] a, Color32[] b, out int differ, out int worst, out double mean)
        {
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

        /// <summary>
        /// The camera's view with each place boxed and numbered on the still.
        /// </summary>
        private IEnumerator PlacesMap(OffscreenCapture capture, string name, Vector3 eye, Vector3 aim, float fov,
            bool frontOnly = false)
        {
            // Focus is fixed at 30 m, replacing Place's.
            Place(eye, aim, fov);
            ShopLook.SetFocus(30f, fov);
            // The render waits for the end of the frame after the camera move.
            yield return null;
            yield return endOfFrame;
            Texture2D shot = capture.Render(cam, false);
            // The rectangle's edges must land where WorldToViewportPoint puts
            // the corners, so this view's own aspect is in the projection.
            float wantAspect = cam.aspect;
            cam.aspect = (float)capture.Width / capture.Height;
            int W = capture.Width, H = capture.Height;
            Color32[] px = shot.GetPixels32();
            for (int i = 0; i < shop.places.Length; i++)
            {
                ShopPlaceMark p = shop.places[i];
                // With frontOnly set, places whose centre lies before the floor's far z edge are
                // skipped.
                if (frontOnly && p.centre.z < shop.floorMax.y)
                {
                    continue;
                }
                Vector3 c = p.centre;
                // Half-extents, with each size taken as at least 3 cm so flat places still get a
                // box.
                Vector3 s = new Vector3(Mathf.Max(0.03f, p.size.x), Mathf.Max(0.03f, p.size.y), Mathf.Max(0.03f, p.size.z)) * 0.5f;
                float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
                bool behind = false;
                for (int k = 0; k < 8; k++)
                {
                    // The bits of k pick each corner's signs; k = 5, for example, gives +x, -y,
                    // +z.
                    Vector3 world = c + new Vector3((k & 1) != 0 ? s.x : -s.x, (k & 2) != 0 ? s.y : -s.y, (k & 4) != 0 ? s.z : -s.z);
                    Vector3 vp = cam.WorldToViewportPoint(world);
                    // If any corner is within 0.05 of the camera or behind it, the whole place is
                    // left out.
                    if (vp.z <= 0.05f)
                    {
                        behind = true;
                        break;
                    }
                    // Viewport coordinates times the capture size give pixels, with y up from the
                    // bottom, the same way GetPixels32 orders rows, so no flip is needed.
                    left = Mathf.Min(left, vp.x * W);
                    right = Mathf.Max(right, vp.x * W);
                    bottom = Mathf.Min(bottom, vp.y * H);
                    top = Mathf.Max(top, vp.y * H);
                }
                // A place is boxed only when its rectangle touches the frame.
                if (behind || right < 0f || top < 0f || left > W || bottom > H)
                {
                    continue;
                }
                Box(px, W, H, Mathf.RoundToInt(left), Mathf.RoundToInt(bottom), Mathf.RoundToInt(right), Mathf.RoundToInt(top));
                // The number sits at the box's top left, 4 pixels above the top edge.
                Number(px, W, H, i + 1, Mathf.RoundToInt(left), Mathf.RoundToInt(top) + 4);
            }
            // The camera's aspect is put back as soon as the projections are done.
            cam.aspect = wantAspect;
            Texture2D drawn = new Texture2D(W, H, TextureFormat.RGBA32, false);
            drawn.SetPixels32(px);
            drawn.Apply(false);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), drawn.EncodeToPNG());
            UnityEngine.Object.Destroy(drawn);
        }

        private static void Put(Color32[] px, int w, int h, int x, int y, Color32 c)
        {
            // Pixels off the frame are dropped, so boxes and numbers clip at its edges.
            if (x < 0 || y < 0 || x >= w || y >= h)
            {
                return;
            }
            px[y * w + x] = c;
        }

        private static void Box(Color32[] px, int w, int h, int x0, int y0, int x1, int y1)
        {
            Color32 yellow = new Color32(0xFF, 0xE5, 0x00, 0xFF);
            // The box is three pixels thick, drawn inward from its edges: with x0 = 10, columns
            // 10, 11 and 12 are filled.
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

        /// <summary>
        /// A number on a dark plate, from 3x5 digit bitmaps at five pixels a
        /// bit, the plate's lower left at x, y, moved onto the frame when it
        /// would leave it.
        /// </summary>
        private static void Number(Color32[] px, int w, int h, int n, int x, int y)
        {
            // Each digit is 20 pixels wide, so "12" gives a plate 45 by 35 pixels.
            string s = n.ToString(CultureInfo.InvariantCulture);
            // Twenty pixels a digit and a five-pixel margin.
            int width = s.Length * 4 * 5 + 5, height = 35;
            // A plate that would cross the top or right edge is shifted back inside; x is also
            // clamped at 0, while y is not clamped.
            if (y + height > h)
            {
                y -= (y + height) - h;
            }
            if (x + width > w)
            {
                x -= (x + width) - w;
            }
            x = Mathf.Max(0, x);
            Color32 ink = new Color32(0x0B, 0x0B, 0x0C, 0xFF);
            Color32 white = new Color32(0xFF, 0xFF, 0xFF, 0xFF);
            for (int y2 = 0; y2 < height; y2++)
            {
                for (int x2 = 0; x2 < width; x2++)
                {
                    Put(px, w, h, x + x2, y + y2, ink);
                }
            }
            for (int i = 0; i < s.Length; i++)
            {
                // The character minus '0' gives the digit's row in the table.
                string bits = Digits[s[i] - '0'];
                for (int r = 0; r < 5; r++) // top row: bits[0..2]
                {
                    for (int col = 0; col < 3; col++)
                    {
                        if (bits[r * 3 + col] == '1')
                        {
                            for (int sy = 0; sy < 5; sy++)
                            {
                                for (int sx = 0; sx < 5; sx++)
                                {
                                    // Each bit becomes a 5x5 block, and row r is drawn at (4 - r)
                                    // * 5 because pixel y grows upward. For the second digit,
                                    // column 2, row 0, the block starts 35 pixels right and 25 up
                                    // from the plate's corner.
                                    Put(px, w, h, x + 5 + i * 4 * 5 + col * 5 + sx, y + 5 + (4 - r) * 5 + sy, white);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the world position of the lowest baked vertex among the board's active skinned
        /// renderers, or the board root's position when none has a mesh.
        /// </summary>
        private Vector3 LowestBoardPoint()
        {
            Vector3 low = rig.BoardRoot.position;
            float min = float.MaxValue;
            Mesh baked = new Mesh();
            foreach (SkinnedMeshRenderer r in rig.BoardRoot.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (r.sharedMesh == null)
                {
                    continue;
                }
                // Baked with scale, so the matrix uses unit scale, as in Extents.
                r.BakeMesh(baked, true);
                Matrix4x4 l2w = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                foreach (Vector3 v in baked.vertices)
                {
                    Vector3 p = l2w.MultiplyPoint3x4(v);
                    if (p.y < min)
                    {
                        min = p.y;
                        low = p;
                    }
                }
            }
            UnityEngine.Object.Destroy(baked);
            return low;
        }

        /// <summary>
        /// Sets the fixed 55° street framing without touching focus, so the last focus set stays in
        /// effect.
        /// </summary>
        private void PlaceStreet(Vector3 eye, Vector3 aim)
        {
            cam.fieldOfView = 55f;
            cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
        }

        /// <summary>
        /// A still with the snow hidden, so the falling snow's looping
        /// animation is not in what is compared.
        /// </summary>
        private Color32[] StreetStill(OffscreenCapture capture, string name)
        {
            // The snow's enabled state is noted first, so it is put back as it was, even when it
            // was already off.
            Renderer snow = shop.snowfall != null ? shop.snowfall.GetComponent<Renderer>() : null;
            bool shown = snow != null && snow.enabled;
            if (snow != null)
            {
                snow.enabled = false;
            }
            Texture2D shot = capture.Render(cam, false);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), shot.EncodeToPNG());
            Color32[] pixels = shot.GetPixels32();
            if (snow != null)
            {
                snow.enabled = shown;
            }
            return pixels;
        }

        /// <summary>
        /// What the opening can change: ambient, reflection and fog, the sun,
        /// the key and rim lights, the interior, the window glow, the volume
        /// and the snow.
        /// </summary>
        private string Settings()
        {
            // Builds one line from the values ShopLook's Enter and Leave can change; a missing
            // light leaves its part out, and only string equality is compared.
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            sb.Append("ambient ").Append(RenderSettings.ambientMode).Append(' ')
                .Append(RenderSettings.ambientSkyColor.ToString("F4")).Append(' ')
                .Append(RenderSettings.ambientEquatorColor.ToString("F4")).Append(' ')
                .Append(RenderSettings.ambientGroundColor.ToString("F4"))
                .Append(" reflection ").Append(RenderSettings.reflectionIntensity.ToString("F4", inv))
                .Append(" fog ").Append(RenderSettings.fogDensity.ToString("F4", inv));
            if (shop.sun != null)
            {
                sb.Append(" sun ").Append(shop.sun.intensity.ToString("F4", inv)).Append(' ')
                    .Append(shop.sun.transform.rotation.eulerAngles.ToString("F2"));
            }
            if (shop.riderKey != null)
            {
                sb.Append(" key ").Append(shop.riderKey.intensity.ToString("F4", inv)).Append(' ')
                    .Append(shop.riderKey.color.ToString("F3")).Append(' ')
                    .Append(shop.riderKey.transform.rotation.eulerAngles.ToString("F2"));
            }
            if (shop.riderRim != null)
            {
                sb.Append(" rim ").Append(shop.riderRim.intensity.ToString("F4", inv)).Append(' ')
                    .Append(shop.riderRim.color.ToString("F3")).Append(' ')
                    .Append(shop.riderRim.transform.rotation.eulerAngles.ToString("F2"));
            }
            sb.Append(" interior ").Append(shop.interior != null && shop.interior.activeSelf)
                .Append(" glow ").Append(shop.windowBacking != null && shop.windowBacking.activeSelf);
            sb.Append(" volume ").Append(shop.volume != null && shop.volume.enabled)
                .Append(" snowing ").Append(shop.snowfall != null && shop.snowfall.isPlaying);
            return sb.ToString();
        }
    }
}
