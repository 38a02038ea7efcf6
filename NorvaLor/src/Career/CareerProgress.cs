using System;
using System.Collections.Generic;
using NorvaLor.Menu;

namespace NorvaLor.Career
{
    /// <summary>What the ticks of one run changed: the step before and after, new ticks and drops.</summary>
    public sealed class CareerResult
    {
        public int StepBefore, StepAfter;
        public bool StepUp { get { return StepAfter > StepBefore; } }
        public readonly List<ChallengeDef> NewTicks = new List<ChallengeDef>();
        public readonly List<string> Dropped = new List<string>();
    }

    /// <summary>
    /// The career's saves applied: challenge ticks into the
    /// profile, and the gear a reached step carries, with what a run
    /// earned after the score. Pure - the stage takes the report and shows
    /// it; nothing here touches a scene.
    /// </summary>
    public static class CareerProgress
    {
        // Only the ticks the book still knows count; an id it no longer
        // carries stays in the save but counts for nothing.
        public static int Ticks(CareerBook book, MenuSave save)
        {
            int n = 0;
            foreach (string id in save.ticks ?? new string[0])
                if (book.Challenge(id) != null) n++;
            return n;
        }

        public static bool HasTick(MenuSave save, string id)
        {
            // A save with no tick list has no ticks.
            return save.ticks != null && Array.IndexOf(save.ticks, id) >= 0;
        }

        /// <summary>
        /// Folds a run's met challenge ids into the save's ticks and hands out
        /// the drops of every step reached.
        /// </summary>
        public static CareerResult Apply(CareerBook book, MenuSave save, IEnumerable<string> met)
        {
            var r = new CareerResult();
            // Normalised first, so the count and the copy below never see null.
            if (save.ticks == null) save.ticks = new string[0];
            // Taken before the merge, so StepUp compares against the save as it was.
            r.StepBefore = book.StepAt(Ticks(book, save));
            var after = new List<string>(save.ticks);
            foreach (string id in met)
            {
                ChallengeDef ct = book.Challenge(id);
                // Unknown ids are skipped, and so are ids already ticked in the save or earlier in
                // this run. NewTicks therefore holds each challenge once.
                if (ct == null || after.Contains(id)) continue;
                after.Add(id);
                r.NewTicks.Add(ct);
            }
            save.ticks = after.ToArray();
            // The loop below walks every step from 0, not only new ones, so gear a reached step is
            // missing from the save is handed out now. HasEarned keeps each piece to one grant,
            // and Dropped lists only pieces new to the save.
            r.StepAfter = book.StepAt(Ticks(book, save));
            // Every step reached from the start up: each one's named gear.
            for (int s = 0; s <= r.StepAfter; s++)
                foreach (string piece in book.Steps[s].Drop)
                    if (!save.HasEarned(piece))
                    {
                        save.Earn(piece);
                        r.Dropped.Add(piece);
                    }
            return r;
        }
    }

    /// <summary>What one run added, for the report before the menu.</summary>
    public sealed class RunReport
    {
        public CareerResult Ticks;
        public readonly List<SponsorChange> Sponsors = new List<SponsorChange>();
        public XpBreakdown Xp;
        public int LevelBefore, LevelAfter, XpAfter;
        public readonly List<TaskDef> DailiesDone = new List<TaskDef>(), WeekliesDone = new List<TaskDef>();
        // Everything this run put in the profile: step, sponsor, level and
        // season drops.
        public readonly List<string> Earned = new List<string>();
        // The season's tier before and after, where the season was on.
        public int TierBefore, TierAfter;
    }

