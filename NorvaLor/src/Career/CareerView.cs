using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaLor.Menu;

namespace NorvaLor.Career
{
    /// <summary>Fills the career page, a spot's card and a run's results through a
    /// sink, naming every field whether the scene has it or not.</summary>
    public static class CareerView
    {
        /// <summary>Task rows the scene draws: dailies, then weeklies; empty ones hidden.</summary>
        public const int TaskRows = 8;
        /// <summary>The five lines: the ride's, then up to four signed sponsors.</summary>
        public const int SponsorRows = 5, OfferRows = 3, ResultLines = 5;

        /// <summary>
        /// Invariant digit grouping: 12345 shows as "12,345".
        /// </summary>
        static string N(int n) => n.ToString("#,0", CultureInfo.InvariantCulture);

        /// <summary>The whole career page.</summary>
        public static void Page(MenuSave save, CareerBook book, CareerSponsors sponsors, DateTime now, ICareerSink o)
        {
            // the display's own gate: switch off, its lines and its numbers vanish
            o.Flag("roundTwoOn", CareerSwitch.RoundTwo);
            var level = CareerLevels.LevelAt(save.xp);
            o.Text("careerLevel", "LV " + level);
            o.Number("careerLevelFill", CareerLevels.Fill(save.xp));
            // Shows the XP gained into the current level over that level's span; level 50 shows
            // MAX.
            o.Text("careerXp", level >= 50 ? "MAX" : N(save.xp - CareerLevels.Start(level)) + " / " + N(CareerLevels.Step(level)));
            var ticks = CareerProgress.Ticks(book, save);
            o.Text("spotsCount", ticks + " / " + book.Challenges.Count);
            var step = book.StepAt(ticks);
            o.Number("careerStepIndex", step);
            o.Text("careerStep", book.Steps[step].Name);

            var season = SeasonDef.FirstSnow;
            var live = season.On(now);
            // Season XP counts only while the season runs and the save's season id matches;
            // otherwise 0 is shown.
            var earned = live && save.seasonId == season.Id ? save.seasonXp : 0;
            o.Flag("seasonOn", live);
            o.Text("seasonName", season.Name);
            // days left while the season runs, SOON or OVER outside it
            o.Text("seasonDaysLeft", !live ? (now < season.Starts ? "SOON" : "OVER") : season.DaysLeft(now) + (season.DaysLeft(now) == 1 ? " DAY" : " DAYS"));
            var tier = SeasonDef.TierAt(earned);
            o.Text("seasonTier", "TIER " + tier);
            o.Number("seasonMarks", tier);
            // The fill is the share of a 1500 span: 2250 earned gives 750 / 1500 = 0.5. Tier 40
            // and above shows full.
            o.Number("seasonFill", tier >= 40 ? 1 : (earned % 1500) / 1500f);

            var day = CareerDailies.DayKey(now);
            var week = CareerDailies.WeekKey(now);
            var tasks = new List<(TaskDef t, int progress)>();
            // Today's saved draw keeps its progress. Before it is saved, the day's fresh draw
            // shows at zero. A progress array that is too short reads 0.
            if (save.dailyKey == day)
                for (var i = 0; i < save.dailyIds.Length; i++)
                    tasks.Add((CareerDailies.Find(book, save.dailyIds[i]), i < save.dailyProgress.Length ? save.dailyProgress[i] : 0));
            else
                foreach (var d in CareerDailies.DrawDailies(book, day))
                    tasks.Add((d, 0));
            if (save.weeklyKey == week)
                for (var i = 0; i < save.weeklyIds.Length; i++)
                    tasks.Add((CareerDailies.Find(book, save.weeklyIds[i]), i < save.weeklyProgress.Length ? save.weeklyProgress[i] : 0));
            else
                foreach (var w in CareerDailies.DrawWeeklies(book, week))
                    tasks.Add((w, 0));
            for (var i = 0; i < TaskRows; i++)
            {
                // A task id the book no longer knows hides its row.
                var have = i < tasks.Count && tasks[i].t != null;
                o.Flag("task" + i + "On", have);
                o.Text("task" + i + "Words", have ? tasks[i].t.Words : "");
                var done = have && tasks[i].progress >= tasks[i].t.Target;
                o.Flag("task" + i + "Done", done);
                // a one-shot wants no number: DONE when it is, nothing when not — never 0/1
                o.Text("task" + i + "Count", !have ? "" : done ? "DONE" : (tasks[i].t.Target == 1 ? "" : N(tasks[i].progress) + " / " + N(tasks[i].t.Target)));
            }
            // Fill is step over the last step index: step 2 of five steps gives 0.5.
            var lines = new List<(string label, float fill, string state, string next)>
            {
                ("NATURE'S KEEPER", step / (float)(book.Steps.Count - 1), book.Steps[step].Name, NextSpot(book, save))
            };
            for (var i = 0; save.sponsors != null && i < save.sponsors.Length; i++)
            {
                var s = sponsors?.Find(save.sponsors[i]);
                if (s == null) continue;
                var rep = save.sponsorRep != null && i < save.sponsorRep.Length ? save.sponsorRep[i] : 0;
                var at = CareerSponsors.StepAt(s, rep);
                // The shown contract rotates with rep: with three contracts and rep 4, contract 1
                // shows.
                lines.Add((s.name, at / (float)(s.steps.Length - 1), s.steps[at].name, s.contracts != null && s.contracts.Length > 0 ? s.contracts[rep % s.contracts.Length].words : ""));
            }
            // Only five rows exist, the book's line plus four sponsors; any further line is not
            // drawn.
            for (var i = 0; i < SponsorRows; i++)
            {
                var on = i < lines.Count;
                o.Flag("sponsor" + i + "On", on);
                o.Text("sponsor" + i + "Name", on ? lines[i].label : "");
                o.Number("sponsor" + i + "Fill", on ? lines[i].fill : 0);
                o.Text("sponsor" + i + "StepName", on ? lines[i].state : "");
                o.Text("sponsor" + i + "Line", on ? lines[i].next : "");
            }
            var offers = sponsors != null ? sponsors.Offer(save) : new List<SponsorData>();
            o.Flag("offerOpen", offers.Count > 0);
            // The offer level is the next one by signed count, clamped to the last: one signed
            // shows LV 10.
            o.Text("offerLine", offers.Count > 0 ? "LV " + CareerSponsors.OfferLevels[Math.Min(save.sponsors?.Length ?? 0, CareerSponsors.OfferLevels.Length - 1)] + " — " + Word(offers.Count) + (offers.Count == 1 ? " OFFER" : " OFFERS") + " ON THE TABLE" : "");
            for (var i = 0; i < OfferRows; i++)
            {
                var on = i < offers.Count;
                o.Flag("offer" + i + "On", on);
                o.Text("offer" + i + "Name", on ? offers[i].name : "");
                o.Text("offer" + i + "Line", on && offers[i].contracts.Length > 0 ? offers[i].contracts[0].words : "");
            }
            // the minis: three marks a spot, one per gap, set when the gap is met
            for (var i = 0; i < book.Spots.Count; i++)
            {
                var spot = book.Spots[i];
                var marks = 0;
                for (var g = 1; g <= 3; g++)
                    if (CareerProgress.HasTick(save, spot.Id + "." + g)) marks |= 1 << (g - 1);
                o.Text("spotRow" + i + "Name", spot.Name);
                o.Number("spotRow" + i + "Marks", marks);
            }
        }

