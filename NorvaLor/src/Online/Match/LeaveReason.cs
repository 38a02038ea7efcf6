namespace NorvaLor.Online.Match
{
    /// <summary>Why a side said goodbye; Hangup is the codec's bound.</summary>
    public enum LeaveReason : byte
    {
        Left,
        Malformed,
        Hangup
    }
}
