namespace NorvaLor
{
    /// <summary>What the air swing keeps between two frames (AirSwingMath.Step): the flight's
    /// clock, whether it swings and is on its way home, and the swing amount with its speed.</summary>
    public struct AirSwingState
    {
        public float airTime;
        public bool qualified, returning;
        public float amount, velocity;
    }
}
