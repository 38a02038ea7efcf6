/*
 * Builds the look tuning once and caches it. A fresh tuning object is filled from the base JSON in
 * streaming assets. Then, if a -look launch argument names a mood other than the default, that
 * mood's file or the given path is written over it. Every read goes through Overwrite, which logs
 * and leaves earlier values in place when a file is missing or cannot be read. MoodValues and
 * CopyMood rebuild a mood from disk on each call without touching the cache, and SetTuning
 * replaces the cache outright.
 */
using System;
using System.IO;
using UnityEngine;

namespace NorvaLor.Look
{
    public static class StreetLookConfig
    {
        public const string FileName = "look.json";
        public const string Folder = "Look";       // Moods live beside it

        /// <summary>
        /// Cached result of the first Tuning read. Passing null to SetTuning makes the next read
        /// load from disk again.
        /// </summary>
        private static StreetLookTuning tuning;

        public static StreetLookTuning Tuning
        {
            get
            {
                if (tuning != null) return tuning;

                var t = new StreetLookTuning();
                // The base file is read first, so a mood file only needs the fields it changes.
                Overwrite(t, Path.Combine(Application.streamingAssetsPath, Folder, FileName), false);

                string arg = ArgValue("-look");
                // The default mood is the base file alone, so naming it skips the second read.
                if (!string.IsNullOrEmpty(arg) && !IsDefaultMood(arg))
                    Overwrite(t, Resolve(arg, Application.streamingAssetsPath), true);

                tuning = t;
                return tuning;
            }
        }

        // The mood used when none is passed at launch, any case.
        public static bool IsDefaultMood(string arg)
        {
            return string.Equals(arg, "lastlight", StringComparison.OrdinalIgnoreCase);
        }

        // "bluehour" to Look/look.bluehour.json; a path unchanged.
        public static string Resolve(string arg, string streamingAssets)
        {
            // With "bluehour" (no slash, no .json suffix), this becomes
            // streamingAssets/Look/look.bluehour.json; "a/b.json" or "x.json" is returned as
            // given.
            bool isPath = arg.IndexOf('/') >= 0 || arg.IndexOf('\\') >= 0 || arg.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            return isPath ? arg : Path.Combine(streamingAssets, Folder, "look." + arg + ".json");
        }

        private static void Overwrite(StreetLookTuning t, string path, bool fromCommandLine)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Debug.LogError("[Look] " + path + ": no such file, look unchanged");
                    return;
                }
                // FromJsonOverwrite sets only the fields present in the JSON and leaves the rest,
                // which is what lets files be layered.
                JsonUtility.FromJsonOverwrite(File.ReadAllText(path), t);
                if (fromCommandLine) Debug.Log("[Look] " + path + ": look read");
            }
            catch (Exception ex)
            {
                Debug.LogError("[Look] " + path + " not read, look unchanged: " + ex.Message);
            }
        }

        // A mood's own numbers, on the base set.
        public static string MoodFile(LookMood mood)
        {
            // Only BlueHour has its own file; every other mood returns null and keeps the base
            // values.
            return mood == LookMood.BlueHour ? "look.bluehour.json" : null;
        }

        // The base set with the mood's file written over it.
        public static StreetLookTuning MoodValues(LookMood mood, string streamingAssets)
        {
            var t = new StreetLookTuning();
            Overwrite(t, Path.Combine(streamingAssets, Folder, FileName), false);
            string file = MoodFile(mood);
            if (file != null) Overwrite(t, Path.Combine(streamingAssets, Folder, file), false);
            // Set after the reads so that a mood field inside either file cannot replace the
            // requested mood.
            t.mood = mood;
            return t;
        }

        // A mood's values written over the given tuning.
        public static void CopyMood(LookMood mood, StreetLookTuning into)
        {
            // The JSON round trip copies field values into the existing object rather than
            // swapping the reference, so anyone holding `into` sees the new values; the files are
            // read on every call.
            JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(MoodValues(mood, Application.streamingAssetsPath)), into);
        }

        // Serves t from now, skips the read.
        public static void SetTuning(StreetLookTuning t)
        {
            tuning = t;
        }

        private static string ArgValue(string key)
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, key);
            // Takes the argument after the first occurrence of key; if the key is absent or last,
            // the result is null.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }
    }
}
