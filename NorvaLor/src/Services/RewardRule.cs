using System;
using System.Collections.Generic;
using NorvaLor.Contracts;

namespace NorvaLor.Services
{
    /// <summary>
    /// A reward the service grants for a run: the item, once per player and rule version, for a
    /// run on its course that banks at least MinBankedScore.
    /// </summary>
    public sealed class RewardRule
    {
        public string RuleId = "";
        public int RuleVersion = 1;
        public string ItemId = "";
        public string CourseId = "";
        public int MinBankedScore;

        /// <summary>The game's own bank-10000 unlock (GearUnlocks.BankTarget pays board.ice), granted on the course.</summary>
        public static List<RewardRule> Defaults(string course)
        {
            return new List<RewardRule>
            {
                new RewardRule { RuleId = "rule.bank-10000", ItemId = "board.ice", CourseId = course, MinBankedScore = NorvaLor.Menu.GearUnlocks.BankTarget },
            };
        }

        public bool Earned(RunReceipt r)
        {
            return r != null && r.BankedScore >= MinBankedScore
                && string.Equals(r.CourseId, CourseId, StringComparison.Ordinal);
        }
    }
}
