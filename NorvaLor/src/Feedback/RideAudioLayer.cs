namespace NorvaLor.Feedback
{
    /// <summary>The engine's metered layers, in meter index and mask bit order.</summary>
    public enum RideAudioLayer
    {
        Glide, Carve, Scrape, Wind, Cloth, Rail, Press, Street, Shots
    }
}
