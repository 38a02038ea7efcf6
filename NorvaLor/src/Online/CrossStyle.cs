namespace NorvaLor.Online
{
    /// <summary>How the watch camera crosses between the two: a dip to black, or a travel (the reel) with no cut.</summary>
    public enum CrossStyle
    {
        Dip,
        Travel
    }
}
