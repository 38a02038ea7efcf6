using NorvaLor.Contracts;
using NorvaLor.Services;
using Xunit;

namespace NorvaLor.Tests
{
    public class ServicesTests
    {
        static RunReceipt Run(string runId, int score, int ms, bool batch = false) => new RunReceipt
        {
            RunId = runId.PadRight(32, '0'), CourseId = ServiceRules.Street, ChallengeId = ServiceRules.StreetChallenge,
            FunctionalLayoutHash = "00112233445566ff", RulesHash = ContractVersions.Find("rules").Hash, BuildId = "dev",
            ElapsedMs = ms, BankedScore = score, Finished = true, Flags = new ReceiptFlags { Batch = batch },
        };

        [Fact]
        public void ServiceRanksBestRowsAndGrantsRewardsOnce()
        {
            var core = new ServiceCore();
            bool changed;
            var a = core.Submit("ann", Run("a1", 12000, 60000), 5, out changed);
            Assert.Equal((ReceiptStatus.Accepted, 1), (a.Status, a.RewardGrantIds.Count));
            Assert.Empty(core.Submit("ann", Run("a2", 15000, 60000), 6, out changed).RewardGrantIds);
            core.Submit("bob", Run("b1", 15000, 59000), 7, out changed);
            core.Submit("cy", Run("c1", 900, 1000), 8, out changed);
            Assert.Equal(ReceiptStatus.Duplicate, core.Submit("ann", Run("a1", 12000, 60000), 9, out changed).Status);

            var rows = core.Board(core.BoardKey(Run("x", 0, 0)), 10).Rows;
            Assert.Equal(new[] { "bob", "ann", "cy" }, rows.ConvertAll(r => r.PlayerId));
            Assert.Equal((2, 15000, 60000), (rows[1].Rank, rows[1].BankedScore, rows[1].ElapsedMs));
            Assert.Single(core.Progress("ann").OwnedItemIds);
        }

        [Fact]
        public void ServiceRefusesWhatIsNotItsToRank()
        {
            var core = new ServiceCore();
            bool changed;
            var other = Run("d1", 100, 100);
            other.ChallengeId = "challenge.gough.other";
            Assert.Equal(ServiceReasons.Unknown("challenge challenge.gough.other"), core.Submit("ann", other, 5, out changed).Reason);
            Assert.Equal(ReceiptStatus.Rejected, core.Submit("ann", Run("e1", 20000, 100, batch: true), 5, out changed).Status);
            core.Submit("ann", Run("f1", 100, 100), 5, out changed);
            Assert.Equal(ReceiptStatus.Rejected, core.Submit("bob", Run("f1", 100, 100), 5, out changed).Status);
            Assert.Empty(core.Progress("ann").OwnedItemIds);
            Assert.Single(core.Board(core.BoardKey(Run("x", 0, 0)), 10).Rows);
        }
    }
}
