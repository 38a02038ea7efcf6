namespace NorvaLor.Career
{
    /// <summary>Round two is reached through one gate, and nowhere else. Off, the
    /// first round's logic returns untouched.</summary>
    public static class CareerSwitch
    {
        /// <summary>The switch's name on the command line.</summary>
        public const string Flag = "-careerRoundTwo";

        static bool? forced;
        /// <summary>
        /// A forced value overrides the command line; otherwise the arguments are read again on
        /// every access.
        /// </summary>
        public static bool RoundTwo => forced ?? Decide(System.Environment.GetCommandLineArgs(), UnityEngine.Application.isBatchMode);

        /// <summary><c>-careerRoundTwo off</c> reads false; anything else — absent, on,
        /// or any other value — reads true.</summary>
        public static bool Decide(string[] args, bool batch)
        {
            // The first flag decides. A flag in the last place, with no value, is ignored and
            // reads true.
            for (var i = 0; args != null && i + 1 < args.Length; i++)
                if (args[i] == Flag)
                    return !string.Equals(args[i + 1], "off", System.StringComparison.OrdinalIgnoreCase);
            return true;
        }

        /// <summary>Wiring for nothing but tests: null hands the decision back to the
        /// command line.</summary>
        public static void Force(bool? on) => forced = on;
    }
}
