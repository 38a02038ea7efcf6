namespace NorvaLor
{
    /// <summary>
    /// One rail slide, from BeginSlide to its exit: the line and its spot kind and surface, the
    /// slide and the spin on, how the rider came on, and how and after how long it ended.
    /// </summary>
    public struct RailSlide
    {
        public int index;
        public GrindLine line;
        public string spot;
        public GrindSurface surface;
        public SlideKind kind;
        public float slideYaw;
        public float spinOn;
        public int spinOnDegrees;
        public bool viaHop;
        public TakeoffFrom from;
        public RailExit exit;
        public float duration;
    }
}
