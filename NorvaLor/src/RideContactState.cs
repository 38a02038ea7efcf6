namespace NorvaLor
{
    /// <summary>
    /// Where the board touches. RiderMotionSampler and FeedbackLabAdapter cast it to and from the
    /// rig's ContactState by number, so the first five keep the rig's order.
    /// </summary>
    public enum RideContactState
    {
        Ground,
        Air,
        Rail,
        NoseOnly,
        TailOnly,
        // The feedback lab's and warm-up's names.
        Airborne = Air,
        GrindRail = Rail,
        Distributed = Rail,
        Both = Ground,
        Planing = Ground,
    }
}
