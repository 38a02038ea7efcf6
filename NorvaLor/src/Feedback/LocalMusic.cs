using System;
using System.IO;

namespace NorvaLor.Feedback
{
    /// <summary>The pure decision behind reading a piece out of the owner's own folder: which
    /// file each role uses and which folder counts, with no Unity API and no I/O of its own,
    /// so tests can drive every case. GameMusic.Start reads this class's answer.</summary>
    public static class LocalMusic
    {
        /// <summary>The four roles; each role's file is &lt;role&gt;.wav.</summary>
        public static readonly string[] Roles = { "shop", "ride", "sting", "station" };
        /// <summary>Process-argument override of the folder, for tests: the next argument is the folder.</summary>
        public const string DirFlag = "-localMusicDir";
        /// <summary>Keeps the folder from being read.</summary>
        public const string NoLocalFlag = "-noLocalMusic";
        /// <summary>
        /// 720 s is 12 minutes.
        /// </summary>
        public const double MaxSeconds = 720.0;

        public struct Choice { public string Path; public bool Local; }

        /// <summary>The one-line decision for the log:
        /// "local: none, the folder is not read (&lt;reason&gt;) (&lt;folder&gt;)" or
        /// "local: ride, sting (&lt;folder&gt;)", the roles in order.</summary>
        public static string Line(bool allowed, string why, string dir, string[] localRoles)
        {
            // For example, allowed with ride and sting gives "local: ride, sting (<folder>)"; with
            // no roles it gives "local: none (<folder>)".
            return allowed ? "local: " + (localRoles.Length == 0 ? "none" : string.Join(", ", localRoles)) + " (" + dir + ")" : "local: none, the folder is not read (" + why + ") (" + dir + ")";
        }

        /// <summary>Batch mode, -audio off and -noLocalMusic keep the folder from being read;
        /// why names the reason, null when the folder may be read.</summary>
        public static bool Allowed(bool batchMode, string[] args, out string why)
        {
            // The reasons are tried in this order, and only the first that applies is named.
            why = batchMode ? "batch mode"
                : RideAudioOutput.DecideOutput(args) == RideAudioOutput.OutputMode.Off ? "-audio off"
                : args != null && Array.IndexOf(args, NoLocalFlag) >= 0 ? NoLocalFlag
                : null;
            return why == null;
        }

        /// <summary>The folder is Music under persistent data; the -localMusicDir process
        /// argument overrides it, for tests.</summary>
        public static string Folder(string[] args, string persistentDataPath)
        {
            int d = args == null ? -1 : Array.IndexOf(args, DirFlag);
            // A following argument that is empty or starts with '-' is not taken as the folder, so
            // "-localMusicDir -noLocalMusic" falls back to the default.
            if (d >= 0 && d + 1 < args.Length && args[d + 1].Length > 0 && args[d + 1][0] != '-') return args[d + 1];
            // A null persistent path gives the relative folder "Music".
            return Path.Combine(persistentDataPath ?? "", "Music");
        }

        /// <summary>One role's file: the folder copy (allowed and existing), otherwise the app's
        /// own pack, otherwise null. allowed=false is the batch-mode and -noLocalMusic rule.</summary>
        public static Choice Choose(string role, string localDir, string appDir, bool allowed, Func<string, bool> exists)
        {
            // A null or empty folder skips straight to the app's pack.
            if (allowed && !string.IsNullOrEmpty(localDir))
            {
                string l = Path.Combine(localDir, role + ".wav");
                if (exists(l)) return new Choice { Path = l, Local = true };
            }
            string a = string.IsNullOrEmpty(appDir) ? null : Path.Combine(appDir, role + ".wav");
            // default leaves Path null and Local false: the role has no piece.
            return a != null && exists(a) ? new Choice { Path = a, Local = false } : default;
        }
    }
}
