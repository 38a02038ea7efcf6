namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// The bytes' path through the relay: one driver, its connections named by handles from 1 up.
    /// Nothing moves but in Update, and Receive hands out what Update brought in, one event a call.
    /// </summary>
    public interface IRelayLink
    {
        /// <summary>Receive's answer when nothing is left.</summary>
        const int NoEvent = -1;
        /// <summary>Receive's answer when a connection ended: the far end left or went quiet.</summary>
        const int Ended = -2;
        /// <summary>Receive's answer when a client's connection came up.</summary>
        const int Opened = -3;

        bool Start(RelayGrant grant, bool host, out string error);
        void Update();
        RelayLinkStatus Status { get; }
        /// <summary>A new connection's handle, or -1 when none is waiting.</summary>
        int Accept();
        /// <summary>0 when sent, a negative code when the link would not take it.</summary>
        int Send(int connection, MatchChannel channel, byte[] data, int offset, int count);
        /// <summary>
        /// One event: the byte count of a message copied into buffer (with its connection and
        /// channel), Ended or Opened for a connection, or NoEvent.
        /// </summary>
        int Receive(out int connection, out MatchChannel channel, byte[] buffer);
        void Disconnect(int connection);
        int MaxPayload(MatchChannel channel);
    }
}
