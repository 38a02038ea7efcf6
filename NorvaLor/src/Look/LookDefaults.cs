using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>
    /// The player's looks, in the first frame (unity.md 53.7). Every look pass started from
    /// the menu keeps the odd numbers it was given; this turns on what the player had, BEFORE
    /// the first frame, so the drive waits for them instead of a moment of the plain street in
    /// between (unity.md 51.7: the evening wait longer for the moon than for the whole rest of
    /// the programme). The command-line picker stays the test path: -lookPass decides, and
    /// the trial mark gives a trial the pass it carries, whatever the start is.
    /// </summary>
    public static class LookDefaults
    {
        /// <summary>
        /// The player's switches, in one place (unity.md 54.4): the menu draws the Looks
        /// section from this same object, and Keys learns every key before the first frame.
        /// </summary>
        public static LookSwitches Switches { get; private set; }

        /// <summary>The file these looks are kept in; null = nothing kept, this run (batch).</summary>
        public static string StorePath { get; private set; }

        /// <summary>What the start decided (unity.md 55.4): the section label's life.</summary>
        public static LookStart Start { get; private set; }

        /// <summary>The first frame's job, computed from the run and nothing else (unity.md 55.4):
        /// -batchmode without -lookPass is OFF whatever was kept, so the batch suites stay the
        /// picture they were verified on (19.1: classes that never join a pass stay aside), and
        /// the trial mark gives a trial its pass. -lookDefaults is the check's door (54.12):
        /// Tools/look/check_default.sh runs a batch build that draws the player's looks, which
        /// -batchmode would otherwise forbid; nothing else about the run changes.</summary>
        public static LookStart Decide(string[] args, bool batch, bool trialMark)
        {
            // -lookPass only has to be present, and it wins over everything else, the trial mark
            // and -lookDefaults included. The picker then owns the passes and the kept file is not
            // read.
            if (Array.IndexOf(args, "-lookPass") >= 0) return LookStart.CommandLine;
            // Interactive runs, trial-marked runs and batch runs carrying -lookDefaults all get
            // the player's looks. Only a plain batch run falls through to BatchOff.
            if (!batch || trialMark || Array.IndexOf(args, DefaultsFlag) >= 0)
                return LookStart.Player;
            return LookStart.BatchOff;
        }

        /// <summary>Where the player's looks are kept this run: beside the -menuSave file
        /// when there is one, else the desktop's persistent folder; null = nothing kept
        /// (batch runs, and a -menuSave with no path).</summary>
        public static string StoreFor(string[] args, bool batch, string persistentDir)
        {
            // The token after -menuSave counts as a path only when it does not start with "-". A
            // following flag is not taken as a file name, and the search falls through to the
            // batch check.
            int i = Array.IndexOf(args, "-menuSave");
            if (i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal))
            {
                // GetFullPath resolves a relative save path against the working directory, so
                // looks.json lands beside the file the menu actually uses.
                var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(args[i + 1]));
                // A save path whose directory comes out empty (a root) gives null, so this run
                // keeps nothing. It does not fall back to the persistent folder.
                return string.IsNullOrEmpty(dir) ? null : System.IO.Path.Combine(dir, StoreName);
            }
            // The persistent folder is only for interactive runs. A batch run is kept only beside
            // an explicit -menuSave.
            if (!batch && !string.IsNullOrEmpty(persistentDir))
                return System.IO.Path.Combine(persistentDir, StoreName);
            return null;
        }

        /// <summary>The kept looks, or no switches when there are none yet: the
        /// shipped defaults (assets, below) or nothing. why (out) says which; why is
        /// null when the kept file was read (unity.md 55.6: what the assets applied this
        /// run comes from the caller, which is the only thing that knows).</summary>
        public static LookSwitches Read(string path, out string why)
        {
            // why stays null only on the one path where the file was read and parsed.
            why = null;
            try
            {
                if (path == null)
                {
                    why = "no store in this run";
                    // new LookSwitches() carries the field initializers of LookSwitches, so
                    // "nothing kept" still means most looks on.
                    return new LookSwitches();
                }
                if (!System.IO.File.Exists(path))
                {
                    why = "nothing kept yet at " + path;
                    return new LookSwitches();
                }
                var read = JsonUtility.FromJson<LookSwitches>(System.IO.File.ReadAllText(path));
                // A null parse is reported as an empty store, and the defaults stand in.
                if (read == null)
                {
                    why = "the store at " + path + " is empty";
                    return new LookSwitches();
                }
                return read;
            }
            catch (Exception e)
            {
                // Any read or parse failure falls back to the defaults rather than stopping the
                // first frame; the reason goes into the log through why.
                why = "the store at " + path + " was not read (" + e.Message + ")";
                return new LookSwitches();
            }
        }

        /// <summary>Keep the player's looks; false where this run keeps nothing.</summary>
        public static bool Write(string path, LookSwitches s)
        {
            // A null path is how a run says it keeps nothing. False lets the caller log "not kept"
            // instead of failing.
            if (path == null || s == null) return false;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // Writing to a sibling .tmp first means a failed serialize or write leaves the old
                // looks.json as it was.
                var tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonUtility.ToJson(s, true));
                // File.Move does not overwrite an existing file, so the old one has to go first.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path); // same folder, same volume: the swap holds
                return true;
            }
            catch (Exception e)
            {
                // A failed save is only logged. The passes have already followed the panel, so the
                // run carries on with the new looks.
                Debug.LogWarning("[LookPass] the looks were not kept at " + path + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Boot, first (Starter order 5): the file's read and the frame's job are
        /// decided here, so OnSceneLoaded needs no store of its own and no coupling to this
        /// class's ORDER (unity.md 55.4: the two reads could never disagree again). Returns
        /// the job; keys comes out as the switches' keys (unity.md 55.5: learned before the
        /// drive; the switches themselves wait for the inspector, which builds on the second
        /// event). OnSceneLoaded switches them on when the first frame asks (unity.md 53.7).</summary>
        internal static LookStart Boot(string[] args, out List<string> keys)
        {
            // keys stays null for BatchOff and CommandLine starts. The starter then switches
            // nothing and logs nothing.
            keys = null;
            bool batch = Application.isBatchMode;
            bool trialMark = LookTrial.Marked();
            // Start and StorePath are set before any early return, so RegisterSection and
            // OnPanelChanged see them in every kind of run.
            Start = Decide(args, batch, trialMark);
            StorePath = StoreFor(args, batch, Application.persistentDataPath);
            if (Start == LookStart.BatchOff)
            {
                Debug.Log("[LookPass] -batchmode without -lookPass: every look pass OFF (the picture before the looks, NOT the player's picture; -lookDefaults or Tools/look/check_default.sh shows the player's)");
                return Start;
            }
            if (Start == LookStart.CommandLine) return Start;
            // Read never returns null, so Keys() below is always safe.
            var kept = Read(StorePath, out var why);
            Switches = kept;
            // Keys() yields registry names (lens, speedcam, …), not the field names.
            keys = kept.Keys();
            Debug.Log("[LookPass] the player's looks: " + (keys.Count == 0 ? "none" : string.Join(",", keys))
                + (why != null ? " (shipped defaults: " + why + ")" : " (kept at " + StorePath + ")")
                + (trialMark ? "; the trial's mark" : batch ? "; -lookDefaults" : ""));
            return Start;
        }

        /// <summary>Every change of the Looks section (a tick, the button below, the profiles):
        /// the passes follow at once, and what the player has is kept for the next start.</summary>
        internal static void OnPanelChanged()
        {
            // This only runs from the callback RegisterSection installs, and by then Switches is
            // set for every start that registers.
            var keys = Switches.Keys();
            LookPasses.Set(keys);
            // Only a Player start saves. A CommandLine run can tick the panel live but never
            // overwrites the player's file, and Write is not even called then.
            bool kept = Start == LookStart.Player && Write(StorePath, Switches);
            Debug.Log("[LookPass] panel: looks " + (keys.Count == 0 ? "none" : string.Join(",", keys))
                + (kept ? "; kept at " + StorePath : "; not kept (this run keeps nothing)"));
        }

        internal static void RegisterSection()
        {
            // The batch check's door (Tools/look/check_default.sh) wants the player's looks
            // WITHOUT unhiding the tuning inspector (unity.md 54.294: the panel's other sections
            // would draw), so the section registers there too, labelled what it shows; the
            // think sections (54.24) mark themselves for the same door.
            if (Start == LookStart.BatchOff || Start == LookStart.CommandLine && Application.isBatchMode) return;
            // For a CommandLine start the panel is rebuilt from the passes actually active, so it
            // shows what -lookPass turned on, not the kept file.
            if (Start != LookStart.Player) Switches = LookSwitches.From(LookPasses.Active); // unity.md 54.17: the inspector shows what is on
            // The panel edits this same Switches object in place. OnPanelChanged ignores its
            // argument and reads the edits from there.
            TuningRegistry.Register(Switches, "Looks", Hints, true,
                _ => OnPanelChanged());
        }

        /// <summary>What each switch MEANS where the inspector shows it (five lines out of an
        /// editor, unity.md 52.9), in the Hints vocabulary.</summary>
        public static readonly Dictionary<string, TuningHint> Hints =
            new Dictionary<string, TuningHint>
        {
            { "motionBlur", new TuningHint { what = "blur from the camera's own motion: the land and the riders streak while the camera turns and stays sharp while it holds still" } },
            { "speedCamera", new TuningHint { what = "the lens answers the speed: higher FOV, stronger push, more blur and more bloom as the rider goes faster" } },
            { "depthOfField", new TuningHint { what = "nearest two stages as bokeh: the crossings behind blur into balls, the foreground snow into blocks" } },
            { "reflections", new TuningHint { what = "snow reflects the sky and light: the crust and the covered track pick up the colour above them, strongest on smooth slopes" } },
            { "skyline", new TuningHint { what = "the city's houses across the river: two ranges of Moscow-made buildings with the lit windows, warm in the night and dark stars behind them" } },
            { "powder", new TuningHint { what = "the powder's own cloud: draws, glints, snow kinds and a tougher splat, on the noclip cloud appearance (unity.md 54)" } },
            { "snowcut", new TuningHint { what = "the track drawn as a cut from above (unity.md 54.267): an edge the crumble has walked, a crooked tongue of snow, steep edges darker, snow colour kept, the snow against the crust not the foam" } },
            { "film", new TuningHint { what = "colours from a film's data (Look/film101.cs): the shadows lifted, the darks blue under a warm sun, the warm on the sun and the heat; Moscow's real winter light" } },
            { "softSnow", new TuningHint { what = "the odds off the snow's own surface: the soft glints around the real ones, the crisps without tails, fewer sharp odds and a softer surface, a softer track edge, a daylight snow blue (unity.md 54.9)" } },
        };

        /// <summary>
        /// One file name, used both beside -menuSave and in the persistent folder.
        /// </summary>
        public const string StoreName = "looks.json";
        public const string Title = "Looks";
        public const string DefaultsFlag = "-lookDefaults";

        /// <summary>
        /// The first frame's switches (unity.md 56.4): kept BESIDE this class as JSON-shaped
        /// text, so changing what the game starts with is editing two numbers (20.5: the truth
        /// for a build is what ships, not what a machine keeps). What the player keeps beside a
        /// windowed save (the menu's look.json) overrides them, which is what keeps an edit
        /// harmless to a player who already chose (54.1): a file, never the constructor.
        /// </summary>
        public static readonly string[] Shipped = new[]
        {
            "{\"motionBlur\": true, \"speedCamera\": true, \"depthOfField\": true,",
            " \"reflections\": true, \"skyline\": true, \"powder\": true,",
            " \"film\": true}",
        };
    }

    /// <summary>
    /// Where the course is, for the look passes (unity.md 56.9): normally the rider, so a solo
    /// run is unchanged; a replay (play/replay.cs, unity.md 56.11) parks the avatar off the
    /// track and steers this instead, so the actual ride is what gets its picture.
    /// </summary>
    public static class LookFocus
    {
        /// <summary>What the timing, saving, DoF and tilt read instead of the rider (null: the rider).</summary>
        public static Transform Target;

        /// <summary>The speed the lens and the blur answer, at that target (segments/sec; null: the rider's own).</summary>
        public static float TargetSpeed;

        /// <summary>The actual subject: the target, else the rider.</summary>
        public static Transform Resolve(Transform rider) => Target != null ? Target : rider;

        /// <summary>The actual speed: the target's, else the rider's.</summary>
        public static float SpeedOf(float riderSpeed) => Target != null ? TargetSpeed : riderSpeed;

        public static void Follow(Transform subject, float speed)
        {
            Target = subject;
            // Follow(null, …) hands the focus back to the rider and zeroes the stored speed.
            // Negative speeds are clamped to 0.
            TargetSpeed = subject != null ? Mathf.Max(0f, speed) : 0f;
        }
    }

    /// <summary>
    /// The first frame's view of the player's looks (unity.md 53.7: what the picker turned on
    /// must already be in the first frame, or the player sees the plain street first). Any
    /// earlier hook in the run's tail gets in after LookTrial.Demand and the user main menu's
    /// Bind over the drive (53.3), so the switching waits for Start, the drive's first tick;
    /// at Order 5 it is after every script's Awake and OnEnable and beside the drive's own
    /// Starter (Order 0). Mono-only, like every script the drive leaves out.
    /// </summary>
    [DefaultExecutionOrder(5)]
    public sealed class LookDefaultsStarter : MonoBehaviour
    {
        // The file's read and the frame's job are LookDefaults' now (55.4): this script is
        // the effect, and its order is no longer what disagrees (BootKeysBeforeSwitching).
        internal List<string> keys;

        /// <summary>
        /// As a Start at order 5 this runs after every script's Awake and OnEnable, and after the
        /// Start of the order-0 starter.
        /// </summary>
        private void Start()
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // An empty key list switches nothing but still logs, so "none" is distinguishable from
            // a run that never decided Player.
            if (keys != null && keys.Count > 0) LookPasses.Set(keys);
            // Null keys means Boot did not hand over the player's looks (BatchOff or CommandLine),
            // so there is nothing to report.
            if (keys != null)
                // The player saw no undressed frame (unity.md 53.7): the timing is in the log.
                Debug.Log("[LookPass] the player's looks switched on in the first frame ("
                    + stopwatch.Elapsed.TotalMilliseconds.ToString("0") + " ms, frame "
                    + Time.frameCount + ")");
            // The arbiter's door (TuningRegistry.Register): near the end of the first frame's
            // Start, this scene's reads are in hand, and the user main menu answers before any
            // runtime step's first Update (menu.md B6.5, unity.md 53.3).
            LookDefaults.RegisterSection();
            // One-shot: only this component goes, not its GameObject.
            Destroy(this);
        }
    }
}
