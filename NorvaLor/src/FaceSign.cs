namespace NorvaLor
{
    /// <summary>What a face button's icon carries: a position dot, a PlayStation sign, or a letter.</summary>
    public enum FaceSign
    {
        Position,
        Cross,
        Circle,
        Square,
        Triangle,
        Letter,
        /// <summary>PromptRows' name for a face that shows its text.</summary>
        Word = Letter,
    }
}
