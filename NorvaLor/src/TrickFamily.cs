namespace NorvaLor
{
    /// <summary>
    /// The family a trick scores in. CareerWatcher counts by (int)family into five slots, so every
    /// value stays below 5.
    /// </summary>
    public enum TrickFamily
    {
        Rail,
        Spin,
        Grab,
        Butter,
        Bonk,
        /// <summary>LessonRider's name for a grabbed air.</summary>
        Trick = Grab,
    }
}
