namespace NorvaLor.Look
{
    /// <summary>What the start decided for the street art: off (a batch run), the command line's -sampleBlock, or the player's kept choice.</summary>
    public enum SampleStart
    {
        BatchOff,
        CommandLine,
        Player
    }
}
