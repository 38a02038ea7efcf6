namespace NorvaLor.Menu
{
    /// <summary>The capture framings of the walk (MenuStage.SetCapture): none, the rider from
    /// either side, from behind or in front, and the board in its rack, whole, its top or its tail.</summary>
    public enum WalkCapture { None, Side, SideLeft, Behind, Front, Board, BoardTop, BoardTail }
}
