using System;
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
    }
}
