// Stand-in for Unity.Networking.Transport.Relay.RelayServerData: where a relay allocation is reached: its allocation (host or guest side); the endpoint is the loopback (the host's port is found when connecting).
using System;

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        internal Guid m_Allocation;
        internal bool m_IsHost;
        public string ConnectionType { get; }
        public NetworkEndpoint Endpoint => NetworkEndpoint.LoopbackIpv4;

        internal RelayServerData(Guid allocation, bool isHost, string connectionType)
        {
            m_Allocation = allocation; m_IsHost = isHost; ConnectionType = connectionType;
        }
    }
}
