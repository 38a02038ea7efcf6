namespace NorvaLor.Contracts
{
    /// <summary>The kind of a JsonValue: integers only, no fractions.</summary>
    public enum JsonKind { Null, Boolean, Integer, String, Array, Object }
}
