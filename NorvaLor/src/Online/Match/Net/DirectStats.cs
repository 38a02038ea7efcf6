namespace NorvaLor.Online.Match.Net
{
    /// <summary>Counters for a direct-IP transport. Writes are not synchronized;
    /// the game reads them from the game thread while the network thread writes
    /// them in small steps, which at worst shows a number one step behind.</summary>
    public sealed class DirectStats
    {
        /// <summary>Frames the controller counted, the two transports together.</summary>
        public long FramesSent, FramesReceived;

        /// <summary>Framed bytes that went out on the TCP stream, headers included.</summary>
        public long TcpBytesSent, TcpBytesReceived;

        /// <summary>Reliable datagrams that actually reached the wire, retries included.</summary>
        public long DatagramsSent, DatagramsReceived;

        /// <summary>
        /// The UDP counterpart of the TCP byte pair above. Like every counter here, it is written
        /// by the network thread without a lock, so a read from the game thread may trail by a
        /// step.
        /// </summary>
        public long UdpBytesSent, UdpBytesReceived;

        /// <summary>Reliable datagrams whose (sender, seq) was not newer than the last seen.</summary>
        public long DatagramsStale;

        /// <summary>Datagrams from other addresses, other kinds, or with a bad token.</summary>
        public long DatagramsIgnored;

        /// <summary>Frames for the Unreliable channel that were sent only once.</summary>
        public long UnreliableUnsent;

        /// <summary>Sends the transport refused: over the size limit or a dead connection.</summary>
        public long SendsRefused;

        /// <summary>Host-side count: connections refused because the limit was reached.</summary>
        public long ConnectionsRefused;

        /// <summary>Host-side count: TCP connections dropped for not sending their
        /// Hello and Accept in time, which keeps the endpoint table from filling
        /// with connections that never introduce themselves.</summary>
        public long ConnectionsDroppedUnaccepted;
    }
}
