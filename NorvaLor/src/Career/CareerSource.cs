namespace NorvaLor.Career
{
    /// <summary>A challenge's DETERMINATE source card — the new/pending tallies
    /// (CareerTally) count a name once, under its own spot. A rung or sponsor
    /// name is the card's title; an upcoming rung reads TO, a PRO gate as-is
    /// (it wears the sponsor's name inside the box).</summary>
    public static class CareerSource
    {
        public static string Words(string itemId)
        {
            // Rungs are checked first. An id listed both on a rung and as a level drop or season
            // gear reads as the rung name.
            int step = CareerBook.Gough.StepOf(itemId);
            if (step >= 0) { return CareerBook.Gough.Steps[step].Name; }
            // The tease-ahead level shirts (CareerLevels): "LV n".
            foreach (LevelDrop d in CareerLevels.Drops)
            {
                if (d.Id == itemId) { return "LV " + d.Level; }
            }
            // The seasonal gear line (SeasonDef): "TIER n".
            foreach (LevelDrop g in SeasonDef.Gear)
            {
                if (g.Id == itemId) { return "TIER " + g.Level; }
            }
            return null; // a PRO/titan sponsor gate already wears its sponsor's name
        }

        /// <summary>Every level-truth cosmetic — sticker excluded, it has no card.</summary>
        public static System.Collections.Generic.IEnumerable<LevelDrop> Gear()
        {
            foreach (LevelDrop d in CareerLevels.Drops)
            {
                // Stickers are dropped only from the level drops. Every season gear entry is
                // yielded.
                if (d.Kind != LevelDropKind.Sticker) { yield return d; }
            }
            foreach (LevelDrop g in SeasonDef.Gear) { yield return g; }
        }
    }
}
