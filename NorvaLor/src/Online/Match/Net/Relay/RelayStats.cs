namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>Counters for a relay transport, shaped the way the direct one is.
    /// Reliable and unreliable are separate, and queue pressure is reported as its
    /// high-water mark.</summary>
    public sealed class RelayStats
    {
        /// <summary>Frames handed to the relay on each channel.</summary>
        public long ReliableSent, UnreliableSent;

        /// <summary>Frames delivered from the relay on each channel.</summary>
        public long ReliableReceived, UnreliableReceived;

        /// <summary>Reliable bytes not yet acknowledged by the relay: the backlog
        /// the connection itself grows while the path to the peer is down.</summary>
        public long ReliableQueued;

        /// <summary>The most <see cref="ReliableQueued"/> ever reached.</summary>
        public int MaxQueuedBytes;

        /// <summary>Unreliable frames written off unacknowledged, where the
        /// channel's own contract allows the loss.</summary>
        public long UnreliableDropped;

        /// <summary>Frames the relay would not take: too large, a full queue, or a connection that is gone.</summary>
        public long SendsRefused;

        /// <summary>Delivered bytes that were not a whole Match frame. Kept apart
        /// rather than thrown away, so a run can say which of the two broke.</summary>
        public long FramesMalformed;

        /// <summary>Bytes given to the connection, framing included.</summary>
        public long BytesSent, BytesReceived;

        /// <summary>Connect-phase timings in milliseconds, -1 until measured,
        /// reported once. They belong to this relay and no other: the direct
        /// transport resolves in a different order and has no allocation.</summary>
        public long SignInMs = -1, AllocateMs = -1, JoinMs = -1, ConnectMs = -1;
    }
}
