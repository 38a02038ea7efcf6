using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Party
{
    /// <summary>
    /// The finish's ranking screen for the party, read from the results
    /// table the round was counted on. Each row is a position, a rider's
    /// name, the score or LEFT, and the number of runs.
    ///
    /// Equal scores share a position (standard competition ranking).
    /// </summary>
    public static class PartyBoard
    {
        /// <summary>How long the finish holds before going back to the
        /// lobby.</summary>
        public const float BackToLobbyS = 15f;

        /// <summary>
        /// Place is the results table's place, the key passed to the name and runs lookups.
        /// </summary>
        public struct Rank
        {
            public byte Place;
            public int Position;
            public bool Scored;
            public bool Left;
            public int Score;
            public int Runs;
            public string Name;
        }

        /// <summary>
        /// The table's places ordered for the screen: scored first, then
        /// those with no run, then those who left; best score first, equal
        /// scores share a position, names last so a tie is the same every
        /// frame.
        /// </summary>
        public static List<Rank> Ranks(ResultsTable t,
            Func<byte, string> name, Func<byte, int> runs)
        {
            List<Rank> ranks = new List<Rank>();
            // No table gives an empty list.
            if (t == null)
                return ranks;
            // Scored needs a finish and a result; Left is any entry with no result, finished or
            // not.
            foreach (ResultEntry e in t.Entries)
                ranks.Add(new Rank
                {
                    Place = e.Place,
                    Scored = e.Finished && !e.NoResult,
                    Left = e.NoResult,
                    Score = e.Score,
                    Runs = runs != null ? runs(e.Place) : 0,
                    Name = name != null ? name(e.Place) ?? "" : "",
                });
            ranks.Sort(delegate (Rank a, Rank b)
            {
                // Scored first, then no run, then left.
                int gate = Subject(a) - Subject(b);
                if (gate != 0)
                    return gate;
                // Scores order only the scored; everyone else is ordered by name alone.
                if (a.Scored && a.Score != b.Score)
                    return b.Score.CompareTo(a.Score);
                // An ordinal name compare gives the same order on every frame and in every
                // culture.
                return string.CompareOrdinal(a.Name, b.Name);
            });
            for (int i = 0; i < ranks.Count; i++)
            {
                Rank r = ranks[i];
                // Scores 900, 800, 800, 700 take positions 1, 2, 2, 4.
                bool tied = i > 0 && ranks[i - 1].Scored && r.Scored
                    && ranks[i - 1].Score == r.Score;
                r.Position = tied ? ranks[i - 1].Position : i + 1;
                ranks[i] = r;
            }
            return ranks;
        }

        internal static int Subject(Rank r)
        {
            // 0 for scored, 1 for no run, 2 for left; the sort keys on these numbers.
            return r.Scored ? 0 : r.Left ? 2 : 1;
        }

        /// <summary>The screen's rows, one per position.</summary>
        public static List<string> Lines(ResultsTable t,
            Func<byte, string> name, Func<byte, int> runs)
        {
            List<string> lines = new List<string>();
            foreach (Rank r in Ranks(t, name, runs))
            {
                // N0 in the invariant culture groups thousands: 12345 reads "12,345".
                string what = r.Scored ? r.Score.ToString("N0",
                    CultureInfo.InvariantCulture) : r.Left ? "LEFT" : "NO RUN";
                lines.Add(Ordinal(r.Position) + "   "
                    + (r.Name.Length > 0 ? r.Name : "RIDER") + "   " + what + "   "
                    + r.Runs.ToString(CultureInfo.InvariantCulture)
                    + (r.Runs == 1 ? " RUN" : " RUNS"));
            }
            return lines;
        }

        /// <summary>"1ST", "2ND", "11TH": 11 to 13 take TH, every other
        /// number takes its ending from the last digit.</summary>
        public static string Ordinal(int n)
        {
            // 111 gives "111TH" and 22 gives "22ND".
            int two = n % 100;
            string end = two >= 11 && two <= 13 ? "TH"
                : n % 10 == 1 ? "ST" : n % 10 == 2 ? "ND" : n % 10 == 3 ? "RD" : "TH";
            return n.ToString(CultureInfo.InvariantCulture) + end;
        }

        /// <summary>
        /// Who finished best by the same table, or a draw when several share
        /// first.
        /// </summary>
        public static string Winner(ResultsTable t,
            Func<byte, string> name, Func<byte, int> runs)
        {
            List<Rank> ranks = Ranks(t, name, runs);
            // When the first row has no score, nobody scored at all.
            if (ranks.Count == 0 || !ranks[0].Scored)
                return "NOBODY MADE THE LINE";
            List<string> first = new List<string>();
            foreach (Rank r in ranks)
                if (r.Scored && r.Position == 1)
                    first.Add(r.Name);
            // Two or more at position 1 make a draw; names are joined as given, empty ones
            // included.
            if (first.Count != 1)
                return "A DRAW: " + string.Join(" AND ", first);
            return first[0] + " WINS";
        }
    }
}
