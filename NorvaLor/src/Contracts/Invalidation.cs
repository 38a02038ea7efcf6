namespace NorvaLor.Contracts
{
    /// <summary>What voids a run for a challenge; its names are Lists.Invalidations.</summary>
    public enum Invalidation { Bail, Restart, OutOfBounds, TuningChanged, Pause }
}
