namespace NorvaLor
{
    /// <summary>
    /// The device family whose key names and icons the prompts show. ControlKeys publishes it as a
    /// number, so Keyboard stays 0.
    /// </summary>
    public enum ControlFamily
    {
        Keyboard,
        PlayStation,
        Xbox,
        Gamepad,
    }
}
