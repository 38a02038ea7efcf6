namespace NorvaLor
{
    /// <summary>
    /// The rider's state. Tapes write it by name and parse it back, so each value prints its
    /// first name below; the others are the names other parts use for the same state.
    /// </summary>
    public enum RideState
    {
        Grounded,
        Buttering,
        Airborne,
        Grinding,
        Bailed,
        // The solo proof's finish (007 LocalProof); the ride itself ends in the run's Results.
        Win,
        Rolling = Grounded,
        Riding = Grounded,
        Normal = Grounded,
        Idle = Grounded,
        Pumping = Grounded,
        Air = Grounded, // FeedbackLab's wind gate: the steady riding whose air speed it bins
    }
}
