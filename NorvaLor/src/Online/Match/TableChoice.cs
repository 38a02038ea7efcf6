namespace NorvaLor.Online.Match
{
    /// <summary>What a rider picked on the results table.</summary>
    public enum TableChoice
    {
        None,
        RunItBack,
        Station
    }
}
