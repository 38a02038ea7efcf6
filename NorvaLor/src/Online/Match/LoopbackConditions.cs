namespace NorvaLor.Online.Match
{
    /// <summary>The network conditions an in-process link simulates.</summary>
    public sealed class LoopbackConditions
    {
        /// <summary>
        /// Every default is zero, so a new instance, like Clean, adds no delay, jitter, loss,
        /// repeat or reorder.
        /// </summary>
        public int DelayMs;
        public int JitterMs;

        /// <summary>Chances, from 0 to 1, that a datagram is lost, sent
        /// twice, or held back behind later ones.</summary>
        public double Loss;
        public double Repeat;
        public double Reorder;

        /// <summary>A perfect link.</summary>
        public static LoopbackConditions Clean => new LoopbackConditions();

        /// <summary>How much later a reordered datagram arrives.</summary>
        public int ReorderExtraMs = 60;

        /// <summary>How long a silent peer goes before it is noticed.</summary>
        public int SuddenNoticeMs = 1000;
    }
}
