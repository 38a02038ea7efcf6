using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// One house piece read whole from StreamingAssets/Music: the WAV's samples (interleaved),
    /// and from its .grid.json sidecar the level that brings it to the music's loudness, the
    /// beat (bpm, first downbeat) and the sidecar's name. The same surface as LocalLoad, read at
    /// once instead of a slice a frame.
    /// </summary>
    public sealed class MusicPiece
    {
        /// <summary>Integrated loudness every piece is brought to, and the true-peak ceiling it may not pass.</summary>
        public const float TargetLufs = -16f, PeakCeilingDb = -1f;

        public int Frames, Channels, Rate;
        public float[] Samples;
        public float LevelDb;
        public string Grid = "";
        public float Bpm = 90f;
        public double FirstDownbeat;
        public bool Bespoke;

        /// <summary>The piece, or null with why set.</summary>
        public static MusicPiece Read(string path, string role, out string why)
        {
            why = null;
            try
            {
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    why = LocalLoad.ReadHeader(s, out int fmt, out int ch, out int rate, out int bits, out long dataAt, out long dataLen);
                    if (why != null) return null;
                    int sampleBytes = bits / 8;
                    int frames = (int)(dataLen / (sampleBytes * ch));
                    if (frames < 1) { why = "no sound in it"; return null; }
                    if (frames > LocalMusic.MaxSeconds * rate) { why = "longer than " + (LocalMusic.MaxSeconds / 60) + " minutes"; return null; }
                    var bytes = new byte[frames * ch * sampleBytes];
                    s.Seek(dataAt, SeekOrigin.Begin);
                    int got = 0;
                    while (got < bytes.Length) { int n = s.Read(bytes, got, bytes.Length - got); if (n <= 0) break; got += n; }
                    if (got < bytes.Length) { why = "cut short"; return null; }
                    var p = new MusicPiece { Frames = frames, Channels = ch, Rate = rate, Samples = new float[frames * ch] };
                    for (int k = 0, at = 0; k < p.Samples.Length; k++, at += sampleBytes)
                        p.Samples[k] = bits == 16 ? BitConverter.ToInt16(bytes, at) / 32768f
                                     : fmt == 3 ? BitConverter.ToSingle(bytes, at)
                                     : (((bytes[at] << 8) | (bytes[at + 1] << 16) | (bytes[at + 2] << 24)) >> 8) / 8388608f;
                    float loudness = float.NaN, peak = float.NaN;
                    string grid = Path.ChangeExtension(path, null) + ".grid.json";
                    if (File.Exists(grid))
                    {
                        string json = File.ReadAllText(grid);
                        loudness = Number(json, "loudnessLufs");
                        peak = Number(json, "truePeakDb");
                        p.Grid = Path.GetFileName(grid);
                        float bpm = Number(json, "bpm"), down = Number(json, "firstDownbeatSec");
                        if (!float.IsNaN(bpm) && bpm > 0f) p.Bpm = bpm;
                        if (!float.IsNaN(down)) p.FirstDownbeat = down;
                    }
                    p.LevelDb = Level(role, loudness, peak);
                    return p;
                }
            }
            catch (Exception e)
            {
                why = e.GetType().Name + ": " + e.Message;
                return null;
            }
        }

        /// <summary>The number after "key": in a flat JSON text; NaN when it is not there.</summary>
        public static float Number(string json, string key)
        {
            if (json == null) return float.NaN;
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?[0-9.eE+-]+)");
            return m.Success && float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN;
        }

        /// <summary>dB that brings a piece measured at lufs to TargetLufs without its true peak passing PeakCeilingDb; 0 when unmeasured.</summary>
        public static float Level(string role, float lufs, float peak)
        {
            if (float.IsNaN(lufs)) return 0f;
            float gain = TargetLufs - lufs;
            if (!float.IsNaN(peak)) gain = Math.Min(gain, PeakCeilingDb - peak);
            return gain;
        }
    }
}
