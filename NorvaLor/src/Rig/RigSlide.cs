namespace NorvaLor.Rig
{
    /// <summary>
    /// The rail slide the rider holds. Cast by value from SlideKind, so the order follows it.
    /// </summary>
    public enum RigSlide
    {
        FiftyFifty,
        NosePress,
        TailPress,
        Boardslide,
        Noseslide,
        Tailslide,
    }
}
