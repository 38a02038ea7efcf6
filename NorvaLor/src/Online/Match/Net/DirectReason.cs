namespace NorvaLor.Online.Match.Net
{
    /// <summary>Why a direct link failed or lost a peer (OnlineSession.FailWords says each in words).</summary>
    public enum DirectReason
    {
        None,
        BadAddress,
        BindFailed,
        NameNotFound,
        ConnectRefused,
        ConnectTimedOut,
        HelloTimedOut,
        SocketFailed,
        Lost,
        Left,
        Malformed,
        Overflow,
        Refused,
        Timeout,
        TimedOut = Timeout
    }
}
