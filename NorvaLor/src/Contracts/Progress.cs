/*
 * Defines three contracts: owned progress, where a reward grant came from, and the reward grant
 * itself. PlayerProgress writes its four string lists as ordinally sorted arrays through SetJson,
 * so the order of a list in memory does not change the canonical text. Reading goes through
 * FieldReader, then Validate, and the first problem is thrown. GrantSource has no top-level parser
 * of its own. RewardGrant reads it through a nested reader and validates it under the "source."
 * prefix. A grant id is a truncated SHA-256 of a fixed prefix plus the newline-joined unique key,
 * so the same inputs always give the same id.
 */
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// `player-progress.json` (spec/09 section 4): what is owned, offline. The sets
    /// are sets - duplicates are refused, not silently deduplicated, because a
    /// duplicate is a bug to see. The providers are names of linked identity
    /// providers.
    /// </summary>
    public sealed class PlayerProgress
    {
        public const int SchemaVersion = 1;
        public string PlayerId = "";
        public int Revision;
        /// <summary>
        /// The lists may be in any order in memory; ToJson sorts a copy and leaves the fields
        /// untouched.
        /// </summary>
        public List<string> OwnedItemIds = new List<string>();
        public List<string> AwardIds = new List<string>();
        public List<string> CourseIds = new List<string>();
        public List<string> LinkedProviders = new List<string>();

        public JsonValue ToJson()
        {
            return JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion).Set("playerId", PlayerId).Set("revision", (long)Revision)
                .Set("ownedItemIds", SetJson.Strings(OwnedItemIds)).Set("awardIds", SetJson.Strings(AwardIds))
                .Set("courseIds", SetJson.Strings(CourseIds)).Set("linkedProviders", SetJson.Strings(LinkedProviders));
        }

        public string Canonical() { return JsonWriter.Canonical(ToJson()); }

        public static PlayerProgress Parse(string text) { return FromJson(JsonParser.Parse(text)); }

        public static PlayerProgress FromJson(JsonValue v)
        {
            var r = new FieldReader(v, ""); r.Version("schemaVersion", SchemaVersion);
            var p = new PlayerProgress
            {
                PlayerId = r.Str("playerId"), Revision = r.Int("revision"),
                OwnedItemIds = r.StrArray("ownedItemIds", true), AwardIds = r.StrArray("awardIds", true),
                CourseIds = r.StrArray("courseIds", true), LinkedProviders = r.StrArray("linkedProviders", true),
            };
            // Finish is called only after all six fields have been read from r.
            r.Finish();
            var problems = p.Validate(); if (problems.Count > 0) { throw ContractException.FromProblem(problems[0]); }
            return p;
        }

        /// <summary>
        /// This is a linear, exact-match scan of the list, so case matters.
        /// </summary>
        public bool Owns(string itemId) { return OwnedItemIds.Contains(itemId); }

        public Problems Validate()
        {
            var problems = new Problems();
            Check.Id(problems, "playerId", PlayerId, ContractIds.IsPlayerId, "letters, digits, '-' and '_', 1 to 64");
            Check.Range(problems, "revision", Revision, 0, 1000000000, "");
            List(problems, "ownedItemIds", OwnedItemIds, ContractIds.IsGearId, "slot.name");
            List(problems, "awardIds", AwardIds, ContractIds.IsGrantId, "32 lower-case hex characters");
            List(problems, "courseIds", CourseIds, ContractIds.IsCourseId, "course.NAME");
            // Provider names are limited to tokens of at most 24 characters, while grant sources
            // and issuers allow 40.
            List(problems, "linkedProviders", LinkedProviders, s => ContractIds.IsToken(s, 24), "lower-case words joined by '-'");
            return problems;
        }

        /// <summary>
        /// Adds problems for a string list: a size limit, an id form for each entry, and
        /// distinctness. With 1030 entries, one "at most 1024" problem is added, and entries 0 to
        /// 1023 are form-checked. Check.Distinct is then handed the whole list, including the last
        /// six entries.
        /// </summary>
        private static void List(Problems p, string field, List<string> l, System.Func<string, bool> form, string words)
        {
            if (l.Count > 1024) { p.Add(field, "at most " + 1024); }
            for (var i = 0; i < l.Count && i < 1024; i++)
            {
                // Field names carry the index, as in "courseIds[3]", so a problem points at the
                // exact entry.
                Check.Id(p, field + "[" + i + "]", l[i], form, words);
            }
            Check.Distinct(p, field, l);
        }
    }

    /// <summary>Where a grant came from: a run receipt or a campaign event, by its own id.</summary>
    public sealed class GrantSource
    {
        public GrantSourceKind Kind;
        public string Id = "";

        public GrantSource() {}
        public GrantSource(GrantSourceKind kind, string id) { Kind = kind; Id = id; }

        public JsonValue ToJson()
        {
            return JsonValue.NewObject().Set("kind", Lists.GrantSources.Text(Kind)).Set("id", Id);
        }

        /// <summary>
        /// Called with the nested reader for "source". Finish here applies to that nested object
        /// only.
        /// </summary>
        public static GrantSource Read(FieldReader r)
        {
            var g = new GrantSource { Kind = r.Enum("kind", Lists.GrantSources), Id = r.Str("id") };
            r.Finish();
            return g;
        }

        /// <summary>
        /// Appends into the caller's Problems, prefixing each field with f, so RewardGrant reports
        /// "source.kind" and "source.id".
        /// </summary>
        public void Validate(Problems p, string f)
        {
            Check.Defined(p, f + ".kind", Kind, Lists.GrantSources);
            // Any kind other than Receipt takes the token form. That includes Event and a kind
            // that failed the Defined check above.
            if (Kind == GrantSourceKind.Receipt)
            {
                Check.Id(p, f + ".id", Id, ContractIds.IsReceiptId, "32 lower-case hex characters");
            }
            else
            {
                Check.Id(p, f + ".id", Id, s => ContractIds.IsToken(s, 40), "lower-case words joined by '-'");
            }
        }
    }

    /// <summary>
    /// `reward-grant.json` (spec/09 section 3.1). One player, one rule, one source maps to one
    /// item - that is the unique key the service deduplicates on, and it is why the grant id is
    /// its own hash rather than a random string: the same event retried at two frames is one
    /// answer, however it is processed.
    /// </summary>
    public sealed class RewardGrant
    {
        public const int SchemaVersion = 1;
        public string GrantId = "";
        public string PlayerId = "";
        public string RuleId = "";
        public int RuleVersion = 1;
        /// <summary>
        /// The default instance keeps ToJson from dereferencing null. Validate still checks for
        /// null because the field is public and can be set to null.
        /// </summary>
        public GrantSource Source = new GrantSource();
        public string ItemId = "";
        public long IssuedAtMs;
        public string IssuedBy = "";

        /// <summary>The unique key, spelled once; the grant id is derived from it.</summary>
        public static string UniqueKey(string playerId, string ruleId, int ruleVersion, GrantSource source)
        {
            // Fields are joined with newlines, and the kind is written as its text from
            // Lists.GrantSources. Player "p1", rule "rule.a", version 2 and an event
            // "spring-drive" give "p1\nrule.a\n2\nevent\nspring-drive". Renaming a kind's text in
            // that list therefore changes every id derived from it.
            return playerId + "\n" + ruleId + "\n" + ruleVersion + "\n" + Lists.GrantSources.Text(source.Kind) + "\n" + source.Id;
        }

        public string UniqueKey() { return UniqueKey(PlayerId, RuleId, RuleVersion, Source); }

        public static string IdFor(string uniqueKey)
        {
            // The "grant\n" prefix is part of the hashed bytes, so the id differs from a bare hash
            // of the key. The bytes are UTF-8 without a byte-order mark. Keeping the first 32 hex
            // characters yields the 32-character form Validate checks GrantId against.
            return JsonWriter.Sha256Hex(new System.Text.UTF8Encoding(false).GetBytes("grant\n" + uniqueKey)).Substring(0, 32);
        }

        public JsonValue ToJson()
        {
            return JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion).Set("grantId", GrantId).Set("playerId", PlayerId)
                .Set("ruleId", RuleId).Set("ruleVersion", (long)RuleVersion).Set("source", Source.ToJson())
                .Set("itemId", ItemId).Set("issuedAtMs", IssuedAtMs).Set("issuedBy", IssuedBy);
        }

        public string Canonical() { return JsonWriter.Canonical(ToJson()); }

        public static RewardGrant Parse(string text) { return FromJson(JsonParser.Parse(text)); }

        public static RewardGrant FromJson(JsonValue v)
        {
            var r = new FieldReader(v, ""); r.Version("schemaVersion", SchemaVersion);
            var g = new RewardGrant
            {
                GrantId = r.Str("grantId"), PlayerId = r.Str("playerId"), RuleId = r.Str("ruleId"), RuleVersion = r.Int("ruleVersion"),
                Source = GrantSource.Read(r.Obj("source")), ItemId = r.Str("itemId"), IssuedAtMs = r.Long("issuedAtMs"), IssuedBy = r.Str("issuedBy"),
            };
            r.Finish();
            // A parsed grant must pass Validate, so a missing or malformed source fails here as
            // well as in Read.
            var problems = g.Validate(); if (problems.Count > 0) { throw ContractException.FromProblem(problems[0]); }
            return g;
        }

        public Problems Validate()
        {
            var p = new Problems();
            Check.Id(p, "grantId", GrantId, ContractIds.IsGrantId, "32 lower-case hex characters");
            Check.Id(p, "playerId", PlayerId, ContractIds.IsPlayerId, "letters, digits, '-' and '_', 1 to 64");
            Check.Id(p, "ruleId", RuleId, ContractIds.IsRuleId, "rule.NAME");
            Check.Range(p, "ruleVersion", RuleVersion, 1, 1000000, "");
            // Source problems are appended to this same list under the "source" prefix.
            if (Source == null) { p.Add("source", "is missing"); } else { Source.Validate(p, "source"); }
            Check.Id(p, "itemId", ItemId, ContractIds.IsGearId, "slot.name");
            Check.Range(p, "issuedAtMs", IssuedAtMs, 1, 100000000000000L, "ms since 1970");
            Check.Id(p, "issuedBy", IssuedBy, s => ContractIds.IsToken(s, 40), "lower-case words joined by '-'");
            return p;
        }
    }
}
