/*
 * Checks the online services from both ends. A real server process is started, and a player run
 * signs in, reads the home board and hands in a run against it. ServiceCore is driven directly to
 * pin its ranking, refusal, tie and reward rules. A scripted HttpMessageHandler feeds
 * ReceiptOutbox through HttpKeeperService so that failed sends can be replayed on a later flush,
 * and ServicesSwitch.Decide is checked against command lines. The Run helper builds every receipt,
 * so each case differs only in id, score, time and batch flag.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NorvaLor.Contracts;
using NorvaLor.Services;
using Xunit;

namespace NorvaLor.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// Builds a finished street receipt for the street challenge, padding the id with zeros to
        /// 32 characters: "a1" becomes a1 followed by thirty zeros. The "x" receipts are used only
        /// to get the board key.
        /// </summary>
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
            // Port 0 lets the system pick a free port; the real URL is read from the server's
            // first output line.
            var server = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "NorvaLorServer.dll")
                + "\" --port 0 --cert \"" + cert + "\"") { RedirectStandardOutput = true });
            try
            {
                // Blocks until the server prints its "listening " line, then keeps the rest of
                // that line as the base URL.
                string url = server.StandardOutput.ReadLine().Substring("listening ".Length);
                // Another player's run is on the board first.
                var seed = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
                seed.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "seed");
                // Another player's receipt is posted first, with certificate checks skipped, so
                // the board the player reads below has one row.
                Assert.Contains("\"accepted\"", seed.PostAsync(url + "/v1/receipts", new StringContent(Run("5e", 12000, 60000).Canonical())).Result.Content.ReadAsStringAsync().Result);
                // The sign-in screen holds play until G (a Unity account) signs in; the front page shows the home board; SESH rides to the finish.
                File.WriteAllLines(plan, new[] { "0.5 wait signIn Ask 20", "1 press g", "1.5 wait signIn none 20", "2 shot front", "2.5 press downArrow",
                    "3 press enter", "3.5 wait place Results 90", "4 end" });
                // The server's certificate file is handed to the player run. -signIn required
                // holds play until the plan's g press signs in.
                var run = PlayerRun.Start("-batchmode -frontMenu -stillSize 64x36 -menuKeys " + plan + " -services on -servicesUrl " + url + " -signIn required", certFile: cert);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("[Services] signed in with a Unity account", run.Output);
                // One row on top and none for this player: the seeded run shows, and this player
                // has not been boarded yet.
                Assert.True(run.Output.Contains("[Boards] the home board: 1 on top, you none"), run.Output);
                Assert.Contains("[Services] a run handed in: Rejected", run.Output);   // the server's answer: a batch run is not ranked
            }
            finally { server.Kill(); }

            // These empty board fixtures answer the boards under -boardsFake, while the plain http
            // URL turns services off.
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
            var a1 = Run("a1", 12000, 60000);
            a1.Finished = false;   // an unfinished accepted run still earns, but is not boarded
            // An unfinished accepted run earns one grant but no board row; ann's next run earns
            // nothing.
            var a = core.Submit("ann", a1, 5, out changed);
            Assert.Equal((ReceiptStatus.Accepted, 1), (a.Status, a.RewardGrantIds.Count));
            Assert.Empty(core.Submit("ann", Run("a2", 15000, 60000), 6, out changed).RewardGrantIds);
            core.Submit("bob", Run("b1", 15000, 59000), 7, out changed);
            core.Submit("cy", Run("c1", 900, 1000), 8, out changed);
            Assert.Equal(ReceiptStatus.Duplicate, core.Submit("ann", a1, 9, out changed).Status);

            // Bob's 15000 in 59000 beats ann's 15000 in 60000 on time. Ann's row is her finished
            // a2, and cy's 900 is last. The resent a1 was only a duplicate and adds no row.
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
            // A run id that ann has already handed in is refused when bob sends it.
            Assert.Equal(ReceiptStatus.Rejected, core.Submit("bob", Run("f1", 100, 100), 5, out changed).Status);
            Assert.Empty(core.Progress("ann").OwnedItemIds);
            Assert.Single(core.Board(core.BoardKey(Run("x", 0, 0)), 10).Rows);
        }
    
        [Fact]
        public void BoardTiesGoToTheFasterThenTheFirstPlayerIdAndAnEqualRunKeepsItsFirstRow()
        {
            var core = new ServiceCore();
            bool changed;
            core.Submit("cy", Run("c1", 900, 61000), 5, out changed);
            core.Submit("bob", Run("b1", 900, 59500), 5, out changed);
            // All three score 900. Cy is slowest at 61000, and bob and ann tie at 59500, so ann
            // goes above bob by player id.
            core.Submit("ann", Run("a1", 900, 59500), 5, out changed);
            string first = core.Board(core.BoardKey(Run("x", 0, 0)), 10).Rows.Find(r => r.PlayerId == "ann").ReceiptId;
            core.Submit("ann", Run("a2", 900, 59500), 6, out changed);
            var rows = core.Board(core.BoardKey(Run("x", 0, 0)), 2).Rows;
            Assert.Equal(new[] { "ann", "bob" }, rows.ConvertAll(r => r.PlayerId));
            // Ann's equal a2 leaves the row of a1 in place, so the receipt id read before is kept.
            // The limit of 2 drops cy.
            Assert.Equal(first, rows[0].ReceiptId);
        }

        /// <summary>
        /// Hands every request to Answer, so the test scripts each reply.
        /// </summary>
        sealed class Answering : HttpMessageHandler
        {
            public Func<HttpRequestMessage, Task<HttpResponseMessage>> Answer;
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage q, CancellationToken c) => Answer(q);
        }

        [Fact]
        public async Task TheOutboxKeepsWhatIsNotAnsweredAndSendsItInOrderOnTheNextFlush()
        {
            var core = new ServiceCore();
            int calls = 0;
            // Replies by call count. The first call throws as if the server were unreachable, the
            // second gets 503, and later calls get 200 with the core's answer to the posted
            // receipt. The fifth gets a body that is not JSON.
            var http = new HttpKeeperService("keeper", "https://127.0.0.1", () => Task.FromResult("t"), new HttpClient(new Answering
            {
                Answer = async q => ++calls == 1 ? throw new HttpRequestException("not reached")
                    : calls == 2 ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(calls == 5 ? "not json"
                        : core.Submit("ann", JsonParser.Parse(await q.Content.ReadAsStringAsync()), 5, out _).Canonical()) },
            }));
            var outbox = new ReceiptOutbox(http);
            var answered = new List<string>();
            outbox.Answered += (r, a) => answered.Add(r.RunId.Substring(0, 2) + " " + (a == null ? "unread" : a.Status.ToString()));
            outbox.Add(Run("a1", 12000, 60000));
            outbox.Add(Run("a1", 12000, 60000));
            outbox.Add(Run("a3", 100, 100));
            await outbox.Flush();
            await outbox.Flush();
            // Each failing flush made only one call: had the first flush tried all three receipts,
            // call three would already have been answered. So a flush stops at the first failure
            // and keeps the queue in order.
            Assert.Equal((3, 0), (outbox.Pending, answered.Count));
            await outbox.Flush();
            // Calls 3 to 5 send the queue in order. The second a1 is a duplicate, and a3 gets the
            // unreadable body: a null answer, yet it still leaves the queue.
            Assert.Equal(new[] { "a1 Accepted", "a1 Duplicate", "a3 unread" }, answered);
            Assert.Equal(0, outbox.Pending);
        }

        [Theory]
        [InlineData("-batchmode -services on", false, "-services on in a batch run or the editor needs its own -servicesUrl (the real service is never reached by an automatic run)")]
        [InlineData("-batchmode -services off -servicesUrl https://h/", false, "-servicesUrl must be https://HOST with no trailing slash")]
        [InlineData("-services On", false, "-services takes on or off")]
        [InlineData("-noMenu", false, "started with a switch (-noMenu): not a player's own start")]
        [InlineData("-batchmode -services on -servicesUrl https://h -signIn required", true, "-services on")]
        [InlineData("", true, "a player's own start")]
        public void TheSwitchDecidesWhereTheServicesAre(string line, bool on, string why)
        {
            // "Player" takes the program name's place at the front of the arguments.
            var args = ("Player " + line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var d = ServicesSwitch.Decide(args, line.Contains("-batchmode"), false);
            Assert.Equal((on, why), (d.On, d.Why));
            // Sign-in is required only when services are on for a player's own start or with
            // -signIn required.
            Assert.Equal(on && (line == "" || line.Contains("required")), d.SignInRequired);
        }
    }
}
