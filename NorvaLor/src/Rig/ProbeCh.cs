/*
 * Gives each probe channel a fixed integer index, so a probe sample can be a flat float array and
 * a CSV column can be found by the same number. Only constants are declared here; the channels
 * that RigProbes.Measure and Record fill, and how they compute them, are not.
 */
namespace NorvaLor.Rig
{
    /// <summary>
    /// The probe channels RigProbes.Measure and Record fill, by index: the names the lab's probe
    /// CSVs print as column heads.
    /// </summary>
    public static class ProbeCh
    {
        /// <summary>
        /// The indices run from 0 to 68 with no gap or repeat: 69 channels, so an array indexed by
        /// them needs at least 69 slots. A new channel should take the next free index, 69, so that
        /// no existing column shifts.
        /// </summary>
        public const int Time = 0, LeanDeg = 1, LeanWorldDeg = 2, BoardRollDeg = 3, BoardPitchDeg = 4,
            BoardYawRelDeg = 5, HipsRight = 6, HipsUp = 7, HipsForward = 8, HipsLeanRight = 9, HipsLeanUp = 10,
            HipsLeanForward = 11, PelvisHeightL = 12, KneeFrontDeg = 13, KneeRearDeg = 14, ShankFrontDeg = 15,
            ShankRearDeg = 16, HeadElevDeg = 17, ChestElevDeg = 18, GazeYawDeg = 19, HeadYawToTravelDeg = 20,
            ChestYawDeg = 21, HipsYawDeg = 22, BoardYawDeg = 23, TravelYawDeg = 24, HipsRollDeg = 25,
            ChestRollDeg = 26, ChestFoldDeg = 27, HandFrontAlong = 28, HandRearAlong = 29, GrabNoseUp = 30,
            GrabTailUp = 31, NoseTwistDeg = 32, TailTwistDeg = 33, GrabError = 34, RigBoneSpeed = 35, BoneSpeed = 36,
            HipsAboveRoot = 37, HandFrontUp = 38, HandRearUp = 39, DreadHang = 40, HipsTiltDeg = 41,
            Inclination = 42, EdgeAngle = 43, SlipAngle = 44, Steer = 45, AirYaw = 46, AirYawRate = 47,
            State = 48, ForwardSpeed = 49, Speed = 50, TimeToImpact = 51, Brake = 52, PopCharge = 53,
            Grab = 54, DreadTrail = 55, ShouldersAboveRoot = 56, HeadAboveRoot = 57, HeadAboveBoard = 58,
            HandFrontBelowShoulder = 59, HandRearBelowShoulder = 60, HandFrontChestFwd = 61, HandFrontChestUp = 62,
            HandFrontShoulderAxis = 63, HandRearChestFwd = 64, HandRearChestUp = 65, HandRearShoulderAxis = 66,
            HandsRollDeg = 67, ComRollDeg = 68;
    }
}
