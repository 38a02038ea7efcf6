namespace NorvaLor.Online.Match
{
    /// <summary>Why a host turned a guest away; ProtocolOnly is the codec's bound. The acceptance probe says SessionFull for Full.</summary>
    public enum RejectReason : byte
    {
        None,
        Full,
        InRound,
        Incompatible,
        ProtocolOnly,
        SessionFull = Full
    }
}
