using System;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Matchmaking
{
    /// <summary>Finds a match for one party in one mode; the tick supplies the clock.</summary>
    public interface IMatchmaker
    {
        MatchmakerState State { get; }
        event Action<MatchFound> Matched;
        event Action<string> Failed;
        void Enqueue(MatchParty party, MatchMode mode);
        void Cancel();
        void Tick(long nowMs);
    }
}
