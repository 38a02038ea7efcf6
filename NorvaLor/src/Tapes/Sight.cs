/*
 * Tallies how many of five are seen, carrying cover and deck values alongside.
 */
namespace NorvaLor.Tapes
{
    public struct Sight
    {
        public int seen;
        public float cover, deck;
        public bool AllSeen => seen == 5;
        public override string ToString() => seen + "/5 " + cover.ToString("0.00");
    }
}
