/*
 * Names a direct transport's stages; Hosting, the first member at zero, is any unset field's
 * default value.
 */
namespace NorvaLor.Online.Match.Net
{
    /// <summary>Where a DirectTransport stands.</summary>
    public enum DirectState
    {
        Hosting,
        Resolving,
        Connecting,
        Handshaking,
        Open,
        Closed,
        Failed
    }
}
