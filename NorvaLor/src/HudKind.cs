namespace NorvaLor
{
    /// <summary>The kind of value a HUD name is resolved for.</summary>
    public enum HudKind
    {
        String,
        Number,
        Boolean,
        Trigger,
        Color,
    }
}
