/*
 * Maps each listed RelayReason to one fixed sentence a player reads, with no state and no
 * formatting, so the same reason always yields the same text.
 */
namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>A connection's end in words a player reads. Kept out of the
    /// transport, which has to work where the game is not loaded.</summary>
    public static class RelayWords
    {
        public static string Say(RelayReason r)
        {
            switch (r)
            {
                // None yields the empty string rather than a sentence, so a caller that shows it
                // shows nothing.
                case RelayReason.None: return "";
                case RelayReason.Left: return "the other player left";
                case RelayReason.Offline: return "offline: the online service cannot be reached";
                case RelayReason.SignInFailed: return "sign-in failed";
                case RelayReason.CodeUnknown: return "the code is unknown or expired";
                case RelayReason.AllocationFull: return "the allocation is full";
                case RelayReason.RelayClosed: return "the relay closed the connection";
                case RelayReason.TimedOut: return "timed out";
                case RelayReason.Overflow: return "the connection fell too far behind";
                case RelayReason.Refused: return "the online service refused this game";
                // This states a rule about codes as text only; nothing here checks a code.
                case RelayReason.BadCode: return "a code is six to twelve letters and digits";
                // Any value no case above matches, such as a number cast to RelayReason, gets this
                // generic sentence instead of an exception.
                default: return "the connection failed";
            }
        }
    }
}
