using System;
using System.Collections.Generic;
using System.Linq;
using NorvaLor.Contracts;

namespace NorvaLor.Services
{
    /// <summary>
    /// The rules the service applies, all in one place. Fields on purpose: a test can swap a
    /// list for one it built itself.
    ///
    ///  * **Challenges** are listed per course, each with the layout versions it runs on.
    ///  * **RulesHashes** maps each rules version the service still scores by to the hash a
    ///    receipt must quote for it.
    ///  * **Builds** are the builds accepted, or null for any build.
    ///  * **Rewards** are the rewards this service grants.
    ///  * **BlockingFlags** are the flags with which a run banks nothing and earns nothing.
    ///  * **Season** is the season the board keys carry.
    ///  * **Campaign** is the campaign this host carries, or null when it carries none.
    /// </summary>
    public sealed class ServiceRules
    {
        /// <summary>
        /// The one course the defaults know. Challenges, Courses and the default rewards all name
        /// it, so a host with other courses must replace all three.
        /// </summary>
        public const string Street = "course.gough";
        public const string StreetChallenge = "challenge.gough.open";

        /// <summary>
        /// Each entry pairs a course with one challenge and the functional layout versions it runs
        /// on. Unknown matches on course, then challenge, then layout.
        /// </summary>
        public List<KnownChallenge> Challenges = new List<KnownChallenge>
        {
            new KnownChallenge(Street, StreetChallenge, new[] { 1 }),
        };

        public Dictionary<int, string> RulesHashes = new Dictionary<int, string>
        {
            { ContractVersions.Find("rules").Version, ContractVersions.Find("rules").Hash },
        };

        /// <summary>
        /// Null accepts every build. A list accepts only build ids it holds exactly, compared by
        /// List.Contains.
        /// </summary>
        public List<string> Builds;

        /// <summary>
        /// The season is part of every board key, so a new season ranks on fresh, empty boards
        /// instead of reranking old ones.
        /// </summary>
        public int Season = 1;

        public List<RewardRule> Rewards;

        public string[] BlockingFlags = ReceiptFlags.BoardBlocking;

        /// The campaign this host administers, in the shape the client reads at
        /// GET /v1/campaigns/current: null for hosts that carry none. A host that sets a
        /// campaign enforces its day cap from the same snapshot.
        public CampaignSnapshot Campaign;

        /// The courses this service recognises. A receipt naming any other course is not
        /// ours to rank.
        public List<string> Courses = new List<string> { Street };

        public ServiceRules()
        {
            var ds = ContractVersions.Find("rules");
            // Built from the contract's current "rules" entry. Until a caller swaps the
            // dictionary, only that one rules version is scored.
            RulesHashes = new Dictionary<int, string> { { ds.Version, ds.Hash } };
            Rewards = RewardRule.Defaults(Street);
        }
    }

    /// <summary>
    /// State only, no transport. The handler and the tests both drive this.
    /// </summary>
    public sealed class ServiceCore
    {
        private readonly ServiceRules rules;
        private readonly ReceiptLedger receipts;
        private readonly GrantLedger grants = new GrantLedger();
        /// <summary>
        /// Run id to who sent it and the answer given. A retried post is answered from here, and a
        /// run id never moves to another player.
        /// </summary>
        private readonly Dictionary<string, Stored> byRun = new Dictionary<string, Stored>(StringComparer.Ordinal);
        private readonly Dictionary<string, Player> players = new Dictionary<string, Player>(StringComparer.Ordinal);
        /// <summary>
        /// Board key, then player id, then that player's single best row.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, BoardRow>> boards =
            new Dictionary<string, Dictionary<string, BoardRow>>(StringComparer.Ordinal);
        /// The campaign's contribution counter, or null when this host carries no campaign.
        private readonly CampaignCounter counter;
        /// <summary>
        /// Counts contributions the campaign counter accepted. It is added to the configured
        /// revision when the campaign is served.
        /// </summary>
        private int campaignRevision;

