// Stand-in for UnityEngine.AudioClip: a clip holding real samples (interleaved floats); a streamed clip reads through its PCM reader callback.
namespace UnityEngine
{
    /// <summary>
    /// Samples live in one interleaved float array of lengthSamples times channels entries, which
    /// SetData and GetData copy in and out. loadState is fixed at Loaded, and LoadAudioData always
    /// returns true without loading anything, whereas Unity reports the clip's actual load state
    /// and whether loading succeeded.
    /// </summary>
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        float[] m_Data;
        PCMReaderCallback m_Reader;
        PCMSetPositionCallback m_SetPosition;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool LoadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            var clip = new AudioClip { m_Name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Reader = pcmreadercallback, m_SetPosition = pcmsetpositioncallback };
            clip.m_Data = new float[lengthSamples * channels];
            if (!stream && pcmreadercallback != null) pcmreadercallback(clip.m_Data);
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int n = System.Math.Min(data.Length, m_Data.Length - start);
            if (n <= 0) return false;
            System.Array.Copy(data, 0, m_Data, start, n);
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Reader != null && m_SetPosition != null) { m_SetPosition(offsetSamples); m_Reader(data); return true; }
            int start = offsetSamples * channels;
            int n = System.Math.Min(data.Length, m_Data.Length - start);
            if (n <= 0) return false;
            System.Array.Copy(m_Data, start, data, 0, n);
            return true;
        }

        // A WAV file (PCM 8/16/24/32-bit or float) as a clip; null when it is not one.
        internal static AudioClip FromWav(byte[] b, string name)
        {
            if (b.Length < 44 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int at = 12, fmt = 0, ch = 0, rate = 0, bits = 0;
            while (at + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = System.BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                if (id == "fmt ") { fmt = System.BitConverter.ToInt16(b, body); ch = System.BitConverter.ToInt16(b, body + 2); rate = System.BitConverter.ToInt32(b, body + 4); bits = System.BitConverter.ToInt16(b, body + 14); }
                else if (id == "data" && ch > 0)
                {
                    int bytes = bits / 8, count = System.Math.Min(size, b.Length - body) / bytes;
                    var data = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int o = body + i * bytes;
                        data[i] = fmt == 3 && bits == 32 ? System.BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? System.BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | (b[o + 1] << 8) | ((sbyte)b[o + 2] << 16))) / 8388608f
                            : System.BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    var clip = Create(name, count / ch, ch, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                at = body + size + (size & 1);
            }
            return null;
        }
    }
}
