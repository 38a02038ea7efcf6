namespace NorvaLor.Online.Match
{
    /// <summary>Why a round was called off; Admin is the codec's bound.</summary>
    public enum CancelReason : byte
    {
        NoAck,
        Admin
    }
}
