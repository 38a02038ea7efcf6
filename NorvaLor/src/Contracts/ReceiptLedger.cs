using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    /// <summary>The texts a ledger answers with when it refuses a receipt.</summary>
    public static class ReceiptReasons
    {
        public const string RunIdReused = "the run id was already used with a different receipt";

        public static string Invalid(string problem)
        {
            return "invalid receipt: " + problem;
        }

        public static string Flagged(IEnumerable<string> flags)
        {
            return "not for a board: the run is marked " + string.Join(", ", flags);
        }
    }

    /// <summary>
    /// The board's memory of runs and their quarantines.
    /// </summary>
    public sealed class ReceiptLedger
    {
        private sealed class Entry
        {
            public string Hash;
            public ReceiptAnswer Answer;
            public RunReceipt Receipt;
        }

        private readonly Dictionary<string, Entry> byRun = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly List<RunReceipt> accepted = new List<RunReceipt>();
        private readonly string[] blocking;

        public ReceiptLedger() : this(ReceiptFlags.BoardBlocking)
        {
        }

        public ReceiptLedger(IEnumerable<string> blockingFlags)
        {
            // The flags are copied, so later changes to the caller's collection do not change what
            // the board blocks.
            blocking = new List<string>(blockingFlags).ToArray();
            foreach (string f in blocking)
            {
                new ReceiptFlags().Get(f); // the board must block on a flag that exists
            }
        }

        /// <summary>
        /// Counts up every accepted receipt. Zero before any run has qualified.
        /// </summary>
        public int BoardRevision { get; private set; }

        /// <summary>Accepted receipts, in the order they were accepted.</summary>
        public IReadOnlyList<RunReceipt> Accepted
        {
            get { return accepted; }
        }

        /// <summary>
        /// Accepts a receipt that arrived as JSON.
        /// </summary>
        public ReceiptAnswer Submit(JsonValue json)
        {
            RunReceipt r;
            try
            {
                r = RunReceipt.FromJson(json);
            }
            catch (ContractException e)
            {
                // Malformed JSON is answered with a rejection rather than thrown, and nothing is
                // remembered for it.
                return Rejected(ReceiptReasons.Invalid(e.Message));
            }

            return Submit(r);
        }

        /// <summary>
        /// Accepts a receipt. On the board when it qualifies; recorded, and quarantined, when
        /// it does not; rejected — and forgotten — when it is malformed.
        ///
        /// Idempotent per run id: sending the same receipt twice answers the first thing the
        /// service said and counts nothing up again. Sending the same run id with *different*
        /// content is its own answer, and the board keeps what it first accepted.
        /// </summary>
        public ReceiptAnswer Submit(RunReceipt r)
        {
            if (r == null)
            {
                return Rejected(ReceiptReasons.Invalid("no receipt"));
            }

            // A receipt that does not even validate is rejected and *not* remembered: it
            // never asked to take a run id with it, and not to count up anything.
            Problems problems = r.Validate();
            if (problems.Count > 0)
            {
                // Only the first problem is reported.
                return Rejected(ReceiptReasons.Invalid(problems[0]));
            }

            string hash = r.ContentHash();

            Entry seen;
            if (byRun.TryGetValue(r.RunId, out seen))
            {
                // A different hash stores nothing, so the original entry stays: the original
                // content sent again still gets its first answer.
                if (!string.Equals(seen.Hash, hash, StringComparison.Ordinal))
                {
                    // A finisher who re-signs a different result under an old run id must not
                    // be able to move anyone on the board.
                    return Rejected(ReceiptReasons.RunIdReused);
                }

                // An accepted run comes back as Duplicate, with the receipt id and board revision
                // from the first time. A quarantined run comes back with its rejection again.
                ReceiptAnswer again = seen.Answer.Copy();
                if (again.Status == ReceiptStatus.Accepted)
                {
                    again.Status = ReceiptStatus.Duplicate;
                }

                return again;
            }

            // A quarantined run still takes its run id. Resending the same content gets the
            // quarantine answer; different content gets RunIdReused.
            List<string> flags = r.Flags.Set(blocking);
            if (flags.Count > 0)
            {
                ReceiptAnswer q = Rejected(ReceiptReasons.Flagged(flags));
                byRun[r.RunId] = new Entry { Hash = hash, Answer = q, Receipt = r };
                return q.Copy();
            }

            // Incremented first, so the first accepted receipt reports revision 1. Quarantines and
            // rejections never count it up.
            BoardRevision++;
            // The receipt id is the first 32 characters of the content hash, so the same content
            // always yields the same receipt id.
            ReceiptAnswer answer = new ReceiptAnswer
            {
                ReceiptId = hash.Substring(0, 32),
                Status = ReceiptStatus.Accepted,
                Result = ReceiptResult.Of(r),
                BoardRevision = BoardRevision
            };
            byRun[r.RunId] = new Entry { Hash = hash, Answer = answer, Receipt = r };
            accepted.Add(r);
            return answer.Copy();
        }

        private static ReceiptAnswer Rejected(string reason)
        {
            // Reasons are cut to 200 characters.
            return new ReceiptAnswer
            {
                Status = ReceiptStatus.Rejected,
                Reason = reason.Length > 200 ? reason.Substring(0, 200) : reason
            };
        }
    }
}
