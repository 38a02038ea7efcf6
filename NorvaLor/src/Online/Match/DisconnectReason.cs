namespace NorvaLor.Online.Match
{
    /// <summary>Why a match session ended.</summary>
    public enum DisconnectReason
    {
        None,
        Left,
        HostLeft,
        JoinTimeout,
        PeerMalformed,
        Rejected,
        Removed,
    }
}
