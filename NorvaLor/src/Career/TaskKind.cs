namespace NorvaLor.Career
{
    /// <summary>What a daily, weekly or sponsor task counts (TaskDef.Progress). Sponsor files
    /// name it as text.</summary>
    public enum TaskKind { Challenge, BankInRun, BankTotal, LandInRun, Family, SpotsInRun, Runs, RoundsWon, NewChallenges, UnderPar }
}
