/*
 * Carries the answer to a submitted receipt and moves it between objects and strict JSON. FromJson
 * checks the version, reads the shape ToJson writes, refuses unknown members, and then throws on
 * the first problem Validate finds, so every parsed answer meets the per-status rules.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    public sealed class ReceiptAnswer
    {
        public const int SchemaVersion = 1;

        public ReceiptStatus Status;
        public string ReceiptId = "";
        public string Reason = "";

        // Everything needed to apply a grant without heuristics.
        public List<string> RewardGrantIds = new List<string>();
        public int BoardRevision;
        public int ProgressRevision;
        public ReceiptResult Result;

        /// <summary>
        /// The grant list and the result are rebuilt rather than shared, so editing the copy's list
        /// or result leaves this answer untouched; only the four result fields named here are
        /// carried over.
        /// </summary>
        public ReceiptAnswer Copy() =>
            new ReceiptAnswer
            {
                ReceiptId = ReceiptId,
                Status = Status,
                Reason = Reason,
                Result = Result == null ? null : new ReceiptResult
                {
                    ElapsedMs = Result.ElapsedMs,
                    BankedScore = Result.BankedScore,
                    BestCombo = Result.BestCombo,
                    Finished = Result.Finished
                },
                RewardGrantIds = new List<string>(RewardGrantIds),
                BoardRevision = BoardRevision,
                ProgressRevision = ProgressRevision
            };

        public JsonValue ToJson()
        {
            // Sorting a copy leaves the caller's list order alone while making the written array,
            // and so Canonical, the same for any order of the same ids.
            var rewards = new List<string>(RewardGrantIds);
            rewards.Sort(string.CompareOrdinal);
            var ids = JsonValue.NewArray();
            foreach (var id in rewards)
                ids.Add(JsonValue.FromString(id));
            var value = JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion)
                .Set("status", Lists.Statuses.Text(Status))
                .Set("rewardGrantIds", ids)
                .Set("boardRevision", BoardRevision)
                .Set("progressRevision", ProgressRevision);
            // An empty id or reason is left out rather than written as ""; FromJson reads it back
            // with OptStr as "", so the round trip matches.
            if (!string.IsNullOrEmpty(ReceiptId)) value.Set("receiptId", ReceiptId);
            if (!string.IsNullOrEmpty(Reason)) value.Set("reason", Reason);
            if (Result != null) value.Set("result", Result.ToJson());
            return value;
        }

        public string Canonical() => JsonWriter.Canonical(ToJson());

        public static ReceiptAnswer Parse(string text)
        {
            return FromJson(JsonParser.Parse(text));
        }

        public static ReceiptAnswer FromJson(JsonValue v)
        {
            var r = new FieldReader(v);
            // The version is checked before any other field, so a file of another schema version
            // fails on that alone rather than on whatever field changed.
            r.Version("schemaVersion", SchemaVersion);
            var answer = new ReceiptAnswer
            {
                ReceiptId = r.OptStr("receiptId"),
                Status = r.Enum("status", Lists.Statuses),
                Reason = r.OptStr("reason"),
                RewardGrantIds = r.StrArray("rewardGrantIds"),
                BoardRevision = r.Int("boardRevision"),
                ProgressRevision = r.Int("progressRevision")
            };
            var result = r.OptObj("result");
            if (result != null) answer.Result = ReceiptResult.Read(result);
            // Finish has to follow every read, including the optional result; a member read
            // nowhere above is reported as an unknown field.
            r.Finish();
            // A malformed answer is reported as a typed protocol error rather
            // than a hang, so throw out of here.
            var problems = answer.Validate();
            // Only the first problem becomes the exception; call Validate directly to see them
            // all.
            if (problems.Count > 0) throw ContractException.FromProblem(problems[0]);
            return answer;
        }

        public Problems Validate()
        {
            var p = new Problems();
            Check.Defined(p, "status", Status, Lists.Statuses);
            if (!string.IsNullOrEmpty(ReceiptId))
                Check.Id(p, "receiptId", ReceiptId, ContractIds.IsReceiptId, "32 lower-case hex characters");
            if (!string.IsNullOrEmpty(Reason)) Check.Text(p, "reason", Reason, 1, 200);
            Check.Range(p, "boardRevision", BoardRevision, 0, 1000000000L);
            Check.Range(p, "progressRevision", ProgressRevision, 0, 1000000000L);
            // Past 1024 ids the list is reported once as too many and only the first 1024 are
            // checked one by one, while the duplicate check still walks the whole list.
            if (RewardGrantIds.Count > 1024) p.Add("rewardGrantIds", "too many");
            for (var i = 0; i < RewardGrantIds.Count && i < 1024; i++)
                Check.Id(p, "rewardGrantIds[" + i + "]", RewardGrantIds[i],
                    ContractIds.IsGrantId, "32 lower-case hex characters");
            Check.Distinct(p, "rewardGrantIds", RewardGrantIds);

            switch (Status)
            {
                case ReceiptStatus.Accepted:
                case ReceiptStatus.Duplicate:
                    // Full outcome: id plus normalised result.
                    if (string.IsNullOrEmpty(ReceiptId))
                        p.Add("receiptId", Lists.Statuses.Text(Status) + " needs the receipt id");
                    if (Result == null)
                        p.Add("result", Lists.Statuses.Text(Status) + " needs the normalised result");
                    break;
                // Rejected needs a reason and refuses any result or reward grant.
                case ReceiptStatus.Rejected:
                    if (string.IsNullOrEmpty(Reason)) p.Add("reason", "rejected needs a reason");
                    if (Result != null) p.Add("result", "rejected has no result");
                    if (RewardGrantIds.Count > 0) p.Add("rewardGrantIds", "rejected has no rewards");
                    break;
                // A pending review needs an id and a reason but leaves result and rewards open.
                case ReceiptStatus.PendingReview:
                    if (string.IsNullOrEmpty(ReceiptId))
                        p.Add("receiptId", "pendingReview needs the receipt id");
                    if (string.IsNullOrEmpty(Reason)) p.Add("reason", "pendingReview needs a reason");
                    break;
            }
            return p;
        }
    }
}
