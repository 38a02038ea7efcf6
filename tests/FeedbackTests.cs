// The feedback and look jobs, each started as the README starts the Player, then the sound rules they rest on.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NorvaLor.Feedback;
using Xunit;

namespace NorvaLor.Tests
{
    public class FeedbackTests
    {
        [Fact]
        public void FeedbackLabWritesItsFilesAndQuitsAsItsGatesSay()
        {
            string dir = PlayerRun.TempDir();
            // -labOnly limits the lab to these two cases.
            var run = PlayerRun.Start($"-batchmode -feedbackLab -labOut \"{dir}\" -labOnly steady_wind,carve_sweep_v2", 600);
            string metrics = File.ReadAllText(Path.Combine(dir, "metrics.json"));
            Assert.True(File.Exists(Path.Combine(dir, "steady_wind.wav")) && File.Exists(Path.Combine(dir, "carve_sweep_v2.levels.csv")), run.Output);
            // The wind gate reads the steady riding of these two (RideState.Air), 5 to 15 m/s.
            Assert.Contains("| Sound | Wind follows speed: at least 6 dB more wind at 15 m/s than at 5 m/s | PASS", File.ReadAllText(Path.Combine(dir, "report.md")));
            // The gates count as passed only when metrics.json holds these exact texts, spacing
            // included; otherwise the test expects exit code 2.
            bool failed = !metrics.Contains("\"fail\": 0,") || !metrics.Contains("\"notMeasured\": 0}");
            Assert.Equal(failed ? 2 : 0, run.ExitCode);
        }

