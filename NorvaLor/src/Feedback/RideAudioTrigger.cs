namespace NorvaLor.Feedback
{
    /// <summary>One queued one-shot: which shot, its level (linear peak), pitch (rate), pan (-1..1) and the main thread's clock when it was queued.</summary>
    public struct RideAudioTrigger
    {
        public RideAudioShot shot;
        public float level;
        public float pitch;
        public float pan;
        public double time;
    }
}
