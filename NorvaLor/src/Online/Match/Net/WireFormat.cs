namespace NorvaLor.Online.Match.Net
{
    /// <summary>Sizes the direct wire's buffers share.</summary>
    public static class WireFormat
    {
        /// <summary>The most one game message may carry: a Data frame's payload.</summary>
        public const int MaxGamePayloadBytes = DirectWire.MaxPayload;
    }
}
