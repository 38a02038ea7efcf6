namespace NorvaLor
{
    /// <summary>
    /// The run's mode (RunManager.Mode). A bail leaves it Riding; a local round ends a bailed run
    /// in Results.
    /// </summary>
    public enum RunMode
    {
        Riding,
        Paused,
        Results,
        Playing = Riding,
        Running = Riding,
        Skating = Riding,
        Racing = Riding,
        Idle = Riding,
        Objective = Riding,
        Failed = Results,
    }
}
