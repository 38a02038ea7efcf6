/*
 * Writes a 44-byte header with zeroed size fields, then appends each sample as Write receives it.
 * Dispose seeks back and fills in the RIFF and data sizes from the byte count kept in dataBytes.
 */
using System;
using System.IO;

namespace NorvaLor.Feedback
{
    /// <summary>Streams interleaved samples into a RIFF WAV file (32-bit float or 16-bit PCM); the sizes are written on Dispose.</summary>
    public sealed class WavWriter : IDisposable, IAudioSink
    {
        readonly BinaryWriter w;
        readonly bool float32;
        long dataBytes;

        public WavWriter(string path, int rate, int channels, bool float32)
        {
            this.float32 = float32;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            w = new BinaryWriter(new FileStream(path, FileMode.Create, FileAccess.Write));
            int bytes = float32 ? 4 : 2;
            w.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' }); w.Write(0);
            w.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            // Format tag 3 is IEEE float and 1 is integer PCM.
            w.Write(16); w.Write((short)(float32 ? 3 : 1)); w.Write((short)channels); w.Write(rate);
            // For 48000 Hz stereo float this gives 384000 bytes a second and 8-byte frames.
            w.Write(rate * channels * bytes); w.Write((short)(channels * bytes)); w.Write((short)(bytes * 8));
            w.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' }); w.Write(0);
        }

        public void Write(float[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                if (float32) w.Write(data[i]);
                else w.Write((short)Math.Round(Math.Max(-1f, Math.Min(1f, data[i])) * 32767f));
            }
            dataBytes += count * (float32 ? 4L : 2L);
        }

        public void Dispose()
        {
            // The RIFF size leaves out its own first 8 bytes: the 44-byte header less 8 is 36,
            // plus the sample bytes.
            w.Seek(4, SeekOrigin.Begin); w.Write((int)(36 + dataBytes));
            w.Seek(40, SeekOrigin.Begin); w.Write((int)dataBytes);
            w.Dispose();
        }
    }
}