        public ServiceCore(ServiceRules rules = null)
        {
            this.rules = rules ?? new ServiceRules();
            receipts = new ReceiptLedger(this.rules.BlockingFlags);
            if (this.rules.Campaign != null)
            {
                // A campaign that fails its own validation stops construction on its first
                // problem, so a host never serves a campaign that breaks its contract.
                var problems = this.rules.Campaign.Validate();
                if (problems.Count > 0)
                    throw ContractException.FromProblem(problems[0]);
                counter = new CampaignCounter(this.rules.Campaign.CapPerPlayerPerDay);
            }
        }

        public int BoardRevision { get { return receipts.BoardRevision; } }
        public IReadOnlyList<RewardGrant> Grants { get { return grants.All; } }
        public IReadOnlyList<RunReceipt> Accepted { get { return receipts.Accepted; } }

        public string BoardKey(RunReceipt r)
        {
            // Runs that differ in course, layout, challenge, rules version or season rank on
            // separate boards.
            return ContractIds.LeaderboardKey(r.CourseId, r.FunctionalLayoutVersion, r.ChallengeId, r.RulesVersion, rules.Season);
        }

        /// Returns why this service does not hold the receipt's course (wrong layout, wrong
        /// rules, unknown build), or null when it does.
        public string Unknown(RunReceipt r)
        {
            // Separates "no such course" from "known course, no such challenge" in the reason sent
            // back.
            bool courseKnown = false;
            foreach (var c in rules.Challenges)
            {
                if (!string.Equals(c.CourseId, r.CourseId, StringComparison.Ordinal))
                    continue;
                courseKnown = true;
                // A course can list several challenges. A non-matching entry is passed over, not
                // refused.
                if (!string.Equals(c.ChallengeId, r.ChallengeId, StringComparison.Ordinal))
                    continue;
                // The checks run in a fixed order (layout, rules version, rules hash, build), and
                // the first that fails names the reason.
                if (Array.IndexOf(c.LayoutVersions, r.FunctionalLayoutVersion) < 0)
                    return ServiceReasons.Unknown("layout version " + r.FunctionalLayoutVersion + " of " + r.CourseId);
                string rh;
                if (!rules.RulesHashes.TryGetValue(r.RulesVersion, out rh))
                    return ServiceReasons.Unknown("rules version " + r.RulesVersion);
                if (!string.Equals(rh, r.RulesHash, StringComparison.Ordinal))
                    return ServiceReasons.Unknown("rules hash " + r.RulesHash + " for rules version " + r.RulesVersion);
                if (rules.Builds != null && !rules.Builds.Contains(r.BuildId))
                    return ServiceReasons.Unknown("build " + r.BuildId);
                return null;
            }
            // Reached only when no entry matched both the course and the challenge.
            return ServiceReasons.Unknown(courseKnown ? "challenge " + r.ChallengeId : "course " + r.CourseId);
        }

        /// Accepts a receipt as JSON. A body that does not parse as a receipt still goes to
        /// the ledger, which owns its rejection; one that parses goes on to the overload below.
        public ReceiptAnswer Submit(string playerId, JsonValue json, long serviceTimeMs, out bool changed)
        {
            RunReceipt parsed;
            try { parsed = RunReceipt.FromJson(json); }
            catch (ContractException)
            {
                // An unparsed body never touches boards, grants or progress, so nothing changed.
                changed = false;
                return receipts.Submit(json);
            }
            return Submit(playerId, parsed, serviceTimeMs, out changed);
        }

