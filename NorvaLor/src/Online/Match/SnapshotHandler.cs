namespace NorvaLor.Online.Match
{
    /// <summary>A snapshot of the other rider: data[offset .. offset + count) in the given mode.</summary>
    public delegate void SnapshotHandler(uint seq, byte mode, byte[] data, int offset, int count);
}
