namespace NorvaLor
{
    /// <summary>
    /// One landed trick for the scorer: id (an empty id skips the duplicate check), family, key
    /// (repeats count per key), label, base points and bonuses, spot tag, and whether it spun.
    /// </summary>
    public struct TrickEvent
    {
        public string id;
        public TrickFamily family;
        public string key;
        public string label;
        public int basePoints;
        public int linkBonus;
        public int spotBonus;
        public string spot;
        public bool withSpin;
    }
}
