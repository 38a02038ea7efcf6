namespace NorvaLor.Online.Match
{
    /// <summary>Message kinds 1 to 23 in MatchCodec.MaxSize order; Move (the snapshot) and Course are the rate classes RateLimiter names.</summary>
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
        Course = 25,
        /// <summary>A rider's movement: the snapshot, under the name RateLimiter gives its class.</summary>
        Move = Snapshot
    }
}
