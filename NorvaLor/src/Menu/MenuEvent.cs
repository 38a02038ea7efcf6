namespace NorvaLor.Menu
{
    /// <summary>The menu's one cross-component event: a counter the owner
    /// bumps and the reader consumes a delta of every frame, so nothing is
    /// ever cleared and an event one component still wants cannot be taken
    /// from it by the other's read.
    /// Take(ref seen) returns how many bumps arrived since seen was last
    /// written, and writes seen back.</summary>
    public sealed class MenuEvent
    {
        public int Count { get; private set; }

        internal void Raise()
        {
            Count++;
        }

        public int Take(ref int seen)
        {
            // Count 5 with seen 3 gives 2 and sets seen to 5. Each reader keeps its own seen.
            // Wrapping ints still give the right delta.
            int delta = Count - seen;
            seen = Count;
            return delta;
        }
    }
}
