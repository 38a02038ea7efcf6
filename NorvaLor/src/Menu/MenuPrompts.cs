namespace NorvaLor.Menu
{
    /// <summary>Which prompt row the menu shows (MenuBinder.PromptsOf gives its keys and words).</summary>
    public enum MenuPrompts
    {
        None, Main, RiderTab, GearSlots, GearOptions, Confirmed, NameKeyboard, NamePad, Tapes, TapesOne,
        TapesList, FilmPlaying, Settings, SettingsControls, ControlsSheet, Station, StationBack,
        StationWalk, StationWalkLook, StationWalkRun, StationWalkShop
    }
}
