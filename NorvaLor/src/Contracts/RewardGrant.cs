using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// The authority's record of what it handed out, and the one place that decides whether a
    /// player already holds it.
    /// </summary>
    public sealed class GrantLedger
    {
        private readonly Dictionary<string, RewardGrant> byKey = new Dictionary<string, RewardGrant>(StringComparer.Ordinal);
        private readonly List<RewardGrant> all = new List<RewardGrant>();

        public IReadOnlyList<RewardGrant> All
        {
            get { return all; }
        }

        public int Count
        {
            get { return all.Count; }
        }

        /// <summary>
        /// Records a reward. A grant with the same unique key as one already held is not
        /// recorded again; the held grant is answered instead.
        /// </summary>
        public GrantResult Grant(string playerId, string ruleId, int ruleVersion, GrantSource source,
            string itemId, long serviceTimeMs, string issuedBy)
        {
            RewardGrant g = new RewardGrant
            {
                PlayerId = playerId,
                RuleId = ruleId,
                RuleVersion = ruleVersion,
                Source = source,
                ItemId = itemId,
                IssuedAtMs = serviceTimeMs,
                IssuedBy = issuedBy
            };
            // The id comes from the unique key and is set before Validate, so validation sees a
            // complete record.
            g.GrantId = RewardGrant.IdFor(g.UniqueKey());

            Problems p = g.Validate();
            if (p.Count > 0)
            {
                // Unlike receipts, a bad grant throws. Its first problem is split into field and
                // message.
                throw ContractException.FromProblem(p[0]);
            }

            RewardGrant held;
            // When a grant is already held, the new call's issue time and issuer are discarded;
            // the answer is the first grant as recorded.
            if (byKey.TryGetValue(g.UniqueKey(), out held))
            {
                return new GrantResult { Grant = held, Created = false };
            }

            byKey[g.UniqueKey()] = g;
            all.Add(g);
            return new GrantResult { Grant = g, Created = true };
        }

        public List<RewardGrant> OfPlayer(string playerId)
        {
            // Ordinal match, in the order the grants were issued.
            return all.FindAll(g => g.PlayerId == playerId);
        }
    }

    /// <summary>
    /// Counts qualifying results toward a campaign, at most a capped number per player and
    /// day, so the campaign's base does not grow on one spammed finisher.
    ///
    /// A run id is counted at most once.
    /// </summary>
    public sealed class CampaignCounter
    {
        private readonly int cap;
        private readonly HashSet<string> runs = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> perPlayerDay = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly HashSet<string> contributors = new HashSet<string>(StringComparer.Ordinal);

        public CampaignCounter(int capPerPlayerPerDay)
        {
            if (capPerPlayerPerDay < 1)
            {
                throw new ContractException("capPerPlayerPerDay", "must be 1 or more");
            }

            cap = capPerPlayerPerDay;
        }

        public int AcceptedContributions { get; private set; }

        public int UniqueContributors
        {
            get { return contributors.Count; }
        }

        public static long DayOf(long serviceTimeMs)
        {
            // 86,400,000 ms per day: 90,000,000 ms falls on day 1.
            return serviceTimeMs / (24L * 3600 * 1000);
        }

        public int CountedOn(string playerId, long day)
        {
            int n;
            return perPlayerDay.TryGetValue(playerId + "\n" + day, out n) ? n : 0;
        }

        public CountResult Count(string playerId, string runId, long serviceTimeMs)
        {
            if (!ContractIds.IsPlayerId(playerId))
            {
                throw new ContractException("playerId", "is not a well-formed player id");
            }

            if (!ContractIds.IsRunId(runId))
            {
                throw new ContractException("runId", "is not a well-formed run id");
            }

            // Integer division truncates toward zero, so without this check -1 ms would land on
            // day 0 along with the first real day.
            if (serviceTimeMs < 0)
            {
                throw new ContractException("serviceTimeMs", "must not be negative");
            }

            // The run is marked before the cap check, so a run refused for the cap stays counted
            // as seen and later gets AlreadyCounted, even on another day.
            if (!runs.Add(runId))
            {
                return CountResult.AlreadyCounted;
            }

            // A player id holds no '\n', so player and day cannot run together into another
            // player's key.
            string key = playerId + "\n" + DayOf(serviceTimeMs);
            int n;
            perPlayerDay.TryGetValue(key, out n);
            // With a cap of 3, the fourth run a player sends in one day is refused and the count
            // stays at 3.
            if (n >= cap)
            {
                return CountResult.CapReached;
            }

            perPlayerDay[key] = n + 1;
            AcceptedContributions++;
            contributors.Add(playerId);
            return CountResult.Counted;
        }
    }
}
