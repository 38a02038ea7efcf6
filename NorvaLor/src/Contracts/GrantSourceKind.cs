namespace NorvaLor.Contracts
{
    /// <summary>What a grant came from; its names are Lists.GrantSources.</summary>
    public enum GrantSourceKind { Receipt, Event }
}
