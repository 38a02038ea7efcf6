namespace NorvaLor
{
    /// <summary>The kind of value a TuningField holds, from its field's type.</summary>
    public enum TuningKind { Float, Int, Bool, Colour, Enum }
}
