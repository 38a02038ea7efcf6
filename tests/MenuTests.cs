using System;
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

        [Fact]
        public void ATourThatCannotStartSaysSoAndQuitsTwo()
        {
            var run = PlayerRun.Start("-batchmode -menuKeys no-such-plan.txt");
            Assert.Equal(2, run.ExitCode);
            Assert.EndsWith("RESULT FAIL\n", File.ReadAllText(Path.Combine(run.DataPath, "menukeys", "result.txt")));
        }
    }
}
