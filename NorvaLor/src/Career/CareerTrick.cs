namespace NorvaLor.Career
{
    /// <summary>One landed trick as the career sees it: its label, family, whether it spun,
    /// the spot it was on and when.</summary>
    public struct CareerTrick
    {
        public string label;
        public TrickFamily family;
        public bool withSpin;
        public string spot;
        public float time;
    }
}
