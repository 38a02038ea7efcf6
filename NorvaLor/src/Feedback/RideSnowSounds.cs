namespace NorvaLor.Feedback
{
    /// <summary>The snow sounds switch: the owner's recordings or the synthesized voices.</summary>
    public enum RideSnowSounds
    {
        Recorded,
        Synthesized
    }
}
