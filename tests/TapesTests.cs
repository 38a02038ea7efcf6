/*
 * Tests for recording, reading, replaying and filming ride tapes, mostly by launching the player
 * as a separate process through PlayerRun with command-line flags and then checking the exit code,
 * the output and the files it leaves behind. Tape and TapeShelf are also used directly, to check
 * round trips of the text form and how the shelf lists, trims and queues tapes. The filming tests
 * share one short recorded tape through ShortTape, so the player records it only once per test
 * run. Each test works in its own directory from PlayerRun.TempDir.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NorvaLor.Tapes;
using UnityEngine;
using Xunit;

namespace NorvaLor.Tests
{
    public class TapesTests
    {
        // One short run, taped once for the film's jobs: the autopilot's script ends it after a second.
        static readonly Lazy<string> ShortTape = new Lazy<string>(() =>
        {
            string dir = PlayerRun.TempDir(), script = Path.Combine(dir, "short.txt");
            File.WriteAllText(script, "wait 1 | end\n");
            PlayerRun.Start($"-batchmode -noMenu -autopilot script {script} -recordTapes {dir}");
            // Assert.Single fails if the run left no tape or more than one. Because Lazy caches
            // the exception its factory throws, every test that reads Value then fails the same
            // way.
            return Assert.Single(Directory.GetFiles(dir, "tape_*.tape"));
        });

        /// <summary>
        /// Builds a tape with cases that are easy to lose: a negative-zero float in frame b and in
        /// the check's position, repeated frames (a a b b a) that make three runs, and event text
        /// containing " | ".
        /// </summary>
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
            // The five inputs collapse into three runs, which appear as "input 3" followed by the
            // first run's line.
            Assert.Contains("input 3\n0 9 ", text);

            var r = Tape.Parse(text);
            Assert.Equal(5, r.ticks);
            Assert.Equal(1200, r.score);
            for (int i = 0; i < 5; i++) Assert.True(Tape.SameFrame(t.inputs[i], r.inputs[i]), "tick " + i);
            // inputs[2] is frame b, whose steer is -0f. int.MinValue is the bit pattern of
            // negative zero, so this checks that the sign survives the round trip and is not read
            // back as plain 0.
            Assert.Equal(int.MinValue, BitConverter.SingleToInt32Bits(r.inputs[2].steer));
            Assert.Equal(t.story[0], r.story[0]);
            Assert.True(t.checks[0].Same(r.checks[0]));
            Assert.Equal(RideState.Bailed, r.checks[0].state);
            // Writing the parsed tape must give the same text again, so nothing Write emits is
            // dropped or reformatted by Parse.
            Assert.Equal(text, r.Write());
        }

        /// <summary>
        /// Each case changes one spot in a good text: the version header, the first field of the
        /// first input line, and the closing "end" line. Parse must throw FormatException for each
        /// of them.
        /// </summary>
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
            // The tape's file name ends with the score stored inside it.
            Assert.EndsWith("_" + Tape.Parse(File.ReadAllText(tape)).score + ".tape", tape);
            // Replays a tape in a separate player process and checks its exit code and the first
            // word of replay.txt. The same replay.txt is written again by each call, so each check
            // reads only the latest result.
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
            // Any value other than "1" becomes "1", and "1" becomes "-1", so the field always
            // differs from what was recorded.
            f[2] = f[2] == "1" ? "-1" : "1";
            lines[at] = string.Join(" ", f);
            File.WriteAllLines(Path.Combine(dir, "changed.tape"), lines);
            // Exit codes used here are 0 for SAME, 1 for DIFFERS and 2 for UNREADABLE.
            Replay(Path.Combine(dir, "changed.tape"), 1, "DIFFERS");

            File.WriteAllText(Path.Combine(dir, "junk.tape"), "not a tape");
            Replay(Path.Combine(dir, "junk.tape"), 2, "UNREADABLE");
        }

        [Fact]
        public void ShortTapeIsFilmedAndItsFramesAloneAreKeptWithANote()
        {
            string dir = PlayerRun.TempDir(), film = Path.Combine(dir, "film"), frames = Path.Combine(dir, "frames");
            Assert.Equal(0, PlayerRun.Start($"-batchmode -tape {ShortTape.Value} -film {film}", 300).ExitCode);
            foreach (var f in new[] { "FILM.mp4", "POSTER.png", "SHEET.png", "frames.csv", "cuts.txt", "FILM.json" })
                Assert.True(new FileInfo(Path.Combine(film, f)).Length > 0, f);
            // Takes the frame count from FILM.json. The regex allows an optional space after the
            // colon.
            int count = int.Parse(Regex.Match(File.ReadAllText(Path.Combine(film, "FILM.json")), "\"frames\": ?(\\d+)").Groups[1].Value);

            // With -filmFramesOnly the run is expected to exit with 8 rather than 0. It keeps the
            // PNG frames and a note instead of writing FILM.mp4.
            Assert.Equal(8, PlayerRun.Start($"-batchmode -tape {ShortTape.Value} -film {frames} -filmFramesOnly", 300).ExitCode);
            Assert.StartsWith("-filmFramesOnly: the film's frames are in frames/", File.ReadAllText(Path.Combine(frames, "NOTE.txt")));
            // The frames-only run must write as many PNGs as the full film reported.
            Assert.Equal(count, Directory.GetFiles(Path.Combine(frames, "frames"), "f_*.png").Length);
            Assert.False(File.Exists(Path.Combine(frames, "FILM.mp4")));
        }

        [Fact]
        public void FilmOfATapeThatDoesNotHoldIsRefusedWithItsReason()
        {
            string dir = PlayerRun.TempDir(), tape = Path.Combine(dir, "steered.tape");
            // Every all-zero input line gets 1 in its third field, the steer field flipped in the
            // replay test, so the recorded checks can no longer match.
            File.WriteAllLines(tape, File.ReadAllLines(ShortTape.Value).Select(l => l == "0 0 0 0 0 0" ? "0 0 1 0 0 0" : l));
            Assert.Equal(1, PlayerRun.Start($"-batchmode -tape {tape} -film {dir} -filmExact").ExitCode);
            // With -filmExact the film is refused with exit code 1, and FILM.error gives the
            // reason, naming the tick where the rider first departs.
            Assert.StartsWith("1 the tape does not hold: the rider at tick 10", File.ReadAllText(Path.Combine(dir, "FILM.error")));
            Assert.False(File.Exists(Path.Combine(dir, "FILM.mp4")));
        }

        [Fact]
        public void ShelfKeepsTheNewestTwentyTapesNewestFirst()
        {
            string dir = PlayerRun.TempDir();
            // Writes 21 minimal files whose scores are 0 through 20. File i=0 has both the
            // earliest stamp in its name and the lowest score.
            for (int i = 0; i < 21; i++)
                File.WriteAllText(Path.Combine(dir, $"tape_20260101-0000{i:00}_run1_{i}.tape"), "ticks 50\n");
            var shelf = new TapeShelf(dir);
            shelf.Refresh();
            Assert.Equal(Enumerable.Range(1, 20).Reverse(), shelf.Entries.Select(e => e.Score));
            // Refresh removes the surplus file from disk, not just from Entries.
            Assert.Equal(20, Directory.GetFiles(dir, "*.tape").Length);
        }

        [Fact]
        public void ShelfQueuesAFilmThatFailedToHoldOnceABuild()
        {
            string dir = PlayerRun.TempDir(), name = "tape_20260101-000000_run1_5";
            File.WriteAllText(Path.Combine(dir, name + ".tape"), "ticks 50\n");
            Directory.CreateDirectory(Path.Combine(dir, "films", name));
            // A FILM.error that starts with "1 " and TapeShelf.DoesNotHold marks this tape's film
            // as one that failed to hold.
            File.WriteAllText(Path.Combine(dir, "films", name, "FILM.error"), "1 " + TapeShelf.DoesNotHold + ": tick 10\n");
            // Builds a fresh shelf with the given build and counts the "queued for its film"
            // messages sent through the static Log hook. The hook stays set after the test ends.
            int Queued(string build)
            {
                int n = 0;
                TapeShelf.Log = s => n += s.StartsWith("queued for its film: " + name) ? 1 : 0;
                var shelf = new TapeShelf(dir) { AutoCut = true, CanCut = true, Build = build };
                shelf.Refresh();
                shelf.QueueWaiting();
                return n;
            }
            // A failed film is queued once per build. The same build a second time queues nothing,
            // and a new build queues it again.
            Assert.Equal(new[] { 1, 0, 1 }, new[] { Queued("b1"), Queued("b1"), Queued("b2") });
            // The Retried file records one "build name" line for each build that retried the film.
            Assert.Equal(new[] { "b1 " + name, "b2 " + name }, File.ReadAllLines(Path.Combine(dir, "films", TapeShelf.Retried)));
        }

        [Fact]
        public void ShelfListsTheTapeAndCutsItsFilmByStartingThePlayerItself()
        {
            string shelf = PlayerRun.TempDir(), name = Path.GetFileNameWithoutExtension(ShortTape.Value);
            File.Copy(ShortTape.Value, Path.Combine(shelf, name + ".tape"));
            // Without -batchmode the player runs its own shelf, and the run is watched until
            // "[Tapes] film ready" appears in its output.
            var run = PlayerRun.Start("-tapesDir " + shelf, 300, until: "[Tapes] film ready");
            Assert.Contains("[Tapes] shelf: " + name + " Waiting new", run.Output);
            // The shelf cuts the film by starting the Player binary next to the test assembly in
            // batch mode.
            Assert.Contains("[Tapes] cutting " + name + " (film 1 this session): " + Path.Combine(AppContext.BaseDirectory, "Player") + " -batchmode", run.Output);
            Assert.True(File.Exists(Path.Combine(shelf, "films", name, "FILM.mp4")));
            // The child player's log is kept beside the film it made.
            Assert.Contains("[Film] FILM ", File.ReadAllText(Path.Combine(shelf, "films", name, "player.log")));
        }

        [Fact]
        public void FilmCamScriptHoldsTheCameraWhereItSays()
        {
            string dir = PlayerRun.TempDir(), script = Path.Combine(dir, "cam.json");
            // One shot named "side" with a single key. The eye is (3,1,0) from the rider and the
            // aim is (0,1,0) from the rider.
            File.WriteAllText(script, "{\"shots\":[{\"name\":\"side\",\"t0\":0,\"t1\":5,\"keys\":[{\"t\":0,"
                + "\"eye\":{\"at\":\"rider\",\"p\":[3,1,0]},\"aim\":{\"at\":\"rider\",\"p\":[0,1,0]}}]}]}");
            var run = PlayerRun.Start($"-batchmode -tape {ShortTape.Value} -tapeFps 60 -filmCam {script} -lookFilm {dir} -lookFilmMode cost -lookFilmUntil 0.5");
            Assert.Equal(0, run.ExitCode);
            var rows = File.ReadAllLines(Path.Combine(dir, "filmcam.csv")).Skip(1).Select(l => l.Split(',')).ToArray();
            Assert.True(rows.Length > 30);
            // eye = rider + (3, 1, 0), aimed at rider + (0, 1, 0): columns eye x,y,z 2-4, aim 5-7, rider 10-12.
            foreach (var r in rows)
                for (int i = 0; i < 3; i++)
                {
                    float rider = float.Parse(r[10 + i]);
                    // Precision 1 compares values rounded to one decimal place. For example, rider
                    // x 2.04 expects an eye x of 5.04, and a logged value of 5.0 passes.
                    Assert.Equal(rider + (i == 0 ? 3 : i == 1 ? 1 : 0), float.Parse(r[2 + i]), 1);
                    Assert.Equal(rider + (i == 1 ? 1 : 0), float.Parse(r[5 + i]), 1);
                }
        }

        [Fact]
        public void FilmSetBuildsTheSetsNamedAtTheirSites()
        {
            // Names are separated by commas. "name@x:y:z" builds a set at that site, a bare name
            // uses the set's own site (coffee at 3000, -20, -3000), and an unknown name is
            // reported in the output.
            var run = PlayerRun.Start($"-batchmode -tape {ShortTape.Value} -filmSet coffee,stair20@0:0:80,nowhere");
            Assert.Contains("[FilmSets] coffee: 13 bulbs", run.Output);
            Assert.Contains("[FilmSets] built coffee at (3000.00, -20.00, -3000.00)", run.Output);
            Assert.Contains("[FilmSets] built stair20 at (0.00, 0.00, 80.00)", run.Output);
            Assert.Contains("[FilmSets] no set called nowhere", run.Output);
        }

        [Fact]
        public void FilmLiveWritesItsFramesUntilTheTimeAskedAndQuits()
        {
            string dir = PlayerRun.TempDir();
            Assert.Equal(0, PlayerRun.Start($"-batchmode -tape {ShortTape.Value} -filmLive {dir} -filmLiveUntil 0.5").ExitCode);
            var rows = File.ReadAllLines(Path.Combine(dir, "frames.csv")).Skip(1).Select(l => l.Split(',')).ToArray();
            // Each row of frames.csv matches one saved JPEG.
            Assert.Equal(Directory.GetFiles(dir, "frame_*.jpg").Length, rows.Length);
            // The last row's time column equals the requested -filmLiveUntil, written with four
            // decimals.
            Assert.Equal("0.5000", rows[^1][2]);
        }

        [Fact]
        public void FilmerWritesThePathItsHandsFlewUntilTheEndPress()
        {
            string dir = PlayerRun.TempDir(), hands = Path.Combine(dir, "hands.txt"), path = Path.Combine(dir, "path.csv");
            // The hands script walks forward (move y = 1) from time 0 and presses end at 0.5.
            File.WriteAllText(hands, "0 move=0,1\n0.5 press end\n");
            var run = PlayerRun.Start($"-batchmode -tape {ShortTape.Value} -filmer {path} -filmerInput {hands}");
            Assert.Equal(0, run.ExitCode);
            // Skips two header lines. Column 0 is time, and columns 1 and 3 are the camera's
            // horizontal position.
            var rows = File.ReadAllLines(path).Skip(2).Select(l => l.Split(',').Select(float.Parse).ToArray()).ToArray();
            Assert.Contains("[Filmer] the filmer ended the take: " + rows.Length + " samples", run.Output);
            // The take stops at the end press, at 0.5 to two decimals.
            Assert.Equal(0.5f, rows[^1][0], 2);
            // Walking forward (move y) moves the camera along its heading.
            Assert.True(new Vector2(rows[^1][1] - rows[0][1], rows[^1][3] - rows[0][3]).magnitude > 0.3f);
        }
    }
}
