namespace NorvaLor.Menu
{
    /// <summary>The menu's picture: the world behind it, or the rider up close.</summary>
    public enum MenuPicture { World, RiderClose }
}
