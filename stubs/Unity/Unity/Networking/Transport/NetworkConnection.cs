// Stand-in for Unity.Networking.Transport.NetworkConnection: a connection of a NetworkDriver.
using System;

namespace Unity.Networking.Transport
{
    public struct NetworkConnection : IEquatable<NetworkConnection>
    {
        public enum State { Disconnected, Connecting, Connected }
    internal int m_Id;
        public bool IsCreated => m_Id != 0;
        public static bool operator ==(NetworkConnection a, NetworkConnection b) => a.m_Id == b.m_Id;
        public static bool operator !=(NetworkConnection a, NetworkConnection b) => a.m_Id != b.m_Id;
        public bool Equals(NetworkConnection other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is NetworkConnection c && c.m_Id == m_Id;
        public override int GetHashCode() => m_Id;
        public override string ToString() => "NetworkConnection[" + m_Id + "]";
    }
}
