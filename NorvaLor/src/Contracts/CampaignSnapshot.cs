/*
 * Holds a campaign's state as one JSON contract and converts it both ways: ToJson builds the
 * object field by field, Canonical renders that object through JsonWriter, and Parse and FromJson
 * read it back with a FieldReader before running Validate. Validate collects every problem it
 * finds instead of stopping at the first. Besides per-field ranges, it enforces three cross-field
 * rules: contributors against contributions, fallback against earliest departure, and the
 * scheduled departure window. MinimumBuild is the only field that is left out of the JSON when
 * empty.
 */
namespace NorvaLor.Contracts
{
    /// <summary>
    /// `campaign-snapshot.json` (spec/09 section 5). Departure times are instants in
    /// ms since 1970; a scheduled departure of 0 means none is set yet.
    /// </summary>
    public sealed class CampaignSnapshot
    {
        /// <summary>
        /// FromJson passes this number to FieldReader.Version for the "schemaVersion" key before it
        /// reads any other field.
        /// </summary>
        public const int SchemaVersion = 1;
        public string EventId = "";
        public int Revision;
        public CampaignPhase Phase;
        /// <summary>
        /// The defaults of 1 for Target, CapPerPlayerPerDay and DestinationContentVersion sit at
        /// the lower bound Validate allows for each of them.
        /// </summary>
        public int Target = 1;
        public int CapPerPlayerPerDay = 1;
        public int AcceptedContributions;
        public int UniqueContributors;
        public long ServiceTimeMs;
        public long EarliestDepartureMs;
        public long FallbackDepartureMs;
        public long ScheduledDepartureMs;
        public string DestinationCourseId = "";
        public int DestinationContentVersion = 1;
        public string MinimumBuild = "";
        public bool TravelEnabled;

        public JsonValue ToJson()
        {
            // Int fields are cast to long before Set, the same type the epoch-ms fields already
            // carry.
            var o = JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion).Set("eventId", EventId).Set("revision", (long)Revision)
                .Set("phase", Lists.Phases.Text(Phase)).Set("target", (long)Target).Set("capPerPlayerPerDay", (long)CapPerPlayerPerDay)
                .Set("acceptedContributions", (long)AcceptedContributions).Set("uniqueContributors", (long)UniqueContributors)
                .Set("serviceTimeMs", ServiceTimeMs).Set("earliestDepartureMs", EarliestDepartureMs)
                .Set("fallbackDepartureMs", FallbackDepartureMs).Set("scheduledDepartureMs", ScheduledDepartureMs)
                .Set("destinationCourseId", DestinationCourseId).Set("destinationContentVersion", (long)DestinationContentVersion)
                .Set("travelEnabled", TravelEnabled);
            // With the key absent when empty, the canonical text carries no empty minimumBuild;
            // FromJson reads it back through OptStr.
            if (!string.IsNullOrEmpty(MinimumBuild)) { o.Set("minimumBuild", MinimumBuild); }
            return o;
        }

        public string Canonical() { return JsonWriter.Canonical(ToJson()); }

        public static CampaignSnapshot Parse(string text) { return FromJson(JsonParser.Parse(text)); }

        public static CampaignSnapshot FromJson(JsonValue v)
        {
            var r = new FieldReader(v, ""); r.Version("schemaVersion", SchemaVersion);
            var s = new CampaignSnapshot
            {
                EventId = r.Str("eventId"), Revision = r.Int("revision"), Phase = r.Enum("phase", Lists.Phases),
                Target = r.Int("target"), CapPerPlayerPerDay = r.Int("capPerPlayerPerDay"),
                AcceptedContributions = r.Int("acceptedContributions"), UniqueContributors = r.Int("uniqueContributors"),
                ServiceTimeMs = r.Long("serviceTimeMs"), EarliestDepartureMs = r.Long("earliestDepartureMs"),
                FallbackDepartureMs = r.Long("fallbackDepartureMs"), ScheduledDepartureMs = r.Long("scheduledDepartureMs"),
                DestinationCourseId = r.Str("destinationCourseId"), DestinationContentVersion = r.Int("destinationContentVersion"),
                MinimumBuild = r.OptStr("minimumBuild"), TravelEnabled = r.Bool("travelEnabled"),
            };
            r.Finish();
            // Only the first problem becomes the exception. Call Validate directly to see all of
            // them.
            var problems = s.Validate(); if (problems.Count > 0) { throw ContractException.FromProblem(problems[0]); }
            return s;
        }

        public Problems Validate()
        {
            var p = new Problems();
            Check.Id(p, "eventId", EventId, ContractIds.IsEventId, "event.NAME");
            Check.Range(p, "revision", Revision, 0, 1000000000, "");
            Check.Defined(p, "phase", Phase, Lists.Phases);
            Check.Range(p, "target", Target, 1, 1000000000, "");
            Check.Range(p, "capPerPlayerPerDay", CapPerPlayerPerDay, 1, 1000000, "");
            Check.Range(p, "acceptedContributions", AcceptedContributions, 0, 1000000000, "");
            Check.Range(p, "uniqueContributors", UniqueContributors, 0, 1000000000, "");
            // A count of 5 unique contributors against 3 accepted contributions is refused; 3
            // against 5 passes.
            if (UniqueContributors > AcceptedContributions) { p.Add("uniqueContributors", "cannot be more than acceptedContributions"); }
            Check.Range(p, "serviceTimeMs", ServiceTimeMs, 1, 100000000000000L, "ms since 1970");
            Check.Range(p, "earliestDepartureMs", EarliestDepartureMs, 1, 100000000000000L, "ms since 1970");
            Check.Range(p, "fallbackDepartureMs", FallbackDepartureMs, 1, 100000000000000L, "ms since 1970");
            // Equal instants pass, so the departure window may be a single millisecond.
            if (FallbackDepartureMs < EarliestDepartureMs) { p.Add("fallbackDepartureMs", "must not be before earliestDepartureMs"); }
            Check.Range(p, "scheduledDepartureMs", ScheduledDepartureMs, 0, 100000000000000L, "ms since 1970 (0 is none)");
            // The range check above admits 0 on its own; this adds the window. With earliest 1000
            // and fallback 2000, a scheduled value of 0 or 1500 passes, and 2500 adds a problem.
            if (ScheduledDepartureMs != 0 && (ScheduledDepartureMs < EarliestDepartureMs || ScheduledDepartureMs > FallbackDepartureMs))
            {
                p.Add("scheduledDepartureMs", "must lie between earliestDepartureMs and fallbackDepartureMs (or be 0)");
            }
            Check.Id(p, "destinationCourseId", DestinationCourseId, ContractIds.IsCourseId, "course.NAME");
            Check.Range(p, "destinationContentVersion", DestinationContentVersion, 1, 1000000, "");
            // The id form is checked only when a build is given, matching ToJson, which leaves the
            // key out when it is empty.
            if (!string.IsNullOrEmpty(MinimumBuild)) { Check.Id(p, "minimumBuild", MinimumBuild, ContractIds.IsBuildId, "letters, digits and . - _ +, at most 40"); }
            return p;
        }
    }
}
