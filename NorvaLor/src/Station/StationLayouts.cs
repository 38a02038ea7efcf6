/*
 * Decides which station layout id the run builds and stores the one persistent switch behind that
 * choice. Boot runs before the first scene loads: it reads the command-line flag, places
 * station.json in the look store's directory, loads the switch, and registers it with the tuning
 * panel. Chosen resolves the layout in this order: session, then command line, then the switch.
 * Own skips the session. Panel edits are written back through Write.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Station
{
    // The station router: which layout the run builds. The session's layout
    // wins, then the -stationLayout flag, then the panel's saved NEW STATION
    // switch (station.json beside the look store).
    public static class StationLayouts
    {
        public const string Flag = "-stationLayout";
        public const string StoreName = "station.json";

        public const string Title = "Station";

        public static string StorePath { get; private set; }

        public static string CommandLine { get; private set; }

        public static Switches Panel { get; private set; }

        public static readonly Dictionary<string, TuningHint> Hints
            = new Dictionary<string, TuningHint>
        {
            ["newStation"] = new TuningHint("NEW STATION") { what = "Civic station on (the blockout back, its numbers and its light), off for Gough Street (the build's numbers and its light) - saved beside the look store, valid on start or restart." },
        };

        // The layout the command line names - "today" or "civic", or null.
        public static string FromArgs(string[] args)
        {
            // Only the first occurrence of the flag counts, and the flag itself must match
            // exactly, case included.
            var i = Array.IndexOf(args, Flag);
            // A flag with no following value gives null, as does any value other than those
            // listed.
            if (i < 0 || i + 1 >= args.Length)
            {
                return null;
            }
            // The value is lower-cased first, so "-stationLayout Civic" and "-stationLayout GREY"
            // both give "civic".
            switch (args[i + 1].ToLowerInvariant())
            {
                case "civic":
                case "grey":
                    return StationLayout.CivicId;

                case StationLayout.TodayId:
                    return StationLayout.TodayId;
            }
            return null;
        }

        public static string Chosen
        {
            get
            {
                // Reads Panel, so it relies on Boot having set it.
                if (Session != null)
                    return Session;
                if (CommandLine != null)
                    return CommandLine;
                return Panel.newStation ? StationLayout.CivicId : StationLayout.TodayId;
            }
        }

        /// <summary>
        /// The layout this machine would pick with no session applied, using the same fallback as
        /// Chosen.
        /// </summary>
        public static string Own
        {
            get
            {
                if (CommandLine != null)
                    return CommandLine;
                return Panel.newStation ? StationLayout.CivicId : StationLayout.TodayId;
            }
        }

        // The layout the online session asked for; checked first by Chosen.
        public static string Session { get; private set; }

        // Logged once per change.
        public static void SetSession(string layoutId)
        {
            // Comparing the resolved layout before and after means that setting or clearing a
            // session that resolves to the same id logs nothing. Passing null drops back to Own.
            var was = Chosen;
            Session = layoutId;
            if (Chosen != was)
            {
                Debug.Log("[Station] layout for the online session: " + Chosen + " (was " + was + ")");
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            var argv = Environment.GetCommandLineArgs();
            CommandLine = FromArgs(argv);
            StorePath = NorvaLor.Look.LookDefaults.StoreFor(argv, Application.isBatchMode, Application.persistentDataPath);
            if (StorePath != null)
            {
                // Only the directory of the look store is kept. If that path has no directory
                // part, the result is the bare file name.
                StorePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(StorePath) ?? "",
                                                   StoreName);
            }
            string note;
            Panel = Read(StorePath, out note);
            if (Application.isBatchMode)
            {
                // Batch runs ignore the saved switch.
                Panel.newStation = false;
            }
            // In batch mode newStation is already false here, so the log is skipped only for a
            // batch run without the flag.
            if (CommandLine != null || Panel.newStation || !Application.isBatchMode)
            {
                Debug.Log("[Station] layout " + Chosen
                    + (CommandLine != null ? " (-stationLayout)"
                       : Panel.newStation ? " (the panel's NEW STATION, kept at " + StorePath + ")" : "")
                    + (note != null && !Application.isBatchMode ? "; " + note : ""));
            }
            if (!Application.isBatchMode)
            {
                // The callback saves the switch on every panel change. Batch runs never register,
                // so they never write the store.
                TuningRegistry.Register(Panel, Title, Hints, true, tn => OnPanelChanged());
            }
        }

        // The panel's switch changed: save it; it takes effect from the next run.
        private static void OnPanelChanged()
        {
            // Chosen is reported as it resolves now; the message says it applies to the next run.
            var kept = Write(StorePath, Panel);
            Debug.Log("[Station] panel: NEW STATION " + (Panel.newStation ? "on" : "off")
                + " (the station is " + Chosen + " from the next time down)"
                + (kept ? "; kept at " + StorePath : "; not kept"));
        }

        /// <summary>
        /// Never throws: a null path, a missing file, unreadable JSON or any I/O error all return a
        /// fresh Switches, with why saying which case occurred. Since newStation defaults to true,
        /// an interactive run with no file and no flag resolves to civic.
        /// </summary>
        public static Switches Read(string path, out string why)
        {
            why = null;
            try
            {
                if (path == null)
                {
                    why = "no store in this run";
                    return new Switches();
                }
                if (!System.IO.File.Exists(path))
                {
                    why = "nothing kept yet at " + path;
                    return new Switches();
                }
                // The ?? covers JSON that parses to null, so callers always get an object.
                return UnityEngine.JsonUtility.FromJson<Switches>(
                    System.IO.File.ReadAllText(path)) ?? new Switches();
            }
            catch (Exception e)
            {
                why = "the store at " + path + " was not read (" + e.Message + ")";
                return new Switches();
            }
        }

        public static bool Write(string path, Switches s)
        {
            if (path == null || s == null)
                return false;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    System.IO.Directory.CreateDirectory(dir);
                // The JSON is fully written to a side file before the old file is deleted, so a
                // failed write leaves the previous file in place.
                var tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, UnityEngine.JsonUtility.ToJson(s, true));
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);
                return true;
            }
            catch (Exception e)
            {
                // Failures are logged and reported as false rather than thrown, and OnPanelChanged
                // prints "not kept".
                Debug.LogWarning("[Station] the station's switch was not kept at " + path + ": " + e.Message);
                return false;
            }
        }

        [System.Serializable]
        public sealed class Switches
        {
            public bool newStation = true;
        }
    }
}
