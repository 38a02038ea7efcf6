namespace NorvaLor
{
    /// <summary>How a landing was judged: by alignment error and impact against the tuning.</summary>
    public enum LandingQuality
    {
        Clean,
        Sketchy,
        Bail,
    }
}
