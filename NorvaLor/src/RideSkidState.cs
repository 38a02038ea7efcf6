namespace NorvaLor
{
    /// <summary>
    /// How the board meets the snow. RiderMotionSampler and FeedbackLabAdapter cast it to and from
    /// the rig's SkidState by number, so Carve, Skid, Brake and Drift (the rig's Slide) keep the
    /// rig's order.
    /// </summary>
    public enum RideSkidState
    {
        Carve,
        Skid,
        Brake,
        Drift,
        Pivot,
        None,
        Locked,
    }
}
