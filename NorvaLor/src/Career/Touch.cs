namespace NorvaLor.Career
{
    /// <summary>One touch of the street in a run: its kind, the spot's tag, the slide's kind,
    /// where (x NaN when unknown) and when.</summary>
    public struct Touch
    {
        public TouchKind kind;
        public string tag;
        public string slide;
        public float x, z;
        public float time;
    }
}
