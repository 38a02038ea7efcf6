namespace NorvaLor.Online.Match
{
    /// <summary>How a round's table came out; NoResult is the codec's bound.</summary>
    public enum MatchOutcome : byte
    {
        None,
        Win,
        Draw,
        NoWinner,
        NoResult
    }
}
