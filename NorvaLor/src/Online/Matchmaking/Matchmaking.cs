using System;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Matchmaking
{
    /// <summary>The riders searching together: one, or two playing as a pair.</summary>
    public sealed class MatchParty
    {
        public readonly string[] Names;

        public MatchParty(params string[] names)
        {
            // A null, empty or three-rider party throws, so Size is always 1 or 2.
            if (names == null || names.Length < 1 || names.Length > 2)
                throw new ArgumentException("a party is one or two riders");
            // Cloned, so later writes to the caller's array change neither the names nor the size.
            Names = (string[])names.Clone();
        }

        public int Size => Names.Length;
    }

    /// <summary>What a finished match gives back: enough to start the game.</summary>
    public sealed class MatchFound
    {
        /// <summary>True when this build hosts the game.</summary>
        public bool IsHost;

        /// <summary>The seats the whole match ends up with, host included.</summary>
        public int Places;
        public MatchMode Mode;

        /// <summary>The address to join (host:port); empty for the host.</summary>
        public string HostOrJoin = "";

        /// <summary>True when this build gives up its own open game to join
        /// an earlier one at <see cref="HostOrJoin"/>.</summary>
        public bool Yield;
    }

}
