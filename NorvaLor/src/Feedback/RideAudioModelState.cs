namespace NorvaLor.Feedback
{
    /// <summary>The ride-audio model's state between steps (RideAudioModel.Step).</summary>
    public struct RideAudioModelState
    {
        public AudioRng rng;
        public bool started;

        public static RideAudioModelState Create(uint seed) => new RideAudioModelState { rng = new AudioRng(seed) };
    }
}
