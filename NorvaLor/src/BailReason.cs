namespace NorvaLor
{
    /// <summary>
    /// Why the rider bailed (RiderController.LastBailReason). None is 0, as RigInput's bailReason
    /// reads it; FeedbackLabAdapter casts rig values 0..4 back by number.
    /// </summary>
    public enum BailReason
    {
        None,
        Crash,
        HardImpact,
        SidewaysLanding,
        OutOfBounds,
        OutOfAir,
        Offscreen,
    }
}
