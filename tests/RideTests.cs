using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NorvaLor.Tests
{
    public class RideTests
    {
        static string Script(string text)
        {
            string path = Path.Combine(PlayerRun.TempDir(), "script.txt");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void APlainRunIsRiddenToTheFinish()
        {
            // -noMenu rides one run and stays on its results, as the player does: it is stopped once the run ends.
            var run = PlayerRun.Start("-batchmode -noMenu", 120, until: "[Run] finished");
            Assert.Matches(@"\[Run\] finished key=[0-9a-f]{32} steps=\d+\.\.\d+ ticks=[1-9]\d*", run.Output);
        }

        [Fact]
        public void TheAutopilotRidesTheLineAndWritesItsFiles()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -autopilot -noShots -autopilotOut " + dir);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.True(File.ReadLines(Path.Combine(dir, "telemetry.csv")).Count() > 10, run.Output);
            Assert.True(File.ReadLines(Path.Combine(dir, "fixed.csv")).Count() > 100, run.Output);
            Assert.Contains("END mode=Results", File.ReadAllText(Path.Combine(dir, "events.log")));
        }

        [Fact]
        public void AScriptIsFollowedAndTuningIsSetOrRefused()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -autopilot script " + Script("z 30 | end") + " -noShots -autopilotOut " + dir
                + " -tuningSet Ride.mass=80,Ride.nope=1,Nope.mass=1");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[Tuning] -tuningSet Ride.mass 75 -> 80 [unknown Ride.nope=1] [unknown Nope.mass=1]", run.Output);
            var end = File.ReadLines(Path.Combine(dir, "events.log")).Single(l => l.Contains(" END "));
            Assert.InRange(float.Parse(end.Split("z=")[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]), 30f, 45f);
        }

        [Fact]
        public void LessonsCameraTraceAndFlatFilmAreWritten()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -autopilot script " + Script("z 15 | end") + " -noShots -autopilotOut " + dir
                + " -lessons on -lessonsSave " + Path.Combine(dir, "lessons.json") + " -camTrace " + Path.Combine(dir, "cam.csv")
                + " -flatFilm " + Path.Combine(dir, "film") + " -flatFilmSize 64x36");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("\"", File.ReadAllText(Path.Combine(dir, "lessons.json")));
            Assert.Equal("frame,x,y,z,qx,qy,qz,qw,fov", File.ReadLines(Path.Combine(dir, "cam.csv")).First());
            Assert.True(File.ReadLines(Path.Combine(dir, "cam.csv")).Count() > 100, run.Output);
            Assert.True(File.ReadLines(Path.Combine(dir, "film", "frames.csv")).Count() > 10, run.Output);
        }

        [Fact]
        public void RidingOffTheStreetBailsTheRun()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -autopilot script " + Script("now | lane 60") + " -noShots -autopilotOut " + dir
                + " -bailProbe " + Path.Combine(dir, "bails"));
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[Bails] ragdoll on, probe", run.Output);
            Assert.Contains("BAIL OutOfBounds", File.ReadAllText(Path.Combine(dir, "events.log")));
            Assert.Contains("END mode=Riding", File.ReadAllText(Path.Combine(dir, "events.log")));
            Assert.Contains("state=Bailed", File.ReadAllText(Path.Combine(dir, "events.log")));
        }
    }
}
