using System;
using System.Collections.Generic;

namespace NorvaLor.Career
{
    // Pure: holds a run's recent facts windowed to the banked trick, and reports which
    // challenges the run proved. Each challenge counts at most once per session.
    public sealed class CareerWatcher
    {
        public const float Reach = 5f;        // seconds before the first trick a touch still counts at the bank
        public const int FarmCap = 3;         // per-name landings that still count toward money

        private readonly CareerBook book;
        private readonly IReadOnlyList<ChallengeDef> extra;
        private readonly List<Touch> touches = new List<Touch>();
        private readonly List<CareerTrick> tricks = new List<CareerTrick>();
        private readonly List<string> met = new List<string>();
        public IReadOnlyList<string> Met => met;

        public CareerWatcher(CareerBook book, IReadOnlyList<ChallengeDef> extra = null)
        {
            this.book = book ?? throw new ArgumentNullException(nameof(book));
            // A null list becomes empty, so banking needs no null test.
            this.extra = extra ?? new ChallengeDef[0];
        }

        public void OnTouch(Touch t) => touches.Add(t);
        public void OnTrick(CareerTrick t) => tricks.Add(t);

        readonly HashSet<string> ridden = new HashSet<string>();
        public IReadOnlyCollection<string> Ridden => ridden;

        // Trick families of every landing; a spun trick also counts as a spin.
        readonly HashSet<TrickFamily> families = new HashSet<TrickFamily>();
        /// <summary>
        /// Indexed by (int)TrickFamily, so every family value must be below 5; a larger one throws
        /// here on banking.
        /// </summary>
        readonly int[] familyCounts = new int[5];
        public IReadOnlyCollection<TrickFamily> Families => families;
        public IReadOnlyList<int> FamilyCounts => familyCounts;

        public int Landed { get; private set; }

        // Landing names with their landing count this session.
        readonly Dictionary<string, int> landedByName = new Dictionary<string, int>();

        // All banked points this session. Counted: the share of those points from tricks
        // not yet landed more than FarmCap times — tricks done repeatedly stop paying.
        public int BankedPoints { get; private set; }
        public int CountedPoints { get; private set; }

        // A banked descent: meet held challenges, keep/discard the touch windows.
        // Touch and trick records accumulate until this (or a loss or reset) says the
        // descent ended.
        public void OnBanked() => OnBanked(0);

        /// <summary>
        /// With no trick recorded, the bank adds nothing, points included, and only drops the
        /// records.
        /// </summary>
        public void OnBanked(int points)
        {
            if (tricks.Count > 0)
            {
                float first = tricks[0].time;
                // Touches from Reach seconds before the first trick on.
                var window = new List<Touch>();
                // Every touch after the first trick stays; with the first trick at 12s, a touch at
                // 6.9s is dropped.
                foreach (var t in touches) if (t.time >= first - Reach) window.Add(t);

                // Book challenges are tested before the extra ones; an extra whose id is already
                // met is skipped.
                foreach (var c in book.Challenges)
                    if (!met.Contains(c.Id) && Meets(book, c, window, tricks)) met.Add(c.Id);
                foreach (var c in extra)
                    if (!met.Contains(c.Id) && Meets(book, c, window, tricks)) met.Add(c.Id);

                // Each spot is marked ridden by its first holding touch in the window.
                foreach (var s in book.Spots)
                    foreach (var t in window)
                        if (s.Holds(t)) { ridden.Add(s.Id); break; }

                int counted = 0;
                foreach (var t in tricks)
                {
                    families.Add(t.family);
                    familyCounts[(int)t.family]++;
                    if (t.withSpin && t.family != TrickFamily.Spin)
                    {
                        families.Add(TrickFamily.Spin);
                        familyCounts[(int)TrickFamily.Spin]++;
                    }
                    var nm = CareerText.BaseName(t.label);
                    landedByName.TryGetValue(nm, out int seen);
                    landedByName[nm] = seen + 1;
                    // With FarmCap at 3, a name's first three landings count and the fourth on
                    // does not, even within one bank.
                    if (seen < FarmCap) counted++;
                }
                Landed += tricks.Count;
                BankedPoints += points;
                // Points are split by landing count and truncated: 1000 points over 3 tricks with
                // 2 counted adds 666.
                CountedPoints += tricks.Count > 0 ? points * counted / tricks.Count : 0;
            }
            Clear();
        }

        /// <summary>
        /// A lost descent is dropped unscored; session totals stay.
        /// </summary>
        public void OnLost() => Clear();
        public void Reset()
        {
            Clear();
            met.Clear();
            ridden.Clear();
            families.Clear();
            landedByName.Clear();
            Array.Clear(familyCounts, 0, familyCounts.Length);
            Landed = 0;
            BankedPoints = 0;
            CountedPoints = 0;
        }
        /// <summary>
        /// Drops only the current descent's records; session tallies stay until Reset.
        /// </summary>
        private void Clear() { touches.Clear(); tricks.Clear(); }

        // The completion test, run over a finished attempt. Pure so it tests on its own.
        public static bool Meets(CareerBook book, ChallengeDef c,
                                 IReadOnlyList<Touch> ts, IReadOnlyList<CareerTrick> tricks)
        {
            var spot = book.AnySpot(c.SpotId);
            // An unknown spot id fails the challenge.
            if (spot == null || tricks.Count == 0) return false;

            int touched = 0;
            var kinds = new HashSet<string>();
            foreach (var t in ts)
                if (spot.Holds(t))
                {
                    touched++;
                    // Only rail touches with a slide name count, each distinct name once.
                    if (t.kind == TouchKind.Rail && !string.IsNullOrEmpty(t.slide)) kinds.Add(t.slide);
                }
            // At least one touch on the spot is needed even when MinTouches is 0.
            if (touched == 0 || touched < c.MinTouches) return false;

            // A named trick must be done at the challenge spot unless that spot is a takeoff.
            if (c.Trick != null)
            {
                bool named = false;
                foreach (var t in tricks)
                    if (CareerText.IsTrick(t.label, c.Trick) &&
                        (spot.Kind == TouchKind.Takeoff || CareerText.Tag(t.spot) == spot.Tag))
                        named = true;
                if (!named) return false;
            }

            // For a Spin requirement, any trick landed with a spin also qualifies.
            if (c.Family != null)
            {
                bool named = false;
                foreach (var t in tricks)
                    if (t.family == c.Family || (c.Family == TrickFamily.Spin && t.withSpin))
                        named = true;
                if (!named) return false;
            }

            if (tricks.Count < c.MinTricks) return false;
            if (kinds.Count < c.MinSlideKinds) return false;

            if (c.AlsoSpot != null)
            {
                var other = book.AnySpot(c.AlsoSpot);
                bool done = false;
                // An unknown AlsoSpot id fails the challenge.
                if (other != null) foreach (var t in ts) if (other.Holds(t)) done = true;
                if (!done) return false;
            }

            // Any rail touch in the window may carry the tag, on or off the challenge spot.
            if (c.AlsoTag != null)
            {
                bool done = false;
                foreach (var t in ts)
                    if (t.kind == TouchKind.Rail && CareerText.Tag(t.tag) == c.AlsoTag) done = true;
                if (!done) return false;
            }

            return true;
        }
    }
}
