namespace NorvaLor.Contracts
{
    /// <summary>What a challenge asks of a run; its names are Lists.Objectives.</summary>
    public enum Objective { FinishBanked, BestSingleCombo, OrderedZones }
}
