using System;
using System.IO;
using System.Linq;
using UnityEngine;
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
            Assert.Contains("landing=Clean", File.ReadAllText(Path.Combine(dir, "events.log")));
        }

        [Fact]
        public void AScriptIsFollowedAndTuningIsSetOrRefused()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -autopilot script " + Script("now | log go\nz 30 | end") + " -noShots -autopilotOut " + dir
                + " -tuningSet Ride.mass=heavy,Ride.mass=80,Ride.nope=1,Nope.mass=1 -tuningPutBack");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[Tuning] -tuningSet [unreadable Ride.mass=heavy] Ride.mass 75 -> 80 [unknown Ride.nope=1] [unknown Nope.mass=1]; put back: mass=75", run.Output);
            var end = File.ReadLines(Path.Combine(dir, "events.log")).Single(l => l.Contains(" END "));
            Assert.InRange(float.Parse(end.Split("z=")[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[0]), 30f, 45f);
        }

        [Fact]
        public void LessonsCameraTraceAndFlatFilmAreWritten()
        {
            string dir = PlayerRun.TempDir();
            File.WriteAllText(Path.Combine(dir, "lessons.json"), "{ not json");   // a broken save is written again
            var run = PlayerRun.Start("-batchmode -autopilot script " + Script("z 15 | end") + " -noShots -autopilotOut " + dir
                + " -lessons on -lessonsSave " + Path.Combine(dir, "lessons.json") + " -camTrace " + Path.Combine(dir, "cam.csv")
                + " -flatFilm " + Path.Combine(dir, "film") + " -flatFilmSize 64x36");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("\"push\"", File.ReadAllText(Path.Combine(dir, "lessons.json")));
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
            // The ragdoll the installer put on the sampler's rider fell, and its probe wrote the fall.
            Assert.StartsWith("bail 1 OutOfBounds", File.ReadAllText(Path.Combine(dir, "bails", "bails.txt")));
            Assert.True(File.ReadLines(Path.Combine(dir, "bails", "bails.csv")).Count() > 10, run.Output);
        }

        [Fact]
        public void LandingsAreGradedByTheirAngleAndASidewaysOneBails()
        {
            // Two pops steered into a spin: a third of a quarter turn off lands sketchy, a quarter turn off bails.
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -autopilot script " + Script("z 10 | hold pop\nwait 0.4 | release pop, steer 1\nairyaw 14 | steer 0\n"
                + "state Grounded | log\nwait 1.5 | hold pop\nwait 0.4 | release pop, steer 1\nairyaw 40 | steer 0") + " -noShots -autopilotOut " + dir);
            var airs = File.ReadLines(Path.Combine(dir, "events.log")).Where(l => l.Contains("AIR_END")).ToArray();
            Assert.True(airs.Length == 2 && airs[0].Contains("landing=Sketchy") && airs[1].Contains("landing=Bail"), run.Output);
            Assert.Contains("BAIL SidewaysLanding", File.ReadAllText(Path.Combine(dir, "events.log")));
        }

        [Fact]
        public void AirsScoreWhenTheyLandAndAComboIsBankedOrLost()
        {
            var t = new TrickTuning();
            var c = new TrickComposer(t, new ComboScorer(t));
            c.ResetRun(1);
            // A grabbed 345 counts as a 360 Indy (200 spin + 174 grab + 100 for the grab through the spin).
            var air = new AirResult { segmentId = 1, netYaw = 345f, grabId = 0, grabTime = 0.74f, grabSpinTime = 0.6f, flightTime = 1.08f };
            c.OnAirEnded(air);
            Assert.Equal(("360 Indy", false), (c.ProvisionalLabel, c.Scorer.Active));
            c.OnLandingCommitted(LandingQuality.Clean);
            // Grab and spin: x2 over the trick and the clean landing.
            Assert.Equal((524, 2, 1048), (c.Scorer.PendingBase, c.Scorer.Multiplier, c.Scorer.PendingTotal));
            // The same trick again in the combo is worth half, and a sketchy landing earns no bonus.
            air.segmentId = 2;
            c.OnAirEnded(air);
            c.OnLandingCommitted(LandingQuality.Sketchy);
            Assert.Equal(761, c.Scorer.PendingBase);
            c.OnPushed();
            Assert.Equal((1522, false), (c.Scorer.Banked, c.Scorer.Active));
            // Held under grabMinHold it is no grab: a plain 180 (170 is within 20 of it), then lost to a bail.
            c.OnAirEnded(new AirResult { segmentId = 3, netYaw = 170f, grabId = 0, grabTime = 0.1f, flightTime = 1f });
            c.OnLandingCommitted(LandingQuality.Clean);
            Assert.Equal(("180", 150), (c.Scorer.Labels[0], c.Scorer.PendingTotal));
            c.OnBailed();
            Assert.Equal((1522, false), (c.Scorer.Banked, c.Scorer.Active));
            // A bailed landing scores nothing.
            c.OnAirEnded(air with { segmentId = 4, landing = LandingQuality.Bail });
            Assert.Equal("", c.ProvisionalLabel);
        }

        [Fact]
        public void SlidesScoreTheirOutSpinSpotAndLink()
        {
            var t = new TrickTuning();
            var c = new TrickComposer(t, new ComboScorer(t));
            c.ResetRun(1);
            // A boardslide ended at the rail's end waits for the landing; 250 off an across line is a 270 Out.
            c.OnRailEnded(new RailSlide { index = 1, kind = SlideKind.Boardslide, duration = 1f, spot = "ledge", exit = RailExit.End });
            c.OnAirEnded(new AirResult { segmentId = 1, netYaw = 250f, grabId = -1, from = TakeoffFrom.Rail, startYaw = 90f });
            Assert.Equal("Boardslide 270 Out · Ledge", c.ProvisionalLabel);
            c.OnLandingCommitted(LandingQuality.Clean);
            // 100 + 100 a second + 25 across + 3 x 50 a quarter + 50 the new spot + 50 clean, x2 with the spin.
            Assert.Equal((475, 2), (c.Scorer.PendingBase, c.Scorer.Multiplier));
            // Hopped off a slide taken from a rail: scored at once, linked, the spot no longer new; too short a slide scores nothing.
            c.OnRailEnded(new RailSlide { index = 2, kind = SlideKind.FiftyFifty, duration = 0.5f, spot = "ledge", exit = RailExit.Hop, from = TakeoffFrom.Rail });
            c.OnRailEnded(new RailSlide { index = 3, kind = SlideKind.NosePress, duration = 0.1f, exit = RailExit.Hop });
            c.OnLandingCommitted(LandingQuality.Sketchy);
            Assert.Equal(675, c.Scorer.PendingBase);
            // A slide whose rail ends in a bail is dropped.
            c.OnRailEnded(new RailSlide { index = 4, kind = SlideKind.Tailslide, duration = 1f, exit = RailExit.Bail });
            c.OnAirEnded(new AirResult { segmentId = 2, grabId = -1 });
            Assert.Equal("", c.ProvisionalLabel);
        }

        [Fact]
        public void ARailIsCapturedOnlyInItsWindowAndRiddenToItsEnd()
        {
            var go = new GameObject("Rail rider");
            go.AddComponent<Rigidbody>();
            var motor = go.AddComponent<RailMotor>();
            motor.tuning = ScriptableObject.CreateInstance<RideTuning>();
            var line = new GrindLine(1, "ledge", GrindSurface.Metal, null, new[] { new Vector3(0f, 0.5f, 10f), new Vector3(0f, 0.5f, 14f), new Vector3(0f, 0.5f, 20f) });
            motor.SetLines(new[] { line }, null);
            Vector3 from = new Vector3(0f, 0.6f, 15f), to = new Vector3(0f, 0.6f, 16f), v = new Vector3(0f, 0f, 8f);
            // Refused: no rail intent, too slow, rising, across the line, the line too far above the path.
            Assert.False(motor.TryCapture(from, to, v, false, out _));
            Assert.False(motor.TryCapture(from, to, v / 4f, true, out _));
            Assert.False(motor.TryCapture(from, to, v + Vector3.up * 2f, true, out _));
            Assert.False(motor.TryCapture(from, to, new Vector3(6f, 0f, 6f), true, out _));
            Assert.False(motor.TryCapture(from - Vector3.up * 0.4f, to - Vector3.up * 0.4f, v, true, out _));
            // Caught on the second piece, 5 m along the line, heading up it.
            Assert.True(motor.TryCapture(from, to, v, true, out var cap));
            Assert.Equal((1, 5f, 1f, 8f), (cap.piece, cap.s, cap.dirSign, cap.speed));
            go.transform.position = from;
            motor.Begin(cap);
            Assert.Equal(RailTickResult.ExitPop, motor.Tick(0.02f, true));
            int ticks = 1;
            while (motor.Tick(0.02f, false) == RailTickResult.Continue) ticks++;
            Assert.InRange(ticks, 30, 33);
            Assert.Equal(8f, motor.Release().z, 1f);
            // The line just left can't be caught again at once.
            Assert.False(motor.TryCapture(from, to, v, true, out _));
        }
    }
}
