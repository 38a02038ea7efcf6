using System;
using System.IO;
using System.Linq;
using NorvaLor.Tapes;
using UnityEngine;
using Xunit;

namespace NorvaLor.Tests
{
    public class TapesTests
    {
        static Tape Sample()
        {
            var a = Tape.Frame(9, 0.25f, 0f, 0f, 0f);
            var b = Tape.Frame(0, -0f, 1f, 0.5f, -1f);
            var t = new Tape { build = "dev", made = "today", rider = "R", ticks = 5, score = 1200,
                spawnPosition = new Vector3(1, 2, 3), inputs = new[] { a, a, b, b, a } };
            t.story.Add(new TapeEvent { tick = 2, kind = "TRICK", points = 500, detail = "f 1 0", text = "X | Y" });
            t.checks.Add(new TapeCheck { tick = 0, position = new Vector3(-0f, 1.1f, 2), state = RideState.Bailed,
                hasTurn = true, heading = Vector3.forward, yawRate = 0.1f });
            return t;
        }

        [Fact]
        public void TapeReadsBackBitForBitFromRunLengthInputLines()
        {
            var t = Sample();
            string text = t.Write();
            Assert.StartsWith("NKTAPE 2\n", text);
            Assert.EndsWith("\nend\n", text);
            Assert.Contains("input 3\n0 9 ", text);

            var r = Tape.Parse(text);
            Assert.Equal(5, r.ticks);
            Assert.Equal(1200, r.score);
            for (int i = 0; i < 5; i++) Assert.True(Tape.SameFrame(t.inputs[i], r.inputs[i]), "tick " + i);
            Assert.Equal(int.MinValue, BitConverter.SingleToInt32Bits(r.inputs[2].steer));
            Assert.Equal(t.story[0], r.story[0]);
            Assert.True(t.checks[0].Same(r.checks[0]));
            Assert.Equal(RideState.Bailed, r.checks[0].state);
            Assert.Equal(text, r.Write());
        }

        [Theory]
        [InlineData("NKTAPE 2", "NKTAPE 3")]
        [InlineData("input 3\n0 9", "input 3\n1 9")]
        [InlineData("\nend\n", "\n")]
        public void TapeThatIsNotWhatWriteMakesIsRefused(string from, string to)
        {
            string text = Sample().Write();
            Assert.Throws<FormatException>(() => Tape.Parse(text.Replace(from, to)));
        }

        [Fact]
        public void RiddenRunIsTapedAndItsReplayIsCheckedBitForBit()
        {
            string dir = PlayerRun.TempDir();
            PlayerRun.Start("-batchmode -noMenu -autopilot -recordTapes " + dir);
            string tape = Assert.Single(Directory.GetFiles(dir, "tape_*_run1_*.tape"));
            var lines = File.ReadAllLines(tape);
            Assert.Equal("NKTAPE 2", lines[0]);
            Assert.Equal("end", lines[^1]);
            string Replay(string file, int code, string said)
            {
                Assert.Equal(code, PlayerRun.Start($"-batchmode -tape {file} -tapeOut {dir}").ExitCode);
                Assert.StartsWith(said, File.ReadAllText(Path.Combine(dir, "replay.txt")));
                return file;
            }
            Replay(tape, 0, "SAME");

            // The steer of the third input line turned hard right.
            int at = Array.FindIndex(lines, l => l.StartsWith("input ")) + 3;
            var f = lines[at].Split(' ');
            f[2] = f[2] == "1" ? "-1" : "1";
            lines[at] = string.Join(" ", f);
            File.WriteAllLines(Path.Combine(dir, "changed.tape"), lines);
            Replay(Path.Combine(dir, "changed.tape"), 1, "DIFFERS");

            File.WriteAllText(Path.Combine(dir, "junk.tape"), "not a tape");
            Replay(Path.Combine(dir, "junk.tape"), 2, "UNREADABLE");
        }
    }
}
