// Stand-in for Unity.Networking.Transport.NetworkPipeline: a pipeline of a NetworkDriver (0 plain, 1 reliable sequenced, 2 unreliable sequenced).
using System;

namespace Unity.Networking.Transport
{
    public struct NetworkPipeline : IEquatable<NetworkPipeline>
    {
        internal int m_Id;
        public static NetworkPipeline Null => new NetworkPipeline();
        public static bool operator ==(NetworkPipeline a, NetworkPipeline b) => a.m_Id == b.m_Id;
        public static bool operator !=(NetworkPipeline a, NetworkPipeline b) => a.m_Id != b.m_Id;
        public bool Equals(NetworkPipeline other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is NetworkPipeline p && p.m_Id == m_Id;
        public override int GetHashCode() => m_Id;
    }
}
