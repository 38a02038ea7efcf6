using System;
using System.Net;
using System.Net.Sockets;

namespace NorvaLor.Online.Matchmaking
{
    // The LAN transport: plain UDP on IPv4 broadcast, no server.

    /// <summary>The datagram link over the real network, sending to the
    /// global broadcast address by default.</summary>
    public sealed class UdpDatagramLink : IDatagramLink
    {
        /// <summary>The default LAN port.</summary>
        public const int DefaultPort = 47701;

        readonly Socket socket;
        readonly IPEndPoint target;
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);

        public UdpDatagramLink(int bindPort = DefaultPort, IPEndPoint target = null)
        {
            // The default target uses DefaultPort, not bindPort, so a link bound elsewhere still
            // sends to the default port.
            this.target = target ?? new IPEndPoint(BroadcastAddress, DefaultPort);
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.EnableBroadcast = true;
            // Set before Bind, because the option only affects binds made after it.
            try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); }
            catch (Exception) { /* not always available; one instance per machine still works */ }
            socket.Bind(new IPEndPoint(IPAddress.Any, bindPort));
            // Non-blocking, so a receive never stalls a frame; TryReceive also checks Available
            // before reading.
            socket.Blocking = false;
        }

        /// <summary>The global broadcast, unless the NORVALOR_LAN_BROADCAST setting names another
        /// address (127.255.255.255 keeps the adverts on this machine).</summary>
        static IPAddress BroadcastAddress => IPAddress.TryParse(Environment.GetEnvironmentVariable("NORVALOR_LAN_BROADCAST"), out var a) ? a : IPAddress.Broadcast;

        /// <summary>The port actually bound (differs from DefaultPort when
        /// an ephemeral one is bound).</summary>
        public int BoundPort => ((IPEndPoint)socket.LocalEndPoint).Port;

        public void Broadcast(byte[] data, int count)
        {
            // A failed send is dropped; the next advert simply tries again.
            try { socket.SendTo(data, 0, count, SocketFlags.None, target); }
            catch (SocketException) { /* no network right now; matching just waits */ }
        }

        public bool TryReceive(byte[] buffer, out int count, out string from)
        {
            count = 0; from = "";
            try
            {
                if (socket.Available <= 0) return false;
                // ReceiveFrom overwrites the shared endpoint with the sender, which is read
                // straight after.
                count = socket.ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref any);
                from = ((IPEndPoint)any).Address.ToString();
                // An empty datagram reports false, like no datagram at all.
                return count > 0;
            }
            catch (SocketException) { return false; }
        }

        public void Close()
        {
            try { socket.Close(); }
            catch (Exception) { }
        }
    }
}
