using System.Collections.Generic;

namespace NorvaLor.Career
{
    /// <summary>Everything CareerRun needs, and nothing it does not: the same
    /// summary whichever source it came from.</summary>
    public struct RunSummary
    {
        public RunKind kind;
        // The pot — score from scored lines before any breaks.
        public int countedPoints;
        // The cheque — the counted points that SURVIVED every break.
        public int bankedPoints;
        public int landed;
        public bool underPar, roundWon;
        public IReadOnlyList<string> met;
        public IReadOnlyCollection<string> ridden;
        public IReadOnlyCollection<TrickFamily> families;

        /// <summary>The exact count when the source carries one; otherwise a
        /// family counts once if it appears in families.</summary>
        public IReadOnlyList<int> familyCounts;

        public int Count(TrickFamily f)
        {
            // familyCounts is indexed by the family's enum value. A family past the end of the
            // list falls back to families.
            if (familyCounts != null && (int)f < familyCounts.Count) { return familyCounts[(int)f]; }
            // Without counts, presence counts once, so three butters still read as 1.
            if (families != null) { foreach (TrickFamily x in families) { if (x == f) { return 1; } } }
            return 0;
        }

        public static RunSummary From(
            CareerWatcher w, RunKind kind, bool underPar, bool roundWon)
        {
            return new RunSummary
            {
                kind = kind, countedPoints = w.CountedPoints, bankedPoints = w.BankedPoints,
                landed = w.Landed, underPar = underPar, roundWon = roundWon,
                met = w.Met, ridden = w.Ridden, families = w.Families,
                familyCounts = w.FamilyCounts,
            };
        }
    }

    /// <summary>One run's XP, itemised — shown on the run-over screen so the
    /// first-of-day doubling is visible at the moment it lands.</summary>
    public sealed class XpBreakdown
    {
        public int finished, points, challenges, round, dailies, weeklies;
        public bool firstOfDay;
        /// <summary>What was earned before the first-of-day doubling.</summary>
        public int Subtotal { get { return finished + points + challenges + round + dailies + weeklies; } }
        /// <summary>
        /// Only the sum doubles: a subtotal of 450 becomes 900 on the day's first run.
        /// </summary>
        public int Total { get { return firstOfDay ? Subtotal * 2 : Subtotal; } }
    }
}
