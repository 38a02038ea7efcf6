/*
 * Switches the active scene between its built-in course and a place prefab loaded from
 * Resources/Places, picked from the command line at scene load or by a call to Enter. Enter first
 * undoes any earlier place through Leave. It then hides matching home objects, spawns the prefab,
 * applies night or day, lends window id maps, swaps lighting and camera reach, moves the run's
 * spawn and par, and hands the new rail set to the rail motor. The static fields keep what Enter
 * changed so that Leave can put it back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NorvaLor.Places
{
    /// <summary>
    /// Swaps the built-in course for a place prefab from Resources/Places — chosen on the command
    /// line with <see cref="Flag"/> or through <see cref="Enter"/> — and puts the course back on
    /// <see cref="Leave"/>.
    /// </summary>
    public static class PlaceBoot
    {
        /// <summary>
        /// Matched exactly and case-sensitively against whole arguments; the place id is the
        /// argument right after it.
        /// </summary>
        public const string Flag = "-course";
        /// <summary>
        /// Canonical id of the home course; entering it, or an empty id, means Leave rather than
        /// loading a prefab.
        /// </summary>
        public const string Gough = "gough";

        /// <summary>
        /// A scene root is hidden on Enter only if it is active and its name appears here exactly.
        /// </summary>
        public static readonly string[] GoughRoots = new string[0];
        /// <summary>
        /// Keys are looked up after Canonical trims and lower-cases the input, so only lower-case
        /// keys can ever match.
        /// </summary>
        public static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>();

        /// <summary>
        /// Shader global set to 1 at night and 0 by day; Leave sets it back to 0.
        /// </summary>
        static readonly int PeaksNightId;
        /// <summary>
        /// The spawned place; null while the home course is showing, which makes Leave do nothing.
        /// </summary>
        static GameObject instance;
        /// <summary>
        /// Everything Enter switched off, home roots and PlaceInfo.hide targets alike; Leave
        /// reactivates and clears it.
        /// </summary>
        static readonly List<GameObject> hidden = new List<GameObject>();
        /// <summary>
        /// Home spawn pose and par time, captured in Enter after its call to Leave, so they hold
        /// home values and not an earlier place's.
        /// </summary>
        static Vector3 goughSpawnPos;
        static Quaternion goughSpawnRot;
        static float goughPar;
        /// <summary>
        /// Material properties that BorrowWindows reads and writes.
        /// </summary>
        static readonly int PanesMap;
        static readonly int PaneIdMap;
        /// <summary>
        /// Home lighting tuning as JSON, saved by PutLook before the overwrite; null when there is
        /// nothing to restore.
        /// </summary>
        static string goughLook;
        /// <summary>
        /// Cameras whose far clip PutLook raised, each paired with the value it had before.
        /// </summary>
        static readonly List<(Camera camera, float farClip)> cameras = new List<(Camera camera, float farClip)>();

        /// <summary>The id trimmed, lower-cased and run through <see cref="Aliases"/>.</summary>
        public static string Canonical(string id)
        {
            // Null passes through, and Enter treats it as going home.
            if (id == null) { return null; }
            // Example: " Gough " becomes "gough", which no alias maps, so it is returned as is.
            string key = id.Trim().ToLowerInvariant();
            string mapped;
            if (!Aliases.TryGetValue(key, out mapped)) { return key; }
            return mapped;
        }

        /// <summary>The place named after <see cref="Flag"/>, or <c>null</c> for none or the home course.</summary>
        public static string FromArgs(string[] args)
        {
            int at = System.Array.IndexOf(args, Flag);
            // No flag, or the flag as the last argument with nothing after it, means no place.
            if (at < 0 || at + 1 >= args.Length) { return null; }
            string id = Canonical(args[at + 1]);
            // Only a non-empty id other than the home course counts, so "-course gough" yields
            // null and Boot loads nothing.
            if (id.Length != 0 && id != Gough) { return id; }
            return null;
        }

        public static bool Night { get; private set; }

        static bool NightFromArgs()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // -peaksTime wins when both are given.
            string time = NorvaLor.Tapes.TapeBoot.Arg(args, "-peaksTime") ?? NorvaLor.Tapes.TapeBoot.Arg(args, "-placeTime");
            // Night is the default: only "day" (trimmed, any case) turns it off, so a missing
            // argument or any other word gives night.
            return time == null || time.Trim().ToLowerInvariant() != "day";
        }

        static void PutTime(GameObject root)
        {
            Night = NightFromArgs();
            Shader.SetGlobalFloat(PeaksNightId, Night ? 1f : 0f);
            // The true argument includes inactive children, so a NightOnly object that is already
            // off can be switched on.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "NightOnly") { t.gameObject.SetActive(Night); }
                else if (t.name == "DayOnly") { t.gameObject.SetActive(!Night); }
            }
        }

        public static PlaceInfo Current { get; private set; }

        /// <summary>
        /// Runs after the first scene loads, so the home roots exist when Enter searches for them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string id = FromArgs(System.Environment.GetCommandLineArgs());
            if (id != null) { Enter(id); }
        }

        /// <summary>Loads and rides the place <paramref name="id"/>; the home course id (or none) goes back home.</summary>
        public static bool Enter(string id)
        {
            id = Canonical(id);
            if (string.IsNullOrEmpty(id) || id == Gough)
            {
                Leave();
                return true;
            }
            GameObject prefab = Resources.Load<GameObject>("Places/" + id);
            // A missing prefab logs and returns false before Leave, so a place that is already
            // loaded stays.
            if (prefab == null)
            {
                Debug.LogError("[Place] no place called \"" + id + "\" (Resources/Places/" + id + "); riding Gough");
                return false;
            }
            // Leave runs before hiding and capturing spawn values, so the home course is whole
            // again and its own spawn and par are the ones saved.
            Leave();
            hidden.Clear();
            foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                // Only active roots are recorded, so Leave never switches on a root that was off
                // before Enter.
                if (root.activeSelf && System.Array.IndexOf(GoughRoots, root.name) >= 0)
                {
                    root.SetActive(false);
                    hidden.Add(root);
                }
            }
            instance = Object.Instantiate(prefab);
            instance.name = prefab.name;
            // Sets Night, which PutLook reads below, and needs no PlaceInfo.
            PutTime(instance);
            Current = instance.GetComponent<PlaceInfo>();
            if (Current != null && Current.hide != null)
            {
                foreach (string path in Current.hide)
                {
                    // GameObject.Find only sees active objects, so a path below something already
                    // hidden is not found and is skipped.
                    GameObject go = GameObject.Find(path);
                    if (go != null && go.activeSelf)
                    {
                        go.SetActive(false);
                        hidden.Add(go);
                    }
                }
            }
            // hidden now holds the home roots and the listed hide targets; both serve as sources
            // of id maps.
            int borrowed = BorrowWindows(instance, hidden);
            Physics.SyncTransforms();
            string look = PutLook(id);
            RunManager run = Run();
            if (run != null && run.spawn != null)
            {
                // Home values are saved whenever a run spawn exists, even if the place has no
                // spawn of its own, so Leave can restore them either way.
                goughSpawnPos = run.spawn.position;
                goughSpawnRot = run.spawn.rotation;
                goughPar = run.parTime;
                if (Current != null && Current.spawn != null)
                {
                    run.spawn.SetPositionAndRotation(Current.spawn.position, Current.spawn.rotation);
                    run.parTime = Current.parSeconds;
                    if (run.rider != null) { run.rider.transform.position = Current.spawn.position; }
                }
            }
            int lines, bonks;
            // Rebuilt last, so the motor gets the place's rails and none from the home roots that
            // are now inactive.
            RereadLines(out lines, out bonks);
            Debug.Log("[Place] riding " + (Current != null ? Current.title : id) + " (" + id + "): "
                + lines.ToString() + " grind lines, " + bonks.ToString() + " bonk points, par "
                + (Current != null ? Current.parSeconds : 0f).ToString() + " s, finish z "
                + (Current != null ? Current.finishZ : 0f).ToString() + ", window maps borrowed for "
                + borrowed.ToString() + " materials" + look);
            return true;
        }

        /// <summary>Gives the place's window materials the pane-id map the home course pairs with the
        /// same panes map, where they have none. Returns how many materials were given one.</summary>
        static int BorrowWindows(GameObject place, List<GameObject> goughRoots)
        {
            // First pass: maps each home panes texture to the id texture paired with it; the first
            // pairing found for a texture wins.
            Dictionary<Texture, Texture> idFor = new Dictionary<Texture, Texture>();
            foreach (GameObject root in goughRoots)
            {
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null || !m.HasProperty(PanesMap) || !m.HasProperty(PaneIdMap)) { continue; }
                        Texture panes = m.GetTexture(PanesMap);
                        Texture ids = m.GetTexture(PaneIdMap);
                        if (panes != null && ids != null && !idFor.ContainsKey(panes)) { idFor[panes] = ids; }
                    }
                }
            }
            // Second pass: a place material gets an id map only if it has none and its panes
            // texture was paired on a home material. Example: panes texture P paired with X at
            // home gives a place material using P the id map X.
            HashSet<Material> done = new HashSet<Material>();
            foreach (Renderer r in place.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.sharedMaterials)
                {
                    // A material shared by several renderers is handled once, and done also
                    // supplies the returned count.
                    if (m == null || done.Contains(m) || !m.HasProperty(PanesMap) || !m.HasProperty(PaneIdMap)) { continue; }
                    Texture panes = m.GetTexture(PanesMap);
                    Texture ids;
                    if (panes != null && m.GetTexture(PaneIdMap) == null && idFor.TryGetValue(panes, out ids))
                    {
                        // Writes to the shared material, so every renderer using it sees the new
                        // map.
                        m.SetTexture(PaneIdMap, ids);
                        done.Add(m);
                    }
                }
            }
            return done.Count;
        }

        /// <summary>Drops the loaded place, if any, and restores the home course as it was.</summary>
        public static void Leave()
        {
            if (instance == null) { return; }
            // Destroy only takes effect later in the frame, so the place is deactivated first to
            // keep its rails out of RereadLines below.
            instance.SetActive(false);
            Object.Destroy(instance);
            instance = null;
            Current = null;
            Shader.SetGlobalFloat(PeaksNightId, 0f);
            foreach (GameObject go in hidden)
            {
                // Objects destroyed in the meantime compare equal to null and are skipped.
                if (go != null) { go.SetActive(true); }
            }
            hidden.Clear();
            TakeLookOff();
            Physics.SyncTransforms();
            RunManager run = Run();
            if (run != null && run.spawn != null)
            {
                run.spawn.SetPositionAndRotation(goughSpawnPos, goughSpawnRot);
                run.parTime = goughPar;
            }
            int lines, bonks;
            // The counts are unused here; the call hands the home rails back to the motor.
            RereadLines(out lines, out bonks);
            Debug.Log("[Place] back on Gough");
        }

        static string PutLook(string id)
        {
            // Suffix for Enter's log line; it stays empty when neither lighting nor camera reach
            // changed.
            string note = "";
            // By day a .day.look asset is tried first; at night, or when that asset is absent, the
            // plain .look asset is used.
            TextAsset json = Night ? null : Resources.Load<TextAsset>("Places/" + id + ".day.look");
            if (json == null) { json = Resources.Load<TextAsset>("Places/" + id + ".look"); }
            NorvaLor.Look.StreetLook look = Object.FindAnyObjectByType<NorvaLor.Look.StreetLook>();
            if (json != null && look != null && look.Tuning != null)
            {
                // FromJsonOverwrite changes only the fields present in the place's JSON, so the
                // full home tuning is kept beforehand for TakeLookOff.
                goughLook = JsonUtility.ToJson(look.Tuning);
                JsonUtility.FromJsonOverwrite(json.text, look.Tuning);
                look.Apply();
                note = note + "; its own light (" + (Night ? "night" : "day") + ")";
            }
            // A farClip of zero or less leaves camera reach alone.
            if (Current != null && Current.farClip > 0f)
            {
                cameras.Clear();
                foreach (Camera cam in Camera.allCameras)
                {
                    // Only cameras that see less far are raised and remembered. Example: a farClip
                    // of 2000 raises a camera at 1000 and skips one at 3000.
                    if (cam.farClipPlane < Current.farClip)
                    {
                        cameras.Add((cam, cam.farClipPlane));
                        cam.farClipPlane = Current.farClip;
                    }
                }
                note = note + "; cameras see " + Current.farClip.ToString() + " m";
            }
            return note;
        }

        static void TakeLookOff()
        {
            NorvaLor.Look.StreetLook look = Object.FindAnyObjectByType<NorvaLor.Look.StreetLook>();
            // Restores only what PutLook saved; clearing goughLook afterwards stops a second Leave
            // from applying it again.
            if (goughLook != null && look != null && look.Tuning != null)
            {
                JsonUtility.FromJsonOverwrite(goughLook, look.Tuning);
                look.Apply();
            }
            goughLook = null;
            foreach ((Camera camera, float farClip) entry in cameras)
            {
                if (entry.camera != null) { entry.camera.farClipPlane = entry.farClip; }
            }
            cameras.Clear();
        }

        /// <summary>Lets a camera made after <see cref="Enter"/> see as far as the place asks.</summary>
        public static void SeeFar(Camera c)
        {
            // Same rule as PutLook, but the camera is not recorded, so Leave does not lower it
            // again.
            if (Current != null && Current.farClip > 0f && c != null && c.farClipPlane < Current.farClip)
            {
                c.farClipPlane = Current.farClip;
            }
        }

        static RunManager Run()
        {
            // Prefers the singleton and falls back to a scene search when it is not set.
            if (RunManager.Instance == null) { return Object.FindAnyObjectByType<RunManager>(); }
            return RunManager.Instance;
        }

        /// <summary>Collects the grind lines and bonk points in the scene and hands them to the rail motor.</summary>
        static void RereadLines(out int lines, out int bonks)
        {
            // With no RailMotor in the scene, both counts stay zero and no lines are handed over.
            lines = 0;
            bonks = 0;
            RailMotor motor = Object.FindAnyObjectByType<RailMotor>();
            if (motor == null) { return; }
            RailPath[] paths = Object.FindObjectsByType<RailPath>();
            // Scene searches return objects in no fixed order, so paths are sorted by railId and
            // worlds by name to give the motor the same order each time.
            System.Array.Sort(paths, (a, b) => a.railId.CompareTo(b.railId));
            List<GrindLine> found = new List<GrindLine>();
            foreach (RailPath path in paths)
            {
                if (path != null && path.start != null && path.end != null) { found.Add(path.ToLine()); }
            }
            GrindWorld[] worlds = Object.FindObjectsByType<GrindWorld>();
            System.Array.Sort(worlds, (a, b) => string.CompareOrdinal(a.name, b.name));
            List<BonkPoint> points = new List<BonkPoint>();
            foreach (GrindWorld world in worlds)
            {
                foreach (GrindLine line in world.lines)
                {
                    // A world line needs at least two points to be kept.
                    if (line != null && line.points != null && line.points.Length > 1) { found.Add(line.Init()); }
                }
                foreach (BonkPoint bonk in world.bonks)
                {
                    if (bonk != null) { points.Add(bonk); }
                }
            }
            // Path lines come first, then world lines in name order; lines counts both kinds.
            motor.SetLines(found, points);
            lines = found.Count;
            bonks = points.Count;
        }
    }
}
