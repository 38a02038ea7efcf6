namespace NorvaLor
{
    /// <summary>The slides: three along the line, three across it. The rig casts it to RigSlide
    /// by number.</summary>
    public enum SlideKind { FiftyFifty, NosePress, TailPress, Boardslide, Noseslide, Tailslide }
}
