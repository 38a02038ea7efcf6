namespace NorvaLor
{
    /// One read of the rider for the framing (TrickCamMath.Step).
    public struct TrickCamInput
    {
        public RideState state;
        public float speed;
        /// s of rail left, measured at entry
        public float slideCanLast;
        public float butterTime, airTime;
        public bool airSwings;
        public bool landed;
        /// m/s into the ground, this frame's landing
        public float landingImpact;
        public bool anyInput;
        public bool results;
    }
}
