namespace NorvaLor.Menu
{
    /// <summary>
    /// Where the game is (GameFlow.Place): a menu screen, or the run's mode. MainMenu is the
    /// default value.
    /// </summary>
    public enum Place
    {
        MainMenu,
        RiderAndGear,
        Tapes,
        Settings,
        Station,
        Career,
        Riding,
        Paused,
        Results,
    }
}
