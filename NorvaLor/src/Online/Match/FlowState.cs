namespace NorvaLor.Online.Match
{
    /// <summary>What a live match's screen is (RoundFlow.State); ShimSpec parses these names, and later states sort above Station.</summary>
    public enum FlowState
    {
        Title,
        Joining,
        Station,
        Countdown,
        Riding,
        Watching,
        Table,
        Chosen,
        Hold,
        Out
    }
}
