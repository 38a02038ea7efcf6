namespace NorvaLor.Rig
{
    /// <summary>
    /// One rig step's diagnostics: what the solve and the chains cost, how far the feet and grab
    /// hand miss their targets, the tightest knee, the longest leg reach, the fastest bone and
    /// whether any value went bad.
    /// </summary>
    public struct RigMetrics
    {
        public float solveMs;
        public float chainMs;
        public float hairMs;
        public float garmentMs;
        public float footPosError;
        public float footRotError;
        public float minKneeFlex;
        public float maxLegReach;
        public float grabError;
        public float maxBoneAngularSpeed;
        public bool hasNaN;
    }
}
