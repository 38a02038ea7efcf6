using System;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>What an online call refused with, so a failure is read as the
    /// remedy it points at rather than as a code.</summary>
    public sealed class RelayCallException : Exception
    {
        public readonly RelayReason Reason;

        /// <summary>
        /// Reason carries the failure to branch on. RelayWords.Say turns it into a player's words.
        /// </summary>
        public RelayCallException(RelayReason reason, string message, Exception inner = null)
            : base(message, inner)
        {
            Reason = reason;
        }
    }
}
