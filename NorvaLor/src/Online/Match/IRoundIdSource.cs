namespace NorvaLor.Online.Match
{
    /// <summary>Where a host draws each new round's id.</summary>
    public interface IRoundIdSource
    {
        RoundId NextRoundId();
    }
}