    public static class CareerRun
    {
        /// <summary>
        /// The whole of after-a-run: challenge ticks and step drops; then, on
        /// a round two only, the day's dailies and the week's weeklies drawn
        /// and moved on, sponsors applied, XP and level drops, and season
        /// tiers while the season is on.
        /// </summary>
        public static RunReport Apply(CareerBook book, MenuSave save, RunSummary r, DateTime now,
            SeasonDef season = null, CareerSponsors sponsors = null, bool roundTwo = true)
        {
            // With no season given, the first one is used.
            if (season == null) season = SeasonDef.FirstSnow;
            var rep = new RunReport();
            // Only a solo run's met ids tick. A local or online round still goes through Apply with
            // none, so missing step gear is still handed out.
            rep.Ticks = CareerProgress.Apply(book, save,
                r.kind == RunKind.Solo && r.met != null ? r.met : new string[0]);
            rep.Earned.AddRange(rep.Ticks.Dropped);
            // Round one gives ticks and step gear only. It skips dailies, sponsors, XP and season,
            // and leaves lastRunDay alone, so the day's first round two still counts as first of
            // the day.
            if (!roundTwo)
            {
                // A round one pays no XP; its ticks still count.
                rep.Xp = new XpBreakdown();
                rep.LevelBefore = rep.LevelAfter = CareerLevels.LevelAt(save.xp);
                rep.XpAfter = save.xp;
                return rep;
            }
            int ticksNew = rep.Ticks.NewTicks.Count;

            string day = CareerDailies.DayKey(now), week = CareerDailies.WeekKey(now);
            // Redrawn when the day changes or the stored list is not three long. Redrawing resets
            // all progress.
            if (save.dailyKey != day || save.dailyIds.Length != 3)
            {
                save.dailyKey = day;
                save.dailyIds = CareerDailies.DrawDailies(book, day).ConvertAll(t => t.Id).ToArray();
                save.dailyProgress = new int[save.dailyIds.Length];
            }
            // The same rule applies to the week's five.
            if (save.weeklyKey != week || save.weeklyIds.Length != 5)
            {
                save.weeklyKey = week;
                save.weeklyIds = CareerDailies.DrawWeeklies(book, week).ConvertAll(t => t.Id).ToArray();
                save.weeklyProgress = new int[save.weeklyIds.Length];
            }

            // Sponsors are applied before the tasks and the XP, and their drops join Earned.
            if (sponsors != null)
                foreach (SponsorChange ch in sponsors.Apply(save, r))
                {
                    rep.Sponsors.Add(ch);
                    rep.Earned.AddRange(ch.Dropped);
                }
            Move(book, save.dailyIds, save.dailyProgress, r, ticksNew, rep.DailiesDone);
            Move(book, save.weeklyIds, save.weeklyProgress, r, ticksNew, rep.WeekliesDone);

            // Read before lastRunDay is set; otherwise no run would ever be first of the day.
            bool firstOfDay = save.lastRunDay != day;
            save.lastRunDay = day;
            rep.Xp = CareerLevels.ForRun(r, ticksNew, firstOfDay);
            // 300 per daily and 1000 per weekly finished on this run.
            rep.Xp.dailies = rep.DailiesDone.Count * 300;
            rep.Xp.weeklies = rep.WeekliesDone.Count * 1000;
            // The same total feeds both the level and the season pass below.
            int earned = rep.Xp.Total;
            rep.LevelBefore = CareerLevels.LevelAt(save.xp);
            save.xp += earned;
            rep.XpAfter = save.xp;
            // The loop below walks every level from 2, so a drop not yet earned is granted on the
            // next round-two run.
            rep.LevelAfter = CareerLevels.LevelAt(save.xp);
            // Every level reached from two up: its named drop, earned once.
            for (int l = 2; l <= rep.LevelAfter; l++)
            {
                string drop = CareerLevels.DropAt(l);
                if (drop != null && !save.HasEarned(drop))
                {
                    save.Earn(drop);
                    rep.Earned.Add(drop);
                }
            }

            // Season XP only moves inside the window; runs outside it add nothing.
            if (season.On(now))
            {
                // A save from another season starts this one at zero.
                if (save.seasonId != season.Id) { save.seasonId = season.Id; save.seasonXp = 0; }
                rep.TierBefore = SeasonDef.TierAt(save.seasonXp);
                save.seasonXp += earned;
                rep.TierAfter = SeasonDef.TierAt(save.seasonXp);
                for (int t = 2; t <= rep.TierAfter; t++)
                {
                    string piece = SeasonDef.RewardAt(t);
                    if (piece != null && !save.HasEarned(piece))
                    {
                        save.Earn(piece);
                        rep.Earned.Add(piece);
                    }
                }
            }
            return rep;
        }

        static void Move(CareerBook book, string[] ids, int[] progress,
            RunSummary r, int newTicks, List<TaskDef> done)
        {
            // Bounded by both arrays in case ids and progress differ in length.
            for (int i = 0; i < ids.Length && i < progress.Length; i++)
            {
                TaskDef t = CareerDailies.Find(book, ids[i]);
                // Unknown or finished tasks are left as they are.
                if (t == null || progress[i] >= t.Target) continue;
                progress[i] = Math.Min(t.Target, progress[i] + t.Progress(r, newTicks));
                // Progress is capped at the target, and a task joins done only on the run that
                // reaches it, so it is reported once.
                if (progress[i] >= t.Target) done.Add(t);
            }
        }
    }
}
