namespace NorvaLor.Contracts
{
    /// <summary>What gear a challenge lets a rider use; its names are Lists.Loadouts.</summary>
    public enum LoadoutRule { AnyOwned }
}
