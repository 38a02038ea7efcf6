namespace NorvaLor.Career
{
    /// <summary>What a level or season tier drops.</summary>
    public enum LevelDropKind { Board, Lens, Jacket, Sticker }
}
