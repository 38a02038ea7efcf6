namespace NorvaLor.Online.Match.Net
{
    /// <summary>The direct link as a whole failed, with its reason and a line of detail.</summary>
    public delegate void DirectFailed(DirectReason reason, string detail);
}
