namespace NorvaLor.Feedback
{
    /// <summary>Where the music is: nothing to follow, the menus (the shop loop), the station, riding, paused, the results, a film.</summary>
    public enum MusicState
    {
        Quiet,
        Menu,
        Station,
        Riding,
        Paused,
        Results,
        Film
    }
}
