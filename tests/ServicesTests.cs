using System;
using System.Diagnostics;
using System.IO;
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
        public void ASignedInRunIsHandedInAndAnswered_FixturesOrABadUrlStayOffline()
        {
            string dir = PlayerRun.TempDir(), cert = Path.Combine(dir, "cert.pem"), plan = Path.Combine(dir, "plan.txt");
            var server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "NorvaLorServer.dll")
                + "\" --port 0 --cert \"" + cert + "\"") { RedirectStandardOutput = true });
            try
            {
                string url = server.StandardOutput.ReadLine().Substring("listening ".Length);
                // The sign-in screen holds play until G (a Unity account) signs in; then RIDE, to the finish.
                File.WriteAllLines(plan, new[] { "0.5 wait signIn Ask 20", "1 press g", "1.5 wait signIn none 20", "2 press enter", "3 wait place Results 90", "4 end" });
                var run = PlayerRun.Start("-batchmode -menuKeys " + plan + " -services on -servicesUrl " + url + " -signIn required", certFile: cert);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("[Services] signed in with a Unity account", run.Output);
                Assert.Contains("[Services] a run handed in: Rejected", run.Output);   // the server's answer: a batch run is not ranked
            }
            finally { server.Kill(); }

            foreach (string n in new[] { "home", "week", "all", "friends", "feed" }) File.WriteAllText(Path.Combine(dir, n + ".json"), "{}");
            var off = PlayerRun.Start("-batchmode -noMenu -services on -servicesUrl http://127.0.0.1/ -boardsFake " + dir, until: "[Services] off");
            Assert.Contains("[Boards] made-up answers from " + dir, off.Output);
            Assert.Contains("[Services] off: -servicesUrl must be https://HOST with no trailing slash", off.Output);
        }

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
