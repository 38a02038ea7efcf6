namespace NorvaLor.Menu
{
    /// <summary>Which menu screen is up (MenuModel.Route); Off when the menu is closed.</summary>
    public enum MenuRoute
    {
        Off,
        Main,
        Rider,
        Tapes,
        Settings,
        Station,
        Career,
        // The local proofs' names for the main page the menu comes back to after a round.
        Track = Main,
        TitleOverRide = Main,
    }
}
