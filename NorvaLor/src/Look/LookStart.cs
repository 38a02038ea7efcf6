namespace NorvaLor.Look
{
    /// <summary>What the start decided for the look passes: all off (a batch run), the command line's picks (-lookPass), or the player's looks.</summary>
    public enum LookStart
    {
        BatchOff,
        CommandLine,
        Player
    }
}
