using System;

namespace NorvaLor.Look
{
    /// <summary>The look trial: a run marked -lookTrial gets the player's looks and street art even in batch mode.</summary>
    public static class LookTrial
    {
        public const string Flag = "-lookTrial";

        /// <summary>This run carries the trial's mark.</summary>
        public static bool Marked() => Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0;
    }
}
