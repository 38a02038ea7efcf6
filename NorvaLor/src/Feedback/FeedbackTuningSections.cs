/*
 * Registers two debug tuning sections with TuningRegistry at Start: the sound tuning of the
 * RideAudioOutput singleton, but only when that output exists, is enabled and has tuning, and the
 * snow config in every case. Each section gets a hint table of labels, units and ranges, plus a
 * change callback. A sound change pushes the master level to the audio engine, and a snow change
 * reapplies the look of the spray and track found in the scene. Command-line arguments are then
 * applied to unfold pages and to set or reset fields, with each step logged. OnDestroy unregisters
 * by title.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Puts the feedback's sound values and the snow look values on the debug pages,
    /// through the generic tuning surface.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed class FeedbackTuningSections : MonoBehaviour
    {
        /// <summary>
        /// These titles are the registry keys that OnDestroy unregisters by. ApplyScriptedArgs
        /// separately checks for the literal prefixes "Sound." and "Snow.", so renaming a title
        /// also needs those checks changed.
        /// </summary>
        public const string SoundTitle = "Sound";
        public const string SnowTitle = "Snow";

        /// <summary>
        /// Keyed by field name in the audio tuning object. Each hint gives the row's label, unit
        /// text, and the min and max handed to TuningHint. Trims run from -24 dB up to +12 or +18
        /// dB, and one-shot levels run from -40 to -1 dB.
        /// </summary>
        public static readonly Dictionary<string, TuningHint> SoundHints = new Dictionary<string, TuningHint>
        {
            { "soundOn",          H("Sound",                  "",   0f,   1f) },
            { "snowSounds",       H("Snow sounds",            "",   0f,   1f) },
            { "masterDb",         H("Master volume",          "dB", -30f,  6f) },
            { "glideTrimDb",      H("Board hiss",             "dB", -24f, 12f) },
            { "carveTrimDb",      H("Edge carving",           "dB", -24f, 12f) },
            { "scrapeTrimDb",     H("Skid scrape and brake",  "dB", -24f, 12f) },
            { "windTrimDb",       H("Wind",                   "dB", -24f, 12f) },
            { "clothTrimDb",      H("Jacket flapping",        "dB", -24f, 18f) },
            { "railTrimDb",       H("Rail grind",             "dB", -24f, 12f) },
            { "pressTrimDb",      H("Butter press",           "dB", -24f, 12f) },
            { "streetTrimDb",     H("Street background",      "dB", -24f, 18f) },
            { "popDb",            H("Pop (loudest)",          "dB", -40f, -1f) },
            { "landingTrimDb",    H("Landings (all sizes)",   "dB", -24f, 6f) },
            { "lipDb",            H("Lip whoosh",             "dB", -40f, -1f) },
            { "bailDb",           H("Bail",                   "dB", -40f, -1f) },
            { "railOnDb",         H("Rail clank on",          "dB", -40f, -1f) },
            { "railOffDb",        H("Rail ting off",          "dB", -40f, -1f) },
            { "grabDb",           H("Grab slap",              "dB", -40f, -1f) },
            { "pushDb",           H("Push scrape",            "dB", -40f, -1f) },
            { "ratchetDb",        H("Binding ratchet (run start, recorded)", "dB", -40f, -1f) },
            { "uiDb",             H("Score notes",            "dB", -40f, -1f) },
        };

        /// <summary>
        /// Rows with the "×" unit are multipliers on the snow look. The three tint rows are colour
        /// channels on a 0 to 255 scale.
        /// </summary>
        public static readonly Dictionary<string, TuningHint> SnowHints = new Dictionary<string, TuningHint>
        {
            { "sprayAmount",       H("Spray amount",       "×", 0f,   3f) },
            { "spraySize",         H("Spray flake size",   "×", 0.3f, 3f) },
            { "sprayLife",         H("Spray lifetime",     "×", 0.3f, 3f) },
            { "sprayTintR",        H("Spray colour, red",  "0-255", 0f, 255f) },
            { "sprayTintG",        H("Spray colour, green","0-255", 0f, 255f) },
            { "sprayTintB",        H("Spray colour, blue", "0-255", 0f, 255f) },
            { "trackOpacity",      H("Track darkness",     "×", 0f, 1.25f) },
            { "trackWidthScale",   H("Track width (new track)", "×", 0.3f, 3f) },
            { "rumbleStrength",    H("Rumble strength (gamepad)", "×", 0f, 1f) },
        };

        /// <summary>
        /// Shorthand used by both hint tables.
        /// </summary>
        static TuningHint H(string label, string unit, float min, float max)
        {
            return new TuningHint(label, unit, min, max);
        }

        /// <summary>
        /// sound stays null when the audio output is missing, disabled or has no tuning.
        /// ApplyScriptedArgs and OnDestroy both skip a null section.
        /// </summary>
        TuningSection sound, snow;
        RideAudioOutput output;
        SnowSpray spray;
        SnowTrack track;

        /// <summary>
        /// Because the class has execution order 10, this Start runs after the Start of scripts at
        /// the default order 0 in the same frame.
        /// </summary>
        void Start()
        {
            output = RideAudioOutput.Instance;
            // FindAnyObjectByType returns one instance or null. OnSnowChanged only updates the
            // spray and track found here.
            spray = Object.FindAnyObjectByType<SnowSpray>();
            track = Object.FindAnyObjectByType<SnowTrack>();
            if (output != null && output.enabled && output.tuning != null)
                sound = TuningRegistry.Register(output.tuning, SoundTitle, SoundHints, true, OnSoundChanged);
            // The snow section is registered on the static config whether or not audio is present.
            snow = TuningRegistry.Register(SnowFeedbackConfig.Tuning, SnowTitle, SnowHints, true, OnSnowChanged);
            // Reads the sound section's first row, which requires it to have at least one field
            // when it is registered.
            Debug.Log("[Tuning] sections: " +
                (sound != null ? "Sound " + sound.Fields.Count + " rows (first: " +
                    sound.Fields[0].Label + " " + sound.Fields[0].Text + ")" : "Sound absent (-audio off)") +
                ", Snow " + snow.Fields.Count + " rows" +
                "; sound " + RideAudioOutput.ModeLine);
            // Runs after both registrations, so TuningRegistry.FindField can resolve paths in
            // either section.
            ApplyScriptedArgs();
        }

        /// <summary>
        /// A null field passes the filter the same way masterDb does, so the master level is
        /// pushed. Any other sound field returns here without touching the engine.
        /// </summary>
        void OnSoundChanged(TuningField f)
        {
            if (f != null && f.Path != "masterDb") return;
            if (output != null && output.Engine != null) output.Engine.SetMasterDb(output.tuning.masterDb);
        }

        /// <summary>
        /// The changed field is ignored: every snow edit reapplies the look on both the spray and
        /// the track, each only if it was found at Start.
        /// </summary>
        void OnSnowChanged(TuningField f)
        {
            if (spray != null) spray.ApplyLook();
            if (track != null) track.ApplyLook();
        }

        /// <summary>
        /// Command-line hooks for the same surface the debug tuning pages use.
        ///
        ///   -tuningShow Sound,Snow         unfolds the named sections' pages (comma separated;
        ///                                  no list unfolds all)
        ///   -tuningSet  Sound.X.Y=t,Snow.A.B=t
        ///                                  sets each named field from its text
        ///   -tuningPutBack                 resets every field the set names afterwards and
        ///                                  logs whether the field still reads as changed
        /// </summary>
        void ApplyScriptedArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            int show = Array.IndexOf(args, "-tuningShow");
            if (show >= 0)
            {
                // The next argument is read as the list unless it is missing or starts with "-".
                // For example, "-tuningShow -tuningSet …" unfolds every section. Titles are
                // matched without regard to case.
                string[] which = show + 1 < args.Length && !args[show + 1].StartsWith("-", StringComparison.Ordinal)
                    ? args[show + 1].Split(',') : new[] { "all" };
                foreach (var s in new[] { sound, snow })
                {
                    if (s == null) continue;
                    foreach (string w in which)
                        if (w == "all" || string.Equals(w, s.Title, StringComparison.OrdinalIgnoreCase))
                            s.Folded = false;
                }
            }
            // -tuningSet needs a following argument. Without one the method returns, so
            // -tuningPutBack on its own does nothing.
            int set = Array.IndexOf(args, "-tuningSet");
            if (set < 0 || set + 1 >= args.Length) return;
            bool putBack = Array.IndexOf(args, "-tuningPutBack") >= 0;
            // Pairs are split on commas, so a value cannot itself contain a comma.
            foreach (string pair in args[set + 1].Split(','))
            {
                int eq = pair.IndexOf('=');
                // eq <= 0 skips pairs with no '=' and pairs with an empty path, such as "=3".
                if (eq <= 0) continue;
                string path = pair.Substring(0, eq).Trim();
                // Paths outside these two sections are skipped without logging.
                if (!path.StartsWith("Sound.", StringComparison.Ordinal) && !path.StartsWith("Snow.", StringComparison.Ordinal)) continue;
                var field = TuningRegistry.FindField(path);
                if (field == null) { Debug.Log("[Tuning] -tuningSet: no field " + path); continue; }
                // The old text is kept so the log can show it next to the new text.
                string before = field.Text;
                // When SetText returns false, the pair is logged as unreadable and the loop moves
                // on to the next pair.
                if (!field.SetText(pair.Substring(eq + 1), true))
                {
                    Debug.Log("[Tuning] -tuningSet: unreadable " + pair);
                    continue;
                }
                Debug.Log("[Tuning] -tuningSet " + path + " " + before + " -> " + field.Text);
                if (putBack)
                {
                    // The reset happens right after the set, so each field is tested in turn. The
                    // CHANGED tag shows that the field still reports a difference after the reset.
                    field.Reset(true);
                    Debug.Log("[Tuning] put back " + path + "=" + field.Text +
                        (field.Changed ? " (CHANGED)" : ""));
                }
            }
        }

        /// <summary>
        /// Only sections that Start actually registered are unregistered, and each is removed by
        /// the title it was registered under.
        /// </summary>
        void OnDestroy()
        {
            if (sound != null) TuningRegistry.Unregister(SoundTitle);
            if (snow != null) TuningRegistry.Unregister(SnowTitle);
        }
    }
}
