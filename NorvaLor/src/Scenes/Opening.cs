/*
 * Plays a timed script of camera shots over the station, in one of two ways. In the game, Play
 * attaches the component to the menu's stage, and a key or button ends it. In film mode, Boot
 * builds it from command-line flags and writes JPEG frames. Start parses the script and sets
 * ready, after which each Update advances the script time t and calls Step, which begins due shots
 * through Begin and steers the walk. LateUpdate then poses the camera from eased anchors, while
 * Film (film mode) or OnGUI (game) draws the fade and title overlay. Finish drops the run if no
 * shot did, then quits or hands control back.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Station;
using NorvaLor.Station.Walk;
using NorvaLor.Shop;
using NorvaLor.Tapes;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Scenes
{
    /// <summary>
    /// The opening scene: the camera plays a script of timed shots around the
    /// station, and the run is dropped at the end. The script is data
    /// (Resources/Scenes/opening.json, or a file given with -sceneScript).
    ///   -opening        play it in the game, user input ends it.
    ///   -sceneFilm dir  film it: 1920x1080 JPEG frames, 60 fps, -sceneSize WxH,
    ///                   -sceneFrom/-sceneUntil seconds, -sceneEvery n frames.
    ///   -sceneScript f  play f instead of the canned script.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class Opening : MonoBehaviour
    {
        public const string Flag = "-opening";
        public const string FilmFlag = "-sceneFilm";
        public const int Fps = 60;
        public static bool Enabled(string[] args) => Array.IndexOf(args, Flag) >= 0;

        /// <summary>The running scene.</summary>
        public static Opening Current { get; private set; }

        private RunManager run;
        private MenuStage stage;
        /// <summary>
        /// True only when Start had to add its own MenuStage; OnDestroy destroys the stage only in
        /// that case.
        /// </summary>
        private bool ownStage;
        private Action done;
        private OpeningScript script;
        private Camera cam;
        private StationRoot st;
        private float t;
        /// <summary>
        /// Starts at -1 so the first Step begins shot 0 once it is due; Begin also reads it as the
        /// current shot's number.
        /// </summary>
        private int shotIndex = -1;
        /// <summary>
        /// dropped keeps run.Restart to a single call; finished stops Update, LateUpdate and OnGUI
        /// after Finish.
        /// </summary>
        private bool dropped, finished;
        /// <summary>
        /// Set at the end of Start, which is a coroutine that may wait frames first; until then the
        /// per-frame methods do nothing.
        /// </summary>
        private bool ready;
        private float arriveYaw;
        private Vector2 arriveAt;
        /// <summary>
        /// arriveAt and arriveYaw come from WalkOffers when a station shot begins, and haveArrive
        /// tells Anchor whether they can be used yet.
        /// </summary>
        private bool haveArrive;

        private FilmTitles titles;
        private Texture2D titleTex;

        // Film mode.
        private string filmDir;
        private Vector2Int size = new Vector2Int(1920, 1080);
        private float from;
        /// <summary>
        /// MaxValue leaves the filmed range with no upper bound.
        /// </summary>
        private float until = float.MaxValue;
        /// <summary>
        /// frame counts every captured frame whether or not it is written; written numbers the
        /// files consecutively.
        /// </summary>
        private int every = 1, frame, written;
        private OffscreenCapture capture;

        /// <summary>
        /// Cached on the first ShowRider together with each renderer's original enabled flag, so
        /// showing the rider never turns on a renderer that was off.
        /// </summary>
        private Renderer[] riderRenderers;
        private bool[] riderWasOn;
        private StringBuilder shotLog = new StringBuilder();

        /// <summary>Films the scene when -sceneFilm is given, once the scene is loaded.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, FilmFlag);
            // Without -sceneFilm nothing starts here; the game path goes through Play instead.
            if (i < 0) return;
            RunManager rm = RunManager.Instance;
            if (rm == null || rm.rider == null) { Debug.LogError("[Opening] no RunManager in the scene"); return; }
            RunManager.StartHeld = true;
            GameObject go = new GameObject("Opening");
            Opening o = go.AddComponent<Opening>();
            o.run = rm;
            // The directory is the next argument unless it is missing or begins with "-", so
            // "-sceneFilm -sceneSize 1280x720" falls back to persistentDataPath/opening.
            o.filmDir = i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal)
                ? args[i + 1] : Path.Combine(Application.persistentDataPath, "opening");
            o.size = LookViews.ParseSize(TapeBoot.Arg(args, "-sceneSize"), o.size);
            o.from = F(args, "-sceneFrom", 0f);
            o.until = F(args, "-sceneUntil", float.MaxValue);
            // Rounded and kept at least 1, e.g. "0.4" rounds to 0 and becomes 1, so the modulo in
            // Film never divides by zero.
            o.every = Mathf.Max(1, Mathf.RoundToInt(F(args, "-sceneEvery", 1f)));
        }

        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same in any locale; a missing or
        /// unparseable value gives d.
        /// </summary>
        private static float F(string[] a, string n, float d) =>
            float.TryParse(TapeBoot.Arg(a, n), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : d;

        /// <summary>The game: the run is the menu's, the title ends with this scene.</summary>
        public static Opening Play(MenuStage menuStage, RunManager runManager, Action onDone)
        {
            GameObject go = new GameObject("Opening");
            Opening o = go.AddComponent<Opening>();
            o.stage = menuStage;
            o.run = runManager;
            o.done = onDone;
            return o;
        }

        /// <summary>The script: the film's own file, else the canned game one.</summary>
        private static string ScriptText()
        {
            string path = TapeBoot.Arg(Environment.GetCommandLineArgs(), "-sceneScript");
            // -sceneScript is honoured in both modes; File.ReadAllText throws if the file is
            // missing.
            if (!string.IsNullOrEmpty(path)) return File.ReadAllText(path);
            TextAsset asset = Resources.Load<TextAsset>("Scenes/opening");
            if (asset == null) throw new FileNotFoundException("Resources/Scenes/opening.json");
            return asset.text;
        }

        /// <summary>
        /// As a coroutine, Start can hold back ready while film mode lets the scene settle.
        /// </summary>
        private IEnumerator Start()
        {
            Current = this;
            script = OpeningScript.Parse(ScriptText());
            titles = new FilmTitles();
            // Film mode has no menu stage, so one is added to this object and later destroyed with
            // it.
            if (stage == null)
            {
                stage = gameObject.AddComponent<MenuStage>();
                stage.Init(run);
                ownStage = true;
            }
            cam = run.cameraRig != null ? run.cameraRig.GetComponent<Camera>() : Camera.main;
            if (filmDir != null)
            {
                Directory.CreateDirectory(filmDir);
                // Points StationRecords at a records.json in the film directory.
                StationRecords.UsePath(Path.Combine(filmDir, "records.json"));
                // A fixed capture frame rate makes Time.deltaTime exactly 1/60 s per frame however
                // long rendering takes, so a 40 s script always yields 2400 frames.
                Time.captureFramerate = Fps;
                capture = new OffscreenCapture(size.x, size.y);
                // Waits 30 frames before the script clock starts.
                for (int w = 0; w < 30; w++) yield return null;
            }
            // Prefers TodayRoot and falls back to Instance; st may still be null, which every use
            // below checks.
            st = StationRoot.TodayRoot != null ? StationRoot.TodayRoot : StationRoot.Instance;
            Debug.Log("[Opening] " + script.shots.Length + " shots over " + script.length + " s"
                      + (filmDir != null ? ", filmed to " + filmDir + " at " + size.x + "x" + size.y : " in the game")
                      + "; station " + (st != null ? "floor y " + st.FloorY.ToString("F2", CultureInfo.InvariantCulture)
                      + ", x " + st.floorMin.x.ToString("F2", CultureInfo.InvariantCulture) + ".." + st.floorMax.x.ToString("F2", CultureInfo.InvariantCulture)
                      + ", z " + st.floorMin.y.ToString("F2", CultureInfo.InvariantCulture) + ".." + st.floorMax.y.ToString("F2", CultureInfo.InvariantCulture)
                      + ", train stop z " + st.trainStopZ.ToString("F2", CultureInfo.InvariantCulture)
                      + ", stand " + st.Stand.ToString("F2") + ", doors " + st.doors.Length : "none")
                      + "; spawn " + (run.spawn != null ? run.spawn.position.ToString("F2") : "none"));
            t = 0f;
            ready = true;
            // Runs the shots whose t0 is 0 or less before the first Update, so the opening frame
            // already shows shot 0.
            Step(0f);
        }

        private void Update()
        {
            if (!ready || finished) return;
            // Skipping is only possible in the game; a film always plays to the end.
            if (filmDir == null && Skipped()) { Finish("skipped at " + t.ToString("0.0", CultureInfo.InvariantCulture) + " s"); return; }
            t += Time.deltaTime;
            Step(Time.deltaTime);
            // t is advanced and stepped before this check, so the last Step sees a time at or past
            // length.
            if (t >= script.length) Finish("played");
        }

        private static bool Skipped()
        {
            Keyboard kb = Keyboard.current;
            if (kb != null && kb.anyKey.wasPressedThisFrame) return true;
            Gamepad gp = Gamepad.current;
            return gp != null && (gp.buttonSouth.wasPressedThisFrame || gp.buttonEast.wasPressedThisFrame || gp.startButton.wasPressedThisFrame);
        }

        /// <summary>Begins due shots and steers the walk. Shared by both modes.</summary>
        private void Step(float dt)
        {
            // s is -1 while t is before the first shot's t0; the loop then begins nothing.
            int s = script.ShotAt(t);
            while (shotIndex < s) Begin(script.shots[++shotIndex]);
            if (s < 0) return;
            OpeningShot shot = script.shots[s];
            if (stage.Walking && !string.IsNullOrEmpty(shot.walk.at))
            {
                // Walk toward the shot's anchor at its pace; a shot that gives
                // no anchor stops the walk where it stands.
                Walker w = stage.WalkerNow;
                Vector3 goal = Anchor(shot.walk);
                Vector2 to = new Vector2(goal.x - w.Position.x, goal.z - w.Position.y);
                Vector2 steer = Vector2.zero;
                // Inside 0.3 the stick is zero. Otherwise speed is pace scaled down within 1.2 of
                // the goal and clamped to 0.25..1, e.g. pace 0.8 at 0.6 gives 0.8 × 0.5 = 0.4, and
                // at 0.35 gives about 0.23, raised to 0.25.
                if (to.magnitude > 0.3f)
                {
                    // Turns the world direction by minus the walk camera's yaw, so the steer is a
                    // camera-relative stick as a player would give it.
                    Vector3 local = Quaternion.Euler(0f, -stage.WalkCameraNow.Yaw, 0f) * new Vector3(to.x, 0f, to.y).normalized;
                    steer = new Vector2(local.x, local.z) * Mathf.Clamp(shot.pace * Mathf.Min(1f, to.magnitude / 1.2f), 0.25f, 1f);
                }
                stage.WalkInput(steer, Vector2.zero, Vector2.zero, false, false);
            }
            else if (stage.Walking) stage.WalkInput(Vector2.zero, Vector2.zero, Vector2.zero, false, false);
        }

        /// <summary>
        /// Acts run in this fixed order (station, shop, street, drop, walk) whatever order the act
        /// string lists them in.
        /// </summary>
        private void Begin(OpeningShot s)
        {
            shotLog.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} t {2:0.00} frame {3}",
                shotIndex, s.name, t, frame));
            if (s.Has("station") && st != null)
            {
                if (!StationLook.Inside) StationLook.Enter();
                // Re-read after entering, so anchors use the station that is now shown.
                st = StationRoot.Instance;
                WalkOffers o = WalkOffers.From(st);
                Vector2 arrive = o.Arrive;
                arriveAt = arrive; arriveYaw = o.ArriveYaw; haveArrive = true;
                stage.HoldInStation(st);
                // Places the train for the script time plus trainOffset, e.g. at t 3 with the
                // default offset the train is placed as for 5.5.
                StationLook.TrainAt(t + script.trainOffset);
                ShowRider(false);
                StringBuilder doors = new StringBuilder("[Opening] in the station " + st.layoutId + ": floor y "
                    + st.FloorY.ToString("F2", CultureInfo.InvariantCulture) + ", x "
                    + st.floorMin.x.ToString("F2", CultureInfo.InvariantCulture) + ".." + st.floorMax.x.ToString("F2", CultureInfo.InvariantCulture) + ", z "
                    + st.floorMin.y.ToString("F2", CultureInfo.InvariantCulture) + ".." + st.floorMax.y.ToString("F2", CultureInfo.InvariantCulture) + ", train stop z "
                    + st.trainStopZ.ToString("F2", CultureInfo.InvariantCulture) + ", train at "
                    + (st.train != null ? st.train.position.ToString("F2") : "none") + ", the stair's foot "
                    + arriveAt.ToString("F2") + " arriving heading " + arriveYaw.ToString("0", CultureInfo.InvariantCulture) + ", doors");
                for (int i = 0; i < st.doors.Length; i++) doors.Append(" " + i + ":" + st.doors[i].position.ToString("F2"));
                Debug.Log(doors.ToString());
            }
            // Leaves the station before entering the shop and holds the stage at the spawn, with
            // the rider visible.
            if (s.Has("shop") && ShopRoot.Instance != null)
            {
                if (StationLook.Inside) StationLook.Leave();
                if (!ShopLook.Inside) ShopLook.Enter();
                stage.Hold(run.spawn);
                ShowRider(true);
            }
            if (s.Has("street"))
            {
                if (ShopLook.Inside) ShopLook.Leave();
                if (StationLook.Inside) StationLook.Leave();
                stage.Hold(run.spawn, true);
            }
            // The first drop shot restarts the run and releases the stage; later drop shots do
            // nothing.
            if (s.Has("drop") && !dropped)
            {
                dropped = true;
                run.Restart();
                stage.Release();
            }
            if (s.Has("walk"))
            {
                // The walk begins at the shot's own anchor rather than the stair's foot.
                if (stage.InStation && !string.IsNullOrEmpty(s.from.at))
                {
                    // ArriveOffset is set only for the BeginWalk call so the walker starts at the
                    // from anchor, then restored. E.g. arriveAt (2,5) and from at x 3, z 7 give an
                    // offset of (1,2).
                    Vector2 was = MenuStage.ArriveOffset;
                    Vector3 f = Anchor(s.from);
                    MenuStage.ArriveOffset = new Vector2(f.x, f.z) - arriveAt;
                    stage.BeginWalk();
                    MenuStage.ArriveOffset = was;
                    stage.WalkerNow.Yaw = s.fromYaw;
                    ShowRider(true);
                }
            }
            // Runs after the walk block, so a street shot ends with the rider shown.
            if (s.Has("street")) ShowRider(true);
            UnityEngine.Debug.Log("[Opening] shot " + shotIndex + " " + s.name
                + " at " + t.ToString("0.00", CultureInfo.InvariantCulture) + " s"
                + (s.act.Length > 0 ? " (" + s.act + ")" : ""));
        }

        /// <summary>
        /// Hides or restores the rider's renderers, skipping any destroyed since they were cached.
        /// </summary>
        private void ShowRider(bool on)
        {
            if (riderRenderers == null)
            {
                riderRenderers = run.rider.GetComponentsInChildren<Renderer>(true);
                riderWasOn = new bool[riderRenderers.Length];
                for (int i = 0; i < riderRenderers.Length; i++) riderWasOn[i] = riderRenderers[i].enabled;
            }
            for (int i = 0; i < riderRenderers.Length; i++)
                if (riderRenderers[i] != null) riderRenderers[i].enabled = on && riderWasOn[i];
        }

        /// <summary>World position for a key: an axis offset from a station or world anchor.</summary>
        private Vector3 Anchor(OpeningKey k)
        {
            Vector3 o = k.Offset;
            switch (k.at)
            {
                case "stand": return st != null ? st.Stand + o : o;
                case "train": return st != null && st.train != null ? st.train.position + o : o;
                case "stop": return st != null ? new Vector3(st.floorMax.x, st.FloorY, st.trainStopZ) + o : o;
                case "stair": case "arrive": return haveArrive ? new Vector3(arriveAt.x, st.FloorY, arriveAt.y) + o : (st != null ? st.Stand + o : o);
                case "end0": return st != null ? new Vector3(st.floorMax.x, st.FloorY, st.floorMin.y) + o : o;
                case "end1": return st != null ? new Vector3(st.floorMax.x, st.FloorY, st.floorMax.y) + o : o;
                // Track ends take x from the train when there is one, else 1.8 beyond the floor's
                // far x edge.
                case "track0": return st != null ? new Vector3(st.train != null ? st.train.position.x : st.floorMax.x + 1.8f, st.FloorY, st.floorMin.y) + o : o;
                case "track1": return st != null ? new Vector3(st.train != null ? st.train.position.x : st.floorMax.x + 1.8f, st.FloorY, st.floorMax.y) + o : o;
                // An offset turned to the arrival heading reversed, from the stair's foot.
                case "stairup": return haveArrive ? new Vector3(arriveAt.x, st.FloorY, arriveAt.y) + Quaternion.Euler(0f, arriveYaw + 180f, 0f) * o : o;
                // The offset is turned by the shop's MenuFacing, so it is measured in the shop's
                // own axes.
                case "shop": return ShopRoot.Instance != null ? ShopRoot.Instance.Stand + ShopRoot.Instance.MenuFacing * o : o;
                case "rider": return run.rider.transform.position + o;
                case "spawn": return run.spawn != null ? run.spawn.position + o : o;
                default:
                    // "door2" reads index 2 from after the four letters; a bad or out-of-range
                    // index falls through to a world position.
                    if (k.at.StartsWith("door", StringComparison.Ordinal) && st != null
                        && int.TryParse(k.at.Substring(4), out int i) && i >= 0 && i < st.doors.Length)
                        return st.doors[i].position + o;
                    return o;
            }
        }

        /// <summary>
        /// The high DefaultExecutionOrder makes this LateUpdate run after lower-ordered scripts'
        /// LateUpdate, so the pose set here is the one rendered.
        /// </summary>
        private void LateUpdate()
        {
            if (!ready || finished) return;
            // Started before the pose is set, but the coroutine waits for the end of the frame, so
            // it captures this frame's pose.
            if (filmDir != null && cam != null) StartCoroutine(Film());
            int s = script.ShotAt(t);
            if (s < 0 || cam == null) return;
            OpeningShot shot = script.shots[s];
            // A shot with camera false leaves the camera where the last posing shot put it.
            if (!shot.camera) return;
            // u is the eased share of the shot, e.g. t0 10, t1 14 and t 11 give 0.25, which the
            // default ease turns into 0.15625.
            float u = OpeningScript.Ease(shot.ease, (t - shot.t0) / (shot.t1 - shot.t0));
            Vector3 eye = Vector3.Lerp(Anchor(shot.eye0), Anchor(shot.eye1), u);
            Vector3 aim = Vector3.Lerp(Anchor(shot.aim0), Anchor(shot.aim1), u);
            cam.fieldOfView = Mathf.Lerp(shot.fov0, shot.fov1, u);
            // Skipped when eye and aim coincide, since LookRotation needs a nonzero direction.
            if ((aim - eye).sqrMagnitude > 1e-6f) cam.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(aim - eye, Vector3.up));
        }

        private IEnumerator Film()
        {
            yield return new WaitForEndOfFrame();
            // every counts all frames in range, e.g. every 2 writes frames 0, 2, 4…, and written
            // keeps the file names gapless.
            bool wanted = t >= from && t <= until && frame % every == 0;
            frame++;
            if (!wanted) yield break;
            Texture2D tex = capture.Render(cam, false);
            // The raw bytes are drawn over in place and loaded back before encoding, so the
            // written JPEG carries the fade and title.
            byte[] px = tex.GetRawTextureData();
            Overlay(px, tex.width, tex.height);
            tex.LoadRawTextureData(px);
            tex.Apply(false);
            File.WriteAllBytes(Path.Combine(filmDir, "frame_" + written.ToString("00000", CultureInfo.InvariantCulture) + ".jpg"),
                tex.EncodeToJPG(95));
            written++;
        }

        /// <summary>The picture the audience sees: the fade from ink at the start, the title after it.</summary>
        private void Overlay(byte[] px, int W, int H)
        {
            if (t < script.fadeIn)
                FilmTitles.Fill(px, W, H, 0, 0, W, H, FilmTitles.Ink, 1f - Mathf.Clamp01(t / script.fadeIn));
            // f counts 60 frames a second from titleAt to time the glow and tape scroll; the last
            // argument is the time left.
            if (t >= script.titleAt && t <= script.titleUntil) Title(px, W, H, Mathf.RoundToInt((t - script.titleAt) * 60f), script.titleUntil - t);
        }

        /// <summary>The title card, and the tape band under it.</summary>
        private void Title(byte[] px, int W, int H, int f, float left)
        {
            // k falls from 1 to 0 over the last half second, e.g. 0.25 s left gives 0.5; the card
            // and band are drawn only above 0.5, while the ink box keeps fading.
            float k = Mathf.Clamp01(left / 0.5f);
            // Sizes are shares of the height, e.g. at 1080 the box is 281, the rule 35, the mat 43
            // and the top 238 pixels.
            int box = Mathf.RoundToInt(H * 0.26f), rule = Mathf.RoundToInt(H * 0.032f);
            int glyphH = Mathf.RoundToInt(box * FilmTitles.TitleAspect);
            titles.Prepare(rule, "A GAME FOR SNOWBOARDERS");
            // Two frames of glow around the paper, then the card alone.
            int mat = Mathf.RoundToInt(H * 0.04f);
            int w = glyphH + 2 * mat, h = box + 2 * mat;
            // The extra ink border shows only on title frames 0 and 1.
            int glow = f < 2 ? Mathf.RoundToInt(H * 0.012f) : 0;
            int x = (W - w) / 2, y = Mathf.RoundToInt(H * 0.22f);
            FilmTitles.Fill(px, W, H, x - glow, y - glow, w + 2 * glow, h + 2 * glow, FilmTitles.Ink, k);
            if (k > 0.5f) FilmTitles.Title(px, W, H, x + mat, y + mat, glyphH, FilmTitles.Paper, 1f);
            int tape = Mathf.RoundToInt(H * 0.06f);
            // The band sits a gap below the card, and its scroll grows by 4 a frame.
            if (k > 0.5f) titles.TapeBand(px, W, H, y + h + Mathf.RoundToInt(H * 0.03f), tape, "A GAME FOR SNOWBOARDERS", rule, f * 4);
        }

        private void OnGUI()
        {
            // The game-only way to show the overlay; film frames get it in Film instead.
            if (filmDir != null || !ready || finished) return;
            bool fadeIn = t < script.fadeIn;
            bool title = t >= script.titleAt && t <= script.titleUntil;
            if (!fadeIn && !title) return;
            int W = Screen.width, H = Screen.height;
            if (titleTex == null || titleTex.width != W || titleTex.height != H) titleTex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            // The overlay drawn through the capture's own calls, pixel for pixel.
            byte[] px = new byte[W * H * 3];
            Overlay(px, W, H);
            Color32[] cols = new Color32[W * H];
            for (int i = 0, j = 0; i < cols.Length; i++, j += 3)
            {
                byte r = px[j], g = px[j + 1], b = px[j + 2];
                // Pure black becomes transparent, so only drawn pixels cover the game view.
                cols[i] = new Color32(r, g, b, (byte)((r == 0 && g == 0 && b == 0) ? 0 : 255));
            }
            if (fadeIn)
                for (int i = 0; i < cols.Length; i++)
                    cols[i].a = (byte)Mathf.RoundToInt(255f * (1f - Mathf.Clamp01(t / script.fadeIn)));
            titleTex.SetPixels32(cols);
            titleTex.Apply(false);
            GUI.DrawTexture(new Rect(0, 0, W, H), titleTex);
        }

        /// <summary>
        /// Guarded by finished so a second call does nothing.
        /// </summary>
        private void Finish(string how)
        {
            if (finished) return;
            finished = true;
            if (riderRenderers != null) ShowRider(true);
            if (StationLook.Inside) StationLook.Leave();
            // A script with no drop shot still restarts the run here, from the spawn.
            if (!dropped) { stage.Hold(run.spawn, true); run.Restart(); stage.Release(); dropped = true; }
            UnityEngine.Debug.Log("[Opening] " + how + "; " + (filmDir != null
                ? written + " frames written to " + filmDir : "the run is the player's"));
            if (filmDir != null)
            {
                File.WriteAllText(Path.Combine(filmDir, "shots.txt"), shotLog.ToString());
                capture?.Dispose();
                // A film run ends the application after writing shots.txt.
                Application.Quit(0);
            }
            else
            {
                Current = null;
                done?.Invoke();
                // Destroys only this component; OnDestroy then removes the stage it made and the
                // title texture.
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            // A stage passed in by Play belongs to the menu and is left alone.
            if (ownStage && stage != null) Destroy(stage);
            if (titleTex != null) Destroy(titleTex);
        }
    }

    /// <summary>The opening's script, read from JSON.</summary>
    [Serializable]
    public sealed class OpeningScript
    {
        /// <summary>Added to the script time when the train is placed.</summary>
        public float trainOffset = 2.5f;
        /// <summary>How long the script runs, and when the title comes on and off.</summary>
        public float length = 40f, titleAt = 34f, titleUntil = 39.5f;
        /// <summary>How long the fade in from ink at the start lasts.</summary>
        public float fadeIn = 1.5f;
        /// <summary>
        /// Must hold at least one shot, sorted by t0; Parse enforces both.
        /// </summary>
        public OpeningShot[] shots = new OpeningShot[0];

        /// <summary>
        /// Rejects a script with no shots, a shot whose t1 is not after t0 (a NaN time fails this
        /// too), or a t0 earlier than the one before.
        /// </summary>
        public static OpeningScript Parse(string json)
        {
            OpeningScript s = JsonUtility.FromJson<OpeningScript>(json);
            if (s == null || s.shots == null || s.shots.Length == 0)
                throw new FormatException("an opening script needs shots");
            for (int i = 0; i < s.shots.Length; i++)
            {
                OpeningShot a = s.shots[i];
                if (!(a.t1 > a.t0)) throw new FormatException("shot " + i + " (" + a.name + "): t1 must be after t0");
                if (i > 0 && a.t0 < s.shots[i - 1].t0) throw new FormatException("shot " + i + " (" + a.name + ") starts before the one before it");
            }
            return s;
        }

        /// <summary>The shot on screen at a time: the last one begun, until the next.</summary>
        public int ShotAt(float t)
        {
            int s = -1;
            // The last shot with t0 at or before t, which relies on the order Parse checks, e.g.
            // t0 values 0, 5, 5, 9 at t 5 give index 2.
            for (int i = 0; i < shots.Length; i++) if (shots[i].t0 <= t) s = i;
            return s;
        }

        /// <summary>
        /// u is clamped first. "in" squares it (0.5 → 0.25), "out" mirrors that (0.5 → 0.75), and
        /// any other name, "inout" included, uses smoothstep (0.25 → 0.15625).
        /// </summary>
        public static float Ease(string ease, float u)
        {
            u = Mathf.Clamp01(u);
            switch (ease)
            {
                case "linear": return u;
                case "in": return u * u;
                case "out": return 1f - (1f - u) * (1f - u);
                default: return u * u * (3f - 2f * u);
            }
        }
    }

    /// <summary>A point: an axis offset from a station or world anchor.</summary>
    [Serializable]
    public sealed class OpeningKey
    {
        /// <summary>What the offset is measured from: stand, train, stop, stair, arrive, end0, end1, track0, track1, stairup, shop, rider, spawn, doorN; anything else is the world.</summary>
        public string at = "world";
        /// <summary>
        /// x, y, z of the offset; an array shorter than three gives a zero offset.
        /// </summary>
        public float[] p = new float[3];
        public Vector3 Offset => p != null && p.Length >= 3 ? new Vector3(p[0], p[1], p[2]) : Vector3.zero;
    }

    [Serializable]
    public sealed class OpeningShot
    {
        public string name = "";
        public float t0, t1;
        public bool camera = true;
        /// <summary>
        /// Each key defaults to the world origin, so a shot that sets none aims from and at the
        /// same point and leaves the camera unmoved.
        /// </summary>
        public OpeningKey eye0 = new OpeningKey(), eye1 = new OpeningKey(), aim0 = new OpeningKey(), aim1 = new OpeningKey();
        public float fov0 = 40f, fov1 = 40f;
        public string ease = "inout";
        /// <summary>The shot's own things, as words: station, shop, street, drop, walk.</summary>
        public string act = "";
        /// <summary>Where the walk starts, and the heading the character steps off with.</summary>
        public OpeningKey from = new OpeningKey { at = "" };
        public float fromYaw;
        /// <summary>Where the walk goes, and its pace as a share of full stick.</summary>
        public OpeningKey walk = new OpeningKey { at = "" };
        public float pace = 0.8f;

        /// <summary>
        /// Matches whole space-separated words by padding both sides, so act "station walk" has
        /// "walk" but "walker" would not.
        /// </summary>
        public bool Has(string a) => (" " + act + " ").IndexOf(" " + a + " ", StringComparison.Ordinal) >= 0;
    }
}
