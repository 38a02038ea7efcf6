namespace NorvaLor
{
    /// <summary>
    /// The places a key prompt box can sit. KeyBoxes.IsHud and IsPause test by declaration order:
    /// up to HudSheet are HUD places, Select and after are pause places.
    /// </summary>
    public enum KeyPlace
    {
        Rerun,
        Menu,
        Down,
        Bail,
        HudSheet,
        TabLeft,
        TabRight,
        MenuSheet,
        Select,
        Resume,
        Hide,
        Back,
    }
}
