namespace NorvaLor.Contracts
{
    /// <summary>What a checkpoint is on the course; its names are Lists.CheckpointKinds.</summary>
    public enum CheckpointKind { Zone, Gate }
}
