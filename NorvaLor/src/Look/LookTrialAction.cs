namespace NorvaLor.Look
{
    /// <summary>What a look-trial key does: flip a pass, all off, the HDR output, paper white down or up, the legend.</summary>
    public enum LookTrialAction
    {
        Pass,
        AllOff,
        Hdr,
        PaperDown,
        PaperUp,
        Legend
    }
}