        /// Accepted-or-duplicate means `changed` is true; rejections leave everything.
        public ReceiptAnswer Submit(string playerId, RunReceipt r, long serviceTimeMs, out bool changed)
        {
            changed = false;
            if (!ContractIds.IsPlayerId(playerId))
                throw new ContractException("playerId", "is not a well-formed player id (the sign-in's, never the game's)");
            // Zero or a negative time throws. This time stamps grants and campaign counts.
            if (serviceTimeMs < 1)
                throw new ContractException("serviceTimeMs", "must be 1 or more");

            // A receipt the contract itself rejects never reaches a session: a direct caller
            // gets the ledger's answer.
            if (r == null || r.Validate().Count > 0)
                return receipts.Submit(r);

            Stored seen;
            // A replay is recognised by run id before any rules check. A rules change between the
            // first post and the retry therefore cannot turn an accepted run into a refusal.
            if (byRun.TryGetValue(r.RunId, out seen))
            {
                // A run id arriving from a second player is refused without consulting the ledger,
                // and the first player's stored answer stays as it was.
                if (!string.Equals(seen.PlayerId, playerId, StringComparison.Ordinal))
                    return Refused("the run id was already used with a different receipt");
                // The ledger decides first whether this is a true duplicate.
                var retried = receipts.Submit(r);
                // The ledger's answer is returned as is unless it confirms a true duplicate.
                if (retried.Status != ReceiptStatus.Duplicate)
                    return retried;
                // The player who sent it (the same runId, a retried post): the
                // answer again, never a second grant.
                var again = seen.Answer.Copy();
                // The stored answer is copied so the replay carries the same receipt id, grant ids
                // and progress revision without altering what is kept.
                again.Status = ReceiptStatus.Duplicate;
                return again;
            }

            // A receipt for a course, layout, rules version or build this service does not
            // hold is rejected before it is judged. A flagged receipt skips this check: it is
            // held instead, never granted, never boarded.
            bool flagged = Flagged(r);
            // Flagged runs skip the Unknown check. They still go to the ledger, but earn no
            // rewards and get no board key.
            if (!flagged)
            {
                string why = Unknown(r);
                if (why != null)
                    return Refused(why);
            }

            // What this run is due, decided here because only the service holds the player's
            // history: each reward once per (player, rule, version) ever.
            var due = new List<RewardRule>();
            string boardKey = null;
            if (!flagged)
            {
                // Rewards due are picked before the ledger answers, but granted only if it
                // accepts. HasGrant makes each (player, rule, version) pay once ever.
                foreach (var rule in rules.Rewards)
                    if (rule.Earned(r) && !HasGrant(playerId, rule.RuleId, rule.RuleVersion))
                        due.Add(rule);
                // Only a finished run gets a board key. An unfinished accepted run can still earn
                // rewards, but never ranks and never counts toward the campaign.
                if (r.Finished)
                    boardKey = BoardKey(r);
            }

            var answer = receipts.Submit(r);
            // From here `changed` is true whatever the ledger answers, including its own
            // rejection.
            changed = true;
            if (answer.Status == ReceiptStatus.Accepted)
            {
                var player = PlayerOf(playerId);
                foreach (var rule in due)
                {
                    GrantResult grant = grants.Grant(playerId, rule.RuleId, rule.RuleVersion,
                        new GrantSource(GrantSourceKind.Receipt, answer.ReceiptId), rule.ItemId, serviceTimeMs, "service");
                    // Created is false when the grant ledger already held this key. No item is
                    // added and no grant id is listed.
                    if (grant.Created)
                    {
                        answer.RewardGrantIds.Add(grant.Grant.GrantId);
                        player.Items.Add(grant.Grant.ItemId);
                    }
                }
                if (boardKey != null)
                {
                    OnBoard(boardKey, playerId, r, answer.ReceiptId);
                    // A boarded run counts toward the campaign; an accepted count moves its revision.
                    if (counter != null && counter.Count(playerId, r.RunId, serviceTimeMs) == CountResult.Counted)
                        campaignRevision++;
                }
                // The progress revision moves once per accepted receipt, even one with no grant
                // and no board row.
                player.Revision++;
                answer.ProgressRevision = player.Revision;
            }

            // Every answer that reached the ledger is remembered, rejections included. Refused
            // answers return earlier and are never stored, so their run id can be posted again.
            byRun[r.RunId] = new Stored { PlayerId = playerId, Answer = answer.Copy() };
            return answer;
        }

