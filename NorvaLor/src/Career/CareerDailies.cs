using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorvaLor.Career
{
    /// <summary>One task: a spot challenge or a job-list goal.</summary>
    public sealed class TaskDef
    {
        public readonly string Id;
        public readonly string Words;
        public readonly TaskKind Kind;
        public readonly int Target;
        public readonly string Arg;
        public TaskDef(string id, string words, TaskKind kind, int target, string arg = null)
        {
            Id = id; Words = words; Kind = kind; Target = target; Arg = arg;
        }

        /// <summary>How much of THIS task the summary proves. newTicks is the
        /// run's first landings of challenges this save had not completed.</summary>
        public int Progress(RunSummary r, int newTicks)
        {
            switch (Kind)
            {
                // Arg holds the challenge id. The task scores 1 when the run's met list contains
                // it.
                case TaskKind.Challenge:  return r.met != null && Contains(r.met, Arg) ? 1 : 0;
                // All or nothing: 1,400 banked against a 1,500 target gives 0, and 3,000 gives
                // exactly 1,500, never the overshoot.
                case TaskKind.BankInRun:  return r.bankedPoints >= Target ? Target : 0;
                // Meant to accumulate across runs. A negative bank adds nothing.
                case TaskKind.BankTotal:  return Math.Max(0, r.bankedPoints);
                case TaskKind.LandInRun:  return r.landed >= Target ? Target : 0;
                case TaskKind.Family:
                    TrickFamily f;
                    // Arg must name a TrickFamily member exactly as the enum spells it, or
                    // progress is 0.
                    return Enum.TryParse(Arg, out f) ? r.Count(f) : 0;
                case TaskKind.SpotsInRun: return r.ridden != null && r.ridden.Count >= Target ? Target : 0;
                // Every finished run adds one, whatever it held.
                case TaskKind.Runs:       return 1;
                case TaskKind.RoundsWon:  return r.roundWon ? 1 : 0;
                case TaskKind.NewChallenges: return newTicks;
                case TaskKind.UnderPar:   return r.underPar ? 1 : 0;
                default: return 0;
            }
        }

        static bool Contains(IReadOnlyList<string> l, string s)
        {
            foreach (string x in l) { if (x == s) { return true; } }
            return false;
        }
    }

    /// <summary>The job list's weather: what today and this week ask for.</summary>
    public static class CareerDailies
    {
        public const int Dailies = 3, Weeklies = 5;
        /// <summary>The day rolls at 06:00 local, not midnight — a late-night
        /// session belongs to the day it started in.</summary>
        public const int ResetHour = 6;
        /// <summary>The XP a completed daily and a completed weekly task pay.</summary>
        public const int DailyXp = 300, WeeklyXp = 1000;

        public static string DayKey(DateTime now)
        {
            // Shifting back six hours before formatting moves 00:00–05:59 into the previous
            // calendar day. The shift applies to whatever DateTime is passed, including
            // DateTime.Now's local time.
            return now.AddHours(-ResetHour).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The week's Monday, in the same shifted frame.</summary>
        public static string WeekKey(DateTime now)
        {
            DateTime d = now.AddHours(-ResetHour).Date;
            // DayOfWeek counts Sunday as 0, so Sunday steps back 6 days and Monday steps back 0.
            int back = ((int)d.DayOfWeek + 6) % 7;
            return d.AddDays(-back).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Kind and target are the constants the job list rolls from.
        static readonly TaskDef[] DailyPool =
        {
            new TaskDef("d.bank-1500", "BANK 1,500 IN ONE RUN", TaskKind.BankInRun, 1500),
            new TaskDef("d.bank-3000", "BANK 3,000 IN ONE RUN", TaskKind.BankInRun, 3000),
            new TaskDef("d.land-6", "LAND 6 TRICKS IN ONE RUN", TaskKind.LandInRun, 6),
            new TaskDef("d.grab", "LAND A GRAB", TaskKind.Family, 1, "Grab"),
            new TaskDef("d.butter", "LAND A BUTTER", TaskKind.Family, 1, "Butter"),
            new TaskDef("d.spin", "LAND A SPIN", TaskKind.Family, 1, "Spin"),
            new TaskDef("d.bonk", "LAND A BONK", TaskKind.Family, 1, "Bonk"),
            new TaskDef("d.spots-3", "RIDE 3 SPOTS IN ONE RUN", TaskKind.SpotsInRun, 3),
            new TaskDef("d.runs-3", "FINISH 3 RUNS", TaskKind.Runs, 3),
            new TaskDef("d.par", "MAKE THE TRAIN", TaskKind.UnderPar, 1),
        };

        static readonly TaskDef[] WeeklyPool =
        {
            new TaskDef("w.bank-25000", "BANK 25,000", TaskKind.BankTotal, 25000),
            new TaskDef("w.bank-60000", "BANK 60,000", TaskKind.BankTotal, 60000),
            new TaskDef("w.runs-20", "FINISH 20 RUNS", TaskKind.Runs, 20),
            new TaskDef("w.new-5", "5 NEW CHALLENGES", TaskKind.NewChallenges, 5),
            new TaskDef("w.won-3", "WIN 3 ROUNDS", TaskKind.RoundsWon, 3),
            new TaskDef("w.par-5", "MAKE THE TRAIN 5 TIMES", TaskKind.UnderPar, 5),
            new TaskDef("w.spots-6", "RIDE 6 SPOTS IN ONE RUN", TaskKind.SpotsInRun, 6),
            new TaskDef("w.land-15", "LAND 15 TRICKS IN ONE RUN", TaskKind.LandInRun, 15),
        };

        /// <summary>Id → task over both pools, plus "d.&lt;spot&gt;.1"-shaped
        /// challenge tasks resolved against the book.</summary>
        public static TaskDef Find(CareerBook book, string id)
        {
            if (id == null) { return null; }
            foreach (TaskDef t in DailyPool) { if (t.Id == id) { return t; } }
            foreach (TaskDef t in WeeklyPool) { if (t.Id == id) { return t; } }
            if (id.StartsWith("d.", StringComparison.Ordinal) ||
                id.StartsWith("w.", StringComparison.Ordinal))
            {
                // The two-character prefix is stripped, so "d.spot.bench.1" looks up challenge
                // "spot.bench.1". The prefix is passed on so the rebuilt task keeps the same id.
                ChallengeDef c = book.Challenge(id.Substring(2));
                if (c != null) { return SpotTask(book, c, id.Substring(0, 2)); }
            }
            return null;
        }

        static TaskDef SpotTask(CareerBook book, ChallengeDef c, string prefix)
        {
            // The challenge's spot must be on the board itself, since Spot does not search hidden
            // spots.
            return new TaskDef(prefix + c.Id, book.Spot(c.SpotId).Name + " — " + c.Words,
                TaskKind.Challenge, 1, c.Id);
        }

        /// <summary>Three, seeded by the day: one random spot's first challenge,
        /// one later challenge at another spot, one task from the daily pool.</summary>
        public static List<TaskDef> DrawDailies(CareerBook book, string dayKey)
        {
            // The same day key always draws the same three tasks. The draws must stay in this
            // order, or every day's tasks change.
            var rng = new Random(Seed("day " + dayKey));
            var ids = new List<TaskDef>();
            SpotDef a = book.Spots[rng.Next(book.Spots.Count)];
            // Needs a ".1" challenge at every board spot.
            ids.Add(SpotTask(book, book.Challenge(a.Id + ".1"), "d."));
            ChallengeDef second;
            // Redraws until it finds a challenge numbered above 1 at a different spot. The book
            // must hold such a challenge for this loop to finish.
            do { second = book.Challenges[rng.Next(book.Challenges.Count)]; }
            while (second.Number == 1 || second.SpotId == a.Id);
            ids.Add(SpotTask(book, second, "d."));
            ids.Add(DailyPool[rng.Next(DailyPool.Length)]);
            return ids;
        }

        /// <summary>Four from the weekly pool (no repeats) and one random spot's
        /// third challenge.</summary>
        public static List<TaskDef> DrawWeeklies(CareerBook book, string weekKey)
        {
            var rng = new Random(Seed("week " + weekKey));
            var pool = new List<TaskDef>(WeeklyPool);
            var ids = new List<TaskDef>();
            // Removing each pick keeps the four distinct, so the pool must hold at least four
            // tasks.
            for (int i = 0; i < 4; i++)
            {
                int k = rng.Next(pool.Count);
                ids.Add(pool[k]);
                pool.RemoveAt(k);
            }
            SpotDef one = book.Spots[rng.Next(book.Spots.Count)];
            // Needs a ".3" challenge at every board spot.
            ids.Add(SpotTask(book, book.Challenge(one.Id + ".3"), "w."));
            return ids;
        }

        /// <summary>FNV-1a over the string's UTF-16 code units, masked to 31 bits.
        /// The draw is DETERMINISTIC from the date string. Not a cryptographic
        /// hashing claim.</summary>
        public static int Seed(string s)
        {
            uint h = 2166136261;
            // Uses the 32-bit FNV offset basis and prime. unchecked lets the multiply wrap.
            foreach (char c in s) { h = unchecked((h ^ c) * 16777619); }
            // Clearing the top bit keeps the seed non-negative for Random.
            return (int)(h & 0x7fffffff);
        }
    }
}
