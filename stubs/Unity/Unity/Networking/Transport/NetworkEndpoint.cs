// Stand-in for Unity.Networking.Transport.NetworkEndpoint: an IPv4 address and port.
using System;
using System.Net;

namespace Unity.Networking.Transport
{
    public struct NetworkEndpoint : IEquatable<NetworkEndpoint>
    {
        internal uint m_Address;
        public ushort Port { get; private set; }
        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint();
        public static NetworkEndpoint LoopbackIpv4 => new NetworkEndpoint { m_Address = 0x7F000001 };
        /// <summary>
        /// Always true here, even for a default endpoint, which Unity reports as invalid.
        /// </summary>
        public bool IsValid => true;
        internal IPEndPoint ToIP() => new IPEndPoint(new IPAddress(new[] { (byte)(m_Address >> 24), (byte)(m_Address >> 16), (byte)(m_Address >> 8), (byte)m_Address }), Port);
        public string Address => ToIP().ToString();
        public bool Equals(NetworkEndpoint other) => m_Address == other.m_Address && Port == other.Port;
        public override bool Equals(object obj) => obj is NetworkEndpoint e && Equals(e);
        public override int GetHashCode() => (int)m_Address ^ Port;
        public override string ToString() => Address;
    }
}
