namespace NorvaLor.Online
{
    /// <summary>The eight arrows of the friend marker, clockwise from up (FriendMarker.Turn).</summary>
    public enum MarkerArrow
    {
        Up,
        UpRight,
        Right,
        DownRight,
        Down,
        DownLeft,
        Left,
        UpLeft
    }
}
