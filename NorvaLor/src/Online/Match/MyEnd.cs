namespace NorvaLor.Online.Match
{
    /// <summary>How my run in the current round ended (RoundFlow.Mine).</summary>
    public enum MyEnd
    {
        None,
        Fell,
        MadeIt,
        GaveUp
    }
}
