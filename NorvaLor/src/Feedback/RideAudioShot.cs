namespace NorvaLor.Feedback
{
    /// <summary>
    /// One-shot sounds. RideAudioShotBank indexes its ShotCount (17) slots by value, so the bank's
    /// shots come first; Reset, past them, only restarts the engine.
    /// </summary>
    public enum RideAudioShot
    {
        Pop,
        Lip,
        LandLight,
        LandSolid,
        LandHeavy,
        LandScrape,
        Bail,
        RailOn,
        RailOff,
        Grab,
        Push,
        Scored,
        Banked,
        Lost,
        Finished,
        Bonk,
        Ratchet,
        Reset,
        // The local proof asks for the board drawing its track; the model has no such shot, so
        // nothing triggers it.
        TrackDraw,
        // The local proof's names: the takeoff's pop and a solid landing.
        Jump = Pop,
        Plant = LandSolid,
    }
}
