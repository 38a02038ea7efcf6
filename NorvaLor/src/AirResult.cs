namespace NorvaLor
{
    /// <summary>One air as RiderController closes it (AirEnded): where it came from, how far it
    /// turned, the grab held longest and how it ended. Angles in degrees, times in seconds.</summary>
    public struct AirResult
    {
        public int segmentId;
        public float netYaw;
        public float bestGrabHold;
        public bool endedOnRail;
        public LandingQuality landing;
        public TakeoffFrom from;
        public bool popped;
        public float startYaw;
        public float assistYaw;
        /// -1 when no grab was held.
        public int grabId;
        public float grabTime;
        public float grabSpinTime;
        public float flightTime;
        public bool landedSwitch;
    }
}