        /// <summary>One spot, opened: its name and its three gaps in their own words,
        /// each with its own tick.</summary>
        public static void SpotCard(MenuSave save, CareerBook book, int row, ICareerSink o)
        {
            // The row is clamped into the spots' range.
            var spot = book.Spots[Math.Max(0, Math.Min(book.Spots.Count - 1, row))];
            o.Text("spotCardName", spot.Name);
            for (var g = 1; g <= 3; g++)
            {
                var c = book.Challenge(spot.Id + "." + g);
                o.Text("spotCard" + g, c != null ? c.Words : "");
                o.Flag("spotCard" + g + "Met", CareerProgress.HasTick(save, spot.Id + "." + g));
            }
        }

        /// <summary>One run's earning, line by line, both bars, and the level-up.</summary>
        public static void Results(RunReport r, CareerBook book, Func<string, string> itemName, ICareerSink o)
        {
            o.Flag("roundTwoOn", CareerSwitch.RoundTwo);
            // the run's own lines first — RUN raw, POINTS when there are any — then each
            // tick the run earned, each task it settled, and the round it won
            var lines = new List<(string, string)> { ("RUN", N(r.Xp.finished)) };
            if (r.Xp.points > 0) lines.Add(("POINTS", N(r.Xp.points)));
            foreach (var t in r.Ticks.NewTicks)
                lines.Add((book.AnySpot(t.SpotId).Name + " — " + t.Words, N(150)));
            foreach (var t in r.DailiesDone) lines.Add(("DAILY — " + t.Words, N(300)));
            foreach (var t in r.WeekliesDone) lines.Add(("WEEKLY — " + t.Words, N(1000)));
            if (r.Xp.round > 0) lines.Add(("ROUND WON", N(r.Xp.round)));
            // more lines than fit: keep the first ones and name how many are left out
            var headroom = ResultLines - (r.Xp.firstOfDay ? 1 : 0);
            if (lines.Count > headroom)
            {
                var keep = headroom - 1;
                var more = lines.Count - keep;
                lines.RemoveRange(keep, more);
                lines.Add(("+" + more + " MORE", ""));
            }
            if (r.Xp.firstOfDay) lines.Add(("FIRST RUN TODAY", "×2"));
            for (var i = 0; i < ResultLines; i++)
            {
                o.Text("xpLine" + i, i < lines.Count ? lines[i].Item1 : "");
                o.Text("xpValue" + i, i < lines.Count ? lines[i].Item2 : "");
            }
            o.Text("xpTotal", "+" + N(r.Xp.Total) + " XP");
            var from = r.XpAfter - r.Xp.Total;
            o.Text("levelFrom", "LV " + r.LevelBefore);
            // Shows one level past the start, capped at 50, even if the run crossed several.
            o.Text("levelTo", "LV " + Math.Min(50, r.LevelBefore + 1));
            o.Flag("levelUp", r.LevelAfter > r.LevelBefore);
            o.Number("xpFrom", CareerLevels.Fill(from));
            // A level-up fills the bar to the end instead of showing the new level's fill.
            o.Number("xpTo", r.LevelAfter > r.LevelBefore ? 1 : CareerLevels.Fill(r.XpAfter));
            // Tier 0 hides the line; a tier gain shows before and after.
            o.Text("seasonLine", r.TierAfter == 0 ? "" : r.TierAfter > r.TierBefore ? "FIRST SNOW — TIER " + r.TierBefore + " → " + r.TierAfter : "FIRST SNOW — TIER " + r.TierAfter);
            // what the run opened for him, named: one line, the biggest that applies
            o.Text("dropLine", DropLine(r, book, itemName));
        }

