/*
 * Turns a recorded tape into a vertical film in one coroutine run, and stops the application when
 * it finishes or fails. Main first replays the tape as a check while FilmBake records the rider's
 * pose, state and feed for every tick. Freeze then switches off the live simulation, FilmPlan cuts
 * the ride into shots on the music's beat grid, and a camera setup is chosen for each shot. The
 * shots become a list of jobs: while filming is set, Update poses the rider, feeds the snow and
 * places the camera for jobs[cursor], and Main renders and encodes that job at the end of the same
 * frame. The finished mp4 is probed and checked before the poster, sheet, frame table and manifest
 * are written.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using NorvaLor.Feedback;
using NorvaLor.Menu;
using NorvaLor.Online;
using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// `-film DIR [-filmMusic PATH]`: the tape played back as a check, which must hold or nothing is
    /// made; the rider's poses baked on the way; then the ride rendered offscreen at thirty frames
    /// a second, cut to the music's beats. FILM.mp4, POSTER.png, SHEET.png, frames.csv, cuts.txt,
    /// FILM.json. Every failure is named, written to FILM.error, and ends the run.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class FilmMaker : MonoBehaviour
    {
        // Vertical.
        public const int W = 1080;
        /// <summary>
        /// Height of each rendered frame in pixels. With W it sizes the capture, the W*H*3 byte
        /// buffer and the quarter-size thumbnails of 270 x 480.
        /// </summary>
        public const int H = 1920;
        /// <summary>
        /// Frames per second of the film. It is also set as Time.captureFramerate, so each rendered
        /// frame advances game time by a fixed step.
        /// </summary>
        public const int Fps = 30;
        /// <summary>
        /// Ticks baked past the tape's last tick, so the bake covers the ride's end plus this tail
        /// at the tape's dt.
        /// </summary>
        public const int TailTicks = 60;
        /// <summary>
        /// Written as the schema field of FILM.json.
        /// </summary>
        public const int JsonSchema = 2;
        /// <summary>
        /// Ride seconds of undrawn run-up before each shot, so the snow and feed are already moving
        /// when the first drawn frame arrives.
        /// </summary>
        private const float RunUpSeconds = 1f;

        /// <summary>
        /// Set by Configure to the maker most recently configured.
        /// </summary>
        public static FilmMaker Instance { get; private set; }

        private RunManager run;
        private TapePlayer player;
        private string dir;
        private string musicPath;
        /// <summary>
        /// Holds every tick's poses, states and feed from the check replay. During filming it poses
        /// the rider at any ride time.
        /// </summary>
        private FilmBake bake;
        private FilmCamera cams;
        private FilmSight sight;
        /// <summary>
        /// True when -filmDirector m48a selects the older two-pass camera choice and poster rule.
        /// </summary>
        private bool oldDirector;
        private FilmTitles titles;
        private Camera cam;
        private OffscreenCapture capture;
        /// <summary>
        /// The plan's shots. setups holds the chosen camera for the shot at the same index, and
        /// that slot is null for End shots.
        /// </summary>
        private List<FilmShot> shots;
        private List<CamSetup> setups;
        private FilmFeed feedSource;
        private SnowSpray spray;
        private SnowTrack track;
        private BeatGrid grid;
        private string stingPath;
        /// <summary>
        /// Runs from the start of the bake to the end of the run; the phase timings and
        /// totalSeconds are read from it.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Accumulates only the time spent inside encoder calls, because it is started and stopped
        /// around each one.
        /// </summary>
        private readonly Stopwatch inEncoder = new Stopwatch();
        private float bakeSeconds, filmSeconds, encodeSeconds;
        /// <summary>
        /// Size of the bake before Finish, computed as ticks times transforms times seven floats.
        /// </summary>
        private long bakePeakBytes;
        /// <summary>
        /// Set by the first Fail. Later calls to Fail return at once, and the filming loop stops
        /// when it sees the flag.
        /// </summary>
        private bool failed;

        /// <summary>
        /// One picture in play order: the shot index, the output frame (-1 for run-up), ride time
        /// r, the ride time of the job before, whether it is drawn, and whether it starts a fresh
        /// pass of feed.
        /// </summary>
        private struct Job { public int shot, frame; public float r, rPrev; public bool render, first; }
        /// <summary>
        /// Built once in Main and shared with Update, which reads jobs[cursor] every frame.
        /// </summary>
        private readonly List<Job> jobs = new List<Job>();
        private int cursor = -1;             // the frame being drawn now; -1 before the filming

        // The encoder during the filming, and what the finished file was found to be.
        private IFilmEncoder encoder;
        /// <summary>
        /// Measured from FILM.mp4 by NativeFilmEncoder.Probe and read again by WriteJson.
        /// </summary>
        private FilmProbe probe;
        private float encoderSeconds;
        /// <summary>
        /// True only while the job loop runs; Update does nothing outside it.
        /// </summary>
        private bool filming;

        /// <summary>
        /// Must run before Start. It stores the output folder as a full path, or null when empty,
        /// which Main turns into a failure. The music defaults to Tapes/ride.wav under the
        /// streaming assets.
        /// </summary>
        public void Configure(RunManager r, TapePlayer p, string outDir, string music)
        {
            Instance = this;
            run = r;
            player = p;
            dir = string.IsNullOrEmpty(outDir) ? null : Path.GetFullPath(outDir);
            musicPath = string.IsNullOrEmpty(music)
                ? Path.Combine(Application.streamingAssetsPath, "Tapes", "ride.wav")
                : Path.GetFullPath(music);
            // The player must not quit at the tape's end, because filming continues after the
            // check replay.
            p.QuitAtEnd = false;
            // Mending is on unless -filmExact is among the command-line arguments.
            p.Mend = System.Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-filmExact") < 0;
        }

        /// <summary>
        /// Main runs as a coroutine so it can wait frame by frame for the replay and for each
        /// render.
        /// </summary>
        private void Start() { StartCoroutine(Main()); }

        // progress.txt, two lines: `<pct>\n<phase>\n`, written to progress.tmp and then moved
        // over progress.txt in one step, so a reader never sees half of it.
        private void Progress(int pct, string phase)
        {
            // Without a folder there is nowhere to write. The percentage is clamped to -1..100,
            // where -1 marks a failure.
            if (dir == null) return;
            int pctWritten = Mathf.Clamp(pct, -1, 100);
            // Any exception while writing is ignored; a progress write never ends the run.
            try
            {
                string tmp = Path.Combine(dir, "progress.tmp");
                string final = Path.Combine(dir, "progress.txt");
                File.WriteAllText(tmp, pctWritten.ToString(CultureInfo.InvariantCulture) + "\n" + phase + "\n");
                // Replace swaps the new file over the old one. Move is used only when no
                // progress.txt exists yet.
                if (File.Exists(final)) File.Replace(tmp, final, null);
                else File.Move(tmp, final);
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Ends the run with an exit code. Only the first call has any effect.
        /// </summary>
        private void Fail(int code, string why)
        {
            if (failed) return;
            failed = true;
            Debug.LogError("[Film] FAILED (" + code + "): " + why);
            // A running encoder is aborted and dropped, so nothing later can finish it.
            if (encoder != null) { encoder.Abort(); encoder = null; }
            if (dir != null)
            {
                // FILM.error holds the code and the reason on one line, such as "1 the tape does
                // not hold: ..."; an error while writing it is ignored.
                try { File.WriteAllText(Path.Combine(dir, "FILM.error"), code + " " + why + "\n"); }
                catch (System.Exception) { }
                Progress(-1, "failed: " + why);
            }
            // Quit does not stop the coroutine, so every caller in Main follows Fail with yield
            // break.
            Application.Quit(code);
        }

        /// <summary>
        /// A failure of a named kind: its exit code, and its word before the reason.
        /// </summary>
        private void Fail(FilmFailure kind, string why) { Fail((int)kind, Word(kind) + ": " + why); }

        /// <summary>
        /// The word that prefixes a failure's reason. A kind without a case gets the plain word
        /// "failure".
        /// </summary>
        public static string Word(FilmFailure k)
        {
            switch (k)
            {
                case FilmFailure.Render:      return "render failure";
                case FilmFailure.Encode:      return "encode failure";
                case FilmFailure.Write:       return "write failure";
                case FilmFailure.Validate:    return "validation failure";
                case FilmFailure.FramesOnly:  return "frames only";
                default:                      return "failure";
            }
        }

        /// <summary>
        /// Runs the whole film in order: folder check, inputs, check replay and bake, freeze, plan
        /// and cameras, jobs, sound, encoder, filming, encode, probe and sheets. Each failing step
        /// calls Fail and yields break, so no later step runs.
        /// </summary>
        private IEnumerator Main()
        {
            // A missing folder fails with code 3 before anything is touched.
            if (dir == null) { Fail(3, "-film needs a folder"); yield break; }
            // Before anything: the folder must exist and be ours to write. Old finished files and
            // sheets go too, so nothing left by an earlier run can be mistaken for this run's work.
            try
            {
                // Writing and then deleting an empty file shows that the folder accepts writes
                // before any slow work starts.
                Directory.CreateDirectory(dir);
                string check = Path.Combine(dir, "write-check.tmp");
                File.WriteAllText(check, "");
                File.Delete(check);
            }
            catch (System.Exception e)
            {
                Fail(FilmFailure.Write, "the film's folder cannot be written: "
                    + e.GetType().Name + " " + e.Message); yield break;
            }
            // Each stale output is deleted on its own, and an error such as a missing file is
            // ignored.
            foreach (string stale in new[] {"FILM.mp4", "FILM.json", "POSTER.png", "SHEET.png",
                "FILM.error", "cuts.txt", "frames.csv", "FILM.invalid.mp4", "NOTE.txt"})
                try { File.Delete(Path.Combine(dir, stale)); } catch (System.Exception) { }
            Progress(0, "starting");

            // The clock starts here, so bakeSeconds includes the wait for the replay.
            clock.Start();
            // The player must already hold a tape.
            if (player == null || player.Tape == null) { Fail(3, "no tape loaded in the player"); yield break; }
            Tape tape = player.Tape;

            // The grid sits beside the music with .grid.json in place of the extension; for
            // example, ride.wav gives ride.grid.json.
            string gridPath = Path.ChangeExtension(musicPath, null) + ".grid.json";
            // The music must exist before the grid is read. A grid that cannot be read or parsed
            // fails with its message.
            if (!File.Exists(musicPath)) { Fail(3, "no music at " + musicPath); yield break; }
            try { grid = BeatGrid.Parse(File.ReadAllText(gridPath)); }
            catch (System.Exception e) { Fail(3, "the beat grid " + gridPath + ": " + e.Message); yield break; }
            // An optional sting.wav beside the music follows the end card. The path is null when
            // the file is absent.
            stingPath = Path.Combine(Path.GetDirectoryName(musicPath), "sting.wav");
            if (!File.Exists(stingPath)) stingPath = null;

            // Two frames pass before the looks are applied and the camera is looked up.
            yield return null;
            yield return null;
            Dress(tape);
            // Camera.main is tried first; otherwise any camera is used, inactive ones included.
            cam = Camera.main != null ? Camera.main : Object.FindAnyObjectByType<Camera>(FindObjectsInactive.Include);
            if (cam == null) { Fail(3, "no camera in the scene"); yield break; }
            // Every camera is switched off, because pictures come only from
            // OffscreenCapture.Render with cam.
            foreach (var c in Camera.allCameras) c.enabled = false;
            cam.enabled = false;

            var rig = Object.FindAnyObjectByType<RiderRig>();
            Transform charRoot = rig != null ? rig.CharacterRoot : null;
            Transform boardRoot = rig != null ? rig.BoardRoot : null;
            // The bake follows the rider plus the character and board roots. Those roots are null
            // when no RiderRig is found.
            bake = new FilmBake(run.rider.transform, new[] { charRoot, boardRoot }, tape.dt);

            // The first run: the same tape, the same checks; it renders nothing. Until it holds,
            // nothing is filmed.
            var source = Object.FindAnyObjectByType<RideFeedbackSource>();
            // Each pass waits for the end of a frame, after the replay has stepped.
            var eof = new WaitForEndOfFrame();
            // For example, a tape of 1800 ticks is baked up to tick 1860.
            int end = tape.ticks + TailTicks;
            int frames = 0;
            while (true)
            {
                yield return eof;
                frames++;
                // Any divergence from the tape ends the run before anything more is baked.
                if (!player.Same)
                {
                    Fail(1, "the tape does not hold: " + player.FirstDifference);
                    yield break;
                }
                // Frames before the replay starts are counted, and after 100000 of them the run
                // gives up.
                if (!player.Started) { if (frames > 100000) { Fail(1, "the replay never started"); yield break; } continue; }
                int w = player.RunTick;
                // A negative RunTick means there is no run tick yet, so nothing is captured.
                if (w < 0) continue;
                // Without a feedback source the feed is its default. The rig's butter contact,
                // when it has weight, overrides the three contact fields.
                var feed = source != null ? source.Current : default;
                if (rig != null && rig.ButterContactWeight > 0f)
                {
                    feed.contactWeight = Mathf.Clamp01(rig.ButterContactWeight);
                    feed.contactPoint = rig.ButterContactPoint;
                    feed.contactAlong = rig.ButterContactAlong;
                }
                // Stores the pose, the state and the merged feed for tick w.
                bake.Capture(w, run.rider.State, feed);
                // Every 32nd tick the bake reports up to 28 percent; for example, tick 928 of 1856
                // gives 14.
                if ((w & 31) == 0) Progress(Mathf.RoundToInt(28f * w / end), "baking");
                // The loop ends once the tail tick is reached.
                if (w >= end) break;
            }
            // A mended replay is only reported, and the run goes on.
            if (player.Mended > 0)
                Debug.Log("[Film] the tape holds by its own checks: " + player.MendNote + "; the story and the score are the tape's");
            // Measured before Finish, which drops the still transforms. For example, 1860 ticks x
            // 40 transforms x 4 bytes x 7 gives 2 083 200 bytes.
            bakePeakBytes = (long)bake.Samples * bake.Transforms * sizeof(float) * 7;
            bake.Finish();
            // Bake time is the clock since it started, including the wait for the replay to begin.
            bakeSeconds = (float)clock.Elapsed.TotalSeconds;
            Debug.Log("[Film] baked " + bake.Samples + " ticks in " + bakeSeconds.ToString("0.0")
                + " s: " + bake.Transforms + " transforms, " + bake.Moving + " moving; "
                + (bake.Bytes / 1048576f).ToString("0.0") + " MB kept ("
                + (bakePeakBytes / 1048576f).ToString("0.0") + " MB of poses before the still ones were dropped)");

            // The game falls silent here: the whole simulation stands still, the rider is baked,
            // and from this point on every frame is drawn at its own moment on the tape.
            Freeze(rig);
            // From here each rendered frame advances game time by timeScale/30 seconds.
            Time.captureFramerate = Fps;

            // The plan, then the cameras: both before the first picture.
            var moments = FilmPlan.Moments(tape.story, bake.States);
            shots = FilmPlan.Plan(moments, bake.Seconds, tape.dt, grid, Fps, out string note);
            if (!string.IsNullOrEmpty(note)) Debug.Log("[Film] plan: " + note);
            foreach (var m in moments) Debug.Log("[Film] moment " + m);

            // Command-line choices: the older director, and an optional folder for FilmSight's
            // dumps.
            oldDirector = Tapes.TapeBoot.Arg(System.Environment.GetCommandLineArgs(), "-filmDirector") == "m48a";
            FilmSight.DumpDir = Tapes.TapeBoot.Arg(System.Environment.GetCommandLineArgs(), "-filmSightDump");
            sight = new FilmSight(cam, run.rider.transform, charRoot, boardRoot);
            Debug.Log("[Film] director " + (oldDirector
                ? "m48a (-filmDirector m48a: the old choice, for comparison)"
                : "night/film (what the film sees)")
                + "; the eye: " + (sight.HasBones ? "head, chest, hips" : "NO BONES (the box's middle)")
                + " and the board's ends");
            // In m48a mode the camera chooser gets no sight.
            cams = new FilmCamera(bake, cam, oldDirector ? null : sight);
            setups = new List<CamSetup>();
            // Used only in m48a mode: each trick's first-angle setup name.
            var lookByMoment = new Dictionary<FilmMoment, string>();
            // Used only by the night director: how often each camera family has been picked.
            var camByFamily = new Dictionary<string, int>();
            Physics.SyncTransforms();               // the rider is up to date before the eye reads it
            float cameraStart = (float)clock.Elapsed.TotalSeconds;
            // Draws are counted from here, so the log reports only the looks made during the
            // camera search.
            int drawsStart = sight.Draws;
            if (oldDirector)
            {
                // m48a: the plain shots choose first, then the cold opens and second angles look
                // where the first angle of their trick did.
                const int PassCount = 2;     // the first to pick, then the second
                // Pass 0 handles plain shots and pass 1 handles cold opens and replays, so a
                // trick's first angle is chosen before its second.
                for (int pass = 0; pass < PassCount; pass++)
                for (int i = 0; i < shots.Count; i++)
                {
                    var shot = shots[i];
                    bool second = shot.cold || shot.replay;
                    // Skips second angles in pass 0 and plain shots in pass 1.
                    if ((pass == 0) == second) continue;
                    while (setups.Count <= i) setups.Add(null);
                    // End shots keep a null setup.
                    if (shot.kind == ShotKind.End) continue;
                    // The second angle of a trick looks where the first did.
                    string prefer = second && shot.moment != null
                        && lookByMoment.TryGetValue(shot.moment, out var p) ? p : null;
                    // prefer is the name recorded for this shot's trick, or null when none was
                    // recorded.
                    var setup = cams.Choose(shot, prefer);
                    setups[i] = setup;
                    shot.camera = setup.name;
                    // Only first angles record a name, so a trick's second angle reads the name of
                    // its first.
                    if (!second && shot.moment != null) lookByMoment[shot.moment] = setup.name;
                }
            }
            else
            {
                // The shot-level rules first, then the cameras: each finished piece is a shot.
                for (int i = 0; i < shots.Count; i++)
                    if (FilmPlan.SplitAtTakeOff(shots, i, grid, Fps, bake.dt))
                    {
                        note += "the run-up of \"" + shots[i + 1].moment.name + "\" its own shot at beat "
                                + shots[i + 1].beatFrom + "; ";
                        // The split inserted a shot after i. Skipping it keeps the new run-up shot
                        // from being split again.
                        i++;
                    }
                // Each trick shot may be rewritten so its replay starts from the lip, 0.12 s after
                // the trick's first tick.
                foreach (var s in shots)
                    if (s.moment != null && FilmPlan.ReplayFromLip(s, s.moment.from * bake.dt + 0.12f,
                                                             s.moment.landing * bake.dt))
                        note += "the second angle of \"" + s.moment.name + "\" from the lip, slower; ";
                // The opening shot, when it holds a trick, may start 7 frames later in the ride.
                if (shots.Count > 0 && shots[0].moment != null
                    && FilmPlan.LateHook(shots[0], 7, shots[0].moment.landing * bake.dt))
                    note += "the hook starts " + 7 + " frames later in the ride; ";
                // One null slot per shot, so setups lines up with shots by index.
                for (int i = 0; i < shots.Count; i++) setups.Add(null);
                var soFar = new Dictionary<FilmMoment, List<string>>();
                for (int i = 0; i < shots.Count; i++)
                {
                    var shot = shots[i];
                    if (shot.kind == ShotKind.End) continue;
                    // The two cuts behind this one, nearest first
                    var recent = new List<string>();
                    // recent holds the families of the two nearest earlier setups, skipping null
                    // slots.
                    for (int back = 1; back <= 2 && i - back >= 0; back++)
                        if (setups[i - back] != null) recent.Add(FilmDirector.Family(setups[i - back].name));
                    // earlier lists the setups already chosen for this shot's trick, in order, or
                    // null on the trick's first shot.
                    var earlier = shot.moment != null && soFar.TryGetValue(shot.moment, out var list) ? list : null;
                    var setup = cams.Choose(shot, earlier, recent, shot.replay, camByFamily);
                    setups[i] = setup;
                    shot.camera = setup.name;
                    // how often each kind of camera has been chosen so far
                    string family = FilmDirector.Family(setup.name);
                    // For example, a second pick from the same family raises its count to 2.
                    camByFamily[family] = camByFamily.TryGetValue(family, out int prev) ? prev + 1 : 1;
                    if (shot.moment != null)
                    {
                        if (!soFar.ContainsKey(shot.moment)) soFar[shot.moment] = new List<string>();
                        soFar[shot.moment].Add(setup.name);
                    }
                }
                // A Follow after a Follow or the title with the same kind of camera: the cut
                // dies (FilmPlan.Merge).
                for (int i = 1; i < shots.Count; i++)
                    if (shots[i].kind == ShotKind.Follow && setups[i] != null && setups[i - 1] != null
                        && (shots[i - 1].kind == ShotKind.Follow || shots[i - 1].kind == ShotKind.Title)
                        && FilmDirector.Family(setups[i].name) == FilmDirector.Family(setups[i - 1].name))
                    {
                        // The beat is read before Merge, which changes the shot list.
                        int dropbeat = shots[i].beatFrom;
                        if (FilmPlan.Merge(shots, i, grid, Fps, bake.Seconds))
                        {
                            // The merged shot's setup is removed as well, so setups stays aligned
                            // with shots.
                            setups.RemoveAt(i);
                            note += "the cut at beat " + dropbeat + " dropped (the same kind of camera twice); ";
                            // The next shot has moved into index i, so the next pass compares it
                            // with the merged shot.
                            i--;
                        }
                    }
            }

            Debug.Log("[Film] cameras chosen in " + ((float)clock.Elapsed.TotalSeconds - cameraStart).ToString("0.00")
                + " s, " + (sight.Draws - drawsStart) + " looks by the eye");
            // cuts.txt is written before any rendering, so the plan is on disk even if filming
            // fails.
            try { File.WriteAllText(Path.Combine(dir, "cuts.txt"), FilmPlan.CutList(shots, grid, Fps)); }
            catch (System.Exception e) { Fail(FilmFailure.Write, "cuts.txt: " + e.Message); yield break; }

            titles = new FilmTitles();
            // An empty rider name shows as RIDER.
            string riderName = string.IsNullOrEmpty(tape.rider) ? "RIDER" : tape.rider;
            // Every word that can end up on a card, set before the first picture
            var text = new StringBuilder(riderName);
            foreach (var m in moments) text.Append(' ').Append(m.name);
            // Each of the seven sizes used on cards is prepared with the rider's name and every
            // trick name.
            foreach (int sizePx in new[] { 72, 52, 112, 40, 220, 64, 26 })
                titles.Prepare(sizePx, text.ToString());
            // The plan as a list of pictures in order: up to a second of run-up that is not
            // drawn, then the shot's own frames.
            var jobs = this.jobs;
            foreach (var shot in shots)
            {
                int index = shots.IndexOf(shot);
                // An End shot adds one drawn job per frame, each at the ride's end time.
                if (shot.kind == ShotKind.End) { for (int f = shot.frameFrom; f < shot.frameTo; f++)
                    jobs.Add(new Job { shot = index, frame = f, r = bake.Seconds, rPrev = bake.Seconds, render = true }); continue; }
                float r0 = shot.ride[0];
                // For example, a shot whose ride starts at 5.0 s gets run-up from 4.0 s, which is
                // 30 undrawn jobs at 4.000, 4.033 and so on. A shot starting at 0.4 s gets 12
                // run-up jobs, and one starting at 0 gets none.
                float from = Mathf.Max(0f, r0 - RunUpSeconds);
                int pre = Mathf.RoundToInt((r0 - from) * Fps);
                float prev = from;
                for (int k = 0; k < pre; k++)
                {
                    float r = from + k / (float)Fps;
                    // Only the first run-up job starts a fresh pass. Its rPrev equals r, so it
                    // spans no ride time.
                    jobs.Add(new Job { shot = index, frame = -1, r = r, rPrev = k == 0 ? r : prev, render = false, first = k == 0 });
                    prev = r;
                }
                for (int f = shot.frameFrom; f < shot.frameTo; f++)
                {
                    float r = shot.RideAt(f);
                    // A drawn frame is a fresh start only when its shot has no run-up.
                    jobs.Add(new Job { shot = index, frame = f, r = r, rPrev = prev, render = true, first = pre == 0 && f == shot.frameFrom });
                    prev = r;
                }
            }
            // The film's length is the last shot's end frame; for example, 1350 frames is 45 s.
            int total = shots[shots.Count - 1].frameTo;
            float length = total / (float)Fps;
            // The last shot's first frame marks the end card: the music is cut there and the sting
            // follows.
            int endCardFrame = shots[shots.Count - 1].frameFrom;

            var args = System.Environment.GetCommandLineArgs();
            // -filmFramesOnly writes PNG files in frames/ instead of encoding.
            bool framesOnly = System.Array.IndexOf(args, "-filmFramesOnly") >= 0;
            string sinkName = Tapes.TapeBoot.Arg(args, "-filmEncoder");
            string mp4 = Path.Combine(dir, "FILM.mp4");
            string framesDir = Path.Combine(dir, "frames");

            // ---------------------------------------------------------------- the sound, decided now
            short[] mix = null;
            int mixRate = 0;
            try
            {
                var music = FilmAudio.Read(musicPath);
                var sting = stingPath != null ? FilmAudio.Read(stingPath) : null;
                // The mix is built once for the whole film. mix.Length / 2 is used as its frame
                // count, so it holds two samples per frame.
                mix = FilmAudio.Mix(music, sting, endCardFrame, total, Fps, out mixRate);
                Debug.Log("[Film] sound: " + music.Name + " (" + music.SampleRate + " Hz, " + music.Channels + " ch, " + music.Bits + " bit)"
                    + " to frame " + endCardFrame + (sting != null ? ", then " + sting.Name : "")
                    + ": " + (mix.Length / 2) + " frames at " + mixRate + " Hz");
            }
            catch (System.Exception e) { Fail(3, "the sound: " + e.Message); yield break; }

            // In frames-only mode no encoder is made, and encoder stays null.
            if (framesOnly) Directory.CreateDirectory(framesDir);
            else
            {
                // ffmpeg is given the sound files and the end-card and total times. Native, or no
                // -filmEncoder at all, uses NativeFilmEncoder, and any other name fails.
                if (sinkName == "ffmpeg")
                    encoder = new FfmpegFilmEncoder(musicPath, stingPath, endCardFrame / (float)Fps, length);
                else if (sinkName == null || sinkName == "native") encoder = new NativeFilmEncoder();
                else { Fail(3, "-filmEncoder " + sinkName + ": native or ffmpeg"); yield break; }
                try
                {
                    inEncoder.Start();
                    // The whole mix is handed to the encoder before any video frame.
                    encoder.Begin(mp4, FilmFormat.Film(mixRate));
                    encoder.Audio(mix, mix.Length / 2);
                    inEncoder.Stop();
                    Debug.Log("[Film] encoder " + encoder.Name + (encoder is FfmpegFilmEncoder ff ? ": ffmpeg " + ff.Arguments : ""));
                }
                catch (FilmEncodeException e) { Fail(e.Kind, e.Message); yield break; }
                catch (System.Exception e) { Fail(FilmFailure.Encode, e.GetType().Name + " " + e.Message); yield break; }
            }

            // One W x H capture is reused for every frame, and buf holds one frame as W*H*3 bytes.
            capture = new OffscreenCapture(W, H);
            var buf = new byte[W * H * 3];
            // Each drawn frame that is not an end card adds one row; the last two columns are
            // appended after the eye's look.
            var csv = new StringBuilder("frame,shot,kind,ride_s,in_frame,height_share,box_x0,box_y0,box_x1,box_y1,points_seen,near_cover\n");
            // Thumbnails keyed by output frame: each shot's first, middle and last frames.
            var thumbs = new Dictionary<int, byte[]>();
            float bakeEnd = (float)clock.Elapsed.TotalSeconds;
            // The poster search poses the rider and places the camera itself. It happens before
            // filming is set, so Update does not compete with it.
            int posterFrame = oldDirector ? PosterFrame(moments) : PosterFrameSeen(moments);
            Debug.Log("[Film] poster: frame " + posterFrame + " (" + ((float)clock.Elapsed.TotalSeconds - bakeEnd).ToString("0.00") + " s)");
            int allSeen = 0;
            int coverFrames = 0;
            float coverMax = 0f;
            int sampled = 0, inFrame = 0, outFrames = 0, written = 0;
            byte[] poster = null;
            // These start at 1 and 0 so that the first measured frame sets both.
            float fracMin = 1f, fracMax = 0f;

            float filmStart = (float)clock.Elapsed.TotalSeconds;
            filming = true;
            cursor = 0;
            // Filming starts at the first job and at normal speed.
            Time.timeScale = 1f;
            while (cursor < jobs.Count)
            {
                // Earlier in this frame Update has posed and placed everything for jobs[cursor];
                // the render happens here, at the frame's end.
                yield return eof;
                // A Fail raised elsewhere ends the loop on the next frame.
                if (failed) yield break;
                var g = jobs[cursor];
                // Run-up jobs are not drawn, but each of their frames still lets the snow and feed
                // advance.
                if (g.render)
                {
                    var shot = shots[g.shot];
                    try
                    {
                        if (shot.kind == ShotKind.End)
                        {
                            // End-card frames start black, and the frame's index within the shot
                            // is passed to EndCard.
                            System.Array.Clear(buf, 0, buf.Length);
                            titles.EndCard(buf, W, H, riderName, tape.score, Clock(tape.Seconds),
                                Date(tape.made), g.frame - shot.frameFrom);
                        }
                        else
                        {
                            // Where the rider is in the picture, measured
                            bool inView = cams.RiderInFrame(g.r, out float height, out Rect box);
                            // Each measured frame counts as in or out of view, and the rider's
                            // height share feeds the minimum and maximum written to FILM.json.
                            sampled++;
                            if (inView) inFrame++; else outFrames++;
                            fracMin = Mathf.Min(fracMin, height);
                            fracMax = Mathf.Max(fracMax, height);
                            csv.Append(g.frame).Append(',').Append(g.shot).Append(',').Append(shot.kind).Append(',')
                                .Append(g.r.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                                .Append(inView ? 1 : 0).Append(',')
                                .Append(height.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                                .Append(box.xMin.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                                .Append(box.yMin.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                                .Append(box.xMax.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                                .Append(box.yMax.ToString("0.000", CultureInfo.InvariantCulture)).Append('\n');

                            // The eye over the same picture: how many of the rider's points it saw,
                            // and how much nearer scenery covered him. Reported, not asserted.
                            bake.Box(g.r, out var centre, out var heading);
                            // The eye looks from the placed camera at the rider's points around
                            // the baked box centre and heading.
                            var look = sight.Look(cam, centre, heading, sight.RiderPoints(centre, heading));
                            if (look.AllSeen) allSeen++;
                            // Frames where nearer scenery covers more than 0.15 of the picture are
                            // counted.
                            if (look.cover > 0.15f) coverFrames++;
                            coverMax = Mathf.Max(coverMax, look.cover);
                            csv.Length--;          // the line ending from above
                            csv.Append(',').Append(look.seen).Append(',')
                                .Append(look.cover.ToString("0.000", CultureInfo.InvariantCulture)).Append('\n');

                            var color = capture.Render(cam, false);
                            if (color == null) throw new System.InvalidOperationException("the off-screen capture gave no picture");
                            // The raw RGB bytes are copied into buf in the texture's row order,
                            // bottom row first; WritePng and WriteSheet rely on that order.
                            color.GetRawTextureData<byte>().CopyTo(buf);
                            // The poster keeps a copy of the frame before any card is drawn on it.
                            if (g.frame == posterFrame) poster = (byte[])buf.Clone();

                            // The title card is drawn over the rendered picture, with the frame's
                            // index within the shot.
                            if (shot.kind == ShotKind.Title)
                                titles.TitleCard(buf, W, H, riderName, "GOUGH ST.  SAN FRANCISCO", Date(tape.made),
                                    g.frame - shot.frameFrom);
                            // Trick cards appear from cardFrom onward; a negative cardFrom means
                            // the shot has none.
                            if (shot.cardFrom >= 0 && g.frame >= shot.cardFrom && shot.moment != null)
                                titles.TrickCard(buf, W, H, shot.moment.name, shot.moment.points,
                                    g.frame - shot.cardFrom);
                        }
                        // For frames 100..159, thumbnails are kept at 100, 129 and 159, the same
                        // frames WriteSheet picks.
                        int mid = (shot.frameFrom + shot.frameTo) / 2;
                        if (g.frame == shot.frameFrom || g.frame == mid || g.frame == shot.frameTo - 1)
                            thumbs[g.frame] = Thumb(buf);
                    }
                    catch (System.Exception e)
                    {
                        // Shots are reported counting from 1.
                        Fail(FilmFailure.Render, "frame " + g.frame + " (shot " + (g.shot + 1) + "): "
                            + e.GetType().Name + " " + e.Message);
                        yield break;
                    }

                    try
                    {
                        // Time spent inside the encoder is added to inEncoder.
                        if (encoder != null) { inEncoder.Start(); encoder.Frame(buf); inEncoder.Stop(); }
                        else WritePng(Path.Combine(framesDir, "f_" + g.frame.ToString("00000") + ".png"), buf, W, H);
                        // written counts both encoded and PNG frames and is checked against total
                        // after the loop.
                        written++;
                    }
                    catch (FilmEncodeException e) { inEncoder.Stop(); Fail(e.Kind, e.Message); yield break; }
                    catch (System.Exception e) { inEncoder.Stop(); Fail(encoder != null ? FilmFailure.Encode : FilmFailure.Write,
                        "frame " + g.frame + ": " + e.GetType().Name + " " + e.Message); yield break; }
                    // Reports every 8th frame; the filming phase goes from 30 up to 96 percent.
                    if ((g.frame & 7) == 0) Progress(Fps + Mathf.RoundToInt(66f * g.frame / total), "filming");
                }
                // The job is done, and timeScale is now set for the next frame.
                cursor++;
                if (cursor < jobs.Count)
                {
                    var next = jobs[cursor];
                    // With captureFramerate at 30, one frame advances game time by timeScale/30,
                    // so game time moves by next.r - next.rPrev. For example, two jobs 0.01667 s
                    // apart give 0.5 for half-speed motion. A fresh start runs at 1, and the value
                    // is clamped to 0..100.
                    Time.timeScale = next.first ? 1f : Mathf.Clamp((next.r - next.rPrev) * Fps, 0f, 100f);
                }
            }
            filming = false;
            // Normal speed is restored before any file work.
            Time.timeScale = 1f;
            filmSeconds = (float)clock.Elapsed.TotalSeconds - filmStart;

            float encodeStart = (float)clock.Elapsed.TotalSeconds;
            // Every End and shot frame must have been drawn; a short count is a render failure.
            if (written != total) { Fail(FilmFailure.Render, written + " frames drawn, not " + total); yield break; }
            if (framesOnly)
            {
                try
                {
                    // The sound is copied beside the frames, overwriting any earlier copy. A
                    // failure here only logs a warning.
                    File.Copy(musicPath, Path.Combine(dir, "ride.wav"), true);
                    if (stingPath != null) File.Copy(stingPath, Path.Combine(dir, "sting.wav"), true);
                    File.WriteAllText(Path.Combine(dir, "NOTE.txt"),
                        "-filmFramesOnly: the film's frames are in frames/ (f_NNNNN.png, 30 a second, "
                        + W + " x " + H + "); the sound is ride.wav cut at "
                        + (endCardFrame / (float)Fps).ToString("0.000", CultureInfo.InvariantCulture) + " s, then sting.wav, "
                        + length.ToString("0.000", CultureInfo.InvariantCulture) + " s in all. This is not a film.\n");
                }
                catch (System.Exception e) { Debug.LogWarning("[Film] the frames' note: " + e.Message); }
                // Frames-only mode still ends through Fail, with its own code, because no film
                // exists.
                Fail(FilmFailure.FramesOnly, total + " frames written as pictures in frames/ (-filmFramesOnly); no film was made");
                yield break;
            }

            // The encoder finishes here, and its time counts into inEncoder.
            Progress(97, "encoding");
            try { inEncoder.Start(); encoder.Finish(); inEncoder.Stop(); }
            catch (FilmEncodeException e) { inEncoder.Stop(); Fail(e.Kind, e.Message); yield break; }
            catch (System.Exception e) { inEncoder.Stop(); Fail(FilmFailure.Encode, e.GetType().Name + " " + e.Message); yield break; }
            // The total time spent inside encoder calls across the run.
            encoderSeconds = (float)inEncoder.Elapsed.TotalSeconds;
            string sink = encoder.Name;
            // Cleared so that a later Fail does not abort the finished encoder.
            encoder = null;
            encodeSeconds = (float)clock.Elapsed.TotalSeconds - encodeStart;

            Progress(98, "checking");
            // The mp4 opened, measured, and only then named the film; one that fails is moved
            // aside as FILM.invalid.mp4.
            float expected = length;
            // Probe opens the mp4. A file that does not open is moved aside before the failure.
            if (!NativeFilmEncoder.Probe(mp4, out probe, out string probeError))
            {
                Invalid(mp4);
                Fail(FilmFailure.Validate, "FILM.mp4 does not open: " + probeError); yield break;
            }
            // Problems lists each mismatch with the requested size, rate, frame count and length;
            // an empty list keeps the film.
            var problems = FilmValidation.Problems(probe, W, H, Fps, total, true, expected);
            Debug.Log("[Film] checked: " + probe + (problems.Count == 0 ? ": it is the film asked for" : ": " + string.Join("; ", problems)));
            // Any problem moves the file aside and fails as a validation failure.
            if (problems.Count > 0) { Invalid(mp4); Fail(FilmFailure.Validate, string.Join("; ", problems)); yield break; }

            try
            {
                // poster is null when the poster frame was never rendered as a picture.
                if (poster != null) WritePng(Path.Combine(dir, "POSTER.png"), poster, W, H);
                File.WriteAllText(Path.Combine(dir, "frames.csv"), csv.ToString());
                WriteSheet(thumbs);
                WriteJson(tape, riderName, moments, length, sampled, inFrame, outFrames, fracMin, fracMax, note, sink,
                    sinkName == "ffmpeg" ? "ffmpeg" : "native");
            }
            catch (System.Exception e)
            {
                // Never a manifest with the sheets unfinished: FILM.json is the first thing to go
                try { File.Delete(Path.Combine(dir, "FILM.json")); } catch (System.Exception) {}
                Fail(FilmFailure.Write, "the film's sheets: " + e.GetType().Name + " " + e.Message); yield break;
            }
            // Reported only; these counts never fail the run.
            Debug.Log("[Film] seen: the rider's five points all seen in " + allSeen + " of " + sampled
                + " frames; nearer scenery at most " + coverMax.ToString("0.000", CultureInfo.InvariantCulture)
                + " of the picture, over " + 0.15f.ToString("0.00", CultureInfo.InvariantCulture) + " in "
                + coverFrames + " frames; cuts between two cameras of the same kind: " + SameKindCuts());
            Progress(100, "done");
            Debug.Log("[Film] FILM " + mp4 + ": " + length.ToString("0.00") + " s, " + shots.Count + " shots"
                + "; bake " + bakeSeconds.ToString("0.0") + " s, film " + filmSeconds.ToString("0.0")
                + " s, encode tail " + encodeSeconds.ToString("0.0") + " s, in the encoder "
                + encoderSeconds.ToString("0.0") + " s; rider in frame " + inFrame + "/" + sampled);
            // Exit code 0 only after every file has been written.
            Application.Quit(0);
        }

        // Every frame of the filming: the feed, the pose, the camera, at the job's moment on the ride
        private void Update()
        {
            // Acts only during filming, on the job that Main will render at this frame's end.
            if (!filming || cursor < 0 || cursor >= jobs.Count) return;
            var g = jobs[cursor];
            // End cards only need the feed at the ride's end, with no pose or camera.
            if (shots[g.shot].kind == ShotKind.End) { feedSource.Set(bake.Feed(g.r, g.r)); return; }
            if (g.first)
            {
                // The track lays what the ride laid until this tick, then goes on live
                if (track != null && track.isActiveAndEnabled)
                    track.LayScripted(bake.FeedUntil(Mathf.FloorToInt(g.r / bake.dt)));
                if (spray != null) spray.ClearAll();        // a fresh pass, not what was left over
                // A fresh start feeds a zero-length span at r.
                feedSource.Set(bake.Feed(g.r, g.r));
            }
            else feedSource.Set(bake.Feed(g.rPrev, g.r));
            // Other jobs feed the span from rPrev to r so the snow sees the ride between two
            // frames; then the rider is posed at r.
            bake.Pose(g.r);
            // Shots with a null setup leave the camera where it is.
            if (setups[g.shot] != null) cams.Place(setups[g.shot], g.r);
        }

        // The tape's mood and the rider's gear, put on before the baking
        private void Dress(Tape tape)
        {
            // Any error here is logged as a warning, and the film goes on without the looks.
            try
            {
                // Mood names are parsed with Enum.TryParse and unknown ones are skipped. The look
                // is reapplied only when its mood differs.
                if (!string.IsNullOrEmpty(tape.mood) && System.Enum.TryParse(tape.mood, out LookMood mood))
                {
                    var look = Object.FindAnyObjectByType<StreetLook>();
                    if (look != null && look.Tuning != null && look.Tuning.mood != mood)
                    {
                        look.Tuning.mood = mood;
                        StreetLookConfig.CopyMood(mood, look.Tuning);
                        look.Apply();
                    }
                    Debug.Log("[Film] mood " + mood);
                }
                if (!string.IsNullOrEmpty(tape.wearing))
                {
                    // The gear is read from the tape as a comma list and worn from the first-build
                    // catalogue.
                    var catalogue = GearCatalogue.FirstBuild;
                    var wardrobe = new RiderWardrobe(run.rider.transform);
                    wardrobe.Wear(catalogue, Loadout.FromSaved(catalogue, tape.wearing.Split(','), null));
                    Debug.Log("[Film] wearing " + tape.wearing + " (" + wardrobe.Found + ")");
                }
            }
            catch (System.Exception e) { Debug.LogWarning("[Film] the rider's looks were not put on: " + e.Message); }
        }

        // Everything that would move the rider by itself is switched off; the snow's spray and
        // track are fed from the bake from now on
        private void Freeze(RiderRig rig)
        {
            var off = new List<string>();
            // keep compares exact types, so subclasses of the kept types are switched off.
            var keep = new HashSet<System.Type> { typeof(SnowSpray), typeof(SnowTrack), typeof(FilmMaker), typeof(TapeClock) };
            var roots = new List<Transform> { run.rider.transform };
            if (rig != null)
            {
                roots.Add(rig.transform);
                if (rig.CharacterRoot != null) roots.Add(rig.CharacterRoot);
                if (rig.BoardRoot != null) roots.Add(rig.BoardRoot);
            }
            foreach (var root in roots)
            {
                // Each enabled behaviour under the rider's roots, inactive objects included, is
                // switched off unless kept, and so is each collider.
                foreach (var b in root.GetComponentsInChildren<MonoBehaviour>(true))
                    if (b != null && b.enabled && !keep.Contains(b.GetType())) { b.enabled = false; off.Add(b.GetType().Name); }
                foreach (var col in root.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            }
            // Across the scene, the listed rider, camera, run and player behaviours are switched
            // off, except those on remote riders.
            foreach (var b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (b == null || !b.enabled || RemoteRiderView.IsRemote(b)) continue;
                if (b is RiderRig || b is SpringChains || b is BoardRig || b is RiderMotionSampler || b is RiderPresenter
                    || b is CameraRig || b is RunManager || b is TapePlayer || b is RiderController)
                {
                    b.enabled = false;
                    off.Add(b.GetType().Name);
                }
            }
            var body = run.rider.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.interpolation = RigidbodyInterpolation.None;
                // The body becomes kinematic without interpolation, so the baked poses are neither
                // moved by physics nor smoothed.
                body.isKinematic = true;
                body.detectCollisions = false;
            }
            // Physics no longer steps on its own, and SyncTransforms pushes the current poses to
            // it.
            Physics.simulationMode = SimulationMode.Script;
            Physics.SyncTransforms();
            // Spray and track now read the baked feed that Update sets each frame.
            feedSource = new FilmFeed();
            spray = Object.FindAnyObjectByType<SnowSpray>();
            track = Object.FindAnyObjectByType<SnowTrack>();
            if (spray != null) spray.SetSource(feedSource);
            if (track != null) track.SetSource(feedSource);
            Debug.Log("[Film] frozen; switched off: " + string.Join(", ", off) + "; spray " + (spray != null)
                + ", track " + (track != null));
        }

        // A file that did not pass the check is not left as FILM.mp4
        private void Invalid(string mp4)
        {
            try
            {
                // Any earlier invalid file is replaced. If the move fails, the mp4 is deleted
                // instead.
                string invalid = Path.Combine(dir, "FILM.invalid.mp4");
                if (File.Exists(invalid)) File.Delete(invalid);
                File.Move(mp4, invalid);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Film] the unchecked file stays as FILM.mp4? " + e.Message);
                try { File.Delete(mp4); } catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Counts, through FilmDirector, the same-kind cuts over the camera names of the non-End
        /// shots in order.
        /// </summary>
        private int SameKindCuts()
        {
            var families = new List<string>();
            foreach (var s in shots) if (s.kind != ShotKind.End) families.Add(s.camera);
            return FilmDirector.SameKindCuts(families);
        }

        // The poster read with the eye: the tricks by their points, most first, then the shots
        // without a trick; within the first group that has any, the frame FilmDirector.PosterWorth
        // rates highest. When no frame is found, the m48a rule.
        private int PosterFrameSeen(List<FilmMoment> moments)
        {
            var tricks = new List<FilmMoment>();
            // Tricks in the order they first appear in the shots.
            foreach (var s in shots) if (s.moment != null && !tricks.Contains(s.moment)) tricks.Add(s.moment);
            var most = new List<FilmMoment>(tricks);
            // Most points first; ties keep the order of first appearance.
            most.Sort((a, b) => b.points != a.points ? b.points.CompareTo(a.points)
                                                     : tricks.IndexOf(a).CompareTo(tricks.IndexOf(b)));
            var candidates = new List<List<int>>();
            foreach (var m in most)
            {
                var inside = new List<int>();
                for (int i = 0; i < shots.Count; i++) if (shots[i].moment == m) inside.Add(i);
                candidates.Add(inside);
            }
            var alone = new List<int>();
            for (int i = 0; i < shots.Count; i++) if (shots[i].moment == null && shots[i].kind != ShotKind.End) alone.Add(i);
            // Each non-End shot without a trick becomes its own group, after all the trick groups.
            foreach (int i in alone) candidates.Add(new List<int> { i });

            foreach (var inside in candidates)
            {
                // chosen and best are the winning frame and shot within this group, and worth
                // starts at -1.
                int chosen = -1, best = -1; float worth = -1f, front = 0f;
                foreach (int index in inside)
                {
                    var shot = shots[index];
                    var camSetup = index < setups.Count ? setups[index] : null;
                    if (camSetup == null) continue;
                    // The span of the trick's own height, so the jump's share of its air is a
                    // fraction whatever the shape is (FilmDirector.PosterWorth's height)
                    float top = -1f, span = 0.5f, ground = 0f;
                    // Air shots measure height above the trick's first tick. span is the trick's
                    // highest rise, but at least 0.5.
                    if (shot.moment != null && shot.kind == ShotKind.Air)
                    {
                        ground = bake.Centre(shot.moment.from * bake.dt).y;
                        for (int f = shot.moment.from; f <= shot.moment.landing; f++)
                            span = Mathf.Max(span, bake.Centre(f * bake.dt).y - ground);
                    }
                    // Every second frame of the shot is scored.
                    for (int f = shot.frameFrom; f < shot.frameTo; f += 2)
                    {
                        float r = shot.RideAt(f);
                        // at places the frame within the trick. For air, a 1.2 rise at 0.6 gives
                        // 0.5. For a rail locked at 100 and landed at 140, it is 1 at 120 and 0.5
                        // at 110. Otherwise it peaks 4 frames before landing: with a landing at 60
                        // it is 1 at 56 and 0.5 at 46, and below 0 beyond 20 frames away.
                        float at = 0f;
                        if (shot.moment != null)
                        {
                            if (shot.kind == ShotKind.Air) at = (bake.Centre(r).y - ground) / span;
                            else if (shot.kind == ShotKind.Follow && shot.lockFrame >= 0 && shot.landFrame > shot.lockFrame)
                                // the middle of the rail, falling off to nothing at the lock and the land
                                at = f >= shot.lockFrame && f <= shot.landFrame
                                    ? 1f - Mathf.Abs((f - 0.5f * (shot.lockFrame + shot.landFrame)))
                                           / (0.5f * (shot.landFrame - shot.lockFrame)) : 0f;
                            else if (shot.landFrame >= 0) at = 1f - Mathf.Abs(f - (shot.landFrame - 4)) / 20f;
                        }
                        // Each sample poses the rider and places the camera as filming would, then
                        // rates the view.
                        bake.Pose(r);
                        cams.Place(camSetup, r);
                        bool inView = cams.RiderInFrame(r, out float h, out _);
                        bake.Box(r, out var c, out var hd);
                        var look = sight.Look(cam, c, hd, sight.RiderPoints(c, hd));
                        float facing = sight.Facing(cam.transform.position);
                        float score = FilmDirector.PosterWorth(inView, look, h, at, facing);
                        if (score > top) top = score;
                        // The comparison is strict, so the earliest of equal scores wins.
                        if (score > worth) { worth = score; chosen = f; best = index; front = facing; }
                    }
                }
                // The first group with any scored frame decides, and later groups are not tried.
                if (chosen >= 0)
                {
                    var shot = shots[best];
                    Debug.Log("[Film] poster from shot " + (best + 1) + " (" + shot.kind + (shot.cold ? " cold open" : shot.replay ? " second angle" : "")
                        + (shot.moment != null ? " \"" + shot.moment.name + "\"" : "") + ", " + setups[best].name + "): frame " + chosen
                        + ", worth " + worth.ToString("0.00", CultureInfo.InvariantCulture)
                        + ", his front " + front.ToString("0.00", CultureInfo.InvariantCulture));
                    return chosen;
                }
            }
            Debug.Log("[Film] poster: no frame of the film is clear; the m48a rule");
            // No group had a setup to score, so the fallback rule picks the frame.
            return PosterFrame(moments);
        }

        // The poster by the m48a rule: the shot with the most points, at that shot's own best
        // frame: the middle of the rail, the top of the air, or just before the landing
        private int PosterFrame(List<FilmMoment> moments)
        {
            FilmShot best = null;
            foreach (var s in shots)
                if (s.moment != null && !s.cold && !s.replay && (best == null || s.moment.points > best.moment.points)) best = s;
            if (best == null)
            {
                // Without a trick: the middle of the first title shot, or else frame 0.
                foreach (var s in shots) if (s.kind == ShotKind.Title) return s.frameFrom + s.Frames / 2;
                return 0;
            }
            // Rail: midway between lock and land; for example, 100 and 140 give 120.
            if (best.kind == ShotKind.Follow && best.lockFrame >= 0) return (best.lockFrame + best.landFrame) / 2;
            if (best.kind == ShotKind.Air)
            {
                int top = best.frameFrom; float height = float.MinValue;
                // Air: the frame with the highest centre from the shot's start up to the landing.
                // If that range is empty, frameFrom is returned.
                for (int f = best.frameFrom; f < best.landFrame; f++)
                {
                    float h = bake.Centre(best.RideAt(f)).y;
                    if (h > height) { height = h; top = f; }
                }
                return top;
            }
            // Otherwise four frames before landing, but not before the shot's start.
            return Mathf.Max(best.frameFrom, best.landFrame - 4);
        }

        /// <summary>
        /// Quarter size, 270 x 480. Each output byte averages four samples at offsets 0 and 2 of
        /// its 4 x 4 block; for example, 10, 20, 30 and 40 give 25. Rows keep the source's order.
        /// </summary>
        private static byte[] Thumb(byte[] px)
        {
            var small = new byte[(W / 4) * (H / 4) * 3];
            for (int y = 0; y < H / 4; y++)
                for (int x = 0; x < W / 4; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        int s = 0;
                        for (int dy = 0; dy < 4; dy += 2)
                            for (int dx = 0; dx < 4; dx += 2) s += px[((y * 4 + dy) * W + x * 4 + dx) * 3 + c];
                        small[(y * (W / 4) + x) * 3 + c] = (byte)(s / 4);
                    }
            return small;
        }

        /// <summary>
        /// px must be w*h*3 RGB bytes, bottom row first as Texture2D holds them. The texture is
        /// destroyed after encoding.
        /// </summary>
        private static void WritePng(string path, byte[] px, int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.LoadRawTextureData(px);
            tex.Apply(false);
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Object.Destroy(tex);
        }

        // SHEET.png: every shot, its kind, its beats, and a frame from each part of it
        private void WriteSheet(Dictionary<int, byte[]> thumbs)
        {
            // Tiles are 282 wide: a 270-pixel thumbnail plus the gap. For example, 10 shots make a
            // sheet of 858 x 5392.
            const int tile = 282, gap = 12, head = 46;
            int w = gap + 3 * tile, h = gap + shots.Count * (head + H / 4 + gap);
            var sheet = new byte[w * h * 3];
            // The whole sheet starts filled with ink.
            FilmTitles.Fill(sheet, w, h, 0, 0, w, h, FilmTitles.Ink, 1f);
            for (int i = 0; i < shots.Count; i++)
            {
                var shot = shots[i];
                int y0 = gap + i * (head + H / 4 + gap);
                string label = (i + 1).ToString("00") + "  " + shot.kind
                    + (shot.cold ? " COLD OPEN" : shot.replay ? " 2ND ANGLE" : "")
                    + "  B" + shot.beatFrom + "-" + shot.beatTo + "  " + (shot.frameFrom / (float)Fps).ToString("0.00", CultureInfo.InvariantCulture) + "S"
                    + (shot.moment != null ? "  \"" + shot.moment.name + "\"" : "");
                // Each row is labelled in paper colour at size 26.
                titles.Text(sheet, w, h, label, 26, gap, y0 + 32, FilmTitles.Paper, 1);
                // The same three frames Main kept; a missing one is left blank.
                int[] picked = { shot.frameFrom, (shot.frameFrom + shot.frameTo) / 2, shot.frameTo - 1 };
                for (int c = 0; c < 3; c++)
                {
                    if (!thumbs.TryGetValue(picked[c], out byte[] small)) continue;
                    int x0 = gap + c * tile, ty = y0 + head;
                    for (int y = 0; y < H / 4; y++)
                    {
                        int s = y * (W / 4) * 3;
                        // The sheet is bottom row first, like the thumbnails. Thumbnail row y,
                        // counted from the bottom, goes to top-down row ty + 479 - y, which is
                        // then flipped to storage row h - 1 - that.
                        int d = ((h - 1 - (ty + (H / 4 - 1 - y))) * w + x0) * 3;
                        System.Buffer.BlockCopy(small, s, sheet, d, (W / 4) * 3);
                    }
                }
            }
            WritePng(Path.Combine(dir, "SHEET.png"), sheet, w, h);
        }

        // The encoder's word is "<name> <version>": the second part, or nothing.
        private static string EncoderVersion(string name)
        {
            // For example, a name of two words gives the second word; a single word or null gives
            // an empty string.
            string[] parts = (name ?? "").Split(' ');
            return parts.Length > 1 ? parts[1] : "";
        }

        /// <summary>
        /// Minutes and seconds; for example, 75.5 gives 1:15.50 and 65.25 gives 1:05.25.
        /// </summary>
        private static string Clock(float s) => ((int)(s / 60)).ToString("0") + ":"
            + (s % 60f).ToString("00.00", CultureInfo.InvariantCulture);
        private static string Date(string made)
        {
            // A parseable date becomes day.month.year; anything else is returned as written, and
            // null becomes empty.
            if (System.DateTime.TryParse(made, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
                return at.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            return made ?? "";
        }

        [System.Serializable] private class JFilm
        {
            /// <summary>
            /// JsonUtility writes the public fields. schema, fps, width and height default to the
            /// class constants.
            /// </summary>
            public int schema = JsonSchema;
            public string title, rider, date, tape, music, mood, wearing;
            public int score, fps = Fps, width = W, height = H, frames, shots;
            public int endCardFrame;
            public float time, length;
            public JCut[] cuts;
            public JHold[] holds;
            public int sampledFrames, riderInFrame, riderOutOfFrame;
            public float riderHeightMin, riderHeightMax;
            public int bakeTicks, bakeTransforms, bakeMoving;
            public float bakeMB, bakePeakMB;
            public float bakeSeconds, filmSeconds, encodeSeconds, totalSeconds;
            public string plan;
            public string encoder, encoderName, encoderVersion;
            public JProbe probe;
            /// <summary>
            /// The mend fields are copied from the player by WriteJson.
            /// </summary>
            public int mended, mendedOnRail, mendFirstTick = -1, mendWorstTick = -1;
            public float mendWorstPosition, mendWorstVelocity;
        }

        // What the check found in the finished file, and how long the encoder took
        [System.Serializable] private class JProbe
        {
            /// <summary>
            /// Set to true only by WriteJson, which runs after the file has passed the check.
            /// </summary>
            public bool validated;
            public string videoCodec, audioCodec;
            public int width, height, frames, audioSampleRate, audioChannels;
            public float frameRate, durationSeconds, videoSeconds, audioSeconds;
            public float firstFrameSeconds, lastFrameSeconds;
            public bool firstFrameDecoded, lastFrameDecoded;
            public long bytes;
            public float encoderSeconds;
        }

        [System.Serializable] private class JCut
        {
            public int index;
            public int frame, beat, beats;
            public float time;                       // the cut's own instant
            public float fromBeatMs;                 // how far it is from the nearest beat
            public string kind, camera, trick;
            public int points;
            public float rideFrom, rideTo, speed;
            /// <summary>
            /// -1 means the shot has no landing or lock frame.
            /// </summary>
            public int landFrame = -1, lockFrame = -1;
            public float landFromSnareMs, lockFromSnareMs;
            public string cameraCheck;
        }

        [System.Serializable] private class JHold
        {
            /// <summary>
            /// The output frame range of a hold and its trick's name.
            /// </summary>
            public int from, to;
            public string trick;
        }

        private void WriteJson(Tape tape, string riderName, List<FilmMoment> moments, float length,
                               int sampled, int inFrame, int outFrames, float fracMin, float fracMax, string note,
                               string sink, string sinkKind)
        {
            // frames and endCardFrame come from the last shot, as in Main.
            var film = new JFilm
            {
                title = riderName + " on Gough St.",
                rider = riderName,
                date = tape.made,
                tape = Path.GetFileName(player.TapePath),
                music = Path.GetFileName(musicPath) + (stingPath != null ? " + " + Path.GetFileName(stingPath) : ""),
                mood = tape.mood,
                wearing = tape.wearing,
                score = tape.score,
                time = tape.Seconds,
                length = length,
                frames = shots[shots.Count - 1].frameTo,
                shots = shots.Count,
                endCardFrame = shots[shots.Count - 1].frameFrom,
                sampledFrames = sampled, riderInFrame = inFrame, riderOutOfFrame = outFrames,
                riderHeightMin = fracMin, riderHeightMax = fracMax,
                bakeTicks = bake.Samples, bakeTransforms = bake.Transforms, bakeMoving = bake.Moving,
                bakeMB = bake.Bytes / 1048576f, bakePeakMB = bakePeakBytes / 1048576f,
                bakeSeconds = bakeSeconds, filmSeconds = filmSeconds, encodeSeconds = encodeSeconds,
                totalSeconds = (float)clock.Elapsed.TotalSeconds,
                plan = note,
                encoder = sinkKind == "ffmpeg" ? "ffmpeg libx264 crf 18 medium, aac 192k (developer comparison)" : sink,
                encoderName = sinkKind == "ffmpeg" ? "ffmpeg" : "NKFilmEncoder",
                encoderVersion = sinkKind == "ffmpeg" ? "Homebrew"
                    : EncoderVersion(sink),
                probe = new JProbe
                {
                    validated = true,                 // written only after the file passed the check
                    videoCodec = FilmProbe.FourCC(probe.videoCodec), audioCodec = FilmProbe.FourCC(probe.audioCodec),
                    width = probe.width, height = probe.height, frames = probe.videoFrames,
                    audioSampleRate = probe.audioSampleRate, audioChannels = probe.audioChannels,
                    frameRate = (float)probe.frameRate, durationSeconds = (float)probe.durationSeconds,
                    videoSeconds = (float)probe.videoSeconds, audioSeconds = (float)probe.audioSeconds,
                    firstFrameSeconds = (float)probe.firstFrameSeconds, lastFrameSeconds = (float)probe.lastFrameSeconds,
                    firstFrameDecoded = probe.firstFrameDecoded != 0, lastFrameDecoded = probe.lastFrameDecoded != 0,
                    bytes = probe.fileBytes, encoderSeconds = encoderSeconds
                },
                mended = player.Mended,
                mendedOnRail = player.MendedOnRail,
                mendFirstTick = player.FirstMendTick,
                mendWorstTick = player.WorstTick,
                mendWorstPosition = player.WorstPosition,
                mendWorstVelocity = player.WorstVelocity
            };
            var cuts = new List<JCut>();
            var holds = new List<JHold>();
            for (int i = 0; i < shots.Count; i++)
            {
                var shot = shots[i];
                // The cut's time in seconds from its first frame; for example, frame 450 is 15 s.
                float t = shot.frameFrom / (float)Fps;
                // Distances are in milliseconds, and the snare distances are 0 when the shot has
                // no land or lock frame. speed is the rail speed for Follow shots and the shot's
                // minimum otherwise.
                cuts.Add(new JCut
                {
                    index = i + 1,
                    frame = shot.frameFrom,
                    beat = shot.beatFrom,
                    beats = shot.beatTo - shot.beatFrom,
                    time = t,
                    fromBeatMs = grid.NearestBeatDistance(t) * 1000f,
                    kind = shot.kind + (shot.cold ? " cold open" : shot.replay ? " second angle" : ""),
                    camera = shot.camera,
                    trick = shot.moment != null ? shot.moment.name : "",
                    points = shot.moment != null ? shot.moment.points : 0,
                    rideFrom = shot.ride[0],
                    rideTo = shot.ride[shot.ride.Length - 1],
                    speed = shot.kind == ShotKind.Follow ? shot.railSpeed : shot.speedMin,
                    landFrame = shot.landFrame,
                    lockFrame = shot.lockFrame,
                    landFromSnareMs = shot.landFrame >= 0 ? grid.NearestSnareDistance(shot.landFrame / (float)Fps) * 1000f : 0f,
                    lockFromSnareMs = shot.lockFrame >= 0 ? grid.NearestSnareDistance(shot.lockFrame / (float)Fps) * 1000f : 0f,
                    cameraCheck = i < setups.Count && setups[i] != null ? setups[i].Report : ""
                });
                // Only shots with a hold, where holdFrom >= 0, get an entry.
                if (shot.holdFrom >= 0)
                    holds.Add(new JHold { from = shot.holdFrom, to = shot.holdTo,
                        trick = shot.moment != null ? shot.moment.name : "" });
            }
            film.cuts = cuts.ToArray();
            film.holds = holds.ToArray();
            // Written last, after the poster, frames.csv and the sheet in Main's order.
            File.WriteAllText(Path.Combine(dir, "FILM.json"), JsonUtility.ToJson(film, true));
        }
    }
}
