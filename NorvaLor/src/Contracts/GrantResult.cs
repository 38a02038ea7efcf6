namespace NorvaLor.Contracts
{
    /// <summary>What GrantLedger.Grant answers: the grant held for the key, and whether this call made it.</summary>
    public sealed class GrantResult
    {
        public RewardGrant Grant;
        public bool Created;
    }
}
