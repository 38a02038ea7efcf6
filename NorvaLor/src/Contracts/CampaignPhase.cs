namespace NorvaLor.Contracts
{
    /// <summary>Where a campaign stands; its names are Lists.Phases.</summary>
    public enum CampaignPhase { Scheduled, Open, TargetReached, Departed, Cancelled }
}
