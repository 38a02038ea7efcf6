using System;

namespace NorvaLor.Online.Match
{
    /// <summary>What a match endpoint talks through: peers come and go, bytes go out on a channel and come in through Received.</summary>
    public interface ITransport
    {
        bool IsHost { get; }
        int LocalPeer { get; }
        event Action<int> PeerConnected;
        event Action<int> PeerDisconnected;
        event BytesReceived Received;
        void Send(int peer, MatchChannel channel, byte[] data, int offset, int count);
        void Disconnect(int peer);
        void Close();
    }
}
