namespace NorvaLor.Online.Match
{
    /// <summary>Why a host turned a guest away; ProtocolOnly is the codec's bound.</summary>
    public enum RejectReason : byte
    {
        None,
        Full,
        SessionFull,
        InRound,
        Incompatible,
        ProtocolOnly
    }
}
