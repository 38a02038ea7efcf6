namespace NorvaLor.Contracts
{
    /// <summary>How a board breaks a tie; its names are Lists.TiePolicies.</summary>
    public enum TiePolicy { LowerElapsed }
}
