/*
 * Starts the Player for the Rive HUD's jobs through PlayerRun and checks what it printed and
 * wrote. The live HUD run and the storyboard never quit by themselves, so each is stopped once its
 * ready or done line appears. The proof run must exit 0, and its log is read line by line for its
 * bound value and its six refused failure cases.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NorvaLor.Tests
{
    public class RiveTests
    {
        [Fact]
        public void TheRiveHudIsDrivenByTheGameAndItsStoryboardWritesWhatItSent()
        {
            // Without until this run would wait out the timeout, since -noMenu stays on the
            // results once the run ends.
            var live = PlayerRun.Start("-batchmode -noMenu -hud", until: "[HUD] the Rive HUD is up");
            Assert.Contains("hud.riv, 71 of 71 of the contract's names in the file; the key boxes: none (the file draws its key words), driven by the game", live.Output);
            string dir = PlayerRun.TempDir();
            // This run's result is not kept; only the files it wrote under hudStoryboard are
            // checked.
            PlayerRun.Start("-batchmode -hudStoryboard -hudStoryboardShots 1 -stillSize 64x36 -autopilotOut " + dir, until: "[HUD] storyboard done");
            var sent = File.ReadAllLines(Path.Combine(dir, "hudStoryboard", "sent.txt"));
            Assert.Equal(new[] { "0.000 fire runBegan", "0.000 set hudOn true" }, sent.Take(2));
            Assert.True(File.Exists(Path.Combine(dir, "hudStoryboard", "t_1.0.png")));
        }

        [Fact]
        public void TheRiveProofLogsFromStartToEndAndReadsBackWhatItBound()
        {
            string dir = PlayerRun.TempDir();
            var run = PlayerRun.Start("-batchmode -riveProof " + dir, 300);
            Assert.True(run.ExitCode == 0, run.Output);
            var log = File.ReadAllLines(Path.Combine(dir, "riveproof.log"));
            Assert.StartsWith("START ", log[0]);
            // log[^1] is the last line, so an END there means the proof ran to its end and did not
            // stop partway.
            Assert.Equal("END", log[^1]);
            Assert.Contains("BIND number health=20 set, not yet ticked: picture unchanged True; Rive reads back 20", log);
            // The six failure cases run, each refused, the game going on.
            Assert.Equal(6, log.Count(l => l.StartsWith("FAIL ") && l.Contains(": loaded=False exception escaped=none ") && l.Contains(" game went on=True |")));
        }
    }
}
