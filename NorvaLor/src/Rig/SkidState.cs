namespace NorvaLor.Rig
{
    /// <summary>
    /// How the board meets the snow. Cast by value from RideSkidState, so the order follows it.
    /// </summary>
    public enum SkidState
    {
        Carve,
        Skid,
        Brake,
        Slide,
    }
}
