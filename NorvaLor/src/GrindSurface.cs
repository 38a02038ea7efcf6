namespace NorvaLor
{
    /// <summary>What a grind line is made of.</summary>
    public enum GrindSurface
    {
        Plank,
        Metal,
        Snow,
    }
}