        /// <summary>Which one shows: a step of the book first, then a sponsor's step,
        /// then the level's own piece, then the season's tier.</summary>
        public static string DropLine(RunReport r, CareerBook book, Func<string, string> itemName)
        {
            if (r.Ticks.StepUp)
            {
                var names = new List<string>();
                foreach (var doll in book.Steps[r.Ticks.StepAfter].Drop) names.Add(itemName(doll) ?? doll);
                return book.Steps[r.Ticks.StepAfter].Name + "." + (names.Count == 0 ? "" : " " + Join(names) + (names.Count == 1 ? " IS" : " ARE") + " ON THE WALL.");
            }
            foreach (var ch in r.Sponsors)
                if (ch.StepUp) return ch.Sponsor.name + " — " + ch.Sponsor.steps[ch.StepAfter].name + ".";
            if (r.LevelAfter > r.LevelBefore)
            {
                var piece = CareerLevels.DropAt(r.LevelAfter);
                return "LV " + r.LevelAfter + "." + (piece != null ? " " + (itemName(piece) ?? piece) + "." : "");
            }
            if (r.TierAfter > r.TierBefore)
            {
                var reward = SeasonDef.RewardAt(r.TierAfter);
                // A sticker reward shows only the tier number, never its name.
                return "TIER " + r.TierAfter + "." + (reward != null && !reward.StartsWith("sticker.", StringComparison.Ordinal) ? " " + (itemName(reward) ?? reward) + "." : "");
            }
            return "";
        }

        static string NextSpot(CareerBook book, MenuSave save)
        {
            // The first challenge in book order without a tick; "" once all are ticked.
            foreach (var c in book.Challenges)
                if (!CareerProgress.HasTick(save, c.Id)) return book.Spot(c.SpotId).Name + " — " + c.Words;
            return "";
        }

        /// <summary>
        /// ["A", "B", "C"] becomes "A, B AND C"; an empty list gives "".
        /// </summary>
        static string Join(List<string> l) => l.Count > 1 ? string.Join(", ", l.GetRange(0, l.Count - 1)) + " AND " + l[l.Count - 1] : (l.Count == 1 ? l[0] : "");

        /// <summary>
        /// Counts above three fall back to digits.
        /// </summary>
        static string Word(int n) => n == 3 ? "THREE" : n == 2 ? "TWO" : n == 1 ? "ONE" : n.ToString(CultureInfo.InvariantCulture);

        /// <summary>The name an award reads with: the gear catalogue's, then the level
        /// drops'; null when neither knows it.</summary>
        public static string ItemName(string id)
        {
            // The gear catalogue's name wins over a level drop's.
            var item = GearCatalogue.Career.Find(id);
            if (item != null) return item.Name;
            foreach (var d in CareerLevels.Drops) if (d.Id == id) return d.Name;
            return null;
        }
    }
}
