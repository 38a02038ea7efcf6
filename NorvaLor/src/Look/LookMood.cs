namespace NorvaLor.Look
{
    /// <summary>
    /// Which look the street is in. LastLight (look.json) is the default and value 1, as ShopLook
    /// falls back to it by number.
    /// </summary>
    public enum LookMood
    {
        Home,
        LastLight,
        BlueHour,
    }
}
