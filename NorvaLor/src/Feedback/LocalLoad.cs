using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

namespace NorvaLor.Feedback
{
    // One local WAV file -> an AudioClip(frames, channels, rate, stream = true)
    // whose PCM is served by the PCMReaderCallback from memory. The file is read
    // and decoded on its own background Thread; Pump, on the main thread, only
    // builds the clip once the decode is done. No resampling: the clip's rate IS
    // the file's rate.
    public sealed class LocalLoad
    {
        public readonly string Role;
        public readonly string Path;

        public volatile bool Loop;       // false: Read pads with silence past the end of the file
        public bool Ready { get; private set; }     // Clip resolved; main thread only
        public bool Failed { get; private set; }
        public string Why { get; private set; }
        public AudioClip Clip { get; private set; }  // null until Ready
        public int Rate { get; private set; }
        public int Channels { get; private set; }
        public int Frames { get; private set; }            // PER CHANNEL
        public double FirstDownbeat { get; private set; }   // seconds in, from the sidecar; 0 if none
        public float Bpm { get; private set; } = 90f;       // from the sidecar; 90 if none
        public float LevelDb { get; private set; }
        public string Grid { get; private set; } = "";       // the sidecar file name; "" if none
        public double WorstSliceMs { get; private set; }    // main thread
        public double TotalMs { get; private set; }         // main thread
        public int Slices { get; private set; }
        public double DecodeMs { get; private set; }        // the thread

        // ---- written by the thread ----------------------------------------
        private Thread thread;
        private volatile bool headerDone;   // Rate / Channels / Frames hold real values
        private volatile bool threadDone;
        private volatile bool cancel;
        private volatile string threadWhy;  // non-null -> thread ended incomplete; Pump delivers it

        // The decoded file: 16-bit PCM in pcm16, 24-bit PCM and 32-bit float in pcmF.
        private short[] pcm16;
        private float[] pcmF;

        // PCMReaderCallback's read cursor and the rewind request. The reader is
        // the AUDIO thread, which never takes a lock, so a rewind is handed over
        // as a flag and acted on at its next read.
        private volatile int cursor;      // an index into pcmF OR pcm16: not a frame
        private volatile bool rewind;

        private LocalLoad(string role, string path)
        {
            Role = role;
            Path = path;
        }

        // ---- construction ----------------------------------------------------

        // Starts the read and decode on its own background Thread; Pump collects it.
        public static LocalLoad Begin(string role, string path)
        {
            LocalLoad d = new LocalLoad(role, path);
            d.thread = new Thread(d.Run) { IsBackground = true, Name = "LocalMusic " + role };
            d.thread.Start();
            return d;
        }

        // Stops the decode at its next block.
        public void Cancel()
        {
            cancel = true;
        }

        // Main thread, once per frame, until Ready or Failed.
        public bool Pump()
        {
            if (Ready || Failed) return false;
            // threadWhy is checked after threadDone because the thread sets it before threadDone on
            // failure, and a failed decode must never be built into a clip.
            if (!threadDone) return true;
            if (threadWhy != null) { Fail(threadWhy); return false; }
            Stopwatch w = Stopwatch.StartNew();
            // A streamed clip pulls its PCM through Read and SetPosition and does not hold the
            // samples itself.
            Clip = AudioClip.Create("music_local_" + Role, Frames, Channels, Rate, true,
                                    Read, SetPosition);
            Ready = true;
            double ms = w.Elapsed.TotalMilliseconds;
            TotalMs += ms;
            Slices++;
            if (ms > WorstSliceMs) WorstSliceMs = ms;
            return false;
        }

        private void Fail(string why)
        {
            Failed = true;
            Why = why;
            // Also stops a decode that is still running at its next block.
            cancel = true;
            if (Clip != null) { UnityEngine.Object.DestroyImmediate(Clip); Clip = null; }
        }

        // Asks Read to restart from the beginning at its next call.
        public void Rewind()
        {
            rewind = true;
        }

