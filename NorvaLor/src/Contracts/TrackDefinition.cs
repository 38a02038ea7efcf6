/*
 * Describes one track and its audio as a versioned, closed JSON object, with small nested records
 * for the audio file, named sections and an optional loop. FromJson checks the schema version,
 * reads every member through Read, which ends with Finish so unknown members fail, and then throws
 * on the first problem Validate finds. Validate can also take a field prefix so a containing
 * object reports nested paths, and it checks ranges, agreement of the duration in samples and in
 * milliseconds, section order and the ties between availability and its dependent fields. The May
 * properties combine rights, availability and the three allowed flags.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    public sealed class AudioRef
    {
        public string File = "";
        public string Sha256 = "";

        public JsonValue ToJson() => JsonValue.NewObject().Set("file", File).Set("sha256", Sha256);
        /// <summary>
        /// Each nested Read finishes its own reader, so an unknown member inside audio, a section
        /// or the loop fails at its own path, such as audio.extra.
        /// </summary>
        public static AudioRef Read(FieldReader r)
        {
            var v = new AudioRef { File = r.Str("file"), Sha256 = r.Str("sha256") };
            r.Finish();
            return v;
        }
    }

    public sealed class TrackSection
    {
        public string Name = "";
        public int StartMs, EndMs;

        public JsonValue ToJson() => JsonValue.NewObject().Set("name", Name).Set("startMs", StartMs).Set("endMs", EndMs);
        public static TrackSection Read(FieldReader r)
        {
            var v = new TrackSection { Name = r.Str("name"), StartMs = r.Int("startMs"), EndMs = r.Int("endMs") };
            r.Finish();
            return v;
        }
    }

    public sealed class TrackLoop
    {
        public int StartMs, EndMs;

        public JsonValue ToJson() => JsonValue.NewObject().Set("startMs", StartMs).Set("endMs", EndMs);
        public static TrackLoop Read(FieldReader r)
        {
            var v = new TrackLoop { StartMs = r.Int("startMs"), EndMs = r.Int("endMs") };
            r.Finish();
            return v;
        }
    }

    /// <summary>
    /// One reviewed rights-cleared track.  Audio bytes, the audio hash and the
    /// id are fixed points in the game; catalogue order, display names and
    /// anything else cosmetic are not here, so improving them never changes
    /// what a track means.
    /// </summary>
    public sealed class TrackDefinition
    {
        public const int SchemaVersion = 1;

        public string TrackId = "";               // track.NAME
        /// <summary>
        /// These defaults only hold for objects built in code: Read overwrites every required
        /// field, and ToJson writes all of them.
        /// </summary>
        public int TrackCatalogVersion = 1;
        public AudioRef Audio = new AudioRef();
        public int SampleRate = 44100;
        public int DurationSamples, DurationMs;
        public int BpmMilli;
        public int FirstDownbeatMs;
        public List<TrackSection> Sections = new List<TrackSection>();
        public bool GridConfirmed;
        public TrackLoop Loop;
        public int LoudnessCentiLufs;
        public int? TruePeakCentiDb;              // -3000..600 hundredths of a dB, or unknown
        public int GainCentiDb;                   // -3000..3000 hundredths of a dB
        public string CreditLabel = "";           // 1..80 text, no path
        public string RightsEvidenceId = "";      // evidence.NAME, or none yet
        public bool AllowedInGame, AllowedSessionDJ, AllowedClipExport;
        public TrackAvailability Availability;
        public string RewardRuleId = "";          // rule.NAME, only with Reward
        public int DisabledAtRevision;            // a revision number, only when Disabled

        public bool HasRights => !string.IsNullOrEmpty(RightsEvidenceId);

        /// <summary>
        /// Either sign of disabling counts, so a track whose availability and disabledAtRevision
        /// disagree still reads as disabled; Validate reports the disagreement separately.
        /// </summary>
        public bool Disabled => Availability == TrackAvailability.Disabled || DisabledAtRevision > 0;

        /// <summary>
        /// Every May property goes through this, so a track with no rights evidence id is refused
        /// every use whatever its allowed flags say.
        /// </summary>
        bool Usable => HasRights && !Disabled;

        /// <summary>The separate uses a track may have: a missing rights record,
        /// or a disabled track, is no.</summary>
        public bool MayPlayInGame => Usable && AllowedInGame;
        public bool MayQueueInSession => Usable && AllowedSessionDJ;
        public bool MayExportInClip => Usable && AllowedClipExport;

        public JsonValue ToJson()
        {
            var sections = JsonValue.NewArray();
            foreach (var s in Sections) sections.Add(s.ToJson());
            var value = JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion)
                .Set("trackId", TrackId)
                .Set("trackCatalogVersion", (long)TrackCatalogVersion)
                .Set("audio", Audio.ToJson())
                .Set("sampleRate", (long)SampleRate)
                .Set("durationSamples", (long)DurationSamples)
                .Set("durationMs", (long)DurationMs)
                .Set("bpmMilli", (long)BpmMilli)
                .Set("firstDownbeatMs", (long)FirstDownbeatMs)
                .Set("sections", sections)
                .Set("gridConfirmed", GridConfirmed)
                .Set("loudnessCentiLufs", (long)LoudnessCentiLufs)
                .Set("gainCentiDb", (long)GainCentiDb)
                .Set("creditLabel", CreditLabel)
                .Set("allowedInGame", AllowedInGame)
                .Set("allowedSessionDJ", AllowedSessionDJ)
                .Set("allowedClipExport", AllowedClipExport)
                .Set("availability", Lists.Availabilities.Text(Availability))
                .Set("disabledAtRevision", (long)DisabledAtRevision);
            // Loop, true peak, rights evidence and reward rule are written only when present; Read
            // mirrors this with OptObj, Has and OptStr, so an absent member round-trips as null or
            // "".
            if (Loop != null) value.Set("loop", Loop.ToJson());
            if (TruePeakCentiDb != null) value.Set("truePeakCentiDb", (long)TruePeakCentiDb.Value);
            if (!string.IsNullOrEmpty(RightsEvidenceId)) value.Set("rightsEvidenceId", RightsEvidenceId);
            if (!string.IsNullOrEmpty(RewardRuleId)) value.Set("rewardRuleId", RewardRuleId);
            return value;
        }

        public string Canonical() => JsonWriter.Canonical(ToJson());

        public static TrackDefinition Parse(string text) => FromJson(JsonParser.Parse(text));

        public static TrackDefinition FromJson(JsonValue v)
        {
            var r = new FieldReader(v);
            r.Version("schemaVersion", SchemaVersion);
            var track = Read(r);
            // Reject invalid custom content at load time with a diagnostic,
            // rather than accepting a track the game then refuses.
            var problems = track.Validate();
            if (problems.Count > 0) throw ContractException.FromProblem(problems[0]);
            return track;
        }

        /// <summary>
        /// Every member read here is marked as known for Finish, so a field added to ToJson must
        /// also be read here or parsing its own output fails with an unknown field.
        /// </summary>
        internal static TrackDefinition Read(FieldReader r)
        {
            var track = new TrackDefinition
            {
                TrackId = r.Str("trackId"),
                TrackCatalogVersion = r.Int("trackCatalogVersion"),
                Audio = AudioRef.Read(r.Obj("audio")),
                SampleRate = r.Int("sampleRate"),
                DurationSamples = r.Int("durationSamples"),
                DurationMs = r.Int("durationMs"),
                BpmMilli = r.Int("bpmMilli"),
                FirstDownbeatMs = r.Int("firstDownbeatMs"),
                GridConfirmed = r.Bool("gridConfirmed"),
                LoudnessCentiLufs = r.Int("loudnessCentiLufs"),
                GainCentiDb = r.Int("gainCentiDb"),
                CreditLabel = r.Str("creditLabel"),
                RightsEvidenceId = r.OptStr("rightsEvidenceId"),
                AllowedInGame = r.Bool("allowedInGame"),
                AllowedSessionDJ = r.Bool("allowedSessionDJ"),
                AllowedClipExport = r.Bool("allowedClipExport"),
                Availability = r.Enum("availability", Lists.Availabilities),
                RewardRuleId = r.OptStr("rewardRuleId"),
                DisabledAtRevision = r.Int("disabledAtRevision")
            };
            foreach (var s in r.ObjArray("sections")) track.Sections.Add(TrackSection.Read(s));
            var loop = r.OptObj("loop");
            if (loop != null) track.Loop = TrackLoop.Read(loop);
            // Has is true even for a member set to null, and Int then rejects that null, so an
            // explicit null is refused rather than taken as unknown.
            if (r.Has("truePeakCentiDb")) track.TruePeakCentiDb = r.Int("truePeakCentiDb");
            r.Finish();
            return track;
        }

        public Problems Validate()
        {
            var p = new Problems();
            Validate(p, "");
            return p;
        }

        /// <summary>
        /// The prefix turns each path into a nested one, for example prefix "tracks[2]" reports
        /// "tracks[2].trackId"; an empty prefix gives the bare names.
        /// </summary>
        internal void Validate(Problems p, string prefix)
        {
            string F(string n) => prefix.Length == 0 ? n : prefix + "." + n;
            Check.Id(p, F("trackId"), TrackId, ContractIds.IsTrackId, "track.NAME");
            Check.Range(p, F("trackCatalogVersion"), TrackCatalogVersion, 1, 1000000L);
            // A file name, not a path: the game finds audio from its catalogue
            // folder alone, and a path would let a definition reach outside it.
            Check.Id(p, F("audio.file"), Audio.File, ContractIds.IsFileName, "a file name, no folder");
            // The audio digest must be hex of exactly 64 characters.
            Check.Hex(p, F("audio.sha256"), Audio.Sha256, 64);
            Check.Range(p, F("sampleRate"), SampleRate, 8000, 192000, "Hz");
            Check.Range(p, F("durationSamples"), DurationSamples, 1, int.MaxValue, "samples");
            Check.Range(p, F("durationMs"), DurationMs, 1, 3600000, "ms");
            // A track must not say one length in samples and another in milliseconds.
            if (SampleRate > 0 && DurationSamples > 0)
            {
                // Rounds to the nearest millisecond by adding half the rate before dividing, in
                // long arithmetic because samples times 1000 can pass the int range; 1323000
                // samples at 44100 Hz give (1323000000 + 22050) / 44100 = 30000 ms, so durationMs
                // 29999 to 30001 is accepted.
                var ms = (DurationSamples * 1000L + SampleRate / 2) / SampleRate;
                if (Math.Abs((long)ms - DurationMs) > 1)
                    p.Add(F("durationMs"), "must be the duration in samples over the sample rate (" + ms + " ms)");
            }
            // 20 to 400 bpm.
            Check.Range(p, F("bpmMilli"), BpmMilli, 20000, 400000, "thousandths of a beat per minute");
            // Math.Max keeps the upper bound at zero or more when durationMs is itself out of
            // range, so the range stays well formed.
            Check.Range(p, F("firstDownbeatMs"), FirstDownbeatMs, 0, Math.Max(0, DurationMs - 1), "ms (inside the track)");
            if (Sections.Count < 1 || Sections.Count > 64)
                p.Add(F("sections"), "needs 1 to " + 64 + " sections (it has " + Sections.Count + ")");
            // Sections run forward and do not overlap one another.
            int cursor = 0;
            // Sections are checked in list order against a cursor holding the previous end, so
            // touching sections pass and overlapping ones fail: [0,10000] then [10000,20000] is
            // fine, [0,10000] then [9000,20000] is reported. Only the first 64 are examined,
            // matching the count limit above.
            for (var i = 0; i < Sections.Count && i < 64; i++)
            {
                var s = Sections[i];
                var field = F("sections[" + i + "]");
                Check.Id(p, field + ".name", s.Name, n => ContractIds.IsToken(n, 24), "lower-case words joined by '-'");
                if (s.StartMs < cursor || s.EndMs <= s.StartMs || s.EndMs > DurationMs)
                    p.Add(field, "must run forward inside the track and not overlap the one before (startMs " + s.StartMs + ", endMs " + s.EndMs + ")");
                // The cursor moves to this end even when the section was reported, so the next one
                // is judged against it.
                cursor = s.EndMs;
            }
            // The loop is held only to the track's length, not to the sections.
            if (Loop != null && (Loop.StartMs < 0 || Loop.EndMs <= Loop.StartMs || Loop.EndMs > DurationMs))
                p.Add(F("loop"), "must run forward inside the track");
            // Loudness, true peak and gain are recorded within fixed ranges.
            Check.Range(p, F("loudnessCentiLufs"), LoudnessCentiLufs, -7000, 0, "hundredths of a LUFS");
            if (TruePeakCentiDb != null)
                Check.Range(p, F("truePeakCentiDb"), TruePeakCentiDb.Value, -3000, 600, "hundredths of a dB");
            Check.Range(p, F("gainCentiDb"), GainCentiDb, -3000, 3000, "hundredths of a dB");
            // The final true forbids '/' and '\' in the credit label.
            Check.Text(p, F("creditLabel"), CreditLabel, 1, 80, true);
            if (!string.IsNullOrEmpty(RightsEvidenceId))
                Check.Id(p, F("rightsEvidenceId"), RightsEvidenceId, ContractIds.IsEvidenceId, "evidence.NAME");
            Check.Defined(p, F("availability"), Availability, Lists.Availabilities);
            Check.Range(p, F("disabledAtRevision"), DisabledAtRevision, 0, 1000000L);
            // Both sides of the disabled state must agree: availability disabled with revision 0,
            // or a revision above 0 with any other availability, is reported.
            if ((Availability == TrackAvailability.Disabled) != (DisabledAtRevision > 0))
                p.Add(F("disabledAtRevision"), "must be 1 or more exactly when availability is disabled");
            // Equal results of the two tests are the failure case: reward with no rule id, or a
            // rule id on any other availability.
            if ((Availability == TrackAvailability.Reward) == string.IsNullOrEmpty(RewardRuleId))
                p.Add(F("rewardRuleId"), "must be given exactly when availability is reward");
            // The form is checked whenever an id is present, even when the line above already
            // reported it as out of place.
            if (!string.IsNullOrEmpty(RewardRuleId))
                Check.Id(p, F("rewardRuleId"), RewardRuleId, ContractIds.IsRuleId, "rule.NAME");
        }
    }
}
