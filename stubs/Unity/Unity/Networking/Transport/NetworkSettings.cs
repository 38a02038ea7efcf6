// Stand-in for Unity.Networking.Transport.NetworkSettings: a driver's settings (relay data, timeouts, reliable window), kept.
using System;
using Unity.Collections;
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    public struct NetworkSettings : IDisposable
    {
        internal sealed class Values
        {
            internal RelayServerData? relay;
            internal int connectTimeoutMS = 1000, maxConnectAttempts = 60, disconnectTimeoutMS = 30000, heartbeatTimeoutMS = 500;
            internal int resendTimeMS = 200;
        }
        internal Values m_Values;

        public NetworkSettings(Allocator allocator) { m_Values = new Values(); }

        Values V => m_Values ??= new Values();

        public NetworkSettings WithRelayParameters(ref RelayServerData serverData, int relayConnectionKeepAliveMS = 9000)
        {
            V.relay = serverData;
            return this;
        }
        /// <summary>
        /// Keeps only the connect, attempt, disconnect and heartbeat values, unlike Unity, which
        /// keeps every parameter.
        /// </summary>
        public NetworkSettings WithNetworkConfigParameters(int connectTimeoutMS = 1000, int maxConnectAttempts = 60, int disconnectTimeoutMS = 30000, int heartbeatTimeoutMS = 500, int reconnectionTimeoutMS = 2000, int maxFrameTimeMS = 0, int fixedFrameTimeMS = 0, int receiveQueueCapacity = 512, int sendQueueCapacity = 512, int maxMessageSize = 1400)
        {
            Values v = V;
            v.connectTimeoutMS = connectTimeoutMS; v.maxConnectAttempts = maxConnectAttempts;
            v.disconnectTimeoutMS = disconnectTimeoutMS; v.heartbeatTimeoutMS = heartbeatTimeoutMS;
            return this;
        }
        /// <summary>
        /// Uses only minimumResendTime, raised to at least 16 ms; Unity applies all three.
        /// </summary>
        public NetworkSettings WithReliableStageParameters(int windowSize = 32, int maximumResendTime = 200, int minimumResendTime = 64)
        {
            V.resendTimeMS = Math.Max(16, minimumResendTime);
            return this;
        }
        public void Dispose() { }
    }
}