        // PCMReaderCallback: called when the audio engine needs more PCM.
        // pcm16 / pcmF are immutable once ready; past the end the buffer is
        // filled with silence, or the cursor wraps when Loop is set.
        public void Read(float[] data)
        {
            // The rewind is taken at the start of a read, so it never lands partway through
            // filling data.
            if (rewind) { rewind = false; cursor = 0; }
            int idx = cursor, n = Frames * Channels;
            int p = 0, c = data.Length;
            // Wrapping needs data, since with n = 0 the do loop would never advance. Without wrap
            // one pass runs and the rest of data is padded with silence.
            bool wrap = Loop && n > 0 && (pcm16 != null || pcmF != null);
            do {
                if (wrap && idx >= n) idx = 0;        // a clip loops by rewriting the cursor
                // 16-bit samples scale by 1/32768: -32768 becomes -1.0, and 32767 about 0.99997.
                if (pcm16 != null) { while (p < c && idx < n) { data[p] = pcm16[idx] / 32768f; p++; idx++; } }
                else if (pcmF != null) { while (p < c && idx < n) { data[p] = pcmF[idx]; p++; idx++; } }
                if (!wrap) break;
            } while (p < c);
            while (p < c) data[p++] = 0f;
            cursor = idx;
        }

        // PCMSetPositionCallback: a seek, clamped so it lands inside the file,
        // never past its end. A seek wins over a pending rewind.
        public void SetPosition(int frame)
        {
            // Cleared here so a rewind requested before the seek cannot undo it at the next Read.
            rewind = false;
            // A frame becomes an interleaved sample index: frame 1000 in stereo is cursor 2000. A
            // frame past the end lands on n, so the next Read gives silence or wraps.
            cursor = Math.Max(0, Math.Min(Frames, frame)) * Channels;
        }

        // ---- the .NET thread ---------------------------------------------------

        // Never touches a Unity object; failures are handed to Pump via threadWhy.
        private void Run()
        {
            Stopwatch w = Stopwatch.StartNew();
            try {
                using (FileStream s = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536)) {
                    int fmt, ch, rate, bits;
                    long dataAt, dataLen;
                    string why = ReadHeader(s, out fmt, out ch, out rate, out bits, out dataAt, out dataLen);
                    if (why != null) { threadWhy = why; return; }
                    int sampleBytes = bits / 8;
                    // Integer division drops a trailing partial frame. 10,584,000 bytes of 16-bit
                    // stereo give 2,646,000 frames, which is 60 s at 44100 Hz.
                    int frames = (int)(dataLen / (sampleBytes * ch));
                    if (frames < 1) { threadWhy = "no sound in it"; return; }
                    // The cap also keeps frames * ch inside an int: at 192000 Hz and 8 channels,
                    // 138,240,000 frames * 8 = 1,105,920,000 samples.
                    long maxFrames = 720 * rate;   // 12 minutes
                    if (frames > maxFrames) { threadWhy = "longer than " + (720 / 60) + " minutes"; return; }

                    Rate = rate; Channels = ch; Frames = frames;
                    ReadGrid();
                    if (bits == 16) pcm16 = new short[frames * ch];
                    else pcmF = new float[frames * ch];
                    // Set only after the buffer exists and Rate, Channels and Frames hold their
                    // values.
                    headerDone = true;

                    s.Seek(dataAt, SeekOrigin.Begin);
                    const int block = 1 << 15;
                    // Sized for one full block and reused; the last block is usually shorter.
                    byte[] bytes = new byte[block * ch * sampleBytes];
                    for (int done = 0; done < frames && !cancel; ) {
                        int n = Math.Min(block, frames - done);
                        int byteCount = n * ch * sampleBytes;
                        int got = 0;
                        // A stream read may return fewer bytes than asked; a return of zero or
                        // less means the file has ended.
                        while (got < byteCount) {
                            int read = s.Read(bytes, got, byteCount - got);
                            if (read <= 0) break;
                            got += read;
                        }
                        if (got < byteCount) { threadWhy = "cut short (the file ends before its data does)"; return; }
                        int basePoint = done * ch;
                        for (int k = 0, at = 0; k < n * ch; k++, at += sampleBytes) {
                            if (bits == 16) pcm16[basePoint + k] = BitConverter.ToInt16(bytes, at);
                            else if (fmt == 3) pcmF[basePoint + k] = BitConverter.ToSingle(bytes, at);
                            else pcmF[basePoint + k] = (((bytes[at] << 8) | (bytes[at + 1] << 16) | (bytes[at + 2] << 24)) >> 8) / 8388608f;   // 24-bit PCM
                        }
                        done += n;
                    }
                    // A cancelled decode ends with a reason, so Pump fails it instead of building
                    // a clip from partial data.
                    if (cancel) threadWhy = threadWhy != null ? threadWhy : "cancelled";
                }
            } catch (Exception e) {
                threadWhy = e.GetType().Name + ": " + e.Message;   // printable, delivered by Pump
            } finally {
                DecodeMs = w.Elapsed.TotalMilliseconds;
                // Set on every path, including the early returns with threadWhy, so Pump always
                // sees an outcome.
                threadDone = true;
            }
        }

