// Stand-in for UnityEngine.Video.VideoPlayer: a video player that plays nothing: Prepare is done at once; a played video has no frames, so it reaches its end at the next frame (loopPointReached; it stops unless looping).
namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;

        bool m_Hooked;
        int m_PlayFrame = -1;

        public string url { get; set; }
        public VideoSource source { get; set; }
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public bool isPrepared { get; private set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public VideoTimeUpdateMode timeUpdateMode { get; set; }
        public VideoAspectRatio aspectRatio { get; set; }
        /// <summary>
        /// These are plain stored values here, zeroed only by Stop; in Unity, frame and time
        /// advance as the video plays.
        /// </summary>
        public long frame { get; set; }
        public double time { get; set; }

        /// <summary>
        /// Both bodies are empty: Unity enables the track and routes it to the AudioSource, but
        /// here no audio is set up.
        /// </summary>
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        public void Prepare()
        {
            isPrepared = true;
            prepareCompleted?.Invoke(this);
        }
        public void Play()
        {
            if (!isPrepared) Prepare();
            isPlaying = true; isPaused = false;
            m_PlayFrame = Time.frameCount;
            if (!m_Hooked) { m_Hooked = true; StandIn.PlayerLoopRunner.EndOfFrame += Tick; }
            started?.Invoke(this);
        }
        public void Pause() { isPaused = true; isPlaying = false; }
        public void Stop() { isPlaying = false; isPaused = false; isPrepared = false; frame = 0; time = 0; }

        void Tick()
        {
            if (m_Destroyed) { StandIn.PlayerLoopRunner.EndOfFrame -= Tick; return; }
            if (!isPlaying || Time.frameCount <= m_PlayFrame) return;
            m_PlayFrame = Time.frameCount;
            loopPointReached?.Invoke(this);
            if (!isLooping) isPlaying = false;
        }
    }
}
