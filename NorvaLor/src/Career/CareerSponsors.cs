using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Career
{
    /// <summary>Sponsors.json read: every sponsor with five steps and three contracts,
    /// offered as the rider's level passes the offer levels.</summary>
    public sealed class CareerSponsors
    {
        /// <summary>
        /// Loaded with Resources.Load&lt;TextAsset&gt;, so the name carries no file extension.
        /// </summary>
        public const string ResourceName = "Sponsors";
        public const int OfferCards = 3;
        public readonly IReadOnlyList<SponsorData> All;
        public readonly IReadOnlyList<ChallengeDef> SpotContracts;
        /// <summary>
        /// Keyed by contract id; a later task contract with the same id replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, TaskDef> taskContracts = new Dictionary<string, TaskDef>();

        public CareerSponsors(SponsorFile file)
        {
            var sponsors = new List<SponsorData>();
            var spotContracts = new List<ChallengeDef>();
            // A null file, from empty text or a missing asset, gives an empty book with no
            // sponsors rather than throwing.
            if (file?.sponsors != null)
                foreach (var s in file.sponsors)
                    if (s != null && !string.IsNullOrEmpty(s.id) && s.steps != null && s.steps.Length == 5 && Brands.BrandData.IsOn(s.brand))
                    {
                        // a brand switched off takes its sponsor with it: the wall shows none
                        sponsors.Add(s);
                        // a spot contract is judged at its spot like a tick; a task
                        // contract is judged on the run's statistics and kept below
                        foreach (var k in s.contracts ?? new ContractData[0])
                            if (k != null && !string.IsNullOrEmpty(k.id))
                            {
                                // A spot wins: a contract naming both a spot and a task is taken
                                // as a spot contract. One naming neither, or an unknown task, is
                                // dropped. A task's target below one is raised to one.
                                if (!string.IsNullOrEmpty(k.spot))
                                {
                                    var c = new ChallengeDef(k.spot, 0, k.words, k.id)
                                    {
                                        Trick = Empty(k.trick),
                                        AlsoSpot = Empty(k.alsoSpot),
                                        AlsoTag = Empty(k.alsoTag),
                                        MinTricks = k.minTricks,
                                        MinSlideKinds = k.minSlideKinds,
                                        MinTouches = k.minTouches
                                    };
                                    // An unknown family leaves Family unset instead of dropping
                                    // the contract.
                                    if (!string.IsNullOrEmpty(k.family) && Enum.TryParse(k.family, out TrickFamily f)) c.Family = f;
                                    spotContracts.Add(c);
                                }
                                else if (!string.IsNullOrEmpty(k.task) && Enum.TryParse(k.task, out TaskKind t))
                                    taskContracts[k.id] = new TaskDef(k.id, k.words, t, Math.Max(1, k.target), Empty(k.arg));
                            }
                    }
            All = sponsors;
            SpotContracts = spotContracts;
        }

        /// <summary>
        /// Folds "" into null, so the definitions need only test for null.
        /// </summary>
        private static string Empty(string s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>
        /// Malformed text throws out of FromJson here; Problems reports it, and Boot quits 2 on it.
        /// </summary>
        public static CareerSponsors Parse(string json) =>
            new CareerSponsors(string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<SponsorFile>(json));

        private static CareerSponsors loaded;
        /// <summary>The game's own book, read from Resources once and kept.</summary>
        public static CareerSponsors Game
        {
            get
            {
                // Kept after the first read, even an empty book when the asset is missing; it is
                // never reloaded.
                if (loaded != null) return loaded;
                var asset = Resources.Load<TextAsset>(ResourceName);
                loaded = Parse(asset != null ? asset.text : null);
                return loaded;
            }
        }

        /// <summary>The problems with a sponsors file, against the game's own book.
        /// A contract naming no spot is of a TASK; naming one, of a spot, where a
        /// family it gives must be a known one.</summary>
        public static List<string> Problems(string json, CareerBook book)
        {
            var problems = new List<string>();
            SponsorFile f;
            try { f = JsonUtility.FromJson<SponsorFile>(json); }
            catch (Exception e) { problems.Add("not JSON: " + e.Message); return problems; }
            if (f == null || f.sponsors == null) { problems.Add("no sponsors"); return problems; }
            // A wrong version is reported, but the rest of the file is still checked.
            if (f.version != 1) problems.Add("version " + f.version + ", expected 1");
            // Sponsor ids and contract ids share this set, so a contract may not reuse any
            // sponsor's id or another contract's id.
            var ids = new HashSet<string>();
            var tasks = new HashSet<TaskKind>
            {
                TaskKind.BankInRun, TaskKind.LandInRun, TaskKind.Family, TaskKind.SpotsInRun
            };
            var records = new HashSet<TaskKind> { TaskKind.UnderPar, TaskKind.RoundsWon };
            foreach (var s in f.sponsors)
            {
                var at = s?.id ?? "(no id)";
                // A null sponsor gets only this report and is then skipped.
                if (s == null || string.IsNullOrEmpty(s.id) || !s.id.StartsWith("sponsor.", StringComparison.Ordinal))
                    problems.Add(at + ": id must be sponsor.BRAND");
                if (s == null) continue;
                if (!ids.Add(s.id)) problems.Add(at + ": id twice");
                // offerFrom must equal one of OfferLevels exactly; a value in between is refused.
                if (Array.IndexOf(OfferLevels, s.offerFrom) < 0)
                    problems.Add(at + ": offerFrom " + s.offerFrom + " is not 5, 10, 20 or 30");
                if (s.steps == null || s.steps.Length != 5)
                    problems.Add(at + ": " + (s.steps?.Length ?? 0) + " steps, expected 5");
                else
                {
                    // Reps start at 0 and rise strictly so that StepAt finds the highest step
                    // reached. With reps 0, 2, 5, 9, 14, rep 6 is step 2.
                    if (s.steps[0].rep != 0)
                        problems.Add(at + ": the first step's rep must be 0");
                    for (var i = 1; i < 5; i++)
                        if (s.steps[i].rep <= s.steps[i - 1].rep)
                            problems.Add(at + ": step " + (i + 1) + "'s rep does not rise");
                }
                // A wrong count is reported, but every contract present is still checked.
                if (s.contracts == null || s.contracts.Length != 3)
                    problems.Add(at + ": " + (s.contracts?.Length ?? 0) + " contracts, expected 3");
                foreach (var k in s.contracts ?? new ContractData[0])
                {
                    var about = at + " " + (k?.id ?? "(no id)");
                    // A missing or repeated id skips the remaining checks on that contract.
                    if (k == null || string.IsNullOrEmpty(k.id) || !ids.Add(k.id))
                        problems.Add(about + ": contract id missing or twice");
                    else
                    {
                        // Words must already be upper case under the invariant culture.
                        if (string.IsNullOrEmpty(k.words) || k.words != k.words.ToUpperInvariant())
                            problems.Add(about + ": words missing or not upper case");
                        var inSpot = !string.IsNullOrEmpty(k.spot);
                        // a spot contract names a spot and no task; a TASK's names a
                        // task this table knows and no spot — never both, never neither
                        if (inSpot == !string.IsNullOrEmpty(k.task))
                            problems.Add(about + ": give a spot or a task, one of them");
                        else if (inSpot)
                        {
                            if (book.Spot(k.spot) == null)
                                problems.Add(about + ": no spot " + k.spot);
                            if (!string.IsNullOrEmpty(k.family) && !Enum.TryParse(k.family, out TrickFamily _))
                                problems.Add(about + ": no family " + k.family);
                            if (!string.IsNullOrEmpty(k.alsoSpot) && book.AnySpot(k.alsoSpot) == null)
                                problems.Add(about + ": no spot " + k.alsoSpot);
                        }
                        else if (!Enum.TryParse(k.task, out TaskKind t) || (!tasks.Contains(t) && !records.Contains(t)))
                            problems.Add(about + ": task " + k.task + " is not one of BankInRun, LandInRun, Family, SpotsInRun, UnderPar, RoundsWon");
                        else
                        {
                            if (t == TaskKind.Family && !Enum.TryParse(k.arg, out TrickFamily _))
                                problems.Add(about + ": Family needs arg, one of Spin, Grab, Rail, Butter, Bonk");
                            if (records.Contains(t) && k.target > 1)
                                // a contract is judged in one run, so a record's target above one can never fall
                                problems.Add(about + ": " + k.task + " " + k.target + " can never be met: a contract is judged in one run (use 1)");
                            // SpotsInRun cannot ask for more spots than the book has.
                            if (t == TaskKind.SpotsInRun && k.target > book.Spots.Count)
                                problems.Add(about + ": there are only " + book.Spots.Count + " spots");
                        }
                    }
                }
            }
            // At the offer level with index i, i sponsors are already signed and three more cards
            // are wanted. Level 20 (index 2) therefore needs at least five sponsors with offerFrom
            // at or below 20.
            foreach (var level in OfferLevels)
            {
                var offered = 0;
                foreach (var s in f.sponsors)
                    if (s != null && s.offerFrom <= level) offered++;
                if (offered < 3 + Array.IndexOf(OfferLevels, level))
                    problems.Add("at level " + level + " only " + offered + " sponsors can be offered: three cards after " + Array.IndexOf(OfferLevels, level) + " signed need " + (3 + Array.IndexOf(OfferLevels, level)));
            }
            return problems;
        }

        public static void CheckFile()
        {
            var args = Environment.GetCommandLineArgs();
            string path = null;
            // The last -sponsorsFile wins; a flag with no value after it is ignored.
            for (var i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-sponsorsFile") path = args[i + 1];
            string yield;
            if (path == null || !System.IO.File.Exists(path))
                yield = "no file: " + path;
            else
            {
                var json = System.IO.File.ReadAllText(path);
                // The counts come from Parse, so they show what the game keeps, which can be fewer
                // than the file holds.
                var problems = Problems(json, CareerBook.Gough);
                var open = Parse(json);
                yield = open.All.Count + " sponsors read, " + open.SpotContracts.Count + " spot contracts\n" +
                        (problems.Count == 0 ? "OK" : string.Join("\n", problems));
            }
            // The report goes both beside the file and to the log.
            System.IO.File.WriteAllText(path + ".check.txt", yield);
            Debug.Log("[Career] sponsors: " + yield);
        }

        /// <summary>-sponsorsFile PATH: the check, then quit (2 when the file is not JSON or
        /// its report can't be written).</summary>
        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-sponsorsFile") < 0) return;
            try { CheckFile(); Application.Quit(); }
            catch (Exception e) { Debug.LogError("[Career] sponsors: " + e.Message); Application.Quit(2); }
        }

        public SponsorData Find(string id)
        {
            // First match wins; null when no sponsor has the id.
            foreach (var s in All) if (s.id == id) return s;
            return null;
        }

        /// <summary>The step a sponsor has reached at this many reps; rep 0 is the first.</summary>
        public static int StepAt(SponsorData s, int rep)
        {
            // Returns the last step whose rep is at or below the given rep. A rep below every step
            // still gives step 0.
            var at = 0;
            for (var i = 0; i < s.steps.Length; i++)
                if (rep >= s.steps[i].rep) at = i;
            return at;
        }

        /// <summary>Career level 5, 10, 20 and 30: the rider is offered three cards each
        /// time they cross one.</summary>
        public static readonly int[] OfferLevels = { 5, 10, 20, 30 };

        /// <summary>How many offers are owed: offer levels passed, less the sponsors
        /// already signed.</summary>
        public static int OffersOpen(global::NorvaLor.Menu.MenuSave save)
        {
            // Level 12 passes 5 and 10, so two offers are owed; with one sponsor signed, one is
            // open.
            var level = CareerLevels.LevelAt(save.xp);
            var passed = 0;
            foreach (var t in OfferLevels)
                if (level >= t) passed++;
            return Math.Max(0, passed - (save.sponsors?.Length ?? 0));
        }

        /// <summary>The cards on the table: sponsors this rider has not signed and can
        /// reach at the next offer level, at most three, drawn from a seed fixed by the
        /// level and the rider. Empty until an offer level is passed unanswered.</summary>
        public List<SponsorData> Offer(global::NorvaLor.Menu.MenuSave save)
        {
            var picked = new List<SponsorData>();
            var signed = save.sponsors?.Length ?? 0;
            // The n-th signing answers OfferLevels[n], so offers come in order. After four
            // signings nothing more is offered.
            if (OffersOpen(save) == 0 || signed >= OfferLevels.Length) return picked;
            var level = OfferLevels[signed];
            var pool = new List<SponsorData>();
            foreach (var s in All)
                if (s.offerFrom <= level && Array.IndexOf(save.sponsors ?? new string[0], s.id) < 0)
                    pool.Add(s);
            // fixed until it is taken: reopening the page must not shuffle the cards
            var rnd = new System.Random(CareerDailies.Seed("offer " + level + " " + save.rider));
            while (picked.Count < 3 && pool.Count > 0)
            {
                // Drawn without repeats; a pool smaller than three gives fewer cards.
                var i = rnd.Next(pool.Count);
                picked.Add(pool[i]);
                pool.RemoveAt(i);
            }
            return picked;
        }

        /// <summary>Take a sponsor off the table; its first step's drop comes with him.
        /// False when he is not being offered.</summary>
        public bool Sign(global::NorvaLor.Menu.MenuSave save, string id)
        {
            var offered = false;
            // The offer is recomputed, so only a card now on the table can be signed. Any other id
            // returns false and leaves the save untouched.
            foreach (var s in Offer(save)) if (s.id == id) offered = true;
            if (!offered) return false;
            var signed = new List<string>(save.sponsors ?? new string[0]) { id };
            // Reps are padded with zeros to the signed count, so the new sponsor starts at rep 0,
            // step 0.
            var reps = new List<int>(save.sponsorRep ?? new int[0]);
            while (reps.Count < signed.Count) reps.Add(0);
            save.sponsors = signed.ToArray();
            save.sponsorRep = reps.ToArray();
            // Apply checks HasEarned, so these step-0 drops are not handed out a second time.
            foreach (var doll in (Find(id).steps[0].drop ?? new string[0]))
                save.Earn(doll);
            return true;
        }

        /// <summary>Judge the run's statistics against every signed sponsor's
        /// contracts, writing the new reps back.</summary>
        public List<SponsorChange> Apply(global::NorvaLor.Menu.MenuSave save, RunSummary r)
        {
            var changes = new List<SponsorChange>();
            if (save.sponsors == null) return changes;
            // an old save holds none, or a different number: align to the signed table
            if (save.sponsorRep == null || save.sponsorRep.Length != save.sponsors.Length)
            {
                var t = new List<int>(save.sponsorRep ?? new int[0]);
                while (t.Count < save.sponsors.Length) t.Add(0);
                // GetRange also cuts off reps beyond the signed count.
                save.sponsorRep = t.GetRange(0, save.sponsors.Length).ToArray();
            }
            for (var i = 0; i < save.sponsors.Length; i++)
            {
                var s = Find(save.sponsors[i]);
                // A signed id the book no longer holds keeps its rep and reports nothing.
                if (s == null) continue;
                var ch = new SponsorChange { Sponsor = s, StepBefore = StepAt(s, save.sponsorRep[i]) };
                foreach (var k in s.contracts ?? new ContractData[0])
                {
                    var met = false;
                    // a spot contract is judged during the run and marked as met there;
                    // a task contract is judged here
                    if (r.met != null) foreach (var m in r.met) if (m == k.id) met = true;
                    // Only a contract not already marked in the run is judged on its statistics.
                    if (!met && taskContracts.TryGetValue(k.id, out TaskDef task))
                        met = task.Progress(r, 0) >= task.Target;
                    if (met) ch.Contracts.Add(k);
                }
                // One rep per contract met. Meeting two of three contracts at rep 4 gives rep 6.
                save.sponsorRep[i] += ch.Contracts.Count;
                ch.Rep = save.sponsorRep[i];
                ch.StepAfter = StepAt(s, ch.Rep);
                // stepping across a line hands the rider its dolls — once each
                for (var step = 0; step <= ch.StepAfter; step++)
                    foreach (var doll in s.steps[step].drop ?? new string[0])
                        if (!save.HasEarned(doll))
                        {
                            // Walking from step 0 also pays any drop of a step passed over, such
                            // as two steps crossed in one run.
                            save.Earn(doll);
                            ch.Dropped.Add(doll);
                        }
                // Only sponsors that gained rep or dropped something are reported.
                if (ch.Contracts.Count > 0 || ch.Dropped.Count > 0) changes.Add(ch);
            }
            return changes;
        }

        /// <summary>Every nameplate this rider has earned.</summary>
        public List<string> NameOn(global::NorvaLor.Menu.MenuSave save)
        {
            var plates = new List<string>();
            // the book's last step reached: the shop's sign
            if (CareerProgress.Ticks(CareerBook.Gough, save) >= CareerBook.Gough.Steps[CareerBook.Gough.Steps.Count - 1].Ticks)
                plates.Add(ShopSign);
            // Without sponsors or reps, only the shop sign can be earned; the loop is bounded by
            // both arrays.
            if (save.sponsors == null || save.sponsorRep == null) return plates;
            for (var i = 0; i < save.sponsors.Length && i < save.sponsorRep.Length; i++)
            {
                var s = Find(save.sponsors[i]);
                // A sponsor's nameplates come only at its last step.
                if (s != null && StepAt(s, save.sponsorRep[i]) == s.steps.Length - 1)
                    plates.AddRange(s.nameOn ?? new string[0]);
            }
            return plates;
        }

        public const string NorvaLor = "sponsor.norvalor";

        /// <summary>The shop's sign: earned once the book's last step is reached.</summary>
        public const string ShopSign = "sign.norvalor";
    }

    /// <summary>One signed sponsor, judged after a run: the contracts met, the rep,
    /// and what came of the step.</summary>
    public sealed class SponsorChange
    {
        public SponsorData Sponsor;
        public readonly List<ContractData> Contracts = new List<ContractData>();
        public int Rep;
        public int StepBefore, StepAfter;
        public readonly List<string> Dropped = new List<string>();
        /// <summary>
        /// Compares steps, so a rep gain within the same step is not a step up.
        /// </summary>
        public bool StepUp => StepAfter > StepBefore;
    }
}
