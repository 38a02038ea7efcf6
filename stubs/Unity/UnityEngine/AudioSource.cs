// Stand-in for UnityEngine.AudioSource: an audio source: its state kept (playing, time moving with the game clock); the stand-in device outputs nothing.
namespace UnityEngine
{
    /// <summary>
    /// Playback is timed on the unscaled clock from the Play call. Both PlayOneShot overloads have
    /// empty bodies, so unlike Unity they play nothing and leave isPlaying and time unchanged.
    /// </summary>
    public class AudioSource : Behaviour
    {
        float m_StartedAt = -1f, m_Time;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public bool bypassListenerEffects { get; set; }

        public bool isPlaying
        {
            get
            {
                if (m_StartedAt < 0f || clip == null) return false;
                if (loop) return true;
                if (Time.unscaledTime - m_StartedAt >= clip.length / System.Math.Max(0.01f, pitch)) m_StartedAt = -1f;
                return m_StartedAt >= 0f;
            }
        }
        public float time
        {
            get { if (!isPlaying || clip == null || clip.length <= 0f) return m_Time; float t = m_Time + (Time.unscaledTime - m_StartedAt) * pitch; return loop ? t % clip.length : t; }
            set { m_Time = value; if (m_StartedAt >= 0f) m_StartedAt = Time.unscaledTime; }
        }
        public int timeSamples { get => clip != null ? (int)(time * clip.frequency) : 0; set => time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f; }

        public void Play() { if (clip != null) { m_StartedAt = Time.unscaledTime; } }
        public void Stop() { m_StartedAt = -1f; m_Time = 0f; }
        public void Pause() { m_Time = time; m_StartedAt = -1f; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }

        internal override void StandInEnabled(bool enabled)
        {
            if (enabled && playOnAwake && clip != null && m_StartedAt < 0f) Play();
            if (!enabled) Stop();
        }
    }
}
