namespace NorvaLor.Contracts
{
    /// <summary>What a challenge's board ranks by; its names are Lists.ScoreMetrics.</summary>
    public enum ScoreMetric { BankedScore, BestCombo }
}
