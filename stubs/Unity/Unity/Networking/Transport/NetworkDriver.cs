// Stand-in for Unity.Networking.Transport.NetworkDriver: a small working transport over UDP on the loopback. One socket per driver; a guest says hello until the host welcomes it (Connect event), the host Accepts; pipelines: plain, reliable sequenced (resent until acknowledged, delivered in order) and unreliable sequenced (older ones dropped); heartbeats keep a connection, silence past the disconnect timeout (the far end told with a goodbye) or a goodbye ends it (Disconnect event). Over the relay stand-in the host's port is published under its allocation. Everything moves in ScheduleUpdate.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Unity.Collections;
using Unity.Jobs;
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    public struct NetworkDriver : IDisposable
    {
        internal Driver m_Driver;

        public static NetworkDriver Create(NetworkSettings settings) => new NetworkDriver { m_Driver = new Driver(settings.m_Values ?? new NetworkSettings.Values()) };
        public static NetworkDriver Create() => Create(new NetworkSettings(Allocator.Persistent));

        public bool IsCreated => m_Driver != null && !m_Driver.disposed;
        public bool Bound => m_Driver != null && m_Driver.socket != null;
        public bool Listening => m_Driver != null && m_Driver.listening;

        /// <summary>
        /// Only the two sequenced stages change the id, and the last one listed wins, so equal
        /// stage lists give equal pipelines; Unity builds a distinct pipeline from every stage it
        /// is given.
        /// </summary>
        public NetworkPipeline CreatePipeline(params Type[] stages)
        {
            int id = 0;
            foreach (Type t in stages)
            {
                if (t == typeof(ReliableSequencedPipelineStage)) id = 1;
                else if (t == typeof(UnreliableSequencedPipelineStage)) id = 2;
            }
            return new NetworkPipeline { m_Id = id };
        }

        public int Bind(NetworkEndpoint endpoint) => m_Driver.Bind(endpoint);
        public int Listen() { m_Driver.listening = true; return 0; }
        public NetworkConnection Connect(NetworkEndpoint endpoint) => m_Driver.Connect(endpoint);
        public NetworkConnection Accept() => m_Driver.accepted.Count > 0 ? new NetworkConnection { m_Id = m_Driver.accepted.Dequeue() } : default;
        /// <summary>
        /// Does all receiving, resending and heartbeats right away and returns a default handle;
        /// Unity only schedules a job that must be completed later.
        /// </summary>
        public JobHandle ScheduleUpdate(JobHandle dependency = default) { m_Driver.Update(); return default; }
        /// <summary>
        /// Reports Established as soon as the socket is bound; Unity waits for the relay server to
        /// accept the bind.
        /// </summary>
        public RelayConnectionStatus GetRelayConnectionStatus() =>
            m_Driver.values.relay == null ? RelayConnectionStatus.NotUsingRelay : m_Driver.socket == null ? RelayConnectionStatus.NotEstablished : RelayConnectionStatus.Established;
        public int Disconnect(NetworkConnection connection) => m_Driver.Disconnect(connection.m_Id);

        public int BeginSend(NetworkPipeline pipe, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            writer = default;
            if (m_Driver.StateOf(connection.m_Id) != NetworkConnection.State.Connected) return -3;
            if (requiredPayloadSize > Driver.MaxPayload) return -5;
            writer = new DataStreamWriter(Driver.MaxPayload, connection, pipe);
            return 0;
        }
        public int BeginSend(NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0) =>
            BeginSend(NetworkPipeline.Null, connection, out writer, requiredPayloadSize);
        public int EndSend(DataStreamWriter writer)
        {
            if (writer.m_Buffer == null) return -1;
            if (writer.HasFailedWrites) return -4;
            DataStreamWriter.Buffer b = writer.m_Buffer;
            return m_Driver.Send(b.connection.m_Id, b.pipeline.m_Id, new ReadOnlySpan<byte>(b.data, 0, b.length)) ? b.length : -3;
        }
        /// <summary>
        /// Does nothing, because the writer holds no driver buffer here; in Unity it releases the
        /// reserved send buffer.
        /// </summary>
        public void AbortSend(DataStreamWriter writer) { }

        public NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader) => PopEvent(out connection, out reader, out _);
        public NetworkEvent.Type PopEvent(out NetworkConnection connection, out DataStreamReader reader, out NetworkPipeline pipe)
        {
            connection = default; reader = default; pipe = default;
            if (m_Driver.events.Count == 0) return NetworkEvent.Type.Empty;
            var e = m_Driver.events.Dequeue();
            connection = new NetworkConnection { m_Id = e.connection };
            pipe = new NetworkPipeline { m_Id = e.pipeline };
            if (e.data != null) reader = new DataStreamReader(e.data);
            return e.type;
        }

        public void Dispose() => m_Driver?.Dispose();

        internal sealed class Driver
        {
            /// <summary>
            /// Every send gets this capacity, whatever maxMessageSize the settings name.
            /// </summary>
            internal const int MaxPayload = 1400;
            const byte Hello = 1, Welcome = 2, Data = 3, Ack = 4, Bye = 5, Beat = 6;
            internal readonly NetworkSettings.Values values;
            internal Socket socket;
            internal bool listening, disposed;
            internal readonly Queue<int> accepted = new Queue<int>();
            internal readonly Queue<(NetworkEvent.Type type, int connection, int pipeline, byte[] data)> events = new Queue<(NetworkEvent.Type, int, int, byte[])>();
            readonly Dictionary<int, Peer> peers = new Dictionary<int, Peer>();
            readonly Stopwatch clock = Stopwatch.StartNew();
            static int s_NextId = 1;
            string portFile;

            sealed class Peer
            {
                internal int id, remoteId;
                internal IPEndPoint remote;
                internal NetworkConnection.State state;
                internal long lastHeard, lastSent, lastHello;
                internal int attempts;
                internal uint reliableOut = 1, reliableIn = 1, unreliableOut = 1, unreliableIn;
                internal readonly Dictionary<uint, (byte[] packet, long sent)> unacked = new Dictionary<uint, (byte[], long)>();
                internal readonly Dictionary<uint, byte[]> held = new Dictionary<uint, byte[]>();
            }

            internal Driver(NetworkSettings.Values v) { values = v; }

            long Now => clock.ElapsedMilliseconds;

            internal int Bind(NetworkEndpoint endpoint)
            {
                if (socket != null) return -1;
                // The socket is bound to the loopback whatever address the endpoint holds; Unity
                // binds the endpoint's own address.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false, ReceiveBufferSize = 4 << 20 };
                try { socket.Bind(new IPEndPoint(IPAddress.Loopback, endpoint.Port)); }
                catch (SocketException) { socket.Dispose(); socket = null; return -1; }
                if (values.relay is RelayServerData r && r.m_IsHost)
                {
                    // Over relay, the host writes its bound port to a file named after the
                    // allocation, instead of registering with a relay server as Unity does.
                    portFile = Path.Combine(Services.Relay.RelayService.Dir, "alloc-" + r.m_Allocation + ".port");
                    File.WriteAllText(portFile, ((IPEndPoint)socket.LocalEndPoint).Port.ToString(CultureInfo.InvariantCulture));
                }
                return 0;
            }

            IPEndPoint HostOf(NetworkEndpoint endpoint)
            {
                // A relay guest reads that file for the host's port and gets null until the file
                // exists, which leaves the peer unaddressed so that Update looks again.
                if (values.relay is RelayServerData r && !r.m_IsHost)
                {
                    string f = Path.Combine(Services.Relay.RelayService.Dir, "alloc-" + r.m_Allocation + ".port");
                    try { return File.Exists(f) ? new IPEndPoint(IPAddress.Loopback, int.Parse(File.ReadAllText(f).Trim(), CultureInfo.InvariantCulture)) : null; }
                    catch (Exception e) when (e is IOException || e is FormatException) { return null; }
                }
                return endpoint.ToIP();
            }

            internal NetworkConnection Connect(NetworkEndpoint endpoint)
            {
                if (socket == null && Bind(NetworkEndpoint.AnyIpv4) != 0) return default;
                var p = new Peer { id = s_NextId++, state = NetworkConnection.State.Connecting, lastHeard = Now };
                p.remote = HostOf(endpoint);
                pendingEndpoint = endpoint;
                peers[p.id] = p;
                p.lastHello = long.MinValue;
                return new NetworkConnection { m_Id = p.id };
            }
            NetworkEndpoint pendingEndpoint;

            internal NetworkConnection.State StateOf(int id) => peers.TryGetValue(id, out Peer p) ? p.state : NetworkConnection.State.Disconnected;

            void Raw(Peer p, byte kind, ReadOnlySpan<byte> body)
            {
                if (p.remote == null || socket == null) return;
                var packet = new byte[9 + body.Length];
                packet[0] = kind;
                BitConverter.TryWriteBytes(new Span<byte>(packet, 1, 4), p.id);
                BitConverter.TryWriteBytes(new Span<byte>(packet, 5, 4), p.remoteId);
                body.CopyTo(new Span<byte>(packet, 9, body.Length));
                SendPacket(p, packet);
            }

            void SendPacket(Peer p, byte[] packet)
            {
                try { socket.SendTo(packet, p.remote); } catch (SocketException) { }
                p.lastSent = Now;
            }

            internal bool Send(int id, int pipeline, ReadOnlySpan<byte> payload)
            {
                if (!peers.TryGetValue(id, out Peer p) || p.state != NetworkConnection.State.Connected) return false;
                uint seq = pipeline == 1 ? p.reliableOut++ : pipeline == 2 ? p.unreliableOut++ : 0;
                var body = new byte[5 + payload.Length];
                body[0] = (byte)pipeline;
                BitConverter.TryWriteBytes(new Span<byte>(body, 1, 4), seq);
                payload.CopyTo(new Span<byte>(body, 5, payload.Length));
                Raw(p, Data, body);
                if (pipeline == 1)
                {
                    var packet = new byte[9 + body.Length];
                    packet[0] = Data;
                    BitConverter.TryWriteBytes(new Span<byte>(packet, 1, 4), p.id);
                    BitConverter.TryWriteBytes(new Span<byte>(packet, 5, 4), p.remoteId);
                    body.CopyTo(packet, 9);
                    // Unacknowledged messages are kept without limit; Unity's reliable window, 32
                    // by default, caps the messages awaiting acknowledgement and makes further
                    // sends fail.
                    p.unacked[seq] = (packet, Now);
                }
                return true;
            }

            internal int Disconnect(int id)
            {
                if (!peers.TryGetValue(id, out Peer p)) return -1;
                for (int i = 0; i < 3; i++) Raw(p, Bye, ReadOnlySpan<byte>.Empty);
                peers.Remove(id);
                return 0;
            }

            void Lost(Peer p)
            {
                Disconnect(p.id);
                events.Enqueue((NetworkEvent.Type.Disconnect, p.id, 0, null));
            }

            internal void Update()
            {
                if (socket == null || disposed) return;
                var buffer = new byte[65536];
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    int n;
                    try
                    {
                        if (socket.Available <= 0) break;
                        n = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException) { continue; }
                    if (n < 9) continue;
                    Receive(buffer[0], BitConverter.ToInt32(buffer, 1), BitConverter.ToInt32(buffer, 5), new ReadOnlySpan<byte>(buffer, 9, n - 9), (IPEndPoint)from);
                }
                long now = Now;
                foreach (Peer p in new List<Peer>(peers.Values))
                {
                    if (p.state == NetworkConnection.State.Connecting)
                    {
                        if (p.remote == null) p.remote = HostOf(pendingEndpoint);
                        if (now - p.lastHello >= values.connectTimeoutMS || p.lastHello == long.MinValue)
                        {
                            if (p.attempts >= values.maxConnectAttempts) { Lost(p); continue; }
                            p.attempts++;
                            p.lastHello = now;
                            Raw(p, Hello, ReadOnlySpan<byte>.Empty);
                        }
                        continue;
                    }
                    if (now - p.lastHeard > values.disconnectTimeoutMS) { Lost(p); continue; }
                    foreach (var u in new List<KeyValuePair<uint, (byte[] packet, long sent)>>(p.unacked))
                        if (now - u.Value.sent >= values.resendTimeMS) { SendPacket(p, u.Value.packet); p.unacked[u.Key] = (u.Value.packet, now); }
                    if (now - p.lastSent >= values.heartbeatTimeoutMS) Raw(p, Beat, ReadOnlySpan<byte>.Empty);
                }
            }

            void Receive(byte kind, int senderId, int myId, ReadOnlySpan<byte> body, IPEndPoint from)
            {
                Peer p = null;
                if (kind == Hello)
                {
                    if (!listening) return;
                    foreach (Peer q in peers.Values) if (q.remoteId == senderId && q.remote.Equals(from)) p = q;
                    if (p == null)
                    {
                        p = new Peer { id = s_NextId++, remoteId = senderId, remote = from, state = NetworkConnection.State.Connected };
                        peers[p.id] = p;
                        accepted.Enqueue(p.id);
                    }
                    p.lastHeard = Now;
                    Raw(p, Welcome, ReadOnlySpan<byte>.Empty);
                    return;
                }
                if (!peers.TryGetValue(myId, out p) || !p.remote.Equals(from)) return;
                if (p.remoteId != 0 && p.remoteId != senderId) return;
                p.lastHeard = Now;
                switch (kind)
                {
                    case Welcome:
                        if (p.state == NetworkConnection.State.Connecting)
                        {
                            p.remoteId = senderId;
                            p.state = NetworkConnection.State.Connected;
                            events.Enqueue((NetworkEvent.Type.Connect, p.id, 0, null));
                        }
                        break;
                    case Bye:
                        Lost(p);
                        break;
                    case Ack:
                        if (body.Length >= 4) p.unacked.Remove(BitConverter.ToUInt32(body.Slice(0, 4)));
                        break;
                    case Data:
                        if (body.Length < 5 || p.state != NetworkConnection.State.Connected) return;
                        int pipe = body[0];
                        uint seq = BitConverter.ToUInt32(body.Slice(1, 4));
                        byte[] payload = body.Slice(5).ToArray();
                        if (pipe == 1)
                        {
                            var ack = new byte[4];
                            BitConverter.TryWriteBytes(ack, seq);
                            Raw(p, Ack, ack);
                            if (seq < p.reliableIn || p.held.ContainsKey(seq)) return;
                            p.held[seq] = payload;
                            while (p.held.TryGetValue(p.reliableIn, out byte[] next))
                            {
                                p.held.Remove(p.reliableIn);
                                p.reliableIn++;
                                events.Enqueue((NetworkEvent.Type.Data, p.id, 1, next));
                            }
                        }
                        else if (pipe == 2)
                        {
                            if (seq <= p.unreliableIn) return;
                            p.unreliableIn = seq;
                            events.Enqueue((NetworkEvent.Type.Data, p.id, 2, payload));
                        }
                        else events.Enqueue((NetworkEvent.Type.Data, p.id, 0, payload));
                        break;
                }
            }

            internal void Dispose()
            {
                if (disposed) return;
                disposed = true;
                foreach (Peer p in new List<Peer>(peers.Values)) Disconnect(p.id);
                socket?.Dispose();
                socket = null;
                if (portFile != null) { try { File.Delete(portFile); } catch (IOException) { } }
            }
        }
    }
}
