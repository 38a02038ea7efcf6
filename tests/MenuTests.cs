/*
 * Each test here either starts the player as its own process through PlayerRun.Start and checks
 * its exit code, its console output and the files it writes into a fresh temp folder, or calls the
 * career rules (CareerRun.Apply, MenuSave, CareerSponsors) directly in this process with a fixed
 * date. The exit codes asserted here are 0 for a pass, 1 for a failed check and 2 when a pass
 * can't start: a missing folder, a bad sponsor file, a plan line it can't read, or a missing plan.
 * Menu tours read a plan file of timed lines ("0.5 press enter", "1.0 expect held false") that
 * Plan writes beside the run.
 */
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
            // A rail start at spot=barrier with id=1, its trick, its bank and a finish make up one
            // run, so career.txt should name the challenge the run met as spot.barrier.1.
            File.WriteAllLines(Path.Combine(dir, "run1", "events.log"), new[] {
                "10.0 z=30 v=8 RAIL_START id=1 slide=Boardslide spot=barrier", "10.5 z=31 v=8 TRICK Boardslide +300 family=Rail",
                "11.0 z=32 v=8 BANKED 300", "12.0 z=40 v=8 END finish" });
            var run = PlayerRun.Start("-batchmode -careerLogs " + dir);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Equal("run1: spot.barrier.1", File.ReadLines(Path.Combine(dir, "career.txt")).First());
            // The folder named here is never created, so the pass has no logs to read and must
            // exit 2 rather than 0.
            Assert.Equal(2, PlayerRun.Start("-batchmode -careerLogs " + Path.Combine(dir, "none")).ExitCode);
        }

        [Fact]
        public void ASponsorFileIsCheckedBesideItself()
        {
            string path = Path.Combine(PlayerRun.TempDir(), "sponsors.json");
            // Version 2 with no sponsors still parses, so the run exits 0 and the check file
            // beside the input reports the count and the version mismatch on its first two lines.
            File.WriteAllText(path, "{\"version\":2,\"sponsors\":[]}");
            var run = PlayerRun.Start("-batchmode -sponsorsFile " + path);
            Assert.True(run.ExitCode == 0, run.Output);
            var said = File.ReadAllLines(path + ".check.txt");
            Assert.Equal(new[] { "0 sponsors read, 0 spot contracts", "version 2, expected 1" }, said.Take(2));
            File.WriteAllText(path, "not json");
            // Input that isn't JSON is a pass that can't start: exit 2 with the parse error
            // logged.
            run = PlayerRun.Start("-batchmode -sponsorsFile " + path, 60);
            Assert.True(run.ExitCode == 2 && run.Output.Contains("[Career] sponsors: JSON parse error"), run.Output);
        }

        [Fact]
        public void OnlyASoloRunsChallengesTickWhileEveryKindPaysXpIntoTheSave()
        {
            foreach (var kind in new[] { RunKind.Solo, RunKind.Local })
            {
                var save = new MenuSave();
                var r = CareerRun.Apply(CareerBook.Gough, save, new RunSummary { kind = kind, met = new[] { "spot.barrier.1" }, landed = 3,
                    bankedPoints = 2000, countedPoints = 2000 }, new DateTime(2026, 12, 1, 12, 0, 0));
                // The spot challenge ticks only for a solo run, while XP goes into both xp and
                // seasonXp and three dailies are drawn whatever the kind.
                Assert.Equal(kind == RunKind.Solo, CareerProgress.HasTick(save, "spot.barrier.1"));
                Assert.True(r.Xp.Total > 0 && save.xp == r.Xp.Total && save.seasonXp == r.Xp.Total && save.dailyIds.Length == 3);
            }
        }

        [Fact]
        public void AFinishedRunFromTheMenuPaysItsCareerIntoTheSave()
        {
            string dir = PlayerRun.TempDir();
            // In batch mode the menu doesn't hold the run: after enter at 0.5 the ride is still
            // not held at 45 s, by when it has finished and paid its career into dir/rider.json.
            var run = PlayerRun.Start("-batchmode -menuKeys " + Plan(dir, "0.5 press enter", "1.0 expect held false", "45 expect held false") + " " + dir, 240);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[Career] Solo run 1: +", run.Output);
            var save = MenuSave.ReadFile(Path.Combine(dir, "rider.json"), out _);
            Assert.True(save.xp > 0 && save.dailyIds.Length == 3 && save.weeklyIds.Length == 5, File.ReadAllText(Path.Combine(dir, "rider.json")));
        }

        [Fact]
        public void RoundOnePaysNoXpADaysFirstRunDoublesAndEachLevelDropComesOnce()
        {
            var save = new MenuSave();
            var run = new RunSummary { kind = RunKind.Solo, countedPoints = 20000 };
            var day = new DateTime(2026, 12, 1, 12, 0, 0);
            // With roundTwo false the run pays nothing, so save.xp afterwards holds only the two
            // paid runs below.
            Assert.Equal(0, CareerRun.Apply(CareerBook.Gough, save, run, day, roundTwo: false).Xp.Total);
            var first = CareerRun.Apply(CareerBook.Gough, save, run, day);
            var second = CareerRun.Apply(CareerBook.Gough, save, run, day.AddHours(1));
            // The first paid run that day counts as the day's first and doubles its subtotal; the
            // run an hour later does not, and both totals land in save.xp.
            Assert.True(first.Xp.firstOfDay && !second.Xp.firstOfDay && first.Xp.Total == 2 * first.Xp.Subtotal && save.xp == first.Xp.Total + second.Xp.Total);
            // The first run's earned list starts with one drop for each level it climbed through:
            // with LevelAfter 4 that is DropAt(2), DropAt(3), DropAt(4).
            Assert.Equal(Enumerable.Range(2, first.LevelAfter - 1).Select(CareerLevels.DropAt), first.Earned.Take(first.LevelAfter - 1));
            // The second run may climb further, but it earns none of what the first already gave.
            Assert.DoesNotContain(second.Earned, first.Earned.Contains);
        }

        [Fact]
        public void DailiesFinishOnceADayTillSixAndTheNextDayDrawsThemAgain()
        {
            var save = new MenuSave { dailyKey = "2026-12-01", dailyIds = new[] { "d.runs-3", "d.land-6", "d.bank-1500" }, dailyProgress = new[] { 2, 0, 0 } };
            var run = new RunSummary { kind = RunKind.Solo, landed = 6, bankedPoints = 1500, countedPoints = 1500 };
            var done = CareerRun.Apply(CareerBook.Gough, save, run, new DateTime(2026, 12, 1, 12, 0, 0));
            // Progress 2,0,0 plus one run that lands 6 and banks 1500 finishes all three dailies
            // at once, paying 900 XP for dailies.
            Assert.Equal((3, 900), (done.DailiesDone.Count, done.Xp.dailies));
            var early = CareerRun.Apply(CareerBook.Gough, save, run, new DateTime(2026, 12, 2, 5, 0, 0));
            // At 05:00 on the 2nd the run still counts toward the 1st's dailies: nothing new
            // finishes, it isn't the day's first run, and progress stays at the 3, 6 and 1500
            // reached above.
            Assert.True(early.DailiesDone.Count == 0 && !early.Xp.firstOfDay);
            Assert.Equal(new[] { 3, 6, 1500 }, save.dailyProgress);
            CareerRun.Apply(CareerBook.Gough, save, run, new DateTime(2026, 12, 2, 7, 0, 0));
            // By 07:00 the day has turned, so the save holds the dailies drawn for the key
            // 2026-12-02.
            Assert.Equal(CareerDailies.DrawDailies(CareerBook.Gough, "2026-12-02").ConvertAll(t => t.Id), save.dailyIds);
        }

        [Fact]
        public void ASponsorsRepClimbsItsStepsAndEachStepsGearDropsOnce()
        {
            // Each step holds the rep it needs and the gear it drops when reached.
            StepData Step(int rep, params string[] drop) => new StepData { rep = rep, drop = drop };
            var sponsors = new CareerSponsors(new SponsorFile { version = 1, sponsors = new[] { new SponsorData { id = "sponsor.test",
                steps = new[] { Step(0), Step(1, "board.a"), Step(2, "jacket.b"), Step(3), Step(4, "sticker.c") },
                contracts = new[] { new ContractData { id = "c.land", task = "LandInRun", target = 3 }, new ContractData { id = "c.spot", spot = "barrier" } } } } });
            var save = new MenuSave { sponsors = new[] { "sponsor.test" } };
            var run = new RunSummary { kind = RunKind.Solo, landed = 3, met = new[] { "c.spot" } };
            var day = new DateTime(2026, 12, 1, 12, 0, 0);
            // Landing 3 meets c.land's target of 3 and met holds c.spot, so both contracts pay one
            // rep each: rep 2 climbs from step 0 to step 2, dropping board.a and jacket.b.
            var first = CareerRun.Apply(CareerBook.Gough, save, run, day, sponsors: sponsors).Sponsors.Single();
            Assert.Equal((2, 0, 2, "board.a,jacket.b"), (first.Rep, first.StepBefore, first.StepAfter, string.Join(",", first.Dropped)));
            var second = CareerRun.Apply(CareerBook.Gough, save, run, day, sponsors: sponsors).Sponsors.Single();
            // The same run again takes rep to 4, passing step 3, which drops nothing, to step 4,
            // so only sticker.c drops and nothing from the first run drops twice.
            Assert.Equal((4, 4, "sticker.c"), (save.sponsorRep[0], second.StepAfter, string.Join(",", second.Dropped)));
        }

        [Fact]
        public void TheSaveMovesIntoItsFolderAndIsKeptThereWhileAnUnreadableOneReadsFresh()
        {
            string path = Path.Combine(PlayerRun.TempDir(), "rider.json");
            // Written with the folder layout off, so the save lies at the plain path.
            new MenuSave { riderName = "ZED" }.Write(path, out _);
            SaveLayout.On = true;
            try
            {
                // With the layout on, the save at the old path is still read.
                Assert.Equal("ZED", MenuSave.Read(path, out _).riderName);
                new MenuSave { riderName = "AMY" }.Write(path, out _);
                Assert.Equal("AMY", MenuSave.Read(path, out _).riderName);
                // AMY is read back while the old file still holds ZED, so writes under the layout
                // no longer go to the old path.
                Assert.Contains("ZED", File.ReadAllText(path));
            }
            finally { SaveLayout.On = false; }
            File.WriteAllText(path, "{ not a save");
            MenuSave.Read(path, out string why);
            // A save that can't be parsed gives a fresh save and a reason instead of throwing.
            Assert.Contains("was not read", why);
        }

        [Theory]
        [InlineData("-menuShots", "shots.txt")]
        [InlineData("-menuStoryboard", "sent.txt")]
        public void TheStillsPassesWriteTheirFilesAndQuit(string flag, string file)
        {
            string dir = PlayerRun.TempDir();
            // Stills are made at 64x36 to keep each pass short.
            var run = PlayerRun.Start("-batchmode " + flag + " " + dir + " -stillSize 64x36", 240);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.True(File.Exists(Path.Combine(dir, "stills.csv")) && File.ReadAllText(Path.Combine(dir, file)).Length > 0, run.Output);
        }

        [Fact]
        public void TheStationStillsFrameTheFrontAndTheShop()
        {
            // RESULT FAIL for want of art: the blank station has no board renderer or booth lamps to frame ("no box for").
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -stationStills " + dir + " -stillSize 64x36", 240);
            Assert.True(run.ExitCode == 0, run.Output);
            string said = File.ReadAllText(Path.Combine(dir, "station-stills.txt"));
            // Splitting on "front PASS" leaves one more piece than there are matches, so this
            // asserts eight front stills passed.
            Assert.Equal(8, said.Split("front PASS").Length - 1);
            Assert.Contains("SHOP: PASS place MainMenu, shop inside True, station inside False", said);
            Assert.Contains("the camera stood inside a solid of the station in 0 frames", said);
            // Skip(1) drops the header row, and the first column of each row is a file name, so 19
            // listed stills must exist on disk.
            Assert.Equal(19, File.ReadLines(Path.Combine(dir, "stills.csv")).Skip(1).Count(l => File.Exists(Path.Combine(dir, l.Split(',')[0]))));
        }

        static string Plan(string dir, params string[] steps)
        {
            // Each call overwrites the same plan.txt, so a test that runs several tours in one
            // folder must start each run before writing the next plan.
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
            // The menu is a Rive view on menu.riv, with every contract name and every write landing in its view model.
            Assert.Contains("StreamingAssets/Rive/menu.riv, artboard Menu 1600x900", pass.Output);
            Assert.Contains("[Menu] the menu's file has 181 of 181 of the contract's names;", pass.Output);
            Assert.DoesNotContain("the game's sets to it are dropped", pass.Output);
            // The focus moved but the route is not Rider, so an expect that fails ends the tour
            // with exit 1.
            Assert.Equal(1, PlayerRun.Start("-batchmode -menuKeys " + Plan(dir, "0.5 expect route Rider") + " " + dir).ExitCode);
            // A still's verb without its name can't start: the tour says so instead of stopping mid-plan.
            Assert.Equal(2, PlayerRun.Start("-batchmode -menuKeys " + Plan(dir, "0.5 soles") + " " + dir).ExitCode);
            Assert.Contains("\"soles\" needs words after it", File.ReadAllText(Path.Combine(dir, "result.txt")));
            // A plan file that doesn't exist can't start: exit 2, with RESULT FAIL written under
            // the run's data path since no folder was given.
            var run = PlayerRun.Start("-batchmode -menuKeys no-such-plan.txt");
            Assert.Equal(2, run.ExitCode);
            Assert.EndsWith("RESULT FAIL\n", File.ReadAllText(Path.Combine(run.DataPath, "menukeys", "result.txt")));
        }

        [Fact]
        public void WithoutBatchModeTheMenuHoldsTheRunAndRideKeepsTheRiderForTheNextStart()
        {
            string dir = PlayerRun.TempDir(), save = " -menuSave " + Path.Combine(dir, "rider.json");
            // No -batchmode here, so the menu holds the run until the plan's choices release it;
            // the menu save is given a fixed path so that the second run reads what this one
            // chose.
            var first = PlayerRun.Start("-menuKeys " + Plan(dir, "0.3 press x", "0.4 wait frontFocus Multiplayer 10", "0.5 expect held",
                "0.7 press upArrow", "0.9 press enter", "1.3 press downArrow", "1.4 press downArrow", "1.5 press enter", "1.7 expect sound false",
                "1.8 press escape", "2.0 wait frontFocus Settings 5", "2.3 press upArrow", "2.5 press enter", "2.9 press enter",
                "4.0 type ZED", "4.3 press enter", "4.5 press e", "4.8 press enter", "5.0 press downArrow",
                "5.2 press enter", "5.4 press escape", "5.6 press escape", "6.0 wait frontFocus Rider 5", "6.3 press downArrow",
                "6.5 press downArrow", "6.7 press downArrow", "7.0 press enter", "7.3 press x", "7.5 expect held false") + " " + dir + save, dataPath: dir);
            Assert.True(first.ExitCode == 0, first.Output);
            // A second start, in batch mode, reads the same save back: the typed name, sound off
            // and the worn gear survive.
            var second = PlayerRun.Start("-batchmode -menuKeys " + Plan(dir, "0.5 expect name ZED", "0.5 expect sound false",
                "0.5 expect worn goggles.smoke,jacket.moss-ink,board.static,headphones.none") + " " + dir + save, dataPath: dir);
            Assert.True(second.ExitCode == 0, second.Output);
        }

        [Fact]
        public void TheSignInScreenOffersItsChoicesRideIsRefusedWhileTheGateHoldsAndTheFrontPageAsksForNews()
        {
            string dir = PlayerRun.TempDir(), cert = Path.Combine(dir, "cert.pem");
            // The game server is started with port 0, so the port is picked when it starts and has
            // to be read from its first line of output.
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs", "GameServer",
                "bin", "Debug", "net10.0", "NorvaLorServer.dll") + "\" --port 0 --cert " + cert) { RedirectStandardOutput = true };
            using var server = Process.Start(info);
            try
            {
                // That first line is "listening " followed by the URL, cut here to the URL the
                // player is pointed at.
                string url = server.StandardOutput.ReadLine().Substring("listening ".Length);
                // Set before the player starts, and cleared in finally so that later tests in this
                // process don't see the server's certificate.
                Environment.SetEnvironmentVariable("SSL_CERT_FILE", cert);
                // Sign-in is required and asked for on screen, so ride is refused while the gate
                // holds: after the sign-in choices are backed out of, picking from the front page
                // leaves the run held and the route on Main.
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
                // The server is killed even when an assert fails, so that no server process
                // outlives the test.
                server.Kill();
            }
        }
    }
}
