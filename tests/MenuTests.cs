using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NorvaLor.Career;
using NorvaLor.Menu;
using Xunit;

namespace NorvaLor.Tests
{
    public class MenuTests
    {
        [Fact]
        public void CareerLogsAreCheckedAgainstTheBook()
        {
            string dir = PlayerRun.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "run1"));
            File.WriteAllLines(Path.Combine(dir, "run1", "events.log"), new[] {
                "10.0 z=30 v=8 RAIL_START id=1 slide=Boardslide spot=barrier", "10.5 z=31 v=8 TRICK Boardslide +300 family=Rail",
                "11.0 z=32 v=8 BANKED 300", "12.0 z=40 v=8 END finish" });
            var run = PlayerRun.Start("-batchmode -careerLogs " + dir);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Equal("run1: spot.barrier.1", File.ReadLines(Path.Combine(dir, "career.txt")).First());
            Assert.Equal(2, PlayerRun.Start("-batchmode -careerLogs " + Path.Combine(dir, "none")).ExitCode);
        }

        [Fact]
        public void ASponsorFileIsCheckedBesideItself()
        {
            string path = Path.Combine(PlayerRun.TempDir(), "sponsors.json");
            File.WriteAllText(path, "{\"version\":2,\"sponsors\":[]}");
            var run = PlayerRun.Start("-batchmode -sponsorsFile " + path);
            Assert.True(run.ExitCode == 0, run.Output);
            var said = File.ReadAllLines(path + ".check.txt");
            Assert.Equal(new[] { "0 sponsors read, 0 spot contracts", "version 2, expected 1" }, said.Take(2));
        }

        [Fact]
        public void OnlyASoloRunsChallengesTickWhileEveryKindPaysXpIntoTheSave()
        {
            foreach (var kind in new[] { RunKind.Solo, RunKind.Local })
            {
                var save = new MenuSave();
                var r = CareerRun.Apply(CareerBook.Gough, save, new RunSummary { kind = kind, met = new[] { "spot.barrier.1" }, landed = 3,
                    bankedPoints = 2000, countedPoints = 2000 }, new DateTime(2026, 12, 1, 12, 0, 0));
                Assert.Equal(kind == RunKind.Solo, CareerProgress.HasTick(save, "spot.barrier.1"));
                Assert.True(r.Xp.Total > 0 && save.xp == r.Xp.Total && save.seasonXp == r.Xp.Total && save.dailyIds.Length == 3);
            }
        }

        [Theory]
        [InlineData("-menuShots", "shots.txt")]
        [InlineData("-menuStoryboard", "sent.txt")]
        [InlineData("-stationStills", "station-stills.txt")]
        public void TheStillsPassesWriteTheirFilesAndQuit(string flag, string file)
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode " + flag + " " + dir + " -stillSize 64x36", 240);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.True(File.Exists(Path.Combine(dir, "stills.csv")) && File.ReadAllText(Path.Combine(dir, file)).Length > 0, run.Output);
        }

        static string Plan(string dir, params string[] steps)
        {
            string path = Path.Combine(dir, "plan.txt");
            File.WriteAllLines(path, steps);
            return path;
        }

        [Fact]
        public void ATourQuitsZeroOnAPassOneOnAFailAndTwoWhenItCannotStart()
        {
            string dir = PlayerRun.TempDir();
            var pass = PlayerRun.Start("-batchmode -menuKeys " + Plan(dir, "0.5 press downArrow", "0.8 expect focus 1") + " " + dir);
            Assert.True(pass.ExitCode == 0, pass.Output);
            Assert.EndsWith("RESULT PASS 1 passed, 0 failed\n", File.ReadAllText(Path.Combine(dir, "result.txt")));
            Assert.Equal(1, PlayerRun.Start("-batchmode -menuKeys " + Plan(dir, "0.5 expect route Rider") + " " + dir).ExitCode);
            var run = PlayerRun.Start("-batchmode -menuKeys no-such-plan.txt");
            Assert.Equal(2, run.ExitCode);
            Assert.EndsWith("RESULT FAIL\n", File.ReadAllText(Path.Combine(run.DataPath, "menukeys", "result.txt")));
        }

        [Fact]
        public void WithoutBatchModeTheMenuHoldsTheRunAndRideKeepsTheRiderForTheNextStart()
        {
            string dir = PlayerRun.TempDir(), save = " -menuSave " + Path.Combine(dir, "rider.json");
            var first = PlayerRun.Start("-menuKeys " + Plan(dir, "0.3 press x", "0.4 wait frontFocus Multiplayer 10", "0.5 expect held",
                "0.7 press upArrow", "0.9 press enter", "1.3 press downArrow", "1.4 press downArrow", "1.5 press enter", "1.7 expect sound false",
                "1.8 press escape", "2.0 wait frontFocus Settings 5", "2.3 press upArrow", "2.5 press enter", "2.9 press enter",
                "4.0 type ZED", "4.3 press enter", "4.5 press e", "4.8 press enter", "5.0 press downArrow",
                "5.2 press enter", "5.4 press escape", "5.6 press escape", "6.0 wait frontFocus Rider 5", "6.3 press downArrow",
                "6.5 press downArrow", "6.7 press downArrow", "7.0 press enter", "7.5 expect held false") + " " + dir + save, dataPath: dir);
            Assert.True(first.ExitCode == 0, first.Output);
            var second = PlayerRun.Start("-batchmode -menuKeys " + Plan(dir, "0.5 expect name ZED", "0.5 expect sound false",
                "0.5 expect worn goggles.smoke,jacket.moss-ink,board.static,headphones.none") + " " + dir + save, dataPath: dir);
            Assert.True(second.ExitCode == 0, second.Output);
        }

        [Fact]
        public void TheSignInScreenOffersItsChoicesRideIsRefusedWhileTheGateHoldsAndTheFrontPageAsksForNews()
        {
            string dir = PlayerRun.TempDir(), cert = Path.Combine(dir, "cert.pem");
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "GameServer",
                "bin", "Debug", "net10.0", "NorvaLorServer.dll") + "\" --port 0 --cert " + cert) { RedirectStandardOutput = true };
            using var server = Process.Start(info);
            try
            {
                string url = server.StandardOutput.ReadLine().Substring("listening ".Length);
                Environment.SetEnvironmentVariable("SSL_CERT_FILE", cert);
                var run = PlayerRun.Start("-services on -servicesUrl " + url + " -signIn required -signInScreen ask -menuKeys " + Plan(dir,
                    "0.3 press x", "0.4 wait signIn Ask 10", "0.8 press g", "1.0 expect signIn Unity", "1.1 press escape", "1.3 press enter",
                    "1.5 expect signIn Browser", "1.6 press escape", "1.8 press escape", "2.0 wait frontFocus Multiplayer 10",
                    "2.3 press downArrow", "2.5 press enter", "3.0 expect held", "5.0 expect route Main") + " " + dir);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("[Services] play held until sign-in", run.Output);
                Assert.Contains("[FrontNews] the news line from the service", run.Output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SSL_CERT_FILE", null);
                server.Kill();
            }
        }
    }
}
