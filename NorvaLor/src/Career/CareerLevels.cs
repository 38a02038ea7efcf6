using System;
using System.Collections.Generic;

namespace NorvaLor.Career
{
    /// <summary>
    /// The visible running of progress: ranks and XP.
    /// The pure maths lives here, away from Unity, so the economy and the
    /// tables can be checked with nothing but the compiler - the same rule
    /// as the rest of the career model.
    ///
    /// The economy, for tuning in the field rather than arguing on paper:
    /// - LEVEL: 1 through 50. 400 XP, plus 60 for each level already won.
    /// - PER RUN: finishing 50; POINTS at one XP per ten counted points, to
    ///   a 1000 cap; 150 XP for every challenge ticked for the first time;
    ///   200 for a round won.
    /// - Dailies pay 300 and weeklies 1000.
    /// </summary>
    public static class CareerLevels
    {
        /// <summary>
        /// Nothing goes past this level: Start clamps to it and LevelAt stops here, however much XP
        /// is banked. Reaching 50 takes 90160 XP.
        /// </summary>
        public const int MaxLevel = 50;

        /// <summary>
        /// Points become XP by integer division, so 4567 counted points give 456 XP, and the 1000
        /// cap is reached at 10000 points.
        /// </summary>
        public const int FinishXp = 50, PointsPerXp = 10, PointsXpCap = 1000;
        public const int ChallengeXp = 150, RoundWonXp = 200;

        /// <summary>What one level costs: 400, then 60 more for each level before it.</summary>
        public static int Step(int level) { return 400 + 60 * (Math.Max(1, level) - 1); }

        /// <summary>The XP at which a level starts (level one: zero).</summary>
        public static int Start(int level)
        {
            int xp = 0;
            // Sums the step of every level below this one. Start(2) is 400 and Start(3) is 860; a
            // level of one or less gives zero.
            for (int l = 1; l < Math.Min(level, MaxLevel); l++) xp += Step(l);
            return xp;
        }

        /// <summary>The level a given total has reached.</summary>
        public static int LevelAt(int xp)
        {
            // Walks up from level one and rebuilds Start each time, which stays small at fifty
            // levels. A negative total stays at level one.
            int l = 1;
            while (l < MaxLevel && xp >= Start(l + 1)) l++;
            return l;
        }

        /// <summary>How far through the current level, so the bar has something to show.</summary>
        public static float Fill(int xp)
        {
            int l = LevelAt(xp);
            // The top level has no next step, so the bar shows full.
            if (l >= MaxLevel) return 1f;
            // Example: 600 XP is level 2, 200 into a 460 step, so about 0.43.
            return (float)(xp - Start(l)) / Step(l);
        }

        /// <summary>The XP for one run, with how it adds up - shown after the score.</summary>
        public static XpBreakdown ForRun(RunSummary r, int newTicks, bool firstOfDay)
        {
            // Negative points count as zero. For firstOfDay this method only passes the flag on
            // and sets no amount.
            return new XpBreakdown
            {
                finished = FinishXp,
                points = Math.Min(PointsXpCap, Math.Max(0, r.countedPoints) / PointsPerXp),
                challenges = newTicks * ChallengeXp,
                round = r.roundWon ? RoundWonXp : 0,
                firstOfDay = firstOfDay
            };
        }

        /// <summary>
        /// The rotation from level 2 up: a sticker at every fifth level, and
        /// between them goggles, jacket and board in turn - thirteen of each.
        /// </summary>
        static List<LevelDrop> drops;

