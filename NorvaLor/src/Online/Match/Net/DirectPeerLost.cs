namespace NorvaLor.Online.Match.Net
{
    /// <summary>One peer of a direct link is gone, with its reason and a line of detail.</summary>
    public delegate void DirectPeerLost(int peer, DirectReason reason, string detail);
}
