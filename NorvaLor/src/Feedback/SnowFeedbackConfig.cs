using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Where the tuning and its input source come from (feedback architecture sections 6 and 14.1).
    ///
    /// A missing key keeps SnowFeedbackTuning's initialiser. The file, when present, is
    /// StreamingAssets/Feedback/feedback.snow.json. -feedback DIR / -feedback FILE (and
    /// -feedbackSnow) overwrite it key by key.
    ///
    /// The input source is a behaviour that implements IRideFeedbackSource, or failing that one
    /// with a public readable RideFeedbackInput property named Current.
    /// </summary>
    public static class SnowFeedbackConfig
    {
        public const string FileName = "feedback.snow.json";

        public static SnowFeedbackTuning Tuning
        {
            get
            {
                // Read once and kept for the process's life. Only SetTuning replaces it
                // afterwards.
                if (tuning != null) return tuning;
                var t = new SnowFeedbackTuning();
                // A missing default file is silent; a missing file named on the command line is
                // logged as an error.
                Overwrite(t, Path.Combine(Application.streamingAssetsPath, "Feedback", FileName), false);
                // Applied in order, file then -feedback then -feedbackSnow; a later source wins
                // per key.
                foreach (var key in new[] { "-feedback", "-feedbackSnow" })
                {
                    var a = ArgValue(key);
                    if (string.IsNullOrEmpty(a)) continue;
                    // A directory means FileName inside it.
                    Overwrite(t, Directory.Exists(a) ? Path.Combine(a, FileName) : a, true);
                }
                tuning = t;
                return tuning;
            }
        }

        static SnowFeedbackTuning tuning;

        static void Overwrite(SnowFeedbackTuning t, string path, bool fromCommandLine)
        {
            try
            {
                if (!File.Exists(path)) { if (fromCommandLine) Debug.LogError("[SnowFeedback] " + path + ": no such file, tuning unchanged"); return; }
                // Keys absent from the JSON keep their current values.
                JsonUtility.FromJsonOverwrite(File.ReadAllText(path), t);
                if (fromCommandLine) Debug.Log("[SnowFeedback] " + path + ": snow tuning read");
            }
            catch (Exception e) { Debug.LogError("[SnowFeedback] " + path + " not read, tuning unchanged: " + e.Message); }
        }

        /// <summary>An explicitly set tuning replaces whatever was read.</summary>
        public static void SetTuning(SnowFeedbackTuning t) { tuning = t; }

        /// <summary>"-name off": the per-subsystem switch on the command line.</summary>
        public static bool Off(string name) => ArgValue("-" + name) == "off";

        static string ArgValue(string key)
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, key);
            // A key given as the last argument has no value and reads as null.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>The first behaviour in the scene that offers a RideFeedbackInput: by interface first, then by property.</summary>
        public static IRideFeedbackSource FindSource()
        {
            var all = UnityEngine.Object.FindObjectsByType<MonoBehaviour>();
            // Interface implementers are searched first, so one wins over a property-only
            // behaviour that comes earlier in the array.
            for (int i = 0; i < all.Length; i++) if (all[i] is IRideFeedbackSource s) return s;
            for (int i = 0; i < all.Length; i++) { var s = FromBehaviour(all[i]); if (s != null) return s; }
            return null;
        }

        /// <summary>
        /// The source a behaviour offers, whatever its class: either it already is one, or it
        /// carries a public readable RideFeedbackInput property named Current, wrapped here.
        /// </summary>
        public static IRideFeedbackSource FromBehaviour(MonoBehaviour b)
        {
            if (b == null) return null;
            if (b is IRideFeedbackSource s) return s;
            var p = b.GetType().GetProperty("Current", BindingFlags.Public | BindingFlags.Instance);
            // The property's type must be exactly RideFeedbackInput, and it must have a getter.
            if (p == null || p.PropertyType != typeof(RideFeedbackInput) || !p.CanRead) return null;
            // The getter is bound once into a delegate; each read then calls it without
            // reflection.
            return new PropertySource((Func<RideFeedbackInput>)Delegate.CreateDelegate(typeof(Func<RideFeedbackInput>), b, p.GetGetMethod()));
        }

        sealed class PropertySource : IRideFeedbackSource
        {
            readonly Func<RideFeedbackInput> get;
            public PropertySource(Func<RideFeedbackInput> get) { this.get = get; }
            public RideFeedbackInput Current => get();
        }
    }
}
