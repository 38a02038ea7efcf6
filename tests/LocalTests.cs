using System;
using System.IO;
using NorvaLor.Local;
using Xunit;

namespace NorvaLor.Tests
{
    public class LocalTests
    {
        // The split-screen round from the start: two pads, both riders bail, the round ends and is kept beside the save,
        // Return re-runs both and Escape leaves for the menu (the menu needs a run without -batchmode).
        [Fact]
        public void ARoundOnThisScreenEndsIsKeptRerunsAndLeaves()
        {
            string dir = PlayerRun.TempDir();   // a fresh save: Gough's opening never plays over a local round
            var run = PlayerRun.Start("-localResultKeys " + dir, 120, dir);
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("[Local] FACT started two full riders", run.Output);
            Assert.Equal("RESULT PASS two_pad_maps=True enter_restarts_both=True escape_returns=True hud_hidden=True",
                File.ReadAllText(Path.Combine(dir, "facts.txt")).Trim());
            string kept = File.ReadAllText(Path.Combine(run.DataPath, "local-round-gough.json"));
            Assert.Contains("\"winner\": 0", kept);
            Assert.Contains("PLAYER 2 BAILED", kept);
        }

        // The 007 ride proofs: two bots ride a split round to its results, one bot rides alone.
        [Fact]
        public void TheTwoAndSoloProofsRideToTheirResults()
        {
            foreach (var (flag, riders) in new[] { ("-localTwo", 2), ("-localSolo", 1) })
            {
                string dir = PlayerRun.TempDir();
                var run = PlayerRun.Start("-batchmode " + flag + " " + dir, 180);
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Contains("[Local] PASS proof complete", run.Output);
                Assert.Contains("FACT rig player=" + riders, run.Output);
                Assert.Equal(riders == 2, run.Output.Contains("[Local] FACT result "));
                Assert.True(File.Exists(Path.Combine(dir, "results.png")) && File.Exists(Path.Combine(dir, "cost.txt")), flag);
            }
        }

        // The shared pause: any pad or the keyboard pauses and resumes both riders, RE-RUN and MENU act for both,
        // and the solo ride comes back (the old main menu: -frontMenu off, whose first choice is RIDE).
        [Fact]
        public void TheSharedPauseHoldsBothRidersAndGivesTheSoloRideBack()
        {
            string dir = PlayerRun.TempDir();
            File.WriteAllText(Path.Combine(dir, "rider.json"), "{\"version\":3,\"introSeen\":[\"gough\"]}");   // Gough's opening seen: the solo ride starts at once
            var run = PlayerRun.Start("-localPauseProof " + dir + " -frontMenu off", 180, dir);
            Assert.True(run.ExitCode == 0, run.Output);
            string facts = File.ReadAllText(Path.Combine(dir, "facts.txt"));
            Assert.Contains("PASS pause-2 one shared panel fits", facts);
            Assert.Contains("PASS solo ride starts from menu", facts);
            Assert.EndsWith("RESULT PASS", facts.Trim());
        }

        // The experience proof: two bots ride a split round, the carve and the jump are filmed and both finish; with
        // -localBailCase both each rider is thrown off once and BAILED shows in that rider's own half on that frame.
        [Fact]
        public void TheExperienceProofFilmsTheRideAndEachBail()
        {
            foreach (var (flag, line) in new[] { ("", "carve=True jump=True bail=False immediate=True"), (" -localBailCase both", "bail=True immediate=True") })
            {
                string dir = PlayerRun.TempDir();
                var run = PlayerRun.Start("-batchmode -localExperience " + dir + flag, 180);
                Assert.True(run.ExitCode == 0, run.Output);
                string facts = File.ReadAllText(Path.Combine(dir, "facts.txt"));
                Assert.StartsWith("RESULT PASS", facts);
                Assert.Contains(line, facts);
            }
        }

        // The chosen-street proof takes TWIN PEAKS (the blank placeholder place) and then Gough through the menu, each to
        // its kept result and back to solo. The blank course has no rails, so it can't pass here.
        [Fact]
        public void TheStreetProofRidesEachChosenStreetThroughTheMenu()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-localStreetProof " + dir, 180);
            string facts = File.ReadAllText(Path.Combine(dir, "facts.txt"));
            Assert.Contains("[Place] riding TWIN PEAKS (filbert)", run.Output);
            foreach (string id in new[] { "filbert", "gough" })
            {
                Assert.Contains("PASS " + id + " is the actual chosen street", facts);
                Assert.Contains("PASS " + id + " street result kept", facts);
                Assert.Contains("PASS " + id + " menu restores solo and hides HUD", facts);
            }
            Assert.Equal(facts.TrimEnd().EndsWith("RESULT PASS") ? 0 : 1, run.ExitCode);
        }

        [Fact]
        public void AFinisherBeatsANonFinisherThenScoreThenTime()
        {
            Assert.Equal(2, LocalRules.Winner(false, 900, 30, true, 100, 60));
            Assert.Equal(0, LocalRules.Winner(false, 900, 30, false, 100, 60));
            Assert.Equal(1, LocalRules.Winner(true, 900, 60, true, 100, 30));
            Assert.Equal(2, LocalRules.Winner(true, 500, 61, true, 500, 60));
            Assert.Equal(0, LocalRules.Winner(true, 500, 61, true, 500, 61.015f));
        }

        [Fact]
        public void AtResultsABailOutranksAFinishAndNeitherIsTheTimeLimit()
        {
            Assert.Equal(LocalEnd.Bailed, LocalOutcome.Kind(RunMode.Results, RideState.Grounded, true, true));
            Assert.Equal(LocalEnd.Finished, LocalOutcome.Kind(RunMode.Results, RideState.Grounded, false, true));
            Assert.Equal(LocalEnd.TimedOut, LocalOutcome.Kind(RunMode.Results, RideState.Grounded, false, false));
            Assert.Equal(LocalEnd.Bailed, LocalOutcome.Kind(RunMode.Paused, RideState.Bailed, false, false));
            Assert.Equal("PLAYER 2 TIME LIMIT", new LocalOutcome(2, 0, 120, LocalEnd.TimedOut).Status);
        }

        [Fact]
        public void ARoundIsKeptPerStreetReplacedWholeAndNoStreetIdReachesAPath()
        {
            string save = Path.Combine(PlayerRun.TempDir(), "rider.json");
            var one = new LocalOutcome(1, 300, 40, LocalEnd.Finished);
            new LocalRoundReceipt("gough", "GOUGH ST.", 0, one, one).Write(save);
            new LocalRoundReceipt("gough", "GOUGH ST.", 1, one, new LocalOutcome(2, 0, 9, LocalEnd.Bailed)).Write(save);
            string kept = File.ReadAllText(Path.Combine(Path.GetDirectoryName(save), "local-round-gough.json"));
            Assert.Contains("\"winner\": 1", kept);
            Assert.Contains("PLAYER 2 BAILED", kept);
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(save)));
            foreach (string bad in new[] { "../gough", "Gough", "" })
                Assert.Throws<ArgumentException>(() => LocalRoundReceipt.PathFor(save, bad));
        }
    }
}
