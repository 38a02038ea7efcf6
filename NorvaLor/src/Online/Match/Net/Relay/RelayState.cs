namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// Where a relay transport stands. The probes name the same steps another way: a host's open room
    /// is Hosting, a guest is Ready once connected and ReadyAttention while its connection is coming up.
    /// </summary>
    public enum RelayState
    {
        Idle,
        SigningIn,
        Allocating,
        Joining,
        Connecting,
        Open,
        Failed,
        Closed,
        Hosting = Open,
        Ready = Open,
        ReadyAttention = Connecting
    }
}
