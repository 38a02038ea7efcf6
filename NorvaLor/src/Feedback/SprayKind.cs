namespace NorvaLor.Feedback
{
    /// <summary>What a spray particle was thrown by.</summary>
    public enum SprayKind
    {
        EdgeSheet, EdgePlume, BrakePlough, Trail, Dust, Mist, LandingFan, LandingCloud, Puff,
        Bonk, TreeShake, ForwardKick, Crash, BailDrag, RailDown, GrindSnow
    }
}
