namespace NorvaLor.Online.Match
{
    /// <summary>This game's compatibility record, as a match compares it with a peer's.</summary>
    public interface ICompatibilitySource
    {
        CompatRecord Current { get; }
    }
}
