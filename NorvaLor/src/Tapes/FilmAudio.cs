using System;
using System.IO;
using UnityEngine;

namespace NorvaLor.Tapes
{
    /// <summary>A read .wav: the sample rate, the channels, the source bit depth, and the samples as 16 bits.</summary>
    public sealed class FilmWav
    {
        public int SampleRate, Channels, Bits;
        public long Frames;            // samples per channel
        public short[] Samples;        // interleaved, 16-bit
        public string Name;            // for error messages
    }

    /// <summary>Reads WAV files and lays the ride piece and the sting out as one stereo track on the film's frames:
    /// the ride piece up to the end card, the sting from it on.</summary>
    public static class FilmAudio
    {
        /// <summary>The sample a frame starts at, rounded to the nearest sample.</summary>
        public static long SampleAt(long frame, int fps, int sampleRate) => (frame * sampleRate * 2 + fps) / (2L * fps);

        public static FilmWav Read(string path)
        {
            byte[] b;
            // A read failure comes out as InvalidDataException, the same type as a malformed file,
            // carrying the underlying message.
            try { b = File.ReadAllBytes(path); }
            catch (Exception e) { throw new InvalidDataException(Path.GetFileName(path) + " cannot be read: " + e.Message); }
            return Parse(b, Path.GetFileName(path));
        }

        /// <summary>Parses a 16 or 24-bit PCM WAV, mono or stereo, 8 to 96 kHz; 24-bit samples are rounded to 16 bits.</summary>
        public static FilmWav Parse(byte[] b, string name)
        {
            if (b == null || b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE")
                throw new InvalidDataException(name + " is not a WAV file");
            int fmt = -1, fmtLen = 0, data = -1; long dataLen = 0;
            long p = 12;
            // The walk stops at the data chunk, so a fmt chunk placed after it is never seen and
            // the file is refused.
            while (p + 8 <= b.Length)
            {
                string id = Tag(b, (int)p);
                long len = U32(b, (int)p + 4);
                long body = p + 8;
                // Lengths are clamped to the bytes present, so a truncated file yields what it
                // has.
                if (id == "fmt ") { fmt = (int)body; fmtLen = (int)Math.Min(len, b.Length - body); }
                else if (id == "data") { data = (int)body; dataLen = Math.Min(len, b.Length - body); break; }
                // An odd length of 5 puts the next chunk 6 bytes after the body's start.
                p = body + len + (len & 1);   // chunks are padded to even lengths
            }
            // 16 bytes are needed to reach the bit depth at offset 14.
            if (fmt < 0 || fmtLen < 16) throw new InvalidDataException(name + ": no format chunk");
            if (data < 0) throw new InvalidDataException(name + ": no data chunk");
            int kind = U16(b, fmt), channels = U16(b, fmt + 2), bits = U16(b, fmt + 14);
            int rate = (int)U32(b, fmt + 4);
            // The subformat GUID begins at offset 24 and its first two bytes carry the code; 26
            // bytes make them readable.
            if (kind == 0xFFFE && fmtLen >= 26) kind = U16(b, fmt + 24);   // WAVEFORMATEXTENSIBLE: the real format's code
            if (kind != 1) throw new InvalidDataException(name + ": format " + kind + " is not PCM (16 or 24-bit integer only)");
            if (bits != 16 && bits != 24) throw new InvalidDataException(name + ": " + bits + "-bit samples (16 or 24 only)");
            if (channels != 1 && channels != 2) throw new InvalidDataException(name + ": " + channels + " channels (mono or stereo only)");
            if (rate < 8000 || rate > 96000) throw new InvalidDataException(name + ": a sample rate of " + rate);
            int stride = bits / 8 * channels;
            // A trailing partial frame is dropped: 1001 bytes of 16-bit stereo give 250 frames.
            long frames = dataLen / stride;
            var s = new short[frames * channels];
            if (bits == 16)
            {
                // 16-bit little-endian: bulk-copy the whole data chunk
                Buffer.BlockCopy(b, data, s, 0, (int)(frames * stride));
            }
            else
            {
                long at = 0, i = data;
                while (at < s.Length)
                {
                    // The shift pair sign-extends 24 bits: bytes 00 00 80 give -8388608.
                    int v = (b[i] | (b[i + 1] << 8) | (b[i + 2] << 16)) << 8 >> 8;
                    // Adding 128 before the arithmetic shift rounds to nearest. The largest value
                    // 8388607 becomes 32768, so only the top needs clamping; -8388608 lands
                    // exactly on -32768.
                    v = (v + 128) >> 8;
                    s[at++] = (short)Math.Min(v, 32767);   // rounded to 16 bits, clamped at the top
                    i += 3;
                }
            }
            return new FilmWav { SampleRate = rate, Channels = channels, Bits = bits, Frames = frames, Samples = s, Name = name };
        }

        /// <summary>Lays the two pieces out as the film's one stereo track, its length a whole number of the run's frames
        /// (the ride piece under frames 1..endCardFrame-1, the sting under frames endCardFrame..totalFrames; a run without
        /// the sting is the ride piece under all of it).</summary>
        public static short[] Mix(FilmWav ride, FilmWav sting, int endCardFrame, int totalFrames, int fps, out int sampleRate)
        {
            if (ride == null) throw new InvalidDataException("no ride piece");
            // Only the sample rates must match; Copy doubles a mono piece into both channels.
            if (sting != null && sting.SampleRate != ride.SampleRate)
                throw new InvalidDataException("the ride piece (" + ride.Name + ", " + ride.SampleRate + " Hz) and the sting ("
                    + sting.Name + ", " + sting.SampleRate + " Hz) must share a sample rate");
            // endCardFrame equal to totalFrames is allowed and gives the sting no samples.
            if (totalFrames <= 0 || endCardFrame < 0 || endCardFrame > totalFrames || fps <= 0)
                throw new ArgumentException("a film of " + totalFrames + " frames, the end card at " + endCardFrame);
            sampleRate = ride.SampleRate;
            // For 300 frames at 60 fps and 48000 Hz: (300 × 48000 × 2 + 60) / 120 = 240000 samples
            // a channel.
            long total = SampleAt(totalFrames, fps, sampleRate);
            long split = sting != null ? SampleAt(endCardFrame, fps, sampleRate) : total;
            // The track is interleaved stereo. The new array starts zeroed, so whatever neither
            // piece covers stays silent.
            var o = new short[total * 2];
            Copy(ride, 0, split, o, 0);
            if (sting != null) Copy(sting, 0, total - split, o, split);
            return o;
        }

        /// <summary>count frames of w from `from`, into out from `at`, mono doubled, anything past the file's end silent.</summary>
        static void Copy(FilmWav w, long from, long count, short[] o, long at)
        {
            // A from past the file's end gives 0, so nothing is copied.
            long can = Math.Min(count, Math.Max(0, w.Frames - from));
            if (w.Channels == 2) Array.Copy(w.Samples, from * 2, o, at * 2, can * 2);
            else for (long k = 0; k < can; k++) { short v = w.Samples[from + k]; o[(at + k) * 2] = v; o[(at + k) * 2 + 1] = v; }
        }

        static string Tag(byte[] b, int p) => p + 4 > b.Length ? "" : new string(new[] { (char)b[p], (char)b[p + 1], (char)b[p + 2], (char)b[p + 3] });
        static int U16(byte[] b, int p) => b[p] | (b[p + 1] << 8);
        /// <summary>
        /// The uint cast keeps lengths above 2^31 positive: FF FF FF FF reads as 4294967295, not
        /// -1.
        /// </summary>
        static long U32(byte[] b, int p) => (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24));
    }
}
