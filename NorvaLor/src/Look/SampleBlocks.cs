/*
 * Decides at startup whether the new street art is shown in place of today's pieces, and keeps the
 * player's choice in a small JSON file. SampleBlockSwitch.Awake asks Decide which start applies
 * and reads the store only for a player start. It then works out the setting with IsOn and applies
 * it by enabling one renderer and light set of each pair and disabling the other. Panel changes
 * are applied and, for a player start, written back. A -courseHash start logs the online course
 * hash along with the switch state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using NorvaLor.Online;

namespace NorvaLor.Look
{
    // A block switch: 'NEW STREET ART', either the sample set or the one
    // beside it. A normal start keeps the player's choice, a -sampleBlock
    // start takes the argument, and a batch start without it stays off.
    public static class SampleBlocks
    {
        public const string Flag = "-sampleBlock";

        public const string StoreName = "street-art.json";
        public const string Title = "Street art";
        public const string HashFlag = "-courseHash";

        public static readonly Dictionary<string, TuningHint> Hints = new Dictionary<string, TuningHint>
        {
            { nameof(Switches.newStreetArt), new TuningHint("NEW STREET ART", "", float.NaN, float.NaN) },
        };

        // The value given after -sampleBlock, if any.
        public static bool? FromArgs(string[] args)
        {
            // Only the first -sampleBlock counts, and the flag itself is case-sensitive. Its value
            // is not: ON, 1 and True all give true, while a missing value or another word such as
            // yes gives null.
            var i = Array.IndexOf(args, Flag);
            if (i < 0 || i + 1 >= args.Length) return null;
            switch (args[i + 1].ToLowerInvariant())
            {
                case "on": case "1": case "true": return true;
                case "off": case "0": case "false": return false;
                default: return null;
            }
        }

        // Which start applies, decided from the arguments before anything is
        // read.
        public static SampleStart Decide(string[] args, bool batch, bool trialMark)
        {
            // An unreadable value falls through to the later rules, so -sampleBlock yes in batch
            // mode acts as if the flag were absent. Either -lookDefaults or a trial mark keeps a
            // batch run on the player's choice.
            if (FromArgs(args) != null) return SampleStart.CommandLine;
            if (batch && !trialMark && Array.IndexOf(args, "-lookDefaults") < 0) return SampleStart.BatchOff;
            return SampleStart.Player;
        }

        public static bool IsOn(SampleStart start, string[] args, Switches kept)
        {
            switch (start)
            {
                // A player start with no kept switches is on, matching the shipped default, and
                // BatchOff is always off.
                case SampleStart.CommandLine: return FromArgs(args) ?? false;
                case SampleStart.Player: return kept == null || kept.newStreetArt;
                default: return false;
            }
        }

        // The store beside the tuning panel's, or null for a run that keeps
        // nothing.
        public static string StoreFor(string[] args, bool batch, string persistentDir)
        {
            var panel = LookDefaults.StoreFor(args, batch, persistentDir);
            // The store sits in the same folder as the tuning panel's store, under the name
            // street-art.json. A null panel store means this run keeps nothing.
            return panel == null ? null : Path.Combine(Path.GetDirectoryName(panel) ?? "", StoreName);
        }

        public static Switches Read(string path, out string why)
        {
            // This never returns null. Every failure returns a fresh Switches, which is on by
            // default, and sets why; why stays null only after a successful read.
            why = null;
            try
            {
                if (path == null) { why = "no store in this run"; return new Switches(); }
                if (!File.Exists(path)) { why = "nothing kept yet at " + path; return new Switches(); }
                var kept = JsonUtility.FromJson<Switches>(File.ReadAllText(path));
                if (kept == null) { why = "the store at " + path + " is empty"; return new Switches(); }
                return kept;
            }
            catch (Exception e) { why = "the store at " + path + " was not read (" + e.Message + ")"; return new Switches(); }
        }

        public static bool Write(string path, Switches s)
        {
            if (path == null || s == null) return false;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The data is written to a .tmp file first, so a failure while writing leaves the
                // existing store untouched.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(s, true));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Sample] the street art switch was not kept at " + path + ": " + e.Message);
                return false;
            }
        }

        // '-courseHash' prints the course hash as the game stands now.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void PrintCourseHash()
        {
            // Runs once after the first scene loads. A null Instance prints as none in this build,
            // and the hash is shown as 16 hex digits.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), HashFlag) < 0) return;
            var sw = SampleBlockSwitch.Instance;
            Debug.Log("[Course] online course hash " + OnlineCompat.CourseHash().ToString("x16") +
                      "; new street art " + (sw == null ? "none in this build" : sw.On ? "ON" : "OFF"));
        }

        [Serializable]
        public sealed class Switches
        {
            /// <summary>
            /// The shipped default, used whenever nothing is read from the store.
            /// </summary>
            public bool newStreetArt = true;
        }
    }

    /// <summary>
    /// Runs ahead of default-order scripts, so their Awake and OnEnable can already see Instance
    /// and On.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class SampleBlockSwitch : MonoBehaviour
    {
        public static SampleBlockSwitch Instance { get; private set; }
        public bool On { get; private set; }
        public SampleStart StartKind { get; private set; } = SampleStart.BatchOff;
        public SampleBlocks.Switches Panel { get; private set; } = new SampleBlocks.Switches();
        private string storePath;

        [Serializable]
        public sealed class Pair
        {
            public string id;
            public Renderer[] today = new Renderer[0];
            public Renderer[] sample = new Renderer[0];
            public Light[] todayLights = new Light[0];
            public Light[] sampleLights = new Light[0];
        }

        public List<Pair> pairs = new List<Pair>();

        private void Awake()
        {
            Instance = this;
            var args = Environment.GetCommandLineArgs();
            var batch = Application.isBatchMode;
            StartKind = SampleBlocks.Decide(args, batch, LookTrial.Marked());
            storePath = SampleBlocks.StoreFor(args, batch, Application.persistentDataPath);
            string why = null;
            if (StartKind == SampleStart.Player) Panel = SampleBlocks.Read(storePath, out why);
            Apply(SampleBlocks.IsOn(StartKind, args, Panel));
            // For a non-player start Panel is still the default object, so it is set to the
            // applied state before the panel shows it.
            Panel.newStreetArt = On;
            Debug.Log("[Sample] NEW STREET ART " + (On ? "ON" : "OFF") + " (" +
                      (StartKind == SampleStart.CommandLine ? "-sampleBlock" :
                       StartKind == SampleStart.Player ? (why != null ? "shipped default: " + why : "kept at " + storePath) :
                       "-batchmode without -sampleBlock") + "): " + pairs.Count + " pieces");
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void OnEnable()
        {
            // The panel is offered in player starts and in command-line starts outside batch mode.
            if (StartKind == SampleStart.BatchOff || (StartKind == SampleStart.CommandLine && Application.isBatchMode)) return;
            TuningRegistry.Register(Panel, SampleBlocks.Title, SampleBlocks.Hints, true, _ => OnPanelChanged());
        }

        private void OnPanelChanged()
        {
            Apply(Panel.newStreetArt);
            // Changes apply in any registered run but are written to the store only for a player
            // start.
            var kept = StartKind == SampleStart.Player && SampleBlocks.Write(storePath, Panel);
            Debug.Log("[Sample] panel: NEW STREET ART " + (On ? "on" : "off") +
                      (kept ? "; kept at " + storePath : "; not kept (this run keeps nothing)"));
        }

        public void Apply(bool on)
        {
            On = on;
            // Null pairs, arrays and entries are skipped. Each pair shows its sample set when on
            // and today's set when off.
            foreach (var p in pairs)
            {
                if (p == null) continue;
                if (p.today != null) foreach (var r in p.today) if (r != null) r.enabled = !on;
                if (p.sample != null) foreach (var r in p.sample) if (r != null) r.enabled = on;
                if (p.todayLights != null) foreach (var l in p.todayLights) if (l != null) l.enabled = !on;
                if (p.sampleLights != null) foreach (var l in p.sampleLights) if (l != null) l.enabled = on;
            }
        }
    }
}
