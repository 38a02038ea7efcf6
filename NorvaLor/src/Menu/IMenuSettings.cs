namespace NorvaLor.Menu
{
    /// <summary>What the SETTINGS screen reads and writes: the HUD's size and old look, and the
    /// sound, music and volume (MenuSettingsBridge in the game, MenuSettingsValues in memory).</summary>
    public interface IMenuSettings
    {
        bool HasHud { get; }
        float HudSize { get; set; }
        bool OldHud { get; set; }
        bool HasSound { get; }
        bool SoundOn { get; set; }
        bool MusicOn { get; set; }
        int Volume { get; set; }
    }
}
