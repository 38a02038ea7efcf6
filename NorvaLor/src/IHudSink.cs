namespace NorvaLor
{
    /// <summary>
    /// Where HUD values go: each name is resolved once to a handle for its kind, then set or fired
    /// through the handle.
    /// </summary>
    public interface IHudSink
    {
        HudHandle Resolve(string name, HudKind kind);
        void SetString(HudHandle h, string value);
        void SetNumber(HudHandle h, float value);
        void SetBoolean(HudHandle h, bool value);
        void Fire(HudHandle h);
    }
}
