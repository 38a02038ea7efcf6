namespace NorvaLor
{
    /// The framing's weights for one frame (TrickCamMath.Step): each move's blend 0..1, the
    /// landing punch, the opening shot and the results' orbit.
    public struct TrickCamFrame
    {
        public float slideW, butterW, hopW, bailW, speedW;
        public float punch, start, orbit;
    }
}
