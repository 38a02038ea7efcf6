namespace NorvaLor.Online.Match
{
    /// <summary>Bytes from a peer on a channel: data[offset .. offset + count) is only valid during the call.</summary>
    public delegate void BytesReceived(int peer, MatchChannel channel, byte[] data, int offset, int count);
}
