namespace NorvaLor.Online.Match
{
    /// <summary>What the codecs say of a message: None (Ok) when it is good.</summary>
    public enum CodecError
    {
        None,
        ShortBuffer,
        BadValue,
        BadString,
        StringTooLong,
        TooLong,
        TooManyItems,
        TrailingBytes,
        Empty,
        SnapshotTooLarge,
        UnknownKind,
        UnknownVersion,
        Ok = None
    }
}
