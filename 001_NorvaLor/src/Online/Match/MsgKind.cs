namespace NorvaLor.Online.Match
{
    /// <summary>Message kinds 1 to 23 in MatchCodec.MaxSize order; Move and Course are the rate classes RateLimiter names.</summary>
    public enum MsgKind : byte
    {
        Hello = 1,
        Welcome,
        Reject,
        PlayerInfo,
        Ready,
        StartRound,
        Lap,
        StartAck,
        CancelRound,
        ScorePreview,
        Result,
        Results,
        ResultsAck,
        ReturnToStation,
        Snapshot,
        Mode,
        PlayerGone,
        TimePing,
        LobbyClock,
        Follow,
        KeeperId,
        TimePong,
        Leave,
        Move,
        Course
    }
}
