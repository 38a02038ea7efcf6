namespace NorvaLor.Online.Match
{
    /// <summary>A snapshot of the rider in a place: data[offset .. offset + count) in the given mode.</summary>
    public delegate void PlaceSnapshotHandler(byte place, uint seq, byte mode, byte[] data, int offset, int count);
}
