using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// Puts the tape machinery in the game after the scene loads, driven by command-line
    /// arguments:
    ///
    ///   -tapeState folder     where this game keeps its tape state
    ///   -recordTapes [folder] write tapes, optionally to that folder
    ///   -tape file  [-tapeOut file] [-tapeFps n] [-film spec [-filmMusic dir]]
    ///                         play that tape back; -tapeFps sets the playback rate (50 by
    ///                         default, ignored when filming); -film also makes a film of it
    ///   -tapeMend             keep playing past checks that disagree
    ///   -tapeAllowance p v    position and velocity allowance for mending
    /// </summary>
    public static class TapeBoot
    {
        /// <summary>
        /// Runs once, after the first scene has loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Resets before any early return, so the counter starts at -1 on every boot.
            TapeClock.Reset();

            var keeper = RunManager.Instance;
            // Without these objects, no tape component is added, not even the clock.
            if (keeper == null || keeper.rider == null || keeper.tracker == null)
                return;

            var args = Environment.GetCommandLineArgs();

            var tick = new GameObject("Tapes");
            tick.AddComponent<TapeClock>();

            string dir = Arg(args, "-tapeState");
            TapeState.Dir = dir != null ? Path.GetFullPath(dir) : null;

            string play = Arg(args, "-tape");
            // Presence of the switch decides the mode: "-tape" without a usable value still plays,
            // and Configure gets an empty path.
            if (Array.IndexOf(args, "-tape") >= 0)
            {
                if (Array.IndexOf(args, "-autopilot") >= 0)
                    Debug.LogWarning("[Tapes] -tape and -autopilot: the tape drives the rider");

                bool filming = Array.IndexOf(args, "-film") >= 0;
                // With no usable -tapeFps, TryParse fails and 50 stays.
                int perSecond = 50;
                if (!filming && int.TryParse(Arg(args, "-tapeFps"), out int asked))
                    perSecond = asked;

                var player = tick.AddComponent<TapePlayer>();
                bool healthy = player.Configure(keeper,
                    play != null ? Path.GetFullPath(play) : "", Arg(args, "-tapeOut"), perSecond);

                if (Array.IndexOf(args, "-tapeMend") >= 0)
                    player.Mend = true;

                // Both numbers must parse, or neither allowance changes.
                int at = Array.IndexOf(args, "-tapeAllowance");
                if (at >= 0 && at + 2 < args.Length
                    && float.TryParse(args[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float p)
                    && float.TryParse(args[at + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    TapePlayer.MendPosition = p;
                    TapePlayer.MendVelocity = v;
                }

                // A film is made only when the player configured itself successfully.
                if (healthy && filming)
                    tick.AddComponent<FilmMaker>().Configure(keeper, player,
                        Arg(args, "-film"), Arg(args, "-filmMusic"));
                // Playback never attaches the recorder.
                return;
            }

            var recorder = tick.AddComponent<RunRecorder>();
            recorder.Attach(keeper);
            bool record = Array.IndexOf(args, "-recordTapes") >= 0;
            bool auto = Array.IndexOf(args, "-autopilot") >= 0;
            // Writes with -recordTapes; otherwise only when not on autopilot and either
            // interactive or given -menuKeys.
            bool menu = !Application.isBatchMode || Array.IndexOf(args, "-menuKeys") >= 0;
            recorder.Writes = record || (!auto && menu);

            // A bare -recordTapes, or one followed by another switch, keeps the default folder.
            string folder = Arg(args, "-recordTapes");
            if (folder != null)
                recorder.FolderOverride = Path.GetFullPath(folder);
        }

        /// <summary>An argument written as a name and then its value, or null; a dash-prefixed next argument is not taken as a value.</summary>
        public static string Arg(string[] args, string name)
        {
            // Only the first occurrence counts. In "-tape -film x", Arg("-tape") is null.
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length && !args[at + 1].StartsWith("-", StringComparison.Ordinal)
                ? args[at + 1]
                : null;
        }
    }

    /// <summary>
    /// The simulation's ticks, counted where FixedUpdate runs, early in the execution order so
    /// that other scripts read the current tick.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class TapeClock : MonoBehaviour
    {
        /// <summary>
        /// -1 before the first FixedUpdate, which makes it 0.
        /// </summary>
        public static int Step { get; private set; } = -1;

        /// <summary>
        /// The tick being simulated: the current one inside a fixed step, otherwise the next one.
        /// </summary>
        public static int NextStep => Time.inFixedTimeStep ? Step : Step + 1;

        internal static void Reset() => Step = -1;

        void FixedUpdate() => Step++;
    }
}
