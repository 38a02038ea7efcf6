namespace NorvaLor.Shop
{
    /// <summary>
    /// The shop's camera shots. MenuStage.Shot is cast to this by number, so the first five keep
    /// that enum's order and values.
    /// </summary>
    public enum ShopShotKind
    {
        Menu = 0,
        Rider,
        Goggles,
        Jacket,
        Board,
        MenuFar,
    }
}
