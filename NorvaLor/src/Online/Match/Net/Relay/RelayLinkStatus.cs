namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>How a relay link stands with the relay server itself.</summary>
    public enum RelayLinkStatus
    {
        Connecting,
        Connected,
        Lost
    }
}