        // ---- the .grid.json sidecar --------------------------------------------

        // {file}.grid.json beside the file: loudness, true peak, bpm and first
        // downbeat. A malformed sidecar must not fail a load that otherwise
        // succeeded.
        private void ReadGrid()
        {
            try {
                // ChangeExtension with null strips the extension, so song.wav looks for
                // song.grid.json.
                string path = System.IO.Path.ChangeExtension(Path, null) + ".grid.json";
                float loudness = float.NaN, peak = float.NaN;
                if (File.Exists(path)) {
                    string json = File.ReadAllText(path);
                    loudness = MusicPiece.Number(json, "loudnessLufs");
                    peak = MusicPiece.Number(json, "truePeakDb");
                    Grid = System.IO.Path.GetFileName(path);
                    float bpm = MusicPiece.Number(json, "bpm");
                    float down = MusicPiece.Number(json, "firstDownbeatSec");
                    if (!float.IsNaN(bpm) && bpm > 0f) Bpm = bpm;
                    if (!float.IsNaN(down)) FirstDownbeat = down;
                }
                // With no sidecar, loudness and peak reach Level as NaN.
                LevelDb = MusicPiece.Level(Role, loudness, peak);
            } catch (Exception) {
                // Every sidecar value returns to its default, Grid included, even if it was set
                // before the throw.
                Grid = ""; Bpm = 90f; FirstDownbeat = 0; LevelDb = 0f;
            }
        }

        // ---- the WAV header ------------------------------------------------------

        // Linear PCM (16/24-bit) or IEEE float (32-bit), 1..8 channels, data at
        // its real chunk whatever sits between fmt and data, 0xFFFFFFFF (or 0,
        // when something follows) read as 'to the end of the file'.
        // Returns null on success.
        public static string ReadHeader(Stream s, out int fmt, out int ch, out int rate, out int bits,
                                        out long dataAt, out long dataLen)
        {
            fmt = ch = rate = bits = 0; dataAt = -1; dataLen = 0;
            byte[] b = new byte[12];
            if (s.Read(b, 0, 12) < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return "not a WAV";
            byte[] c = new byte[8];
            long at = 12;
            while (true) {
                s.Seek(at, SeekOrigin.Begin);
                if (s.Read(c, 0, 8) < 8) return "no data";
                string id = Encoding.ASCII.GetString(c, 0, 4);
                uint size = BitConverter.ToUInt32(c, 4);
                if (id == "fmt ") {
                    // At most 40 bytes are read. The first 16 are required, and the extensible tag
                    // sits at offset 24.
                    byte[] f = new byte[Math.Min(size, 40)];
                    if (s.Read(f, 0, f.Length) < f.Length || f.Length < 16) return "not a WAV (short fmt)";
                    fmt = BitConverter.ToUInt16(f, 0);
                    ch = BitConverter.ToUInt16(f, 2);
                    rate = BitConverter.ToInt32(f, 4);
                    bits = BitConverter.ToUInt16(f, 14);
                    if (fmt == 0xFFFE && f.Length >= 26) fmt = BitConverter.ToUInt16(f, 24);   // WAVE_FORMAT_EXTENSIBLE carries the real tag here
                } else if (id == "data") {
                    dataAt = at + 8;
                    long rest = s.Length - dataAt;
                    // A size of 0xFFFFFFFF, or 0 with bytes after the header, takes the data to
                    // the end of the file.
                    if (size == 0xFFFFFFFFu || (size == 0 && rest > 0)) dataLen = rest;
                    else if (size > (ulong)rest) return "cut short (the data chunk says " + size + " bytes, the file has " + rest + ")";
                    else dataLen = size;
                    break;
                }
                // Chunks are padded to an even length, so a chunk of size 27 puts the next header
                // 8 + 27 + 1 = 36 bytes on. The loop seeks to every header, so a chunk body read
                // only in part does no harm.
                at += 8 + size + (size & 1);   // size + pad
            }
            // A file with no fmt chunk leaves ch at 0 and is reported as no data.
            if (dataAt < 0 || ch < 1 || ch > 8) return "no data";
            // Accepted formats: tag 1 with 16 or 24 bits, and tag 3 with 32 bits.
            if ((fmt != 1 || (bits != 16 && bits != 24)) && (fmt != 3 || bits != 32))
                return "format " + fmt + " / " + bits + " bit";
            if (rate < 8000 || rate > 192000) return "rate " + rate;
            return null;
        }
    }
}
