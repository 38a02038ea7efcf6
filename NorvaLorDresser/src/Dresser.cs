/*
 * Runs a free-fly editing mode, started from the command line, for sticking PNG pictures onto
 * scene surfaces and saving where they went. Boot adds the component only when a flag is on the
 * command line. Start then waits, freezes the game, takes over a camera, gives collider-less
 * meshes colliders, loads placements.json and builds the on-screen interface before it sets Ready.
 * Each frame Update reads keys and mouse unless a scripted driver is attached, rescans the
 * pictures folder, moves a carried picture, saves once a short delay has passed, and refreshes the
 * ghost, the tint and the text. Most edits follow the same order: Remember pushes a JSON snapshot
 * of File onto the undo stack, the placement is changed, and Changed redraws the layer and
 * schedules the save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace NorvaLor.Dresser
{
    /// <summary>
    /// The Dresser: fly through the study, point at a wall or a building, and put pictures on it.
    /// It freezes time first, so the camera flies and nothing else does.
    /// </summary>
    public sealed class Dresser : MonoBehaviour
    {
        /// <summary>-dress opens the study and flies free: mouse to look, W A S D to move.</summary>
        public const string Flag = "-dress";
        /// <summary>
        /// Like -dress, these open the study, and Boot also marks the instance Scripted and adds a
        /// driver component for each one present.
        /// </summary>
        public const string DemoFlag = "-dressDemo";
        public const string ScoutFlag = "-dressScout";

        /// <summary>
        /// Set at the very start of Start, before the settling wait, and cleared in OnDestroy only
        /// if it still points at this instance.
        /// </summary>
        public static Dresser Instance { get; private set; }

        /// <summary>Any of the three flags opens the study.</summary>
        public static bool Wanted(string[] a) => Array.IndexOf(a, Flag) >= 0 || Array.IndexOf(a, DemoFlag) >= 0
            || Array.IndexOf(a, ScoutFlag) >= 0;

        /// <summary>
        /// Boot sets this from FolderFrom straight after AddComponent, before Start runs, so
        /// PicturesDir and FilePath are usable from Start onward.
        /// </summary>
        public string Folder { get; private set; }
        string PicturesDir => System.IO.Path.Combine(Folder, "pictures");
        string FilePath => System.IO.Path.Combine(Folder, "placements.json");

        public Camera Cam { get; private set; }
        public DressPictures Pictures { get; private set; }
        /// <summary>
        /// Load, Undo and Cancel replace the whole object rather than editing it, so a reference
        /// kept from earlier may no longer be the live one.
        /// </summary>
        public DressFile File { get; private set; } = new DressFile();
        public DressLayer Layer { get; private set; }
        /// <summary>
        /// JSON snapshots of File with the newest on top; Remember pushes them, Undo and Cancel pop
        /// them, and TrimUndo keeps the count bounded.
        /// </summary>
        readonly Stack<string> undo = new Stack<string>();
        /// <summary>
        /// The realtime second at which the next save is due; -1 means nothing is pending, and
        /// Update, OnDestroy and OnApplicationQuit only save when it is above zero.
        /// </summary>
        float saveAt = -1f;
        /// <summary>
        /// The File as JSON at the moment Carry started, used by Cancel to put the carried picture
        /// back; null when nothing is being carried.
        /// </summary>
        string carryFrom;

        // What is being worked on right now
        public int Current { get; private set; }     // picture on the strip
        /// <summary>
        /// Null when nothing is picked; Picked looks the id up in File each time, so an id whose
        /// placement was removed reads as nothing picked.
        /// </summary>
        public string PickedId { get; private set; } // a finished poster under the aim point
        public bool Carrying { get; private set; }   // a poster moving with the aim point
        public bool PosterSize { get; private set; } // new stickers are poster-sized
        /// <summary>
        /// Set last in Start; until then Update returns at once, because Cam, Pictures, Layer and
        /// the interface do not exist yet.
        /// </summary>
        public bool Ready { get; private set; }

        /// <summary>
        /// Night inserts these in this order, as one run, ahead of "film" in the active look
        /// passes.
        /// </summary>
        static readonly string[] NightPasses = { "night", "worklamp" };
        /// <summary>
        /// Cached property id shared by the ghost material and the tint property block.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        string said = "";
        string savedAt = "not yet";
        /// <summary>
        /// Toggled by H; Words shows or hides the whole keys box from it each frame.
        /// </summary>
        bool showKeys = true;
        /// <summary>
        /// Two parallel lists of nine entries built by Interface, frame i holding picture i; Strip
        /// does nothing while they are still empty.
        /// </summary>
        readonly List<RawImage> strip = new List<RawImage>();
        readonly List<Image> stripFrames = new List<Image>();

        /// <summary>
        /// Unity calls this once after the first scene loads; with none of the flags present it
        /// leaves the game untouched.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] a = Environment.GetCommandLineArgs();
            if (!Wanted(a)) return;
            var go = new GameObject("Dresser");
            var d = go.AddComponent<Dresser>();
            d.Folder = FolderFrom(a);
            // Scripted makes Update skip ReadKeys, so the added component drives the study instead
            // of the keyboard and mouse.
            if (Array.IndexOf(a, DemoFlag) >= 0) { d.Scripted = true; go.AddComponent<DressDemo>(); }
            if (Array.IndexOf(a, ScoutFlag) >= 0) { d.Scripted = true; go.AddComponent<DressScout>(); }
        }

        /// <summary>
        /// Picks the working folder: the argument after -dress when it is not itself a flag, else
        /// the argument after -dressFolder, else a fixed folder under the user's documents.
        /// </summary>
        public static string FolderFrom(string[] a)
        {
            // "-dress" takes the folder after it
            foreach (string flag in new[] { Flag, DemoFlag })
            {
                int i = Array.IndexOf(a, flag);
                // Example: "-dress /tmp/a" gives "/tmp/a", while "-dress -dressDay" falls through
                // because the next argument starts with a dash.
                if (flag == Flag && i >= 0 && i + 1 < a.Length && !a[i + 1].StartsWith("-", StringComparison.Ordinal)) return a[i + 1];
            }
            int j = Array.IndexOf(a, "-dressFolder");
            // The value after -dressFolder is taken as it stands, even if it starts with a dash.
            if (j >= 0 && j + 1 < a.Length) return a[j + 1];
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Documents", "what even matters dress");
        }

        /// <summary>
        /// Runs as a coroutine so it can wait; the wait is realtime because Freeze sets timeScale
        /// to 0 and scaled waits would not end.
        /// </summary>
        IEnumerator Start()
        {
            Instance = this;
            // let the first scene settle before anything is torn down
            yield return new WaitForSecondsRealtime(2.5f);

            // Creates the folder and its pictures subfolder on first use, so Pictures and Save
            // find them in place.
            System.IO.Directory.CreateDirectory(PicturesDir);
            // Freeze has to come before PickCamera and Surfaces, because it is what records the
            // rider that both of them read.
            Freeze();
            Cam = PickCamera();
            Sharp();
            // Colliders must exist before anything calls Aim, which only sees colliders.
            Surfaces();
            Pictures = new DressPictures(PicturesDir);
            // When the picture folder changes, the placed pictures are redrawn with the new
            // textures and the strip is refilled.
            Pictures.Changed += () => { Layer.Show(File); Strip(); };

            // Load replaces File, so Layer is built from the loaded placements rather than from
            // the empty default.
            Load();
            Layer = DressLayer.Make(File, Pictures.Get, true);
            // Must exist before Ready is set, because Tint writes into it from the first Update.
            block = new MaterialPropertyBlock();
            Interface();
            // the night looks are on by default and there to switch off
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-dressDay") < 0) Night(true);
            Ready = true;
            // Example log: "ready: folder /tmp/a, 12 pictures, 3 placed".
            Debug.Log("[Dresser] ready: folder " + Folder + ", " + Pictures.Names.Count + " pictures, " + File.placements.Count + " placed");
        }

        // -------- freeze ---------------------------------------------------

        void Freeze()
        {
            // Stops scaled time; everything the study does itself uses realtime clocks and
            // unscaled delta time so it keeps running.
            Time.timeScale = 0f;
            // the rider goes out of sight
            RunManager rm = RunManager.Instance;
            // Without a RunManager or rider, rider stays null and the camera starts from wherever
            // it already is.
            if (rm != null && rm.rider != null)
            {
                rider = rm.rider.transform;
                // Inactive children are hidden too, so they stay hidden if they are switched on
                // later.
                foreach (Renderer r in rm.rider.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }
            // and the HUD parts that would keep drawing over the study
            foreach (MonoBehaviour mb in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Components are matched by type name, so this needs no reference to those types;
                // any one whose name matches is turned off.
                string n = mb.GetType().Name;
                if (n == "Hud" || n == "StreetHudBinder" || n == "RiveHudLayer" || n == "TuningPanel") mb.enabled = false;
            }
        }

        /// <summary>
        /// Set only in Freeze; PickCamera starts from it, and Surfaces and Aim leave its children
        /// out.
        /// </summary>
        Transform rider;

        // -------- the sharp, still look -------------------------------------

        void Sharp()
        {
            // the dolly zoom and the motion blur bite while the camera is moving, and moving is the whole job here
            var go = new GameObject("DresserSharp");
            // the same switches are dropped from the look passes
            var live = new List<string>(NorvaLor.Look.LookPasses.Active);
            // The look passes are only rewritten when one of the two was actually there to remove.
            if (live.RemoveAll(k => k == "dof" || k == "speedcam") > 0) NorvaLor.Look.LookPasses.Set(live);
            var v = go.AddComponent<Volume>();
            v.isGlobal = true;
            // A global volume at this priority comes after lower-priority volumes, so its
            // overrides turn depth of field and motion blur off over the scene's own settings.
            v.priority = 10000f;
            v.weight = 1f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Each setting is added with all overrides on and then only the switch that matters is
            // set, turning depth of field off and blur intensity to zero.
            var dof = profile.Add<DepthOfField>(true); dof.mode.Override(DepthOfFieldMode.Off);
            var mb = profile.Add<MotionBlur>(true); mb.intensity.Override(0f);
            v.sharedProfile = profile;
        }

        // -------- the camera ------------------------------------------------

        Camera PickCamera()
        {
            RunManager rm = RunManager.Instance;
            // Prefers the run's camera rig, then the main camera, and only creates a new camera
            // when neither exists.
            Camera cam = rm != null && rm.cameraRig != null ? rm.cameraRig.GetComponent<Camera>() : null;
            if (cam == null) cam = Camera.main;
            if (cam == null) cam = new GameObject("DresserCamera").AddComponent<Camera>();
            // Scripts that move this camera are disabled by type name, so the only thing moving it
            // afterwards is Fly and Pose.
            foreach (MonoBehaviour mb in cam.GetComponents<MonoBehaviour>())
            {
                string n = mb.GetType().Name;
                if (n == "CameraRig" || n == "LocalCameraFraming" || n == "CameraTrace") mb.enabled = false;
            }
            // a frozen follower would put it back next time it thought about moving
            if (rm != null && rm.cameraRig != null) rm.cameraRig.enabled = false;
            // The start is 1.7 m above the rider, or above the camera's own spot when there is no
            // rider.
            Vector3 at = rider != null ? rider.position : cam.transform.position;
            cam.transform.position = at + Vector3.up * 1.7f;
            Vector3 f = rider != null ? rider.forward : cam.transform.forward;
            // Yaw comes from the horizontal direction of the forward vector; a forward of (1, 0,
            // 0) gives Atan2(1, 0) = 90 degrees, so the camera faces the same way with the pitch
            // levelled.
            Yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            Pitch = 0f;
            cam.transform.rotation = Quaternion.Euler(Pitch, Yaw, 0f);
            return cam;
        }

        // -------- things to stick pictures on --------------------------------

        void Surfaces()
        {
            // Only counts for the log line at the end.
            int had = 0, meshed = 0, boxed = 0, skipped = 0;
            foreach (MeshRenderer mr in FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Disabled renderers, the Ignore Raycast layer (2) and the rider's own parts get
                // no collider, so Aim cannot land on them.
                if (!mr.enabled || mr.gameObject.layer == 2 || (rider != null && mr.transform.IsChildOf(rider))) { skipped++; continue; }
                // Renderers that already have a collider are left alone and counted.
                if (mr.GetComponent<Collider>() != null) { had++; continue; }
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                Mesh m = mf != null ? mf.sharedMesh : null;
                if (m == null) { skipped++; continue; }
                var child = new GameObject("DressSurface");
                child.transform.SetParent(mr.transform, false);
                // The child takes the renderer's layer, so Aim's layer mask treats it the same way
                // as the renderer it stands for.
                child.layer = mr.gameObject.layer == 2 ? 0 : mr.gameObject.layer;
                // A MeshCollider needs readable mesh data; otherwise the mesh's local bounds give
                // a box in the same local space.
                if (m.isReadable)
                {
                    var mc = child.AddComponent<MeshCollider>();
                    mc.sharedMesh = m;
                    meshed++;
                }
                else if (mr.bounds.extents.magnitude < 150f)
                {
                    // a box does for an unreadable mesh; huge surfaces are not given a box at all
                    var bc = child.AddComponent<BoxCollider>();
                    bc.center = m.bounds.center;
                    bc.size = m.bounds.size;
                    boxed++;
                }
                else { Destroy(child); skipped++; }
            }
            // Moves the new colliders into the physics scene now, so raycasts in this very frame
            // already see them.
            Physics.SyncTransforms();
            Debug.Log("[Dresser] surfaces: " + had + " had colliders, " + meshed + " mesh colliders added, " + boxed + " boxes added, " + skipped + " skipped");
        }

        // -------- the file ---------------------------------------------------

        void Load()
        {
            // Starts empty, so a missing or unreadable file leaves an empty study rather than
            // stale placements.
            File = new DressFile();
            if (!System.IO.File.Exists(FilePath)) return;
            DressFile loaded = DressData.FromJson(System.IO.File.ReadAllText(FilePath));
            if (loaded == null)
            {
                // never overwrite a file that could not be read back: keep it beside the new one
                Say("placements.json could not be read: it was kept as placements.unreadable.json", 2.5f);
                // The copy overwrites any earlier unreadable copy; File stays empty, and the next
                // save writes over placements.json itself.
                System.IO.File.Copy(FilePath, FilePath.Replace(".json", ".unreadable.json"), true);
                return;
            }
            File = loaded;
        }

        /// <summary>
        /// Common tail of every edit: redraw, schedule a save, and show what happened.
        /// </summary>
        void Changed(string what)
        {
            Layer.Show(File);
            // Example: changes at 10.0 s and 10.2 s push saveAt to 10.6 s, so Update saves once at
            // 10.6.
            saveAt = Time.realtimeSinceStartup + 0.4f; // a fast run of changes saves once, shortly after the last
            Say(what, 2.5f);
        }

        // -------- undo ------------------------------------------------------

        void Remember()
        {
            // Call this before changing File, so the snapshot holds the state the change can be
            // undone back to.
            undo.Push(DressData.ToJson(File));
            if (undo.Count > 200) TrimUndo();
        }

        /// <summary>
        /// Keeps only the newest 150 of the snapshots and restores them in their old order.
        /// </summary>
        void TrimUndo()
        {
            // Enumerating a Stack goes from the top, so index 0 here is the newest snapshot.
            List<string> a = new List<string>(undo);
            // Example: at 201 entries this drops the 51 oldest, leaving 150.
            a.RemoveRange(150, a.Count - 150);
            // Reversed so the oldest kept snapshot is pushed first and the newest ends up on top
            // again.
            a.Reverse();
            undo.Clear();
            foreach (string s in a) undo.Push(s);
        }

        /// <summary>Save the placements to placements.json.</summary>
        public void Save()
        {
            try
            {
                // The previous file is copied to placements.json.bak first, so the last good save
                // survives a bad write.
                if (System.IO.File.Exists(FilePath)) System.IO.File.Copy(FilePath, FilePath + ".bak", true);
                System.IO.File.WriteAllText(FilePath, DressData.ToJson(File));
                savedAt = System.DateTime.Now.ToString("HH:mm:ss");
            }
            catch (Exception e) { Say("NOT SAVED: " + e.Message, 2.5f); }
            // Cleared whether the write worked or not, so the next attempt comes with the next
            // change or with Ctrl/Cmd+S.
            saveAt = -1f;
        }

        // -------- pointing ---------------------------------------------------

        /// <summary>Where the middle of the screen meets a wall or a building, or nothing.</summary>
        public bool Aim(out RaycastHit hit)
        {
            // The ray runs from the exact middle of the view, where the cross is drawn.
            hit = default;
            Ray ray = Cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // everything except the Ignore Raycast layer
            RaycastHit[] all = Physics.RaycastAll(ray, Reach, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool any = false;
            foreach (RaycastHit h in all)
            {
                // RaycastAll returns hits in no set order, so the loop keeps the nearest one that
                // is not the rider and is still visible.
                if (rider != null && h.collider.transform.IsChildOf(rider)) continue;
                if (!Visible(h.collider) || h.distance >= best) continue;
                best = h.distance;
                hit = h;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// A DressSurface collider stands in for its parent renderer, so visibility is read from
        /// the parent.
        /// </summary>
        static bool Visible(Collider c)
        {
            Transform t = c.transform;
            // Only the direct parent is checked, which is where Surfaces puts these children.
            if (t.name == "DressSurface" && t.parent != null) t = t.parent;
            Renderer r = t.GetComponent<Renderer>();
            return r != null && r.enabled;
        }

        /// <summary>
        /// Gives the owner's name for a DressSurface hit, so a placement records the visible object
        /// rather than the helper child.
        /// </summary>
        static string NameOf(Collider c)
        {
            Transform t = c.transform;
            if (t.name == "DressSurface" && t.parent != null) t = t.parent;
            return t.name;
        }

        // -------- the strip of pictures --------------------------------------

        public string CurrentPicture =>
            Pictures != null && Pictures.Names.Count > 0 ? Pictures.Names[Mathf.Clamp(Current, 0, Pictures.Names.Count - 1)] : null;

        /// <summary>
        /// Moves the strip by step and wraps around at both ends.
        /// </summary>
        public void Choose(int step)
        {
            if (Pictures.Names.Count == 0) return;
            // Example with 5 pictures: Current 0 and step -1 give (0 - 1 + 5) % 5 = 4, the last
            // one; taking step % count first keeps steps longer than the list in range.
            Current = (Current + step % Pictures.Names.Count + Pictures.Names.Count) % Pictures.Names.Count;
            Strip();
        }

        /// <summary>
        /// An unknown name leaves the choice as it was.
        /// </summary>
        public void ChooseName(string name)
        {
            int i = Pictures.Names.IndexOf(name);
            if (i < 0) return;
            Current = i;
            Strip();
        }

        /// <summary>
        /// Only affects placements made after this; pictures already on the wall keep their widths.
        /// </summary>
        public void ToggleSize()
        {
            PosterSize = !PosterSize;
            Say(PosterSize ? "POSTER SIZE" : "STICKER SIZE", 2.5f);
        }

        // -------- doing things to the picture under the aim point -------------

        /// <summary>Put the current picture where the screen is pointed.</summary>
        public void Place()
        {
            // Clicking while carrying sets the carried picture down instead of sticking a new one.
            if (Carrying) { Drop(); return; }
            string picture = CurrentPicture;
            if (picture == null) { Say("NO PICTURES YET: drop PNG files into " + PicturesDir, 2.5f); return; }
            if (!Aim(out RaycastHit hit)) { Say("NOTHING THERE TO STICK IT ON", 2.5f); return; }
            // Snapshot before the change, so CMD+Z removes the picture again.
            Remember();
            var p = new DressPlacement
            {
                picture = picture,
                position = hit.point,
                normal = hit.normal,
                width = PosterSize ? PosterWidth : StickerWidth,
                on = NameOf(hit.collider),
            };
            // The layer comes from DressData.TopLayer, given the placements already there, the hit
            // point and the new width.
            p.layer = DressData.TopLayer(File.placements, hit.point, p.width);
            DressData.Tidy(p);
            File.placements.Add(p);
            // The new picture becomes the picked one, so scroll, Z, X and the arrows act on it
            // straight away.
            PickedId = p.id;
            Changed("STUCK " + picture + " ON " + p.on.ToUpperInvariant());
        }

        /// <summary>Pick up (or put down) the finished picture under the aim point.</summary>
        public void Pick()
        {
            // Right click while carrying cancels the move rather than picking another picture.
            if (Carrying) { Cancel(); return; }
            Ray ray = Cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            string best = null;
            float bestAt = float.MaxValue;
            // Only layer 2 is searched, the one Aim leaves out, with trigger colliders included; a
            // hit only counts when Layer maps it to an id still present in File.
            foreach (RaycastHit h in Physics.RaycastAll(ray, Reach, 1 << 2, QueryTriggerInteraction.Collide))
            {
                string id = Layer.IdOf(h.collider.gameObject);
                var p = id != null ? File.placements.Find(x => x.id == id) : null;
                if (p == null) continue;
                float d = h.distance - p.layer * 0.01f; // of two posters in one spot, the one on top is under the cursor
                // Example: two posters both hit at 3.00 m, on layers 0 and 2, score 3.00 and 2.98,
                // so the layer-2 one is picked.
                if (d >= bestAt) continue;
                bestAt = d;
                best = id;
            }
            // A right click that hits no picture clears the pick.
            PickedId = best;
            Say(best != null ? "PICKED " + Picked.picture : "LET GO", 2.5f);
        }

        /// <summary>
        /// Looked up on each use, so after an undo or removal it reads null when the placement is
        /// gone.
        /// </summary>
        DressPlacement Picked => PickedId == null ? null : File.placements.Find(p => p.id == PickedId);

        public void Scale(float by)
        {
            DressPlacement p = Picked;
            if (p == null) return;
            Remember();
            // Example: a 0.25 m sticker scaled by 1.15 becomes 0.2875 m; widths stay between 0.03
            // m and 12 m whatever the factor.
            p.width = Mathf.Clamp(p.width * by, 0.03f, 12f);
            Changed((by > 1f ? "BIGGER " : "SMALLER ") + p.width.ToString("0.00") + " M WIDE");
        }

        public void Turn(float degrees)
        {
            DressPlacement p = Picked;
            if (p == null) return;
            Remember();
            // Example: 350 + 15 wraps to 5 degrees, so spin stays in [0, 360).
            p.spin = Mathf.Repeat(p.spin + degrees, 360f);
            Changed("TURNED " + Mathf.RoundToInt(p.spin) + "°");
        }

        public void Nudge(Vector2 by)
        {
            DressPlacement p = Picked;
            if (p == null) return;
            // Read before Remember, so the nudge moves along the picture's own plane as it is
            // turned, not along world axes.
            Quaternion rot = DressData.Rotation(p);
            Remember();
            // by.x is applied along the negative local x axis and by.y along local y; ReadKeys
            // sends 0.02 m steps, or 0.005 m with shift.
            p.position += rot * new Vector3(-by.x, by.y, 0f);
            Changed("NUDGED");
        }

        public void Restack(int step)
        {
            DressPlacement p = Picked;
            if (p == null) return;
            Remember();
            // Going on top asks TopLayer with this picture left out of the list.
            if (step > 0)
                p.layer = DressData.TopLayer(File.placements.FindAll(x => x != p), p.position, p.width);
            else
            {
                // Going underneath lifts every other picture whose centre is within one width of
                // this one by a layer and puts this one at 0; example: width 0.9 m, a neighbour
                // 0.5 m away moves up, one 1.0 m away does not.
                foreach (var other in File.placements)
                    if (other != p && (other.position - p.position).sqrMagnitude <= p.width * p.width) other.layer++;
                p.layer = 0;
            }
            Changed(step > 0 ? "ON TOP" : "UNDERNEATH");
        }

        public void Peel()
        {
            DressPlacement p = Picked;
            if (p == null) { Say("PICK ONE FIRST (RIGHT CLICK ON IT)", 2.5f); return; }
            // Snapshot first, so an undo puts the peeled picture back.
            Remember();
            File.placements.Remove(p);
            PickedId = null;
            Carrying = false;
            Changed("PEELED OFF");
        }

        public void Carry()
        {
            if (Picked == null) { Say("PICK ONE FIRST (RIGHT CLICK ON IT)", 2.5f); return; }
            Remember();
            // Taken after Remember, so it holds the same state as the snapshot just pushed; while
            // carrying, Update moves the placement each frame.
            carryFrom = DressData.ToJson(File); // so pressing away while carrying puts it back as it was
            Carrying = true;
            Say("CARRYING: CLICK TO PUT IT DOWN", 2.5f);
        }

        void Drop()
        {
            // Dropping keeps the snapshot Carry pushed, so one undo returns the picture to where
            // it was picked up.
            Carrying = false;
            Changed("PUT DOWN");
        }

        void Cancel()
        {
            Carrying = false;
            if (carryFrom != null)
            {
                // Restores the layout from before the carry and throws away all the moves made
                // since.
                File = DressData.FromJson(carryFrom);
                // Popped so the cancelled carry leaves no extra step to go back through.
                undo.Pop(); // the pick-up step left one on the undo stack
            }
            carryFrom = null;
            Layer.Show(File);
            Say("PUT BACK", 2.5f);
        }

        // -------- going back a step ----------------------------------------

        public void Undo()
        {
            // Carrying is stopped before File is replaced, so Update does not keep moving the
            // restored copy.
            if (undo.Count == 0) { Say("NOTHING TO GO BACK TO", 2.5f); return; }
            Carrying = false;
            File = DressData.FromJson(undo.Pop());
            // Keeps the pick only when its id still exists in the restored layout.
            if (Picked == null) PickedId = null;
            Changed("WENT BACK ONE");
        }

        // -------- night looks in the study, or not ----------------------------

        public void Night(bool on)
        {
            // Both night passes are removed first, so turning them on twice never adds them twice.
            var live = new List<string>(NorvaLor.Look.LookPasses.Active);
            foreach (string k in NightPasses) live.Remove(k);
            if (on)
            {
                int at = live.IndexOf("film"); // before the grain, as in the list
                // Example: active [bloom, film] becomes [bloom, night, worklamp, film]; with no
                // film they go at the end.
                live.InsertRange(at < 0 ? live.Count : at, NightPasses);
            }
            NorvaLor.Look.LookPasses.Set(live);
            Say(on ? "NIGHT LOOKS ON" : "NIGHT LOOKS OFF", 2.5f);
        }

        /// <summary>
        /// Only the "night" entry is checked to decide the state.
        /// </summary>
        public bool IsNight => new List<string>(NorvaLor.Look.LookPasses.Active).Contains("night");

        public void Say(string s, float seconds = 2.5f)
        {
            // The message stays on screen until saidUntil; Words clears it after that.
            said = s;
            saidUntil = Time.realtimeSinceStartup + seconds;
            Debug.Log("[Dresser] " + s);
        }
        float saidUntil;

        // -------- the camera ------------------------------------------------

        public float Yaw;   // degrees, around up
        /// <summary>
        /// Clamped to ±89 degrees by Fly so the view never flips over the top.
        /// </summary>
        public float Pitch; // degrees, across
        /// <summary>
        /// Longest reach in metres for Aim and Pick; nothing further away can be stuck on or
        /// picked.
        /// </summary>
        const float Reach = 80f;
        /// <summary>
        /// Example: holding W with shift for half a second moves 14 × 0.5 = 7 m.
        /// </summary>
        const float MoveSpeed = 4f;    // metres a second, with W A S D
        const float FastSpeed = 14f;   // with shift
        /// <summary>
        /// Example: a 100-pixel mouse move turns 12 degrees.
        /// </summary>
        const float MouseDegrees = 0.12f; // per pixel, while the mouse is captured
        /// <summary>
        /// Widths in metres for new pictures; the ghost uses the same two values so it shows the
        /// size a click would place.
        /// </summary>
        const float StickerWidth = 0.25f;
        const float PosterWidth = 0.9f;
        /// <summary>
        /// True while the mouse is captured; only then does the mouse look, place, pick or scroll.
        /// </summary>
        bool mouseHeld;

        /// <summary>Move and turn by hand.</summary>
        public void Fly(Vector3 move, Vector2 lookDegrees)
        {
            // Mouse right adds to Yaw, and mouse up lowers Pitch, which in Unity's Euler angles
            // tilts the view up.
            Yaw += lookDegrees.x;
            Pitch = Mathf.Clamp(Pitch - lookDegrees.y, -89f, 89f);
            Quaternion rot = Quaternion.Euler(Pitch, Yaw, 0f);
            // Forward and sideways moves follow the full view direction, pitch included, while E
            // and Q move straight up and down in the world.
            Cam.transform.SetPositionAndRotation(
                Cam.transform.position + rot * new Vector3(move.x, 0f, move.z) + Vector3.up * move.y, rot);
        }

        /// <summary>Put the camera straight where a scenario wants it to start.</summary>
        public void Pose(Vector3 at, float yaw, float pitch)
        {
            // Yaw and Pitch are stored too, so the next Fly call turns from this pose rather than
            // jumping back.
            Yaw = yaw;
            Pitch = pitch;
            Cam.transform.SetPositionAndRotation(at, Quaternion.Euler(pitch, yaw, 0f));
        }

        /// <summary>
        /// Set by Boot for the demo and scout flags; Update then skips ReadKeys.
        /// </summary>
        public bool Scripted;

        // -------- keys and mouse --------------------------------------------

        void Update()
        {
            // Nothing runs until Start has finished setting up.
            if (!Ready) return;
            if (!Scripted) ReadKeys();
            // Rescans the folder at most every 2 realtime seconds, so new PNG files appear without
            // a restart.
            if (Time.realtimeSinceStartup >= nextScan) { nextScan = Time.realtimeSinceStartup + 2f; Pictures.Scan(); }
            // A carried picture follows the aim point and takes the hit surface's normal and name;
            // when the aim hits nothing it stays where it last was.
            if (Carrying && Picked != null && Aim(out RaycastHit h))
            {
                DressPlacement p = Picked;
                p.position = h.point;
                p.normal = h.normal;
                p.on = NameOf(h.collider);
                Layer.Show(File);
            }
            // Saves once the delay set by Changed has passed.
            if (saveAt > 0f && Time.realtimeSinceStartup >= saveAt) Save();
            Words();
            // After the first failure only that one exception is logged, the ghost is hidden and
            // Ghosted stops drawing it, while Tint is still tried each frame.
            try { Ghost(); Tint(); }
            catch (Exception e)
            {
                if (!ghostFailed) Debug.LogException(e);
                ghostFailed = true;
                if (ghost != null) ghost.SetActive(false);
            }
        }

        void ReadKeys()
        {
            Keyboard k = Keyboard.current;
            Mouse m = Mouse.current;
            // Without a keyboard nothing is read at all, the mouse included.
            if (k == null) return;
            bool focused = Application.isFocused;

            // Esc gives the mouse back whenever it has it; the next click takes it again
            if (k.escapeKey.wasPressedThisFrame)
            {
                // Escape also lets go of the picked picture, but not one being carried.
                mouseHeld = false;
                if (PickedId != null && !Carrying) PickedId = null;
            }
            // Only a click while the window has focus takes the mouse back.
            if (m != null && focused && !mouseHeld && m.leftButton.wasPressedThisFrame)
            {
                // first click only takes the mouse back: it does not stick anything to the wall
                mouseHeld = true;
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                // Returning here keeps this click from also reaching Place further down.
                return;
            }
            if (!mouseHeld)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }

            // Unscaled time, because the game clock is frozen at timeScale 0.
            float dt = Time.unscaledDeltaTime;
            bool fast = k.leftShiftKey.isPressed || k.rightShiftKey.isPressed;
            // with ⌘/ctrl held the letters are shortcuts (⌘Z goes back, ⌘S saves), not flying
            bool cut = k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed
                    || k.leftCommandKey.isPressed || k.rightCommandKey.isPressed;
            // With Ctrl or CMD held no flying keys are read, so CMD+S saves and does not move the
            // camera backwards.
            Vector3 move = Vector3.zero;
            if (!cut)
            {
                if (k.wKey.isPressed) move.z += 1;
                if (k.sKey.isPressed) move.z -= 1;
                if (k.dKey.isPressed) move.x += 1;
                if (k.aKey.isPressed) move.x -= 1;
                if (k.eKey.isPressed) move.y += 1;
                if (k.qKey.isPressed) move.y -= 1;
            }
            // Without the captured mouse the camera does not turn, but W A S D still fly.
            Vector2 look = mouseHeld && m != null ? m.delta.ReadValue() * MouseDegrees : Vector2.zero;
            Fly(move * (fast ? FastSpeed : MoveSpeed) * dt, look);

            if (mouseHeld && m != null)
            {
                // Left click places a picture, or sets a carried one down; right click picks, or
                // cancels a carry.
                if (m.leftButton.wasPressedThisFrame) Place();
                if (m.rightButton.wasPressedThisFrame) Pick();
                float scroll = m.scroll.ReadValue().y;
                if (scroll != 0f)
                {
                    // Scroll resizes by 8% when something is picked; otherwise it moves along the
                    // strip.
                    if (PickedId != null) Scale(scroll > 0 ? 1.08f : 1f / 1.08f);
                    else Choose(scroll > 0 ? -1 : 1); // scroll back goes to the earlier picture
                }
            }

            // Undo and save are the only shortcuts; the return below stops Z and S from also
            // turning and flying.
            if (cut && k.zKey.wasPressedThisFrame) Undo();
            if (cut && k.sKey.wasPressedThisFrame) { Save(); Say("SAVED", 2.5f); }
            if (cut) return;

            if (k.periodKey.wasPressedThisFrame || k.tabKey.wasPressedThisFrame) Choose(1);
            if (k.commaKey.wasPressedThisFrame) Choose(-1);
            if (k.equalsKey.wasPressedThisFrame || k.numpadPlusKey.wasPressedThisFrame) Scale(1.15f);
            if (k.minusKey.wasPressedThisFrame || k.numpadMinusKey.wasPressedThisFrame) Scale(1f / 1.15f);
            // Z and X turn by 15 degrees, or by 1 with shift; all these keys act only on a picked
            // picture.
            if (k.zKey.wasPressedThisFrame) Turn(fast ? -1f : -15f);
            if (k.xKey.wasPressedThisFrame) Turn(fast ? 1f : 15f);
            float step = fast ? 0.005f : 0.02f;
            if (k.leftArrowKey.wasPressedThisFrame) Nudge(new Vector2(-step, 0));
            if (k.rightArrowKey.wasPressedThisFrame) Nudge(new Vector2(step, 0));
            if (k.upArrowKey.wasPressedThisFrame) Nudge(new Vector2(0, step));
            if (k.downArrowKey.wasPressedThisFrame) Nudge(new Vector2(0, -step));
            // R and F restack, G starts carrying, Backspace or Delete peels, and each says so when
            // nothing is picked.
            if (k.rKey.wasPressedThisFrame) Restack(1);
            if (k.fKey.wasPressedThisFrame) Restack(-1);
            if (k.gKey.wasPressedThisFrame) Carry();
            if (k.backspaceKey.wasPressedThisFrame || k.deleteKey.wasPressedThisFrame) Peel();
            if (k.tKey.wasPressedThisFrame) ToggleSize();
            if (k.nKey.wasPressedThisFrame) Night(!IsNight);
            if (k.hKey.wasPressedThisFrame) showKeys = !showKeys;
        }
        /// <summary>
        /// Set on the first exception from Ghost or Tint and never cleared, so the ghost stays
        /// hidden for the rest of the session.
        /// </summary>
        bool ghostFailed;
        /// <summary>
        /// Realtime second of the next folder rescan; starting at 0 makes the first Update scan at
        /// once.
        /// </summary>
        float nextScan;

        // -------- what shows where the aim point is ---------------------------

        GameObject ghost;    // the picture where it would go, faint and pulsing
        /// <summary>
        /// One material created once and reused for every frame of the ghost.
        /// </summary>
        Material ghostMat;
        /// <summary>
        /// One shared block, created in Start; Tint fills it for the picked picture and clears it
        /// on all the others.
        /// </summary>
        MaterialPropertyBlock block;

        /// <summary>
        /// Shows the ghost only when not carrying, a current picture has a texture and the aim
        /// point hits something; otherwise it is hidden.
        /// </summary>
        void Ghost()
        {
            string picture = CurrentPicture;
            Texture2D tex = Pictures.Get(picture);
            bool showGhost = !Carrying && tex != null && Aim(out RaycastHit h) && Ghosted(h, tex);
            if (ghost != null) ghost.SetActive(showGhost);
        }

        bool Ghosted(RaycastHit h, Texture2D tex)
        {
            if (ghostFailed) return false;
            if (ghost == null)
            {
                // The ghost is created lazily on the first frame there is something to show.
                ghost = GameObject.CreatePrimitive(PrimitiveType.Quad);
                ghost.name = "DressGhost";
                // Removed at once, so Aim's ray does not land on the ghost that sits on the aim
                // point.
                UnityEngine.Object.DestroyImmediate(ghost.GetComponent<Collider>());
                // Alpha clip at 0.5 cuts away see-through parts of the PNG instead of blending
                // them.
                ghostMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                ghostMat.SetFloat("_Smoothness", 0f);
                ghostMat.SetFloat("_Metallic", 0f);
                ghostMat.SetFloat("_AlphaClip", 1f);
                ghostMat.SetFloat("_Cutoff", 0.5f);
                ghostMat.EnableKeyword("_ALPHATEST_ON");
                ghost.GetComponent<MeshRenderer>().sharedMaterial = ghostMat;
                ghost.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            }
            // Brightness swings between 0.30 and 0.60, so the ghost stays darker than the placed
            // pictures.
            float pulse = 0.45f + 0.15f * Mathf.Sin(Time.realtimeSinceStartup * 5f);
            ghostMat.SetTexture("_BaseMap", tex); // its own material: the placed ones keep theirs
            ghostMat.SetColor(BaseColor, new Color(pulse * 0.8f, pulse * 0.9f, pulse, 1f));
            // A throwaway placement with the current sticker or poster width, so the ghost is
            // positioned and sized by the same DressData calls as a real placement.
            var ghostAt = new DressPlacement { position = h.point, normal = h.normal, width = PosterSize ? PosterWidth : StickerWidth, layer = 40 };
            ghost.transform.SetPositionAndRotation(DressData.Position(ghostAt), DressData.Rotation(ghostAt));
            // Scale is worked out from the texture's pixel width and height.
            ghost.transform.localScale = DressData.Scale(ghostAt, tex.width, tex.height);
            return true;
        }

        /// <summary>The picture you picked up shows which one it is: it pulses yellow.</summary>
        void Tint()
        {
            // Runs over every placement each frame, so a picture that stops being picked gets its
            // block cleared on the next frame.
            foreach (DressPlacement p in File.placements)
            {
                GameObject q = Layer.QuadOf(p.id);
                if (q == null) continue;
                var r = q.GetComponent<MeshRenderer>();
                // Only the picked quad gets the block; every other one has its block set to null
                // and goes back to its plain material colour.
                if (p.id == PickedId)
                {
                    // pulse runs from 0 to 1, so the colour moves between 35% and 70% of the way
                    // from white to yellow.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * 6f);
                    block.SetColor(BaseColor, Color.Lerp(Color.white, new Color(1f, 0.85f, 0.35f), 0.35f + 0.35f * pulse));
                    r.SetPropertyBlock(block);
                }
                else r.SetPropertyBlock(null);
            }
        }

        // -------- the words on screen ----------------------------------------

        /// <summary>
        /// The useful keys, in the words the legacy UI font prints properly.
        /// CMD plays the part Ctrl does on Windows.
        /// </summary>
        public const string KeysText =
            "<b>FLY</b>   W A S D,  up E,  down Q,  faster SHIFT\n" +
            "<b>LOOK</b>   the mouse  (ESC lets go of it, click to fly again)\n" +
            "<b>CHOOSE A PICTURE</b>   scroll,  or the  ,  and  .  keys\n" +
            "<b>STICK IT</b>   left click   (T: sticker or poster size)\n" +
            "<b>PICK ONE UP</b>   right click on it\n" +
            "    <b>bigger / smaller</b>   scroll,  or  +  −\n" +
            "    <b>turn</b>   Z  X   (with SHIFT: a little)\n" +
            "    <b>move it</b>   G, aim, click   ·   <b>nudge</b>  arrows\n" +
            "    <b>on top / underneath</b>   R  /  F\n" +
            "    <b>peel it off</b>   BACKSPACE\n" +
            "<b>GO BACK</b>   CMD+Z   ·   <b>SAVE</b>   it saves itself (CMD+S)\n" +
            "<b>NIGHT LOOKS ON / OFF</b>   N   ·   <b>HIDE THESE KEYS</b>   H";

        /// <summary>
        /// Built once in Interface; Words and Strip write into these every time they run.
        /// </summary>
        Canvas canvas;
        Text status, keys, cross, flash, stripName;

        /// <summary>
        /// Builds the overlay: cross, status, flash message, keys box and the nine-slot strip with
        /// its name line.
        /// </summary>
        void Interface()
        {
            var go = new GameObject("DresserScreen");
            canvas = go.AddComponent<Canvas>();
            // A camera-space canvas just beyond the near clip plane draws in front of the scene.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Cam;
            canvas.planeDistance = Cam.nearClipPlane + 0.02f;
            canvas.sortingOrder = 500;
            var scale = go.AddComponent<CanvasScaler>();
            // Matching by height against 1080 keeps the layout at the same share of the screen
            // height on any resolution.
            scale.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scale.referenceResolution = new Vector2(1920, 1080);
            scale.matchWidthOrHeight = 1f;

            // The built-in legacy font, so the interface needs no font asset of its own.
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            cross = Label(go.transform, font, 44, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Reach, Reach));
            cross.text = "+";

            status = Label(go.transform, font, 22, TextAnchor.UpperLeft, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(28, -24), new Vector2(1100, 140));
            flash = Label(go.transform, font, 30, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -90), new Vector2(1400, 60));
            flash.color = new Color(1f, 0.9f, 0.3f);

            // the keys, with a background so they read against any wall they cross
            GameObject keysBox = new GameObject("Keys", typeof(RectTransform), typeof(Image));
            keysBox.transform.SetParent(go.transform, false);
            RectTransform kr = (RectTransform)keysBox.transform;
            kr.pivot = kr.anchorMin = kr.anchorMax = new Vector2(0f, 0f);
            kr.anchoredPosition = new Vector2(24, 24);
            kr.sizeDelta = new Vector2(560, 470);
            keysBox.GetComponent<Image>().color = new Color(0, 0, 0, 0.55f);
            // The keys text sits inside the dark box so that hiding the box also hides the text.
            keys = Label(keysBox.transform, font, 21, TextAnchor.UpperLeft, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(18, -14), new Vector2(530, 450));
            keys.supportRichText = true;
            keys.text = KeysText;

            // the strip of pictures: four either side of the one in the middle
            for (int i = 0; i < 9; i++)
            {
                // Nine frames along the bottom of the screen; slot 4 is the current picture, with
                // four before and four after it.
                GameObject f = new GameObject("Frame" + i, typeof(RectTransform), typeof(Image));
                f.transform.SetParent(go.transform, false);
                RectTransform fr = (RectTransform)f.transform;
                fr.pivot = fr.anchorMin = fr.anchorMax = new Vector2(0.5f, 0f);
                fr.sizeDelta = new Vector2(112, 112);
                // Example: slot 0 sits at x = 250 − 4 × 122 = −238 and slot 8 at 738 from the
                // bottom centre, 122 units apart for 112-unit frames.
                fr.anchoredPosition = new Vector2(250 + (i - 4) * 122, 28);
                var frame = f.GetComponent<Image>();
                frame.color = new Color(0, 0, 0, 0.55f);
                stripFrames.Add(frame);
                GameObject p = new GameObject("Picture" + i, typeof(RectTransform), typeof(RawImage));
                p.transform.SetParent(f.transform, false);
                RectTransform pr = (RectTransform)p.transform;
                pr.anchorMin = Vector2.zero;
                pr.anchorMax = Vector2.one;
                pr.offsetMin = new Vector2(8, 8);
                pr.offsetMax = new Vector2(-8, -8);
                // The picture fills the frame minus an 8-unit border until Strip sizes it to its
                // texture.
                strip.Add(p.GetComponent<RawImage>());
            }
            // The name line sits above the strip, centred on the same x of 250 as the middle
            // frame.
            stripName = Label(go.transform, font, 20, TextAnchor.LowerCenter, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(250, 148), new Vector2(1000, 30));
            Strip();
        }

        /// <summary>
        /// Makes one white text with a drop shadow; raycastTarget is off so the texts never catch
        /// UI clicks.
        /// </summary>
        static Text Label(Transform parent, Font font, int size, TextAnchor anchor,
            Vector2 anchorMin, Vector2 pivot, Vector2 pos, Vector2 box)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text), typeof(Shadow));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = anchorMin;
            rt.pivot = pivot;
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            Text t = go.GetComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = Color.white;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            go.GetComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.8f);
            go.GetComponent<Shadow>().effectDistance = new Vector2(2, -2);
            return t;
        }

        /// <summary>
        /// Fills the nine slots around Current and marks the middle one.
        /// </summary>
        void Strip()
        {
            if (strip.Count == 0 || Pictures == null) return;
            int n = Pictures.Names.Count;
            for (int i = 0; i < strip.Count; i++)
            {
                // Example: with Current 0, slots 0 to 3 fall before the list and show empty; with
                // Current 10 and 12 pictures, slots 7 and 8 fall past the end.
                int at = Current + i - 4;
                bool has = n > 0 && at >= 0 && at < n;
                strip[i].texture = has ? Pictures.Get(Pictures.Names[at]) : null;
                // A name whose texture is missing keeps its frame but shows no picture.
                strip[i].enabled = has && strip[i].texture != null;
                stripFrames[i].enabled = has;
                if (has && strip[i].texture != null)
                {
                    // natural proportions, fitted inside the frame
                    float aspect = (float)strip[i].texture.width / strip[i].texture.height;
                    RectTransform pr = strip[i].rectTransform;
                    pr.anchorMin = pr.anchorMax = pr.pivot = new Vector2(0.5f, 0.5f);
                    pr.anchoredPosition = Vector2.zero;
                    // Example: a 200 × 100 picture has aspect 2 and gets 96 × 48; a 100 × 200 one
                    // gets 48 × 96.
                    pr.sizeDelta = aspect >= 1f ? new Vector2(96, 96 / aspect) : new Vector2(96 * aspect, 96);
                }
                // The middle frame is drawn yellow to mark the current picture.
                stripFrames[i].color = i == 4 ? new Color(1f, 0.85f, 0.2f, 0.95f) : new Color(0, 0, 0, 0.55f);
            }
            // With no pictures the name line says where to put them.
            stripName.text = n == 0 ? "no pictures yet: drop PNG files into  " + PicturesDir : CurrentPicture;
        }

        /// <summary>
        /// Runs every frame, so the counts, the save time and the picked details always match File.
        /// </summary>
        void Words()
        {
            if (status == null) return;
            DressPlacement p = Picked;
            status.text =
                "<b>THE DRESSER</b>   " + File.placements.Count + " on the street   ·   " +
                "saved " + savedAt + "   ·   " + (PosterSize ? "poster size" : "sticker size") + "\n" +
                (p != null
                    ? "picked: " + p.picture + "  " + p.width.ToString("0.00") + " m wide, turned " + Mathf.RoundToInt(p.spin) + "°, layer " + p.layer + (Carrying ? "  (carrying)" : "")
                    : "pictures from  " + PicturesDir);
            status.supportRichText = true;
            // The flash clears itself once saidUntil has passed, with no timer of its own.
            flash.text = Time.realtimeSinceStartup < saidUntil ? said : "";
            // The keys text's parent is the dark box, so the whole box shows or hides.
            keys.transform.parent.gameObject.SetActive(showKeys);
            // The cross turns yellow while carrying.
            cross.color = Carrying ? new Color(1f, 0.85f, 0.2f) : Color.white;
        }

        void OnDestroy()
        {
            // Writes a pending save when the component goes away, so edits inside the 0.4-second
            // delay are kept.
            if (saveAt > 0f) Save();
            if (Instance == this) Instance = null;
        }

        void OnApplicationQuit()
        {
            // Quitting can arrive while a save is still waiting on its delay, so a pending one is
            // written here too.
            if (saveAt > 0f) Save(); // ⌘Q inside the save delay still keeps what was placed
        }
    }
}
