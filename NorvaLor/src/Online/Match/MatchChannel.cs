namespace NorvaLor.Online.Match
{
    /// <summary>How a message travels: in order and acknowledged, or fire and forget.</summary>
    public enum MatchChannel
    {
        Reliable,
        Unreliable,
    }
}
