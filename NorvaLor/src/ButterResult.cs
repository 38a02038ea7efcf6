namespace NorvaLor
{
    /// <summary>One butter as RiderController closes it (ButterEnded).</summary>
    public struct ButterResult
    {
        public int index;
        public float duration;
        public bool eligible;
        /// On the nose; otherwise on the tail.
        public bool nose;
        public float spinYaw;
        public int spinSteps;
        public float sinceLanding;
        public TakeoffFrom lastFlightFrom;
        public bool endedByPop;
    }
}
