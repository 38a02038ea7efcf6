namespace NorvaLor.Online.Match.Net
{
    /// <summary>
    /// How the direct-IP transport behaves. Copied once by the host at Start so a
    /// run does not change underneath.
    /// </summary>
    public sealed class DirectSettings
    {
        /// <summary>How long a joiner waits for the host's TCP accept.</summary>
        public int ConnectTimeoutMs = 5000;

        /// <summary>Silence longer than this sends a keep-alive frame.</summary>
        public int KeepAliveMs = 1000;

        /// <summary>The far end is gone after this much silence. Must clear the
        /// 5 s host grace and be long enough that a slow stretch not flap it.</summary>
        public int SilenceMs = 12000;

        /// <summary>How long the Hello/Accept establishment waits before giving up.</summary>
        public int HelloTimeoutMs = 5000;

        /// <summary>How often a side that does not yet know its partner's endpoint
        /// sends a Pair datagram.</summary>
        public int PairResendMs = 200;

        /// <summary>How long a connection lingers after its owner closes so the
        /// final frames still reach the wire before the socket is dropped.</summary>
        public int DisconnectLingerMs = 2000;

        /// <summary>An unsent TCP backlog past this is treated as a connection too
        /// dead to carry another frame. Generous, since a frame is at most 1 KB.</summary>
        public int MaxSendQueueBytes = 262144;

        /// <summary>Most TCP connections the host holds, pending or established, so
        /// connections that never send can neither fill the matchmaking table nor
        /// their endpoint queue without bound.</summary>
        public int MaxConnections = 8;

        /// <summary>
        /// A shallow copy is enough because every field is an int, so later edits to either copy
        /// leave the other alone. A field of reference type would be shared between the two
        /// instead.
        /// </summary>
        public DirectSettings Copy() => (DirectSettings) MemberwiseClone();
    }
}
