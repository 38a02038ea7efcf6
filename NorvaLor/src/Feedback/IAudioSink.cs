namespace NorvaLor.Feedback
{
    /// <summary>Where rendered interleaved samples go: a WAV file, a meter, a tee.</summary>
    public interface IAudioSink
    {
        void Write(float[] data, int offset, int count);
    }
}
