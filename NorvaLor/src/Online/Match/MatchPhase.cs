namespace NorvaLor.Online.Match
{
    /// <summary>Where a session stands; later phases sort above earlier ones (Phase &gt;= Countdown) and Closed is the codec's bound.</summary>
    public enum MatchPhase : byte
    {
        Disconnected,
        Connecting,
        Station,
        Prematch,
        Countdown,
        Riding,
        Results,
        Closed,
        // Out of any session, as the crew bots say it; the relay probe's names for the same phases.
        Idle = Disconnected,
        Lobby = Station,
        Racing = Riding,
        Offline = Disconnected
    }
}
