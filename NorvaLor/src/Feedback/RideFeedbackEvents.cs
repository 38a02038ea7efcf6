/*
 * Bit flags for what happened to the rider in one feedback frame. Each value is its own bit, so
 * several events can be ORed into one frame and tested separately with RideFeedbackInput.Has.
 */
using System;

namespace NorvaLor.Feedback
{
    /// <summary>What happened to the rider during one feedback frame.</summary>
    [Flags]
    public enum RideFeedbackEvents
    {
        None = 0,
        Reset = 1 << 0,
        Takeoff = 1 << 1,
        Popped = 1 << 2,
        Landed = 1 << 3,
        Bailed = 1 << 4,
        Pushed = 1 << 5,
        Bonked = 1 << 6,
        GrabStart = 1 << 7,
        GrabEnd = 1 << 8,
        RailStart = 1 << 9,
        RailEnd = 1 << 10,
        ButterStart = 1 << 11,
        ButterEnd = 1 << 12,
        TrickScored = 1 << 13,
        PointsBanked = 1 << 14,
        PointsLost = 1 << 15,
        RunFinished = 1 << 16,
    }
}
