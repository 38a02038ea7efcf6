namespace NorvaLor
{
    /// <summary>The outline a button icon is drawn in (ControlIcons, PanelIcons).</summary>
    public enum IconShape
    {
        Face,
        Cluster,
        Slash,
        ArrowCap,
        Cap,
        Dpad,
        Stick,
        Shoulder,
        Trigger,
        Pill,
    }
}
