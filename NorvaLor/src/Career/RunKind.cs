namespace NorvaLor.Career
{
    /// <summary>How a counted run was ridden: alone, a local round or an online round.</summary>
    public enum RunKind { Solo, Local, Online }
}
