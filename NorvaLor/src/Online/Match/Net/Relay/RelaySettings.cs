namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// How the relay transport behaves. Copied once by the host at Start so a
    /// run does not change underneath.
    /// </summary>
    public sealed class RelaySettings
    {
        /// <summary>
        /// A shallow copy is enough here: apart from ints, the only field is an immutable string.
        /// </summary>
        public RelaySettings Copy() => (RelaySettings) MemberwiseClone();

        /// <summary>
        /// The service profile every player of a game must use.
        /// </summary>
        public string Profile = "default";

        /// <summary>
        /// Most players an allocation may hold.
        /// </summary>
        public int MaxConnections = 8;

        /// <summary>
        /// How long signing in, allocating or joining may take before the game
        /// is told the service is unavailable. Each call is a network round trip
        /// to a shared service.
        /// </summary>
        public int ServiceTimeoutMs = 20000;

        /// <summary>How long the connection itself may take once the code resolved.</summary>
        public int ConnectTimeoutMs = 10000;

        /// <summary>How long a connection waits for its queued frames to reach
        /// the relay after its owner closed, mirroring the other transports.</summary>
        public int DisconnectLingerMs = 2000;

        /// <summary>
        /// More than this many unacknowledged reliable bytes downs the connection.
        /// Two Match batches are at most 2 KB, so 64 KB is far past any honest
        /// peak and only a peer that has stopped reading reaches it: a relay that
        /// never fails would otherwise grow its queue without bound.
        /// </summary>
        public int MaxSendQueueBytes = 65536;

        /// <summary>
        /// Most events one pump drains. Packets left in the queue keep their FIFO
        /// order and arrive on a later pump.
        /// </summary>
        public int MaxEventsPerTick = 4096;

        /// <summary>
        /// One to 30 characters, drawn only from ASCII letters, digits, '-' and '_'. "default" and
        /// "my-game_2" pass, "my game" fails.
        /// </summary>
        public static bool ValidProfile(string p)
        {
            if (string.IsNullOrEmpty(p) || p.Length > 30) return false;
            foreach (char c in p)
            {
                // Explicit ranges keep out non-ASCII letters, which char.IsLetterOrDigit would
                // accept.
                if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                    return false;
            }
            return true;
        }
    }
}
