namespace NorvaLor
{
    /// <summary>A HUD sink that also takes colours (0xAARRGGBB), as the menu binds them.</summary>
    public interface IMenuSink : IHudSink
    {
        void SetColor(HudHandle h, uint argb);
    }
}
