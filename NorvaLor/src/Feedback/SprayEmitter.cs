namespace NorvaLor.Feedback
{
    /// <summary>The spray's three particle systems, indexing the model's budgets.</summary>
    public enum SprayEmitter
    {
        Flakes,
        Powder,
        Sparks
    }
}
