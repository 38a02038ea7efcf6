namespace NorvaLor.Feedback
{
    /// <summary>What a track slot was laid for: the ridden path, a landing patch, a push's scuff, a bailed body's drag, a butter's transfer.</summary>
    public enum TrackKind
    {
        Path,
        Landing,
        Scuff,
        Drag,
        Transfer
    }
}