        /// <summary>
        /// Every level from 2 to 50 gets exactly one drop, so the list holds 49 entries. Entry i
        /// belongs to level i + 2, and DropAt relies on that.
        /// </summary>
        static List<LevelDrop> MakeDrops()
        {
            (string, uint, uint)[] goggles =
            {
                ("FROST", 0xFFBFEFFF, 0xFF5C9CFF), ("EMBER", 0xFFFF7A3D, 0xFF8C1E00),
                ("JADE", 0xFF6DFFB0, 0xFF0C7A4F), ("ROSE", 0xFFFF9CC8, 0xFFB0235F),
                ("COBALT", 0xFF5C7BFF, 0xFF1A1F8C), ("CITRUS", 0xFFE8FF4D, 0xFF7FA300),
                ("DUSK", 0xFFC58BFF, 0xFF3D1A7A), ("STORM", 0xFF9AA3B5, 0xFF2E3440),
                ("FLARE", 0xFFFFD84D, 0xFFFF2D95), ("GLACIER", 0xFFE6FBFF, 0xFF19D3FF),
                ("LAVA", 0xFFFF4D00, 0xFF3A0A00), ("NIGHT", 0xFF3B3B6A, 0xFF0B0B18),
                ("MINT", 0xFFB8FFE0, 0xFF1F8C6A),
            };
            (string, uint)[] jackets =
            {
                ("CHALK / INK", 0xFFE8E4D8), ("PINE / INK", 0xFF1F4D36),
                ("BRICK / INK", 0xFF9C3B26), ("SKY / INK", 0xFF7CC4FF),
                ("PLUM / INK", 0xFF5B2A5E), ("RUST / INK", 0xFFB5651D),
                ("CYAN / INK", 0xFF19D3FF), ("PINK / INK", 0xFFFF2D95),
                ("SAND / INK", 0xFFCDB68A), ("OLIVE / INK", 0xFF5F6B2C),
                ("NAVY / INK", 0xFF1C2A4A), ("BONE / INK", 0xFFF2EDE0),
                ("SLATE / INK", 0xFF5A6270),
            };
            (string, uint[])[] boards =
            {
                ("SODA", new uint[] { 0xFFFF2D95, 0xFF19D3FF }),
                ("SMOG", new uint[] { 0xFF8A8F99, 0xFFFFFFFF }),
                ("CANDY", new uint[] { 0xFFFF9CC8, 0xFFFFE500, 0xFF19D3FF }),
                ("RIOT", new uint[] { 0xFFFF4D00, 0xFFFFE500 }),
                ("MOSS", new uint[] { 0xFF56803D, 0xFFCDE8A0 }),
                ("VOLT", new uint[] { 0xFFE8FF4D }),
                ("SLUSH", new uint[] { 0xFFBFEFFF, 0xFF8A8F99 }),
                ("SUNSET", new uint[] { 0xFFFF8A00, 0xFFB43CFF }),
                ("BRUISE", new uint[] { 0xFF5B2A5E, 0xFF2B62FF }),
                ("NEON", new uint[] { 0xFFAAFF28, 0xFFFF2EC4 }),
                ("PAPER", new uint[] { 0xFFFFFFFF }),
                ("GOLD", new uint[] { 0xFFFFD23A, 0xFFC98A00 }),
                ("ORBIT", new uint[] { 0xFF19D3FF, 0xFFB43CFF, 0xFFFFE500 }),
            };

            var list = new List<LevelDrop>();
            int lens = 0, jack = 0, deck = 0, flash = 0;
            for (int l = 2; l <= MaxLevel; l++)
            {
                // Levels 5, 10 up to 50 give stickers 01 to 10.
                if (l % 5 == 0)
                {
                    flash++;
                    list.Add(new LevelDrop(l, "sticker." + flash.ToString("00"),
                        "STICKER " + flash.ToString("00"), LevelDropKind.Sticker));
                    continue;
                }
                // The kind follows the level, not the previous drop. A sticker level takes the
                // slot its level would have had, so 5 replaces goggles, 6 is a jacket and 8 is
                // goggles again. Over levels 2 to 50 this uses each table exactly thirteen times.
                // Changing MaxLevel or the sticker rule without resizing the tables runs past an
                // array's end.
                switch ((l - 2) % 3)
                {
                    case 0:
                    {
                        var g = goggles[lens++];
                        // Ids are built from the names, so renaming an item changes its id.
                        list.Add(new LevelDrop(l, "goggles.lv-" + Slug(g.Item1), g.Item1,
                            LevelDropKind.Lens) { colours = new[] { g.Item2, g.Item3 } });
                        break;
                    }
                    case 1:
                    {
                        var j = jackets[jack++];
                        list.Add(new LevelDrop(l, "jacket.lv-" + Slug(j.Item1), j.Item1,
                            LevelDropKind.Jacket) { colours = new[] { j.Item2 } });
                        break;
                    }
                    default:
                    {
                        var b = boards[deck++];
                        list.Add(new LevelDrop(l, "board.lv-" + Slug(b.Item1), b.Item1,
                            LevelDropKind.Board) { colours = b.Item2 });
                        break;
                    }
                }
            }
            return list;
        }

        // Lower-case letters and digits, with one dash for each run of anything else.
        static string Slug(string name)
        {
            var sb = new System.Text.StringBuilder();
            // A dash only follows a letter or digit, so none can lead, and Trim drops a trailing
            // one. "CHALK / INK" becomes "chalk-ink".
            string s = name.ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }

        /// <summary>
        /// Built on first use, after which every caller gets the same list.
        /// </summary>
        public static List<LevelDrop> Drops { get { return drops ?? (drops = MakeDrops()); } }

        /// <summary>The id of the level's drop, or null.</summary>
        public static string DropAt(int level)
        {
            var d = Drops;
            // Levels below 2 and past the last entry have no drop.
            return level >= 2 && level - 2 < d.Count ? d[level - 2].Id : null;
        }
    }

    /// <summary>One piece of gear and the level that unlocks it.</summary>
    public sealed class LevelDrop
    {
        public readonly int Level;      // the level (or season tier) that unlocks it
        public readonly string Id;
        public readonly string Name;
        public readonly LevelDropKind Kind;
        public uint[] colours;

        public LevelDrop(int level, string id, string name, LevelDropKind kind)
        {
            Level = level;
            Id = id;
            Name = name;
            Kind = kind;
        }
    }
}