        [Fact]
        public void RecordingWritesTheRideSoundAndItsLogs()
        {
            var run = PlayerRun.Start($"-batchmode -autopilot -record \"{PlayerRun.TempDir()}\" -stillSize 32x18", 300);
            // The recorder's files are read from the autopilot folder under the run's data path,
            // not from the -record folder.
            string dir = Path.Combine(run.DataPath, "autopilot");
            byte[] wav = File.ReadAllBytes(Path.Combine(dir, "sound.wav"));
            // In the standard 44-byte WAV header, offset 22 holds the channel count and offset 24
            // the sample rate.
            Assert.Equal(2, BitConverter.ToInt16(wav, 22));
            Assert.Equal(48000, BitConverter.ToInt32(wav, 24));
            // The sizes the writer closes with match what the recorder says it rendered (stereo floats).
            long samples = long.Parse(Regex.Match(run.Output, @"recording closed: \d+ frames, (\d+) samples").Groups[1].Value);
            // Offset 4 is the RIFF size, which is the file length less its first 8 bytes; offset
            // 40 is the size of the data.
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            // Each logged sample is a stereo pair of 4-byte floats, so it takes 8 bytes: 1000
            // samples make 8000 data bytes.
            Assert.Equal(samples * 8, BitConverter.ToInt32(wav, 40));
            float peak = 0f;
            // Floats are read from offset 44, just past the header; the loudest must land between
            // 0.05 and 1.
            for (int i = 44; i < wav.Length; i += 4) peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(wav, i)));
            Assert.InRange(peak, 0.05f, 1f);
            Assert.True(File.ReadAllLines(Path.Combine(dir, "feedback.csv")).Length > 100);
            Assert.Contains(File.ReadAllLines(Path.Combine(dir, "levels.csv")), l => l.Contains(",Airborne,"));
            // The frame count must be nonzero, and the largest low value must start with "0." and
            // have a nonzero digit, so it is under 1 but not zero.
            Assert.Matches(@"\[Rumble\] [1-9]\d* frames stepped; largest asked: low 0\.\d*[1-9]", run.Output);
        }

        [Fact]
        public void LiveRideSoundStepsWhileRidden()
        {
            var run = PlayerRun.Start("-batchmode -noMenu", 120, until: "[Feedback] live audio after 3 s");
            // The live report gives peak dBFS and a count of nonzero output samples; one match
            // captures both.
            var m = Regex.Match(run.Output, @"peak_dbfs (-?[\d.]+);.*output: live;.*output_nonzero_samples (\d+)");
            Assert.True(m.Success, run.Output);
            // At rest the street alone is under -60 dB; riding, the snow is well over -40.
            Assert.True(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) > -40f && long.Parse(m.Groups[2].Value) > 0, m.Value);
        }

        [Fact]
        public void MusicLapsRunTracedWithTheRideSoundOffAndALiveSessionReadsThePlayersOwnPiece()
        {
            string trace = Path.Combine(PlayerRun.TempDir(), "music.csv");
            var run = PlayerRun.Start($"-batchmode -musicLaps 1 -musicTrace \"{trace}\" -audio off", 300);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("-audio off: no ride sound", run.Output);
            Assert.DoesNotContain("live audio", run.Output);
            Assert.Contains("[MusicLaps] done", run.Output);
            // The laps wait on the wall clock while batch frames run free, so which states the trace
            // shows depends on the machine; every lap still ends with the ride beat begun twice.
            var rows = File.ReadAllLines(trace).Skip(1).Select(r => r.Split(',')).ToArray();
            Assert.Contains(rows, r => r[5] == "Riding" && r[6] == "0.00");
            // Distinct keeps first-seen order, so column 8 must show 1 before 2 and no other
            // value.
            Assert.Equal(new[] { "1", "2" }, rows.Select(r => r[8]).Distinct());

            // A live session reads the player's own piece (here a 16-bit one from the game's own writer).
            string data = Directory.CreateDirectory(Path.Combine(PlayerRun.TempDir(), "Music")).Parent.FullName;
            using (var wav = new WavWriter(Path.Combine(data, "Music", "ride.wav"), 48000, 2, false))
                wav.Write(Enumerable.Range(0, 96000).Select(i => 0.25f * MathF.Sin(i * 0.05f)).ToArray(), 0, 96000);
            run = PlayerRun.Start("-noMenu", 60, data, "the local piece is ready");
            Assert.Contains("[Music] ride: the local piece is ready, 48000 Hz, 2 ch, 1.000 s", run.Output);
        }

        [Fact]
        public void MusicMixFollowsTheRideThePauseTheFallAndTheResults()
        {
            var mix = new MusicMix();
            // Each step is 1/60 s, so 150 steps are 2.5 s, 60 steps are 1 s and 90 steps are 1.5
            // s.
            void Steps(int n, MusicMix.Inputs f) { for (int i = 0; i < n; i++) mix.Step(1f / 60f, f); }
            var riding = new MusicMix.Inputs { riding = true };
            Steps(150, riding);
            // After 2.5 s of riding, the ride voice is at 0 dB and the ride beat has begun once.
            Assert.Equal((MusicState.Riding, 0f, 1), (mix.State, mix.Heard(MusicVoice.Ride), mix.Starts[1]));
            Steps(60, new MusicMix.Inputs { riding = true, paused = true });
            // One second paused brings the ride voice to -12 dB, checked to 3 decimal places.
            Assert.Equal(-12f, mix.Heard(MusicVoice.Ride), 3);
            mix.Bailed();
            Steps(150, riding);
            // After a fall, riding alone does not bring the ride voice back; it stays Off.
            Assert.Equal(MusicMix.Off, mix.Heard(MusicVoice.Ride));
            // A restart after the fall begins the beat once; a restart while it plays, once more.
            mix.RunStarted();
            Steps(150, riding);
            Assert.Equal((0f, 2), (mix.Heard(MusicVoice.Ride), mix.Starts[1]));
            mix.RunStarted();
            Steps(1, riding);
            Assert.Equal(3, mix.Starts[1]);
            mix.Finished();
            Steps(90, new MusicMix.Inputs { results = true });
            // After 1.5 s of results, the sting is at 0 dB, the ride voice is Off, the ride sound
            // is ducked to -12 dB and Starts[2] is 1.
            Assert.Equal((0f, MusicMix.Off, -12f, 1), (mix.Heard(MusicVoice.Sting), mix.Heard(MusicVoice.Ride), mix.RideSoundDuckDb, mix.Starts[2]));
            mix.MusicOn = false;
            Steps(90, new MusicMix.Inputs { menu = true });
            // With music off, the menu brings no shop or sting voice, and the ride sound is ducked
            // to -80 dB.
            Assert.Equal((MusicMix.Off, MusicMix.Off, -80f), (mix.Heard(MusicVoice.Shop), mix.Heard(MusicVoice.Sting), mix.RideSoundDuckDb));
        }

        [Fact]
        public void LookPassesSwitchFromTheCommandLineAndTheKeptLooksAndTheMoodIsRead()
        {
            // Each switch must show in the log: the passes named by -lookPass, the sample block,
            // and the bluehour look file being read.
            var run = PlayerRun.Start($"-batchmode -feedbackLab -labOnly none -labOut \"{PlayerRun.TempDir()}\" -lookPass lens,film -look bluehour -sampleBlock on", 600);
            Assert.Contains("[LookPass] on: lens,film", run.Output);
            Assert.Contains("[Sample] NEW STREET ART ON (-sampleBlock)", run.Output);
            Assert.Contains("look.bluehour.json: look read", run.Output);
            string kept = PlayerRun.TempDir();
            File.WriteAllText(Path.Combine(kept, "looks.json"), "{\"motionBlur\": false, \"speedCamera\": true, \"depthOfField\": false, \"reflections\": false, \"skyline\": false, \"powder\": false, \"film\": true}");
            run = PlayerRun.Start($"-batchmode -feedbackLab -labOnly none -labOut \"{kept}\" -lookDefaults -menuSave \"{Path.Combine(kept, "menu.json")}\"", 600);
            // The kept looks turn on speedCamera and film; with -lookDefaults the log lists
            // snowcut,speedcam,film in that order.
            Assert.Contains("[LookPass] on: snowcut,speedcam,film", run.Output);
        }

        [Fact]
        public void LookFilmFilmsATapesWindow()
        {
            string tapes = PlayerRun.TempDir(), film = PlayerRun.TempDir();
            PlayerRun.Start("-batchmode -noMenu -autopilot -recordTapes " + tapes);
            string tape = Directory.GetFiles(tapes, "*.tape").Single();
            // From 1 s to 1.5 s at 60 fps is 30 frame steps, or 31 frames counting both ends;
            // film.txt and the jpg count must both match that.
            var run = PlayerRun.Start($"-batchmode -lookFilm {film} -tape {tape} -tapeFps 60 -lookFilmFrom 1 -lookFilmUntil 1.5 -lookFilmSize 32x18");
            Assert.Equal(0, run.ExitCode);
            Assert.StartsWith("DONE 31 written", File.ReadAllText(Path.Combine(film, "film.txt")));
            Assert.Equal(31, Directory.GetFiles(film, "frame_*.jpg").Length);
        }

        [Fact]
        public void CarLinesDumpWritesJson()
        {
            string path = Path.Combine(PlayerRun.TempDir(), "cars.json");
            // The lab's folder cannot be made (a file stands where its parent would): the lab still quits, as crashed.
            string file = Path.Combine(PlayerRun.TempDir(), "lab");
            File.WriteAllText(file, "");
            var run = PlayerRun.Start($"-batchmode -feedbackLab -labOnly none -labOut \"{Path.Combine(file, "out")}\" -carLinesDump \"{path}\"", 600);
            Assert.StartsWith("{\"cars\": [", File.ReadAllText(path));
            Assert.Equal(4, run.ExitCode);
        }

        [Fact]
        public void TuningHooksSetAndPutBackTheSnowFields()
        {
            var run = PlayerRun.Start($"-batchmode -feedbackLab -labOnly none -labOut \"{PlayerRun.TempDir()}\" -tuningSet Snow.sprayAmount=2 -tuningPutBack", 600);
            Assert.Contains("[Tuning] -tuningSet Snow.sprayAmount 1 -> 2", run.Output);
            // NewLine ends the match, so a put-back value such as 10 would not pass as 1.
            Assert.Contains("[Tuning] put back Snow.sprayAmount=1" + Environment.NewLine, run.Output);
        }

        [Fact]
        public void LimiterHoldsItsCeilingAndPassesQuietSoundOnlyDelayed()
        {
            var limiter = new PeakLimiter(-2f, 120f, 48000, 0.5f);
            // -2 dB is a gain of about 0.794, the bound each output sample must stay within, plus
            // a 1e-4 tolerance.
            float ceiling = AudioMath.DbToGain(-2f);
            for (int i = 0; i < 48000; i++)
            {
                // Bursts 6 dB over full scale between quiet stretches.
                float l = (i / 4800 % 2 == 0 ? 2f : 0.1f) * (float)Math.Sin(i * 0.3), r = -0.5f * l;
                limiter.Process(ref l, ref r);
                Assert.True(Math.Abs(l) <= ceiling + 1e-4f && Math.Abs(r) <= ceiling + 1e-4f, i + ": " + l);
            }
            // After Reset the first Latency outputs must be zero, so nothing from the loud run may
            // remain.
            limiter.Reset();
            for (int i = 0; i < 1000; i++)
            {
                float l = 0.5f * (float)Math.Sin(i * 0.3), r = l;
                limiter.Process(ref l, ref r);
                // A 0.5 sine stays under the ceiling, so the output is the input delayed by
                // Latency samples, equal to 5 decimals.
                Assert.Equal(i < limiter.Latency ? 0f : 0.5f * (float)Math.Sin((i - limiter.Latency) * 0.3), l, 5);
            }
            Assert.Equal(-6.02f, AudioMath.GainToDb(AudioMath.DbToGain(-6.02f)), 3);
            // Zero gain maps to a floor of -200 dB rather than to negative infinity.
            Assert.Equal(-200f, AudioMath.GainToDb(0f));
            // Finite returns its fallback for NaN and for infinity.
            Assert.Equal(1f, AudioMath.Finite(float.NaN, 1f));
            Assert.Equal(0f, AudioMath.Finite(float.PositiveInfinity, 0f));
        }
    }
}
