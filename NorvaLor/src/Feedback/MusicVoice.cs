namespace NorvaLor.Feedback
{
    /// <summary>The music's voices, indexing MusicMix's arrays and GameMusic's channels.</summary>
    public enum MusicVoice
    {
        Shop = 0,
        Ride = 1,
        Sting = 2,
        Film = 3,
        Station = 4
    }
}
