namespace NorvaLor.Online.Matchmaking
{
    /// <summary>Where a matchmaker stands.</summary>
    public enum MatchmakerState
    {
        Idle = 0,
        Searching,
        Matched,
        Failed
    }
}
