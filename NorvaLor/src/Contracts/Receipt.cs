/*
 * Defines the run receipt contract and its parts. RunReceipt owns a ReceiptFlags, a list of
 * ReceiptCheckpoint and an optional ReceiptEvidence. Each part writes itself with ToJson and has a
 * static Read that takes its own nested FieldReader and calls Finish on it. RunReceipt.FromJson
 * reads the top-level fields, then the checkpoints and the evidence, then finishes the outer
 * reader and throws the first problem Validate reports. ContentHash hashes the same JSON that
 * Canonical renders. ReceiptResult carries just four result fields for leaderboard sorting, built
 * either from JSON or from a RunReceipt.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// The receipt flags (spec/03 section 3, spec/10). Each one is refused on a
    /// board on its own.
    /// </summary>
    public sealed class ReceiptFlags
    {
        public bool Editor;
        public bool Batch;
        public bool Autopilot;
        public bool Replay;
        public bool Tuned;
        public bool TestSwitch;

        /// <summary>
        /// Both arrays list the same six names, in the alphabetical key order ToJson writes.
        /// </summary>
        public static readonly string[] Names = { "autopilot", "batch", "editor", "replay", "testSwitch", "tuned" };
        public static readonly string[] BoardBlocking = { "autopilot", "batch", "editor", "replay", "testSwitch", "tuned" };

        /// <summary>
        /// Matching is exact and case-sensitive; a name outside the six throws rather than reading
        /// as false.
        /// </summary>
        public bool Get(string name)
        {
            switch (name)
            {
                case "editor": return Editor;
                case "batch": return Batch;
                case "autopilot": return Autopilot;
                case "replay": return Replay;
                case "tuned": return Tuned;
                case "testSwitch": return TestSwitch;
                default: throw new ArgumentException("not a flag: " + name);
            }
        }

        /// <summary>
        /// Returns the given names whose flag is true, in input order. With Editor and Tuned set,
        /// Set(BoardBlocking) gives ["editor", "tuned"]. A repeated name appears twice, and an
        /// unknown name throws from Get.
        /// </summary>
        public List<string> Set(IEnumerable<string> names)
        {
            var result = new List<string>();
            foreach (var n in names) { if (Get(n)) { result.Add(n); } }
            return result;
        }

        public JsonValue ToJson()
        {
            return JsonValue.NewObject()
                .Set("autopilot", Autopilot).Set("batch", Batch).Set("editor", Editor)
                .Set("replay", Replay).Set("testSwitch", TestSwitch).Set("tuned", Tuned);
        }

        /// <summary>
        /// All six flags are read with r.Bool, so a flags object has no optional keys.
        /// </summary>
        public static ReceiptFlags Read(FieldReader r)
        {
            var f = new ReceiptFlags
            {
                Editor = r.Bool("editor"), Batch = r.Bool("batch"), Autopilot = r.Bool("autopilot"),
                Replay = r.Bool("replay"), Tuned = r.Bool("tuned"), TestSwitch = r.Bool("testSwitch"),
            };
            r.Finish();
            return f;
        }
    }

    /// <summary>One checkpoint a run reached, by its formed id and the time it was reached.</summary>
    public sealed class ReceiptCheckpoint
    {
        public string Id = "";
        /// <summary>
        /// Milliseconds from the run's start. Validate keeps it between 0 and the receipt's
        /// ElapsedMs.
        /// </summary>
        public int AtMs;

        public JsonValue ToJson()
        {
            return JsonValue.NewObject().Set("id", Id).Set("atMs", (long)AtMs);
        }

        public static ReceiptCheckpoint Read(FieldReader r)
        {
            var c = new ReceiptCheckpoint { Id = r.Str("id"), AtMs = r.Int("atMs") };
            r.Finish();
            return c;
        }
    }

    /// <summary>Home-side evidence (spec/04 section 5.5).</summary>
    public sealed class ReceiptEvidence
    {
        public string Tape = "";
        public string Sha256 = "";

        public JsonValue ToJson() { return JsonValue.NewObject().Set("tape", Tape).Set("sha256", Sha256); }

        public static ReceiptEvidence Read(FieldReader r)
        {
            var e = new ReceiptEvidence { Tape = r.Str("tape"), Sha256 = r.Str("sha256") };
            r.Finish();
            return e;
        }
    }

    /// <summary>
    /// The receipt contract (spec/03 section 3). Every version the receipt carries
    /// is a number, never "latest".
    /// </summary>
    public sealed class RunReceipt
    {
        public const int ReceiptVersion = 1;
        /// <summary>
        /// Validate reports a list longer than this once and checks entries only up to this count.
        /// </summary>
        public const int MaxCheckpoints = 64;

        public string RunId = "";
        public string RoundId = "";
        public string CourseId = "";
        public int FunctionalLayoutVersion = 1;
        public string FunctionalLayoutHash = "";
        public string ChallengeId = "";
        public int RulesVersion = 1;
        public string RulesHash = "";
        public string BuildId = "";
        public int ElapsedMs;
        public ReceiptClock Clock;
        public int BankedScore;
        public int BestCombo;
        public List<ReceiptCheckpoint> Checkpoints = new List<ReceiptCheckpoint>();
        public bool Finished;
        public bool Bailed;
        public string BailReason = "";
        public ReceiptFlags Flags = new ReceiptFlags();
        /// <summary>
        /// Null means the receipt carries no evidence. ToJson omits the key and FromJson leaves the
        /// field null when the key is absent.
        /// </summary>
        public ReceiptEvidence Evidence;

        public JsonValue ToJson()
        {
            // Checkpoints are written in list order, not sorted, because Validate requires the
            // order in which they were reached.
            var list = JsonValue.NewArray();
            foreach (var c in Checkpoints) { list.Add(c.ToJson()); }
            var o = JsonValue.NewObject()
                .Set("receiptVersion", (long)ReceiptVersion).Set("runId", RunId).Set("courseId", CourseId)
                .Set("functionalLayoutVersion", (long)FunctionalLayoutVersion).Set("functionalLayoutHash", FunctionalLayoutHash)
                .Set("challengeId", ChallengeId).Set("rulesVersion", (long)RulesVersion).Set("rulesHash", RulesHash)
                .Set("buildId", BuildId).Set("elapsedMs", (long)ElapsedMs).Set("clock", Lists.Clocks.Text(Clock))
                .Set("bankedScore", (long)BankedScore).Set("bestCombo", (long)BestCombo).Set("checkpoints", list)
                .Set("finished", Finished).Set("bailed", Bailed).Set("flags", Flags.ToJson());
            // The round id is omitted, like the other optional fields, when the run had none.
            if (!string.IsNullOrEmpty(RoundId)) { o.Set("roundId", RoundId); }
            // The bail reason is written whenever it is non-empty, even when Bailed is false;
            // Validate flags that combination.
            if (!string.IsNullOrEmpty(BailReason)) { o.Set("bailReason", BailReason); }
            if (Evidence != null) { o.Set("evidence", Evidence.ToJson()); }
            return o;
        }

        public string Canonical() { return JsonWriter.Canonical(ToJson()); }

        /// <summary>sha256 of <see cref="Canonical"/>, spec/09 section 3.1.</summary>
        public string ContentHash() { return JsonWriter.Hash(ToJson()); }

        public static RunReceipt Parse(string text) { return FromJson(JsonParser.Parse(text)); }

        public static RunReceipt FromJson(JsonValue v)
        {
            var r = new FieldReader(v, "");
            // The version is checked first, before any other field is read.
            r.Version("receiptVersion", ReceiptVersion);
            var rc = new RunReceipt
            {
                RunId = r.Str("runId"), RoundId = r.OptStr("roundId"), CourseId = r.Str("courseId"),
                FunctionalLayoutVersion = r.Int("functionalLayoutVersion"), FunctionalLayoutHash = r.Str("functionalLayoutHash"),
                ChallengeId = r.Str("challengeId"), RulesVersion = r.Int("rulesVersion"), RulesHash = r.Str("rulesHash"),
                BuildId = r.Str("buildId"), ElapsedMs = r.Int("elapsedMs"), Clock = r.Enum("clock", Lists.Clocks),
                BankedScore = r.Int("bankedScore"), BestCombo = r.Int("bestCombo"), Finished = r.Bool("finished"),
                Bailed = r.Bool("bailed"), BailReason = r.OptStr("bailReason"), Flags = ReceiptFlags.Read(r.Obj("flags")),
            };
            // Each element's reader goes to ReceiptCheckpoint.Read, which finishes that element,
            // and entries are kept in file order.
            foreach (var item in r.ObjArray("checkpoints", true))
            {
                rc.Checkpoints.Add(ReceiptCheckpoint.Read(item));
            }
            // OptObj returns null for a missing "evidence" key, and that null is kept as no
            // evidence.
            var e = r.OptObj("evidence");
            if (e != null) { rc.Evidence = ReceiptEvidence.Read(e); }
            // The outer reader is finished only after the flags, checkpoints and evidence have
            // been read.
            r.Finish();
            var problems = rc.Validate();
            if (problems.Count > 0) { throw ContractException.FromProblem(problems[0]); }
            return rc;
        }

        public Problems Validate()
        {
            var p = new Problems();
            Check.Id(p, "runId", RunId, ContractIds.IsRunId, "32 lower-case hex characters");
            // The round id is optional and is checked only when present, matching ToJson.
            if (!string.IsNullOrEmpty(RoundId)) { Check.Id(p, "roundId", RoundId, ContractIds.IsRoundId, "32 lower-case hex characters"); }
            Check.Id(p, "courseId", CourseId, ContractIds.IsCourseId, "course.NAME");
            Check.Range(p, "functionalLayoutVersion", FunctionalLayoutVersion, 1, 1000000, "");
            Check.Hex(p, "functionalLayoutHash", FunctionalLayoutHash, 16, 64);
            Check.Id(p, "challengeId", ChallengeId, ContractIds.IsChallengeId, "challenge.COURSE.NAME");
            // The ownership test runs only when both ids are well formed, so a malformed id yields
            // one problem instead of two.
            if (ContractIds.IsChallengeId(ChallengeId) && ContractIds.IsCourseId(CourseId)
                && !ContractIds.ChallengeBelongsTo(ChallengeId, CourseId))
            {
                p.Add("challengeId", "\"" + ChallengeId + "\" is not a challenge of " + CourseId);
            }
            Check.Range(p, "rulesVersion", RulesVersion, 1, 1000000, "");
            Check.Hex(p, "rulesHash", RulesHash, 16, 64);
            Check.Id(p, "buildId", BuildId, ContractIds.IsBuildId, "letters, digits and . - _ +, at most 40");
            // The upper bound is 86,400,000 ms, which is 24 hours.
            Check.Range(p, "elapsedMs", ElapsedMs, 0, 86400000, "ms");
            Check.Defined(p, "clock", Clock, Lists.Clocks);
            Check.Range(p, "bankedScore", BankedScore, 0, 100000000, "");
            Check.Range(p, "bestCombo", BestCombo, 0, 100000000, "");
            // The count is reported once, and the loop below still checks the first 64 entries.
            if (Checkpoints.Count > MaxCheckpoints) { p.Add("checkpoints", "at most " + MaxCheckpoints + " (it has " + Checkpoints.Count + ")"); }
            var lastAt = 0;
            for (var i = 0; i < Checkpoints.Count && i < MaxCheckpoints; i++)
            {
                var f = "checkpoints[" + i + "]";
                Check.Id(p, f + ".id", Checkpoints[i].Id, ContractIds.IsFeatureId, "KIND.NAME");
                // Math.Max keeps the upper bound from going below 0 when ElapsedMs is negative, a
                // value already flagged above.
                Check.Range(p, f + ".atMs", Checkpoints[i].AtMs, 0, Math.Max(0, ElapsedMs), "ms (not after the run's end)");
                // Equal times pass. Times of 100, 300 and 200 flag only the third entry, and
                // lastAt then drops to 200 for the next comparison.
                if (Checkpoints[i].AtMs < lastAt) { p.Add(f + ".atMs", "checkpoints are listed in the order they were reached"); }
                lastAt = Checkpoints[i].AtMs;
            }
            // A reason without a bail is refused, but a bail without a reason is allowed.
            if (!Bailed && !string.IsNullOrEmpty(BailReason)) { p.Add("bailReason", "is given but the run did not bail"); }
            if (!string.IsNullOrEmpty(BailReason)) { Check.Text(p, "bailReason", BailReason, 1, 40, true); }
            // Flags is public and can be set to null after construction, so its absence is
            // reported rather than dereferenced.
            if (Flags == null) { p.Add("flags", "is missing"); }
            if (Evidence != null)
            {
                Check.Id(p, "evidence.tape", Evidence.Tape, ContractIds.IsFileName, "a file name, no folder");
                // The tape must be a bare file name, and its hash is checked with 64 as the only
                // size given.
                Check.Hex(p, "evidence.sha256", Evidence.Sha256, 64);
            }
            return p;
        }
    }

    /// <summary>The result half of a receipt, as leaderboard sorting reads it (spec/05 section 4).</summary>
    public sealed class ReceiptResult
    {
        public int ElapsedMs;
        public int BankedScore;
        public int BestCombo;
        public bool Finished;

        public JsonValue ToJson()
        {
            return JsonValue.NewObject().Set("bankedScore", (long)BankedScore).Set("bestCombo", (long)BestCombo)
                .Set("elapsedMs", (long)ElapsedMs).Set("finished", Finished);
        }

        /// <summary>
        /// All four keys are required, and Finish runs on the reader that was passed in.
        /// </summary>
        public static ReceiptResult Read(FieldReader r)
        {
            var x = new ReceiptResult
            {
                BankedScore = r.Int("bankedScore"), BestCombo = r.Int("bestCombo"), ElapsedMs = r.Int("elapsedMs"), Finished = r.Bool("finished"),
            };
            r.Finish();
            return x;
        }

        /// <summary>
        /// Copies the four fields straight from the receipt without validating them.
        /// </summary>
        public static ReceiptResult Of(RunReceipt r)
        {
            return new ReceiptResult { ElapsedMs = r.ElapsedMs, BankedScore = r.BankedScore, BestCombo = r.BestCombo, Finished = r.Finished };
        }
    }
}
