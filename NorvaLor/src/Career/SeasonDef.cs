using System;

namespace NorvaLor.Career
{
    /// <summary>
    /// The season's pass: forty tiers at 1500 each, every
    /// run's XP moving it along, gear and stickers at the tiers. It lives
    /// here, away from Unity, so the maths can be checked on its own.
    /// </summary>
    public sealed class SeasonDef
    {
        public readonly string Id, Name;
        public readonly DateTime Starts, Ends;

        public const int Tiers = 40, TierXp = 1500;

        /// <summary>The first season and its window.</summary>
        public static readonly SeasonDef FirstSnow = new SeasonDef("season.01", "SEASON 1: FIRST SNOW",
            new DateTime(2026, 11, 23, 6, 0, 0, DateTimeKind.Local),
            new DateTime(2027, 1, 4, 6, 0, 0, DateTimeKind.Local));

        /// <summary>The gear at the season's named tiers.</summary>
        public static readonly LevelDrop[] Gear =
        {
            new LevelDrop(10, "board.s1-first-snow-ice", "FIRST SNOW ICE", LevelDropKind.Board)
                { colours = new uint[] { 0xFFE6FBFF, 0xFF9FE8FF } },
            new LevelDrop(20, "goggles.s1-whiteout", "WHITEOUT", LevelDropKind.Lens)
                { colours = new uint[] { 0xFFFFFFFF, 0xFFB8C4D6 } },
            new LevelDrop(30, "jacket.s1-first-snow", "FIRST SNOW / INK", LevelDropKind.Jacket)
                { colours = new uint[] { 0xFFF7FBFF } },
            new LevelDrop(35, "goggles.s1-aurora", "AURORA", LevelDropKind.Lens)
                { colours = new uint[] { 0xFF6DFFB0, 0xFFB43CFF } },
            new LevelDrop(38, "board.s1-aurora", "AURORA", LevelDropKind.Board)
                { colours = new uint[] { 0xFF6DFFB0, 0xFF19D3FF, 0xFFB43CFF } },
            new LevelDrop(40, "board.s1-first-snow", "FIRST SNOW", LevelDropKind.Board)
                { colours = new uint[] { 0xFFFFFFFF, 0xFF19D3FF, 0xFFFF2D95, 0xFFFFE500 } },
        };

        public SeasonDef(string id, string name, DateTime starts, DateTime ends)
        { Id = id; Name = name; Starts = starts; Ends = ends; }

        /// <summary>
        /// Starts is inclusive and Ends exclusive. DateTime comparison ignores Kind, so now should
        /// be local time like the bounds.
        /// </summary>
        public bool On(DateTime now) { return now >= Starts && now < Ends; }

        /// <summary>
        /// Tier 1 starts at zero and each 1500 adds one: 4499 XP is tier 3. Tier 40 is reached at
        /// 58500 and held after that.
        /// </summary>
        public static int TierAt(int seasonXp) { return Math.Min(Tiers, 1 + Math.Max(0, seasonXp) / TierXp); }

        /// <summary>Days left, rounded up for the badge's game line.</summary>
        public int DaysLeft(DateTime now)
        {
            // With 1.2 days left this shows 2; at or past Ends it shows 0.
            return now >= Ends ? 0 : (int)Math.Ceiling((Ends - now).TotalDays);
        }

        /// <summary>
        /// What a tier holds: its gear, or a numbered sticker for the tiers
        /// between; nothing below tier 2 or past the last tier.
        /// </summary>
        public static string RewardAt(int tier)
        {
            // Gear levels here are tiers. A tier from 2 to 40 with no gear gives a sticker, so
            // tier 2 is "sticker.s1-02". If two gear entries shared a tier, the first would win.
            if (tier < 2 || tier > Tiers) return null;
            for (int i = 0; i < Gear.Length; i++)
                if (Gear[i].Level == tier) return Gear[i].Id;
            return "sticker.s1-" + tier.ToString("00");
        }
    }
}
