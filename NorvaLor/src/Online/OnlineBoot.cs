using System;
using System.Collections.Generic;
using System.IO;
using NorvaLor.Rig;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Online
{
    // Boots the ghost recorder and registers the ghost's settings in the tuning menu; not
    // under -tape, -film or the rig lab.
    public static class OnlineBoot
    {
        // The ghost's own page in the tuning menu
        public static readonly GhostSettings Settings = new GhostSettings();
        public const string SectionTitle = "Ghost";
        static readonly Dictionary<string, TuningHint> Hints = new Dictionary<string, TuningHint>
        {
            { "ghost", new TuningHint("The last clean run rides beside you", "", float.NaN, float.NaN) },
            { "opacity", GhostLook.OpacityHint },
            { "edge", GhostLook.EdgeHint }
        };

        public static RigRest Rest { get; private set; }

        /// <summary>
        /// Runs once after the first scene loads; without a RunManager and rider then, nothing
        /// boots.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var r = RunManager.Instance;
            if (r == null || r.rider == null) return;
            var argv = Environment.GetCommandLineArgs();
            if (Array.IndexOf(argv, "-tape") >= 0 || Array.IndexOf(argv, "-film") >= 0 ||
                Rig.RigLab.Active) return;
            var rig = r.rider.GetComponentInChildren<RiderRig>();
            if (rig == null || !rig.IsBound) return;
            // Taken once here and shared by every ghost Begin makes.
            Rest = new RigRest(rig.transform);
            // The recorder writes the rider's clean runs to ghost files
            var leg = new GameObject("Online");
            leg.AddComponent<GhostRecorder>().Attach(r);
            Settings.ghost = false;   // off at every start
            // The ghost's settings in the game's tuning menu
            TuningRegistry.Register(Settings, SectionTitle, Hints, true, _ => Apply(r));
            int at = Array.IndexOf(argv, "-ghost");
            if (at >= 0)
            {
                // on; a following value that is not an option names the ghost file
                Settings.ghost = true;
                // "-ghost -ghostMeasure" names no file, so the newest ghost is used from the first
                // restart.
                string path = at + 1 < argv.Length && !argv[at + 1].StartsWith("-", StringComparison.Ordinal)
                    ? Path.GetFullPath(argv[at + 1]) : null;
                GhostRunner.Begin(r, Rest, path);
            }
        }

        // The ghost turned on and off live from the tuning menu
        static void Apply(RunManager r)
        {
            // Turned on live, the ghost has no fixed file and follows new recordings, shown from
            // the next restart.
            if (Settings.ghost) GhostRunner.Begin(r, Rest, null);
            else GhostRunner.Stop();
        }
    }
}
