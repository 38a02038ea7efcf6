namespace NorvaLor.Contracts
{
    /// <summary>What counting a run towards a campaign did.</summary>
    public enum CountResult { Counted, AlreadyCounted, CapReached }
}
