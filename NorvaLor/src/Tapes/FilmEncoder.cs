/*
 * Turns game frames and sound into an MP4 file, reads the finished file back, and judges it. Two
 * IFilmEncoder implementations take the same order of calls: Begin once, then Frame and Audio in
 * game order, then Finish, or Abort on any failure. One drives a native library through P/Invoke
 * and keeps its open film in a handle. The other pipes raw frames into an ffmpeg process and takes
 * its sound from audio files. After writing, NativeFilmEncoder.Probe fills a FilmProbe, and
 * FilmValidation.Problems compares it with what was asked for, where an empty list means the film
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Text;

namespace NorvaLor.Tapes
{
    /// <summary>A film that could not be encoded, written or validated.</summary>
    public sealed class FilmEncodeException : Exception
    {
        /// <summary>
        /// Which stage failed. Native return codes are mapped by NativeFilmEncoder.Kind, and the
        /// guards and the ffmpeg path always pass Encode.
        /// </summary>
        public readonly FilmFailure Kind;

        public FilmEncodeException(FilmFailure kind, string message) : base(message)
        {
            Kind = kind;
        }
    }

    /// <summary>The picture and sound a film is encoded at.</summary>
    public struct FilmFormat
    {
        public int Width;
        public int Height;
        public int Fps;
        public int VideoBitsPerSecond;
        /// <summary>
        /// Passed unchanged to the native begin call, as are the bit rates, sample rate, channels
        /// and WaitSeconds.
        /// </summary>
        public double KeyFrameSeconds;
        public int SampleRate;
        public int Channels;
        public int AudioBitsPerSecond;
        public double WaitSeconds;

        /// <summary>The film's format: 1080 x 1920 portrait at 30 frames a second, stereo sound at the given rate.</summary>
        public static FilmFormat Film(int sampleRate)
        {
            // 12 Mb/s picture with a key frame every 2 s, 192 kb/s stereo sound, and a 30 s wait
            // handed to the native library.
            return new FilmFormat
            {
                Width = 1080, Height = 1920, Fps = 30, VideoBitsPerSecond = 12000000, KeyFrameSeconds = 2d,
                SampleRate = sampleRate, Channels = 2, AudioBitsPerSecond = 192000, WaitSeconds = 30d
            };
        }
    }

    /// <summary>What a finished film file holds, as read back by the native encoder.</summary>
    public struct FilmProbe
    {
        /// <summary>
        /// Filled through the native probe's out parameter, so the order and types of these fields
        /// must match the native structure field for field, because a C# struct is laid out
        /// sequentially by default.
        /// </summary>
        public int width;
        public int height;
        public int videoFrames;
        public int videoCodec;
        public double frameRate;
        public double durationSeconds;
        public double videoSeconds;
        public double firstFrameSeconds;
        public double lastFrameSeconds;
        /// <summary>
        /// Used as a flag, as are firstFrameDecoded and lastFrameDecoded: zero means no, anything
        /// else means yes.
        /// </summary>
        public int hasAudio;
        public int audioCodec;
        public int audioSampleRate;
        public int audioChannels;
        public double audioSeconds;
        public int firstFrameDecoded;
        public int lastFrameDecoded;
        public long fileBytes;

        /// <summary>A four-character code as text, trailing blanks trimmed.</summary>
        public static string FourCC(int c)
        {
            // The highest byte comes first. For example, 0x61616320 gives "aac " and the trim
            // makes it "aac", the text FilmValidation compares against.
            return new string(new[] { (char)(c >> 24 & 255), (char)(c >> 16 & 255), (char)(c >> 8 & 255), (char)(c & 255) }).Trim();
        }

        public override string ToString()
        {
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps a point as the decimal mark. With no sound, the sound text
            // is "none" and the seconds are left out.
            return string.Format(inv,
                "{0} {1}x{2}, {3} frames at {4:0.###}/s, {5:0.000} s (first frame {6:0.000} s, last {7:0.000} s, decoded {8}/{9}); sound {10}{11}; {12} bytes",
                FourCC(videoCodec), width, height, videoFrames, frameRate, videoSeconds, firstFrameSeconds, lastFrameSeconds,
                firstFrameDecoded, lastFrameDecoded,
                hasAudio != 0 ? FourCC(audioCodec) + " " + audioSampleRate + " Hz " + audioChannels + " ch " : "none",
                hasAudio != 0 ? audioSeconds.ToString("0.000", inv) + " s" : "",
                fileBytes);
        }
    }

    /// <summary>Judges a finished film by its probed numbers.</summary>
    public static class FilmValidation
    {
        /// <summary>
        /// 50 ms. The gap allowed between the sound's probed length and the length asked for.
        /// </summary>
        public const double AudioToleranceSeconds = 0.05;

        /// <summary>Everything about the file that is not what was asked for; an empty list is a good film.</summary>
        public static List<string> Problems(in FilmProbe p, int width, int height, int fps, int frames, bool sound, double soundSeconds)
        {
            var problems = new List<string>();
            var inv = CultureInfo.InvariantCulture;
            // fps must be above zero. For example, 900 frames at 30 fps give 30 s of picture, and
            // one frame lasts 1/30 s.
            double pictureSeconds = (double)frames / fps;
            double frameSeconds = 1d / fps;
            if (p.fileBytes <= 0) problems.Add("the file is empty");
            if (p.width != width || p.height != height)
                problems.Add(string.Format(inv, "the picture is {0} x {1}, not {2} x {3}", p.width, p.height, width, height));
            // Compared as trimmed four-character codes, so "avc1" must match exactly.
            if (FilmProbe.FourCC(p.videoCodec) != "avc1")
                problems.Add("the picture is " + FilmProbe.FourCC(p.videoCodec) + ", not H.264 (avc1)");
            if (Math.Abs(p.frameRate - fps) > 0.05)
                problems.Add(string.Format(inv, "{0:0.###} frames a second, not {1}", p.frameRate, fps));
            if (p.videoFrames != frames)
                problems.Add(string.Format(inv, "{0} frames, not {1}", p.videoFrames, frames));
            // One frame's length plus a little room for rounding is allowed. At 30 fps against 30
            // s, 29.97 s passes (off by 0.03) and 29.95 s fails (off by 0.05).
            if (Math.Abs(p.videoSeconds - pictureSeconds) > frameSeconds + 1e-6)
                problems.Add(string.Format(inv, "the picture lasts {0:0.000} s, not {1:0.000} s (within a frame)", p.videoSeconds, pictureSeconds));
            if (p.firstFrameDecoded == 0) problems.Add("the first frame does not decode");
            if (p.lastFrameDecoded == 0) problems.Add("the last frame does not decode");
            // Sound is checked only when it was asked for. A sound track in a film that asked for
            // none is not a problem.
            if (sound)
            {
                if (p.hasAudio == 0)
                {
                    problems.Add("no sound track");
                }
                else
                {
                    if (FilmProbe.FourCC(p.audioCodec) != "aac")
                        problems.Add("the sound is " + FilmProbe.FourCC(p.audioCodec) + ", not AAC");
                    // Against 30 s, a track of 30.04 s passes and one of 30.06 s fails.
                    if (Math.Abs(p.audioSeconds - soundSeconds) > AudioToleranceSeconds)
                        problems.Add(string.Format(inv, "the sound lasts {0:0.000} s, not {1:0.000} s (within {2:0} ms)",
                            p.audioSeconds, soundSeconds, AudioToleranceSeconds * 1000));
                }
            }
            return problems;
        }
    }

    /// <summary>
    /// The encoder that drives the native NKFilmEncoder library: begin, take frames and sound in game order, and finish.
    /// </summary>
    public sealed class NativeFilmEncoder : IFilmEncoder
    {
        /// <summary>
        /// The library name for every DllImport, also shown in the load-failure message.
        /// </summary>
        private const string Lib = "NKFilmEncoder";
        private const int ErrLen = 1024;
        /// <summary>
        /// Native return codes. Kind turns EProbe into Validate and EWrite into Write, and every
        /// other code, ETimeout and EArgument included, into Encode.
        /// </summary>
        private const int OK = 0, EArgument = 1, EWrite = 2, EEncode = 3, ETimeout = 4, EProbe = 5;
        /// <summary>
        /// Non-zero only from a successful Begin until Finish or Abort. Frame, Audio and Finish
        /// check it to refuse calls out of order.
        /// </summary>
        private IntPtr handle;
        private FilmFormat format;
        /// <summary>
        /// Accepted frames, set to zero by Begin.
        /// </summary>
        public long Frames { get; private set; }

        [DllImport(Lib)] private static extern IntPtr nkfilm_version();
        /// <summary>
        /// Paths go in as zero-terminated UTF-8 bytes from Utf8. On failure the library writes a
        /// message into err, and Message reads it back.
        /// </summary>
        [DllImport(Lib)] private static extern int nkfilm_begin(byte[] path, int width, int height, int fps,
            int videoBitsPerSecond, double keyFrameSeconds, int audioSampleRate, int audioChannels, int audioBitsPerSecond,
            double waitSeconds, out IntPtr handle, [In, Out] byte[] err, int errLen);
        /// <summary>
        /// Each frame is packed rgb24 with the bottom row first, and byteCount is the whole array's
        /// length.
        /// </summary>
        [DllImport(Lib)] private static extern int nkfilm_video(IntPtr handle, byte[] rgb24BottomUp, long byteCount,
            [In, Out] byte[] err, int errLen);
        [DllImport(Lib)] private static extern int nkfilm_audio(IntPtr handle, short[] pcm, long frameCount,
            [In, Out] byte[] err, int errLen);
        [DllImport(Lib)] private static extern int nkfilm_finish(IntPtr handle, [In, Out] byte[] err, int errLen);
        [DllImport(Lib)] private static extern void nkfilm_abort(IntPtr handle);
        [DllImport(Lib)] private static extern int nkfilm_probe(byte[] path, out FilmProbe info, [In, Out] byte[] err, int errLen);
        [DllImport(Lib)] private static extern int nkfilm_decode_frame(byte[] path, int frameIndex, [In, Out] byte[] rgb24TopDown,
            long byteCount, [In, Out] byte[] err, int errLen);

        /// <summary>Whether the encoding shim is there to be called, and what it is called.</summary>
        public static bool Available(out string versionOrWhy)
        {
            // Only load failures are caught here, and they become a reason and false. A null
            // version pointer also counts as not available.
            try { IntPtr p = nkfilm_version(); versionOrWhy = p != IntPtr.Zero ? Marshal.PtrToStringAnsi(p) : "no version"; return p != IntPtr.Zero; }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is BadImageFormatException)
            { versionOrWhy = "the film's encoder (" + Lib + ") does not load: " + e.GetType().Name + " " + e.Message; return false; }
        }

        /// <summary>
        /// Calls into the native library each time it is read, and falls back to the library name
        /// when that fails.
        /// </summary>
        public string Name { get { return Available(out string v) ? v : Lib; } }

        /// <summary>
        /// Adds the zero terminator the native side needs. A null string becomes a single zero
        /// byte.
        /// </summary>
        private static byte[] Utf8(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); Array.Resize(ref b, b.Length + 1); return b; }
        /// <summary>
        /// Reads up to the first zero byte, or the whole buffer when there is none.
        /// </summary>
        private static string Message(byte[] e) { int n = Array.IndexOf(e, (byte)0); return Encoding.UTF8.GetString(e, 0, n < 0 ? e.Length : n); }
        private static FilmFailure Kind(int code) { return code == EProbe ? FilmFailure.Validate : code == EWrite ? FilmFailure.Write : FilmFailure.Encode; }

        /// <summary>
        /// One buffer per encoder. Failed reads it right after the call that failed, so the message
        /// always belongs to the latest native call.
        /// </summary>
        private readonly byte[] err = new byte[ErrLen];

        private FilmEncodeException Failed(int code, string what)
        {
            return new FilmEncodeException(Kind(code), what + ": " + Message(err) + (code == ETimeout ? " (timed out)" : code == EArgument ? " (a bad call)" : ""));
        }

        public void Begin(string path, FilmFormat f)
        {
            // A second Begin would overwrite a live handle, so it is refused until Finish or Abort
            // clears it.
            if (handle != IntPtr.Zero) throw new FilmEncodeException(FilmFailure.Encode, "begun twice");
            if (!Available(out string why)) throw new FilmEncodeException(FilmFailure.Encode, why);
            format = f;
            Frames = 0;
            int code = nkfilm_begin(Utf8(path), f.Width, f.Height, f.Fps, f.VideoBitsPerSecond, f.KeyFrameSeconds,
                f.SampleRate, f.Channels, f.AudioBitsPerSecond, f.WaitSeconds, out handle, err, ErrLen);
            // The handle is cleared again because the out parameter may have been written before
            // the failure, and a stale handle would let later calls through.
            if (code != OK) { handle = IntPtr.Zero; throw Failed(code, "the film could not begin"); }
        }

        public void Frame(byte[] rgb)
        {
            if (handle == IntPtr.Zero) throw new FilmEncodeException(FilmFailure.Encode, "a frame with no film begun");
            // A null frame is sent with a count of zero, and the library decides what to do with
            // it.
            int code = nkfilm_video(handle, rgb, rgb != null ? rgb.Length : 0, err, ErrLen);
            // Frames grows only after success, so the message names the zero-based index of the
            // frame that failed.
            if (code != OK) throw Failed(code, "frame " + Frames);
            Frames++;
        }

        public void Audio(short[] pcm, int frames)
        {
            if (handle == IntPtr.Zero) throw new FilmEncodeException(FilmFailure.Encode, "sound with no film begun");
            // Samples are interleaved, so frames × Channels shorts are needed. Stereo with 1024
            // frames needs 2048. The long cast keeps the product from overflowing.
            if (pcm == null || frames < 0 || (long)frames * format.Channels > pcm.Length)
                throw new FilmEncodeException(FilmFailure.Encode, "sound of " + frames + " frames in a buffer too short");
            int code = nkfilm_audio(handle, pcm, frames, err, ErrLen);
            if (code != OK) throw Failed(code, "the sound");
        }

        public void Finish()
        {
            if (handle == IntPtr.Zero) throw new FilmEncodeException(FilmFailure.Encode, "finished with no film begun");
            // The handle is cleared before the native call, so a failing finish leaves no handle
            // behind and a later Abort does nothing.
            IntPtr h = handle;
            handle = IntPtr.Zero;
            int code = nkfilm_finish(h, err, ErrLen);
            if (code != OK) throw Failed(code, "the file was not finished");
        }

        public void Abort()
        {
            // Cleared first and any exception swallowed, so Abort can be called again, or before
            // Begin, and does nothing then.
            IntPtr h = handle;
            handle = IntPtr.Zero;
            try { if (h != IntPtr.Zero) nkfilm_abort(h); }
            catch (Exception) { }
        }

        /// <summary>The file as it will be read back: is there picture and sound, what width and height, at what rate, how long the picture runs.</summary>
        public static bool Probe(string path, out FilmProbe probe, out string why)
        {
            // Static, with its own error buffer, so probing does not touch any encoder's state.
            // probe is defaulted so it is set even when loading fails.
            byte[] e = new byte[ErrLen];
            probe = default;
            try
            {
                int code = nkfilm_probe(Utf8(path), out probe, e, ErrLen);
                why = Message(e);
                return code == OK;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            { why = "the film's encoder does not load: " + ex.Message; return false; }
        }

        /// <summary>One picture back out of a film: width x height x 3 rgb24, top row first.</summary>
        public static bool DecodeFrame(string path, int index, byte[] rgb24TopDown, out string why)
        {
            byte[] e = new byte[ErrLen];
            // The buffer must be width × height × 3 bytes, top row first, which is 6,220,800 bytes
            // for 1080 × 1920. Unlike Probe, load exceptions are not caught here.
            int code = nkfilm_decode_frame(Utf8(path), index, rgb24TopDown, rgb24TopDown != null ? rgb24TopDown.Length : 0, e, ErrLen);
            why = Message(e);
            return code == OK;
        }
    }

    /// <summary>
    /// The comparison encoder: the ffmpeg binary at /opt/homebrew/bin/ffmpeg, raw rgb24 frames at the film's size and rate on standard input, the
    /// picture flipped upright, the music (and the sting after it, where there is one) as further inputs, H.264 crf 18 and AAC at 192 kb/s.
    /// </summary>
    public sealed class FfmpegFilmEncoder : IFilmEncoder
    {
        public const string Ffmpeg = "/opt/homebrew/bin/ffmpeg";
        /// <summary>
        /// stingPath may be null, and that selects the filter without a sting.
        /// </summary>
        private readonly string musicPath, stingPath;
        /// <summary>
        /// In seconds. endCard is the sting's share at the end of length.
        /// </summary>
        private readonly float endCard, length;
        private Process ff;
        private System.IO.Stream pipe;
        private string mp4;
        /// <summary>
        /// Filled by the stderr event handler on another thread, so it is read and written only
        /// under its own lock.
        /// </summary>
        private readonly StringBuilder ffErr = new StringBuilder();

        public FfmpegFilmEncoder(string music, string sting, float endCardSeconds, float lengthSeconds)
        { musicPath = music; stingPath = sting; endCard = endCardSeconds; length = lengthSeconds; }

        public string Name { get { return "/opt/homebrew/bin/ffmpeg libx264 crf 18 medium, aac 192k (the developer's comparison)"; } }
        public string Arguments { get; private set; }

        private string Errors() { lock (ffErr) return ffErr.ToString().Trim(); }

        public void Begin(string path, FilmFormat f)
        {
            if (!System.IO.File.Exists(Ffmpeg))
                throw new FilmEncodeException(FilmFailure.Encode, "-filmEncoder ffmpeg: no ffmpeg at " + Ffmpeg);
            mp4 = path;
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps decimal points for ffmpeg. With length 30 and endCard 3, the
            // music is cut at 27 s and the sting is padded and cut to 3 s, which together make 30
            // s.
            string sec = endCard.ToString("0.######", inv), body = (length - endCard).ToString("0.######", inv), total = length.ToString("0.######", inv);
            // With a sting, the music is cut at the end card and the sting, padded, follows it; without one, the music is padded to the whole length.
            string filter = stingPath != null
                ? "[0:v]vflip,format=yuv420p[v];"
                    + "[1:a]aformat=sample_rates=44100:channel_layouts=stereo,atrim=0:" + body + ",asetpts=PTS-STARTPTS[r];"
                    + "[2:a]aformat=sample_rates=44100:channel_layouts=stereo,apad,atrim=0:" + sec + ",asetpts=PTS-STARTPTS[s];"
                    + "[r][s]concat=n=2:v=0:a=1[a]"
                : "[0:v]vflip,format=yuv420p[v];"
                    + "[1:a]aformat=sample_rates=44100:channel_layouts=stereo,apad,atrim=0:" + total + ",asetpts=PTS-STARTPTS[a]";
            // Input 0 is the raw frames on standard input, so each Frame must be exactly Width ×
            // Height × 3 bytes. vflip turns their bottom-up rows upright. The inputs that follow
            // are the music and, if present, the sting.
            Arguments = "-hide_banner -loglevel error -y"
                + " -f rawvideo -pix_fmt rgb24 -video_size " + f.Width + "x" + f.Height + " -framerate " + f.Fps + " -i pipe:0"
                + " -i " + Q(musicPath) + " "
                + (stingPath != null ? "-i " + Q(stingPath) + " " : "")
                + "-filter_complex \"" + filter
                + "\" -map \"[v]\" -map \"[a]\" -c:v libx264 -preset medium -crf 18 -profile:v high -pix_fmt yuv420p -r "
                + f.Fps + " -c:a aac -b:a 192k -ar 44100 -movflags +faststart " + Q(mp4);
            var info = new ProcessStartInfo
            {
                FileName = Ffmpeg, Arguments = Arguments,
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            try
            {
                // Both output streams are read asynchronously, so neither pipe fills up and stalls
                // the process.
                ff = new Process { StartInfo = info };
                ff.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (ffErr) ffErr.AppendLine(e.Data); };
                ff.OutputDataReceived += (s, e) => { };
                ff.Start();
                ff.BeginErrorReadLine();
                ff.BeginOutputReadLine();
                pipe = ff.StandardInput.BaseStream;
            }
            catch (Exception e) { throw new FilmEncodeException(FilmFailure.Encode, "ffmpeg did not start: " + e.Message); }
        }

        /// <summary>
        /// Wraps in double quotes and escapes backslashes and quotes so paths with spaces stay one
        /// argument.
        /// </summary>
        private static string Q(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        public void Frame(byte[] rgb)
        {
            // Any failure is wrapped, including a write before Begin, and carries what ffmpeg has
            // printed so far.
            try { pipe.Write(rgb, 0, rgb.Length); }
            catch (Exception e) { throw new FilmEncodeException(FilmFailure.Encode, "ffmpeg took no frame: " + e.Message + " " + Errors()); }
        }

        /// <summary>
        /// Does nothing, because the sound comes from the files given to the ffmpeg command.
        /// </summary>
        public void Audio(short[] pcm, int frames) { /* the sound is the ffmpeg command's inputs */ }

        public void Finish()
        {
            // Closing standard input tells ffmpeg the frames have ended. Errors here are ignored,
            // so the exit code decides the outcome.
            try { pipe.Flush(); pipe.Close(); } catch (Exception) { }
            // After 180 s Abort kills the process and deletes the partial file before the failure
            // is thrown.
            if (!ff.WaitForExit(180000)) { Abort(); throw new FilmEncodeException(FilmFailure.Encode, "ffmpeg did not finish in 180 s"); }
            // A zero exit code still fails when no output file exists. The message carries
            // ffmpeg's collected errors.
            if (ff.ExitCode != 0 || !System.IO.File.Exists(mp4))
                throw new FilmEncodeException(FilmFailure.Encode, "ffmpeg exit " + ff.ExitCode + ": " + Errors());
        }

        public void Abort()
        {
            // Kills a running process and deletes any output, so no partial file is left. Each
            // step swallows its own failure.
            try { if (ff != null && !ff.HasExited) ff.Kill(); } catch (Exception) { }
            try { if (mp4 != null && System.IO.File.Exists(mp4)) System.IO.File.Delete(mp4); } catch (Exception) { }
        }
    }
}
