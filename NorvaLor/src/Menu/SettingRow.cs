namespace NorvaLor.Menu
{
    /// <summary>The SETTINGS rows, sent to the view by number (setFocus).</summary>
    public enum SettingRow { WatchIntro, WatchGoughIntro, HudSize, OldHud, Sound, Music, Volume, Controls }
}
