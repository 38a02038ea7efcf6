namespace NorvaLor.Local
{
    /// <summary>How a local rider's round stands or ended (LocalOutcome.Kind); Failed is the proofs' name for Bailed.</summary>
    public enum LocalEnd
    {
        None, Riding, Paused, Bailed, Finished, TimedOut,
        Failed = Bailed,
    }
}