        /// Grants an explicit reward (master-copy sale, admin credit): the same idempotency key
        /// as a receipt grant, so one key never yields two items.
        public bool Grant(string playerId, string ruleId, int ruleVersion, GrantSource source,
            string itemId, long serviceTimeMs, string issuedBy, out RewardGrant grant)
        {
            GrantResult result = grants.Grant(playerId, ruleId, ruleVersion, source, itemId, serviceTimeMs, issuedBy);
            grant = result.Grant;
            // An existing key leaves the player untouched: no item and no revision bump.
            if (!result.Created)
                return false;
            var player = PlayerOf(playerId);
            player.Items.Add(result.Grant.ItemId);
            player.Revision++;
            return true;
        }

        /// The provider set is account state: it changes only at link and unlink. A change
        /// moves the progress revision.
        public void SetProviders(string playerId, IEnumerable<string> providers)
        {
            var player = PlayerOf(playerId);
            // Null means no providers. Sorting ordinally makes the comparison ignore the order the
            // providers were given in.
            var list = new List<string>(providers ?? new string[0]);
            list.Sort(string.CompareOrdinal);
            // An unchanged set leaves the revision alone. The player record is still created by
            // PlayerOf above.
            if (string.Join("\n", list) == string.Join("\n", player.Providers))
                return;
            player.Providers = list;
            player.Revision++;
        }

        public PlayerProgress Progress(string playerId)
        {
            if (!ContractIds.IsPlayerId(playerId))
                throw new ContractException("playerId", "is not a well-formed player id");
            Player player;
            // An unknown player reads as revision 0 with no items and no providers, and no record
            // is created.
            players.TryGetValue(playerId, out player);
            var list = new PlayerProgress
            {
                PlayerId = playerId,
                Revision = player != null ? player.Revision : 0,
                // The courses this service recognises, so the game asks for these.
                CourseIds = new List<string>(rules.Courses),
            };
            if (player != null)
            {
                list.OwnedItemIds.AddRange(player.Items);
                list.LinkedProviders.AddRange(player.Providers);
            }
            return list;
        }

        public BoardView Board(string key, int count)
        {
            string course;
            int layout, rules;
            int season;
            string challenge;
            if (!ContractIds.TryParseLeaderboardKey(key, out course, out layout, out challenge, out rules, out season))
                throw new ContractException("leaderboardKey", "\"" + key + "\" is not a board key");
            var view = new BoardView { Key = key, Revision = BoardRevision };
            Dictionary<string, BoardRow> board;
            // A well-formed key with no runs yet gives an empty view that still carries the
            // current board revision.
            if (!boards.TryGetValue(key, out board))
                return view;
            // Ranks are recomputed on every read from the stored best rows.
            var rows = new List<BoardRow>(board.Values);
            rows.Sort(Order);
            // A count of zero or less gives no rows. For example, count 3 over 5 rows gives ranks
            // 1 to 3.
            for (int i = 0; i < rows.Count && i < Math.Max(0, count); i++)
            {
                // New rows are built so a caller cannot alter the stored board.
                view.Rows.Add(new BoardRow
                {
                    Rank = i + 1,
                    PlayerId = rows[i].PlayerId,
                    BankedScore = rows[i].BankedScore,
                    ElapsedMs = rows[i].ElapsedMs,
                    ReceiptId = rows[i].ReceiptId,
                });
            }
            return view;
        }

