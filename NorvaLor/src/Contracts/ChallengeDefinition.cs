using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// A timed challenge as stored and compared. FromJson throws on the first problem Validate
    /// finds, so any definition it returns has already passed Validate.
    /// </summary>
    public sealed class ChallengeDefinition
    {
        public const int SchemaVersion = 1;
        /// <summary>
        /// This is one hour in milliseconds (60 × 60 × 1000 = 3,600,000).
        /// </summary>
        public const int MaxDeadlineMs = 60 * 60 * 1000;
        public const int MaxCheckpoints = 64;

        public string ChallengeId = "";
        public string DisplayName = "";
        public string CourseId = "";
        public int RequiresFunctionalLayoutVersion = 1;
        public int RulesVersion = 1;
        public Objective Objective;
        public int DeadlineMs;
        public LoadoutRule Loadout;
        public List<string> Checkpoints = new List<string>();
        public ScoreMetric ScoreMetric;
        public TiePolicy TiePolicy;
        public Qualification Qualification = new Qualification();
        public List<Invalidation> InvalidatedBy = new List<Invalidation>();
        public int Season;
        public string LeaderboardKey = "";
        public List<string> RewardRuleIds = new List<string>();

        // --- the leaderboard key is built, never typed: same key, same records --- //

        public string BuildLeaderboardKey()
        {
            // Any change to the course, layout version, challenge id, rules version or season
            // gives a new key, so records land on a different board.
            return ContractIds.LeaderboardKey(CourseId, RequiresFunctionalLayoutVersion, ChallengeId, RulesVersion, Season);
        }

        // The key is what the board files a record under, so it is set from the record's own
        // parts and never built some other way. Set it when the challenge is authored.
        public void Seal()
        {
            // Call this only after all five key parts are final. If a part changes later without
            // resealing, Validate reports leaderboardKey.
            LeaderboardKey = BuildLeaderboardKey();
        }

        // --- serialisation: the commit-stored definition, and a ghost's, idempotent --- //

        public JsonValue ToJson()
        {
            JsonValue cpArr = JsonValue.NewArray();
            // Checkpoints keep their list order and are not sorted, so reordering them changes the
            // canonical text and the hash.
            foreach (string cp in Checkpoints) cpArr.Add(JsonValue.FromString(cp));
            // Invalidations sorted by their pinned name, so the same settings hash the same.
            var inv = new List<string>();
            foreach (Invalidation v in InvalidatedBy) inv.Add(Lists.Invalidations.Text(v));
            // Ordinal sorting ignores the machine's culture, so the order, and so the hash, is the
            // same everywhere.
            inv.Sort(StringComparer.Ordinal);
            JsonValue invArr = JsonValue.NewArray();
            foreach (string s in inv) invArr.Add(JsonValue.FromString(s));
            // Sorting a copy leaves the caller's RewardRuleIds in its own order. Only the written
            // form is sorted.
            var rules = new List<string>(RewardRuleIds);
            rules.Sort(StringComparer.Ordinal);
            JsonValue rArr = JsonValue.NewArray();
            foreach (string r in rules) rArr.Add(JsonValue.FromString(r));
            return JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion)
                .Set("challengeId", ChallengeId)
                .Set("displayName", DisplayName)
                .Set("courseId", CourseId)
                .Set("requiresFunctionalLayoutVersion", (long)RequiresFunctionalLayoutVersion)
                .Set("rulesVersion", (long)RulesVersion)
                .Set("objective", Lists.Objectives.Text(Objective))
                .Set("deadlineMs", (long)DeadlineMs)
                .Set("loadout", Lists.Loadouts.Text(Loadout))
                .Set("checkpoints", cpArr)
                .Set("scoreMetric", Lists.ScoreMetrics.Text(ScoreMetric))
                .Set("tiePolicy", Lists.TiePolicies.Text(TiePolicy))
                .Set("qualification", Qualification.ToJson())
                .Set("invalidatedBy", invArr)
                .Set("season", (long)Season)
                .Set("leaderboardKey", LeaderboardKey)
                .Set("rewardRuleIds", rArr);
        }
        public string Canonical() { return JsonWriter.Canonical(ToJson()); }
        /// <summary>
        /// The hash covers every written field, including displayName and leaderboardKey, so
        /// renaming a challenge changes its hash.
        /// </summary>
        public string Hash() { return JsonWriter.Hash(ToJson()); }

        public static ChallengeDefinition Parse(string text) { return FromJson(JsonParser.Parse(text)); }
        public static ChallengeDefinition FromJson(JsonValue v)
        {
            var r = new FieldReader(v, "");
            // The schema version is checked before any other field is read, so a record of another
            // version fails on that alone.
            r.Version("schemaVersion", SchemaVersion);
            var c = new ChallengeDefinition
            {
                ChallengeId = r.Str("challengeId"),
                DisplayName = r.Str("displayName"),
                CourseId = r.Str("courseId"),
                RequiresFunctionalLayoutVersion = r.Int("requiresFunctionalLayoutVersion"),
                RulesVersion = r.Int("rulesVersion"),
                Objective = r.Enum<Objective>("objective", Lists.Objectives),
                DeadlineMs = r.Int("deadlineMs"),
                Loadout = r.Enum<LoadoutRule>("loadout", Lists.Loadouts),
                Checkpoints = r.StrArray("checkpoints", true),
                ScoreMetric = r.Enum<ScoreMetric>("scoreMetric", Lists.ScoreMetrics),
                TiePolicy = r.Enum<TiePolicy>("tiePolicy", Lists.TiePolicies),
                Qualification = Qualification.Read(r.Obj("qualification")),
                InvalidatedBy = r.EnumArray<Invalidation>("invalidatedBy", Lists.Invalidations, true),
                Season = r.Int("season"),
                LeaderboardKey = r.Str("leaderboardKey"),
                RewardRuleIds = r.StrArray("rewardRuleIds", true)
            };
            r.Finish();
            Problems p = c.Validate();
            // Validate collects every problem, but only the first is thrown here and the rest are
            // dropped.
            if (p.Count > 0) throw ContractException.FromProblem(p[0]);
            return c;
        }

        // Checks the definition is shape-valid and is what its own fields say it must be:
        // the id reads challenge.COURSE.NAME for the course it names, the deadline is in
        // range, a Finish Line Banked challenge races to the line and scores what was kept and
        // a Best Single Combo challenge is one combo with nothing to reach, an ordered-zones
        // challenge lists at least one checkpoint, the season is in range, and the key it files
        // under is the one built from the record's own parts.
        public Problems Validate()
        {
            var p = new Problems();
            Check.Id(p, "challengeId", ChallengeId, ContractIds.IsChallengeId, "challenge.COURSE.NAME");
            Check.Text(p, "displayName", DisplayName, 1, MaxCheckpoints, false);
            Check.Id(p, "courseId", CourseId, ContractIds.IsCourseId, "course.NAME");
            // This runs only when both ids are well formed, so a malformed id is reported once and
            // not also as "wrong course". The message strips the "course." prefix: course.ridge
            // gives challenge.ridge.NAME.
            if (ContractIds.IsChallengeId(ChallengeId) && ContractIds.IsCourseId(CourseId)
                && !ContractIds.ChallengeBelongsTo(ChallengeId, CourseId))
                p.Add("challengeId", "\"" + ChallengeId + "\" is not a challenge of " + CourseId
                    + " (it must read challenge." + CourseId.Substring("course.".Length) + ".NAME)");
            Check.Range(p, "requiresFunctionalLayoutVersion", RequiresFunctionalLayoutVersion, 1, 1000000, "");
            Check.Range(p, "rulesVersion", RulesVersion, 1, 1000000, "");
            Check.Defined(p, "objective", Objective, Lists.Objectives);
            // The range is 0 to 3,600,000 inclusive, and 0 means no deadline.
            Check.Range(p, "deadlineMs", DeadlineMs, 0, MaxDeadlineMs, "ms (0 is none)");
            Check.Defined(p, "loadout", Loadout, Lists.Loadouts);
            Check.Defined(p, "scoreMetric", ScoreMetric, Lists.ScoreMetrics);
            Check.Defined(p, "tiePolicy", TiePolicy, Lists.TiePolicies);
            Check.Range(p, "qualification.minScore", Qualification.MinScore, 0, 100000000, "");
            Check.Range(p, "season", Season, 0, 10000, "");
            if (Checkpoints.Count > MaxCheckpoints)
                p.Add("checkpoints", "at most " + MaxCheckpoints + " (it has " + Checkpoints.Count + ")");
            // Ids are checked only for the first MaxCheckpoints entries. An oversized list then
            // gets one count problem, not one per extra id.
            for (int i = 0; i < Checkpoints.Count && i < MaxCheckpoints; i++)
                Check.Id(p, "checkpoints[" + i + "]", Checkpoints[i], ContractIds.IsFeatureId, "KIND.NAME");
            // Distinct runs over the whole list, including entries past the cap.
            Check.Distinct(p, "checkpoints", Checkpoints);
            for (int i = 0; i < InvalidatedBy.Count; i++)
                Check.Defined(p, "invalidatedBy[" + i + "]", InvalidatedBy[i], Lists.Invalidations);
            // Every repeat after the first is reported at its own index. For example, [A, B, A]
            // flags invalidatedBy[2].
            var seen = new HashSet<Invalidation>();
            for (int i = 0; i < InvalidatedBy.Count; i++)
                if (!seen.Add(InvalidatedBy[i])) p.Add("invalidatedBy[" + i + "]", "\"" + Lists.Invalidations.Text(InvalidatedBy[i]) + "\" is listed twice");
            if (RewardRuleIds.Count > 32) p.Add("rewardRuleIds", "at most 32");
            for (int i = 0; i < RewardRuleIds.Count && i < 32; i++)
                Check.Id(p, "rewardRuleIds[" + i + "]", RewardRuleIds[i], ContractIds.IsRuleId, "rule.NAME");
            Check.Distinct(p, "rewardRuleIds", RewardRuleIds);
            // The objective decides the score, the qualification, and what the zones are —
            // so the definition cannot promise one race and score another.
            if (Objective == Objective.FinishBanked)
            {
                if (ScoreMetric != ScoreMetric.BankedScore) p.Add("scoreMetric", "FinishBanked requires the BankedScore metric");
                if (!Qualification.MustFinish) p.Add("qualification.mustFinish", "FinishBanked requires mustFinish (the objective is to reach the finish)");
                if (Checkpoints.Count > 0) p.Add("checkpoints", "FinishBanked takes no checkpoints (OrderedZones does)");
            }
            else if (Objective == Objective.BestSingleCombo)
            {
                if (ScoreMetric != ScoreMetric.BestCombo) p.Add("scoreMetric", "BestSingleCombo requires the BestCombo metric");
                if (Checkpoints.Count > 0) p.Add("checkpoints", "BestSingleCombo takes no checkpoints (OrderedZones does)");
            }
            else if (Objective == Objective.OrderedZones)
            {
                if (Checkpoints.Count < 1) p.Add("checkpoints", "OrderedZones requires at least one checkpoint");
                if (!Qualification.MustFinish) p.Add("qualification.mustFinish", "OrderedZones requires mustFinish (the zones lead to the finish)");
            }
            // This ties the pair the other way round. The branches above only make BestSingleCombo
            // require BestCombo, not forbid BestCombo elsewhere.
            if (ScoreMetric == ScoreMetric.BestCombo && Objective != Objective.BestSingleCombo)
                p.Add("scoreMetric", "the BestCombo metric belongs to the BestSingleCombo objective");
            // The key may never be typed — the same settings must file under the same board.
            try
            {
                string built = BuildLeaderboardKey();
                if (!string.Equals(LeaderboardKey, built, StringComparison.Ordinal))
                    p.Add("leaderboardKey", "must be the key built from the record's own parts, never typed (expected \"" + built + "\")");
            }
            catch (ContractException) { /* the key's own parts are bad — already said above */ }
            return p;
        }

        // Everything the definition points at must already be what it says: a challenge on the
        // wrong course, at another functional layout, or around a checkpoint that is not on the
        // course, is not that challenge.
        public Problems ValidateAgainst(CourseManifest course)
        {
            // This does not run Validate. A definition can pass here and still fail its own shape
            // checks, so callers need both.
            var p = new Problems();
            if (!string.Equals(course.CourseId, CourseId, StringComparison.Ordinal))
                p.Add("courseId", "is " + CourseId + " but the course is " + course.CourseId);
            if (course.FunctionalLayoutVersion != RequiresFunctionalLayoutVersion)
                p.Add("requiresFunctionalLayoutVersion", "is " + RequiresFunctionalLayoutVersion
                    + " but the course is at layout version " + course.FunctionalLayoutVersion);
            var known = new HashSet<string>(StringComparer.Ordinal);
            // The finish zone's id counts as known, so a checkpoint list may name the finish.
            known.Add(course.Finish.Id);
            foreach (CheckpointDef c in course.Checkpoints) known.Add(c.Id);
            // Feature instances count as well as checkpoints, so any id on the course can be used
            // as a zone.
            foreach (FeatureInstance f in course.Features) known.Add(f.InstanceId);
            for (int i = 0; i < Checkpoints.Count; i++)
                if (!known.Contains(Checkpoints[i]))
                    p.Add("checkpoints[" + i + "]", "\"" + Checkpoints[i] + "\" is not a checkpoint or feature of " + course.CourseId);
            return p;
        }
    }
}
