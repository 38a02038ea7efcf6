namespace NorvaLor
{
    /// <summary>How a rail slide ended.</summary>
    public enum RailExit
    {
        End,
        Hop,
        Pop,
        Bail,
    }
}
