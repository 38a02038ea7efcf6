namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// Why a relay call or link failed, read as the remedy it points at (RelayWords.Say). The
    /// names after BadCode are the relay service's words for the same reasons.
    /// </summary>
    public enum RelayReason
    {
        None,
        Left,
        Offline,
        SignInFailed,
        CodeUnknown,
        AllocationFull,
        RelayClosed,
        TimedOut,
        Overflow,
        Refused,
        BadCode,
        ServiceUnavailable = Offline,
        Timeout = TimedOut,
        NotFound = CodeUnknown,
        RoomFull = AllocationFull,
        RelayFailed = Refused,
        Closed = Left,
    }
}
