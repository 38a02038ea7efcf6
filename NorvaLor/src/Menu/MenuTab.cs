namespace NorvaLor.Menu
{
    /// <summary>The RIDER screen's two tabs, sent to the view by number.</summary>
    public enum MenuTab { Rider, Gear }
}
