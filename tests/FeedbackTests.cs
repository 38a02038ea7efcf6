// The feedback and look jobs, each started as the README starts the Player.
using System;
using System.IO;
using Xunit;

namespace NorvaLor.Tests
{
    public class FeedbackTests
    {
        [Fact]
        public void FeedbackLabWritesItsFilesAndQuitsAsItsGatesSay()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start($"-batchmode -feedbackLab -labOut \"{dir}\" -labOnly kicker,land_flat_4ms", 600);
            string metrics = File.ReadAllText(Path.Combine(dir, "metrics.json"));
            Assert.True(File.Exists(Path.Combine(dir, "kicker.wav")) && File.Exists(Path.Combine(dir, "land_flat_4ms.levels.csv")), run.Output);
            Assert.Contains("| Sound | Clean signal", File.ReadAllText(Path.Combine(dir, "report.md")));
            bool failed = !metrics.Contains("\"fail\": 0,") || !metrics.Contains("\"notMeasured\": 0}");
            Assert.Equal(failed ? 2 : 0, run.ExitCode);
        }

        [Fact]
        public void MusicLapsRunTracedAndQuitWithTheRideSoundOff()
        {
            string trace = Path.Combine(PlayerRun.TempDir(), "music.csv");
            var run = PlayerRun.Start($"-batchmode -musicLaps 1 -musicTrace \"{trace}\" -audio off", 300);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("-audio off: no ride sound", run.Output);
            Assert.Contains("[MusicLaps] done", run.Output);
            var rows = File.ReadAllLines(trace);
            Assert.Contains(rows, r => r.Contains(",Riding,"));
            Assert.Contains(rows, r => r.Contains(",Paused,"));
        }

        [Fact]
        public void LookPassesSwitchFromTheCommandLineAndTheMoodIsRead()
        {
            var run = PlayerRun.Start($"-batchmode -feedbackLab -labOnly none -labOut \"{PlayerRun.TempDir()}\" -lookPass lens,film -look bluehour", 600);
            Assert.Contains("[LookPass] on: lens,film", run.Output);
            Assert.Contains("look.bluehour.json: look read", run.Output);
        }

        [Fact]
        public void CarLinesDumpWritesJson()
        {
            string path = Path.Combine(PlayerRun.TempDir(), "cars.json");
            PlayerRun.Start($"-batchmode -feedbackLab -labOnly none -labOut \"{PlayerRun.TempDir()}\" -carLinesDump \"{path}\"", 600);
            Assert.StartsWith("{\"cars\": [", File.ReadAllText(path));
        }
    }
}