        /// GET /v1/campaigns/current: the campaign with this process's counts. Null on a
        /// host that carries none.
        public CampaignSnapshot Campaign(long serviceTimeMs)
        {
            if (rules.Campaign == null)
                return null;
            // A copy: the served document is never the live configured object.
            var snap = CampaignSnapshot.FromJson(rules.Campaign.ToJson());
            snap.AcceptedContributions = counter.AcceptedContributions;
            snap.UniqueContributors = counter.UniqueContributors;
            // The revision advances with the contributions themselves, not with board
            // traffic.
            snap.Revision = rules.Campaign.Revision + campaignRevision;
            // Clamped to at least 1.
            snap.ServiceTimeMs = Math.Max(1, serviceTimeMs);
            // Only Open is promoted, once accepted contributions reach the target. Every other
            // phase is served as configured.
            if (snap.Phase == CampaignPhase.Open && snap.AcceptedContributions >= snap.Target)
                snap.Phase = CampaignPhase.TargetReached;
            return snap;
        }

        /// Banked score first (more points is better), then the faster run (a smaller elapsed);
        /// an exact tie both ways is settled by the runner's id, deterministically.
        private static int Order(BoardRow a, BoardRow b)
        {
            // The arguments are reversed so a higher banked score sorts first.
            int c = b.BankedScore.CompareTo(a.BankedScore);
            if (c != 0) return c;
            c = a.ElapsedMs.CompareTo(b.ElapsedMs);
            // For example, two 900-point runs at 61000 ms and 59500 ms: the 59500 ms run ranks
            // first. Only an equal time falls back to the ordinal player id.
            if (c == 0) c = string.CompareOrdinal(a.PlayerId, b.PlayerId);
            return c;
        }

        private void OnBoard(string key, string playerId, RunReceipt r, string receiptId)
        {
            Dictionary<string, BoardRow> board;
            if (!boards.TryGetValue(key, out board))
                boards[key] = board = new Dictionary<string, BoardRow>(StringComparer.Ordinal);
            var row = new BoardRow { PlayerId = playerId, BankedScore = r.BankedScore, ElapsedMs = r.ElapsedMs, ReceiptId = receiptId };
            // One row a player, and theirs is their BEST row: a later run displaces it only by
            // strictly outranking it, never by tying it.
            BoardRow old;
            // `< 0` means strictly better. An equal run keeps the earlier row and its receipt id.
            if (!board.TryGetValue(playerId, out old) || Order(row, old) < 0)
                board[playerId] = row;
        }

        private bool HasGrant(string playerId, string ruleId, int ruleVersion)
        {
            // A linear scan over every grant ever made.
            foreach (var g in grants.All)
                if (g.PlayerId == playerId && g.RuleId == ruleId && g.RuleVersion == ruleVersion)
                    return true;
            return false;
        }

        private Player PlayerOf(string playerId)
        {
            // Rejects a malformed id before a record is created.
            if (!ContractIds.IsPlayerId(playerId))
                throw new ContractException("playerId", "is not a well-formed player id");
            Player p;
            if (!players.TryGetValue(playerId, out p))
                players[playerId] = p = new Player();
            return p;
        }

        private bool Flagged(RunReceipt r)
        {
            // A receipt with no flags is never flagged.
            if (r.Flags == null)
                return false;
            foreach (var flag in rules.BlockingFlags)
                if (r.Flags.Get(flag))
                    return true;
            return false;
        }

        private static ReceiptAnswer Refused(string reason)
        {
            // A refusal carries no receipt id and no grants.
            return new ReceiptAnswer { Status = ReceiptStatus.Rejected, Reason = reason };
        }

        private sealed class Stored
        {
            public string PlayerId;
            public ReceiptAnswer Answer;
        }

        private sealed class Player
        {
            public int Revision;
            /// <summary>
            /// Ordinal and sorted: a repeated item id collapses, and Progress lists items in a
            /// stable order.
            /// </summary>
            public readonly SortedSet<string> Items = new SortedSet<string>(StringComparer.Ordinal);
            public List<string> Providers = new List<string>();
        }
    }
}
