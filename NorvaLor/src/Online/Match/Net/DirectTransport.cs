using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace NorvaLor.Online.Match.Net
{
    // Our side of an ITransport over name services and two sockets. No engine type. Nothing the network sends is trusted; its bytes are parsed as raw data and bounded to a few known sizes, so nothing read off a socket ever becomes the size of an allocation.
    //
    // One thread, one instance owning it. Every method that touches a socket takes the monotonic time the caller passed to the last tick, so there is no clock read and a test can step the silence, the keep-alive and the linger; the time only moves forward.
    public sealed class DirectTransport : ITransport
    {
        public const int HostPeerId = 1;

        const byte TagMessage = 1, TagHello = 2, TagAccept = 3, TagKeepAlive = 4, TagDisconnect = 5;
        const byte TagPair = 33, TagPaired = 34, TagData = 35;

        readonly DirectSettings S;
        readonly List<Peer>    peers    = new List<Peer>();
        readonly List<Peer>    lingering= new List<Peer>();
        readonly List<Peer>    lost     = new List<Peer>();
        readonly List<Peer>    scratch  = new List<Peer>();
        /// <summary>
        /// One receive buffer shared by every peer. Feed copies each frame out of it before the
        /// next read.
        /// </summary>
        readonly byte[] rx     = new byte[16 * 1024];
        readonly byte[] dgram  = new byte[2048];
        /// <summary>
        /// Room for the tag, a 2-byte sequence number and the largest game payload.
        /// </summary>
        readonly byte[] udpOut = new byte[WireFormat.MaxGamePayloadBytes + 3];

        Socket listener, udp;
        /// <summary>Sockets this instance holds open, the two stages included.</summary>
        int mine;
        /// <summary>The last time the caller named, the clock every silence and linger is measured by.</summary>
        long now;
        /// <summary>The id the next connection gets, peer 1 is the host's own. Never reused for one instance's lifetime.</summary>
        int nextPeerId = 2;
        bool started, closed;
        /// <summary>Sockets this class holds open right now, process-wide.</summary>
        static int openSockets;

        Peer host;                 // the guest's end
        Task<IPAddress[]> resolving;
        long joinStartedAt;
        long nextPairAt;
        ulong myToken;
        bool paired;
        IPEndPoint hostUdp;

        /// <summary>The shim's blackout hook: true while it is faking the link closed, the transport stops reading and writing the accepted connections and discards datagrams until it reopens. Null is off.</summary>
        public Func<long, bool> Blackout;
        /// <summary>
        /// Asked on each use with the current clock, so a blackout can start or end within one
        /// tick.
        /// </summary>
        bool Black { get { return Blackout != null && Blackout(now); } }

        public DirectStats Stats { get; } = new DirectStats();

        /// <summary>
        /// The settings are copied, so later changes to the caller's object do not reach this
        /// instance.
        /// </summary>
        public DirectTransport(DirectSettings settings = null) { S = (settings ?? new DirectSettings()).Copy(); }

        public bool IsHost { get; private set; }
        public int LocalPeer { get; private set; }                // the host's own is 1, a guest's is the answer to its hello
        public DirectState State { get; private set; }
        public int Port { get; private set; }

        public DirectReason LastReason { get; private set; }
        public string LastDetail { get; private set; }
        public DirectSettings Settings { get { return S; } }
        public static int OpenSockets { get { return openSockets; } }

        /// <summary>Every peer that still counts, the one the host is waiting on is already here but does not count yet.</summary>
        public int PeerCount { get { int n = 0; foreach (var p in peers) if (!p.Dead && p.Accepted) n++; return n; } }

        public int ConnectionCount { get { int n = 0; foreach (var p in peers) if (!p.Dead) n++; return n; } }

        /// <summary>Sockets this instance holds open right now, on its two stages. An object that closed both is at zero.</summary>
        public int OpenSocketCount { get { return mine; } }

        /// <summary>Whether the peer's UDP path is paired. The host pairs each connection separately, a guest has one of its own.</summary>
        public bool IsPaired(int peer)
        {
            if (!IsHost) return paired && peer == HostPeerId && host != null && host.Accepted && !host.Dead;
            var p = Find(peer);
            return p != null && p.Udp != null;
        }

        /// <summary>What is waiting on a peer's socket, for staying under the limit before handing over more.</summary>
        public int QueuedBytes(int peer) { var p = Find(peer); return p == null ? 0 : p.Queued; }

        public event Action<int> PeerConnected;
        public event Action<int> PeerDisconnected;
        public event BytesReceived Received;
        public event DirectPeerLost PeerLost;
        public event DirectFailed Failed;

        // Waiting for a connection, on every interface or only this machine. 0 takes any free one, and the actual port is kept, because the port is what goes into the match. Every interface is reachable by anyone on the network: the default is only this machine.
        public bool StartHost(int port = 47700, bool everyInterface = false, long nowMs = 0)
        {
            return StartHost(port, everyInterface ? IPAddress.Any : IPAddress.Loopback, nowMs);
        }

        public bool StartHost(int port, IPAddress bindAddress, long nowMs)
        {
            if (started || closed) return false;
            started = true; IsHost = true; LocalPeer = HostPeerId; now = nowMs;

            // Checked after started is set, so an instance whose host call failed cannot be
            // started again.
            if (bindAddress == null || port < 0 || port > 65535) { Fail(DirectReason.BindFailed, "no address, or a port outside 0 to 65535"); return false; }
            string first = null;
            // On port 0 a second try is worth taking, because both sockets must be on the same number. On a port the player named, one attempt is the answer: a second try would move off the port they asked for.
            for (int attempt = 0; attempt < (port == 0 ? 8 : 1); attempt++)
            {
                Socket u = null, t = null;
                try
                {
                    u = Track(new Socket(bindAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp));
                    u.Blocking = false;
                    u.Bind(new IPEndPoint(bindAddress, port));
                    // The datagram socket is bound first, and the stream socket then takes the
                    // same number. On port 0 that number can already be taken for TCP, which is
                    // why the loop retries.
                    int bound = ((IPEndPoint)u.LocalEndPoint).Port;
                    t = Track(new Socket(bindAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp));
                    t.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // so a host restarting does not wait out the old one
                    t.Bind(new IPEndPoint(bindAddress, bound));
                    t.Listen(16);
                    t.Blocking = false;
                    udp = u; listener = t; Port = bound;
                    State = DirectState.Hosting;
                    return true;
                }
                catch (Exception e) { first = e.Message; Shut(ref u, reset: false); Shut(ref t, reset: false); }
            }
            Fail(DirectReason.BindFailed, "cannot host on port " + port + ": " + first);
            return false;
        }

        // Connecting to a host by an address string. Nothing is blocked on: the lookup, if there is one, goes to a name service off this thread and is picked up on a later tick, and a lookup that never ends still fails on time.
        public bool StartJoin(string address, long nowMs)
        {
            if (started || closed) return false;
            started = true; IsHost = false; now = nowMs; joinStartedAt = nowMs;

            string host; IPAddress literal; int port; string why;
            if (!DirectWire.TryParseAddress(address, 47700, out host, out literal, out port, out why))
            { Fail(DirectReason.BadAddress, "\"" + address + "\": " + why); return false; }
            Port = port;

            if (literal != null) { BeginConnect(literal); return State != DirectState.Failed; }

            State = DirectState.Resolving;
            try
            {
                resolving = Dns.GetHostAddressesAsync(host);
                // Observed, or a name that never comes back is a task fault nothing looks at. The timeout below is what reports it.
                resolving.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e) { Fail(DirectReason.NameNotFound, host + ": " + e.Message); return false; }
            return true;
        }

        void BeginConnect(IPAddress ip)
        {
            Socket s = null;
            try
            {
                s = Track(new Socket(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp));
                s.Blocking = false;
                s.NoDelay = true;
                host = new Peer { Id = HostPeerId, Tcp = s, Remote = new IPEndPoint(ip, Port), ConnectedAt = now, LastHeard = now, LastSent = now };
                State = DirectState.Connecting;
                // A non-blocking connect reports that it is in progress by throwing. Those codes
                // are not failures, and PollConnect finishes the connect later.
                try { s.Connect(host.Remote); } catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.InProgress || e.SocketErrorCode == SocketError.AlreadyInProgress || e.SocketErrorCode == SocketError.IOPending) { }
            }
            catch (SocketException e) { Fail(e.SocketErrorCode == SocketError.ConnectionRefused ? DirectReason.ConnectRefused : DirectReason.SocketFailed, e.SocketErrorCode + ": " + e.Message); }
            catch (Exception e) { Fail(DirectReason.SocketFailed, e.Message); }
        }

        // Both sides move through one call. Nothing in it waits for a remote answer, there is no sleep, and a body acts only on what a peer has already sent, so an object that is not ticked simply holds its connections.
        public void Tick(long nowMs)
        {
            if (closed) return;
            // Time only moves forward. An earlier nowMs leaves the clock where it was.
            if (nowMs > now) now = nowMs;
            if (IsHost) { if (State == DirectState.Hosting) TickHost(); }
            else TickGuest();
            // A handler raised during the tick may have closed the transport. Lingering peers and
            // lost peers are then already cleared.
            if (closed) return;
            TickLingering();
            RaiseLost();
        }

        void TickHost()
        {
            if (!Black) AcceptNew();
            scratch.Clear();
            scratch.AddRange(peers);
            // Walks a copy, because a peer handler can call Disconnect or Close, and both change
            // peers during the loop.
            foreach (var p in scratch) { if (!p.Dead && !p.Leaving) PumpPeer(p); if (closed) return; }
            DrainUdp();
        }

        void TickGuest()
        {
            switch (State)
            {
                case DirectState.Resolving:
                    if (resolving.IsCompleted)
                    {
                        IPAddress pick = null;
                        if (resolving.Status == TaskStatus.RanToCompletion && resolving.Result != null)
                        {
                            // An IPv4 address is preferred, and IPv6 is used only when the name
                            // has no IPv4 address.
                            foreach (var a in resolving.Result) if (a.AddressFamily == AddressFamily.InterNetwork) { pick = a; break; }
                            if (pick == null) foreach (var a in resolving.Result) if (a.AddressFamily == AddressFamily.InterNetworkV6) { pick = a; break; }
                        }
                        resolving = null;
                        if (pick == null) { Fail(DirectReason.NameNotFound, "the name has no address"); return; }
                        BeginConnect(pick); return;
                    }
                    // Lookup, connect and hello all share one deadline counted from joinStartedAt.
                    // A slow lookup shortens the time left for connecting.
                    if (now - joinStartedAt > S.ConnectTimeoutMs) { Fail(DirectReason.ConnectTimedOut, "the name lookup took over " + S.ConnectTimeoutMs + " ms"); return; }
                    break;
                case DirectState.Connecting:
                    PollConnect();
                    break;
                case DirectState.Handshaking:
                case DirectState.Open:
                    PumpPeer(host);
                    if (closed || host == null || host.Dead || host.Leaving) return;
                    // The same join deadline applies here. The host's own HelloTimeoutMs only
                    // guards connections it accepted.
                    if (!host.Accepted && now - joinStartedAt > S.ConnectTimeoutMs)
                    { Fail(DirectReason.ConnectTimedOut, "connected, but the host did not answer the hello"); return; }
                    DrainUdp();
                    if (!closed && State == DirectState.Open && !paired && now >= nextPairAt)
                    {
                        nextPairAt = now + S.PairResendMs;
                        SendDatagram(DirectWire.TokenDatagram(TagPair, myToken), 13, new IPEndPoint(host.Remote.Address, host.Remote.Port));
                    }
                    break;
            }
        }

        void PollConnect()
        {
            Socket s = host.Tcp;
            bool ready, err;
            // A finished connect shows as writable and a failed one as an error. SO_ERROR below
            // tells the two apart.
            try { ready = s.Poll(0, SelectMode.SelectWrite); err = s.Poll(0, SelectMode.SelectError); }
            catch (Exception e) { Fail(DirectReason.SocketFailed, e.Message); return; }
            if (ready || err)
            {
                int soErr = 0;
                try { soErr = (int)s.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error); } catch { }
                if (soErr != 0 || !IsConnected(s))
                {
                    Fail(DirectReason.ConnectRefused,
                        "nobody answers at " + host.Remote + (soErr != 0 ? " (" + (SocketError)soErr + ")" : ""));
                    return;
                }
                Connected();
                return;
            }
            if (now - joinStartedAt > S.ConnectTimeoutMs) Fail(DirectReason.ConnectTimedOut, "no connection to " + host.Remote + " within " + S.ConnectTimeoutMs + " ms");
        }

        static bool IsConnected(Socket s)
        {
            if (s.Connected) return true;
            try { return s.RemoteEndPoint != null; } catch { return false; }
        }

        void Connected()
        {
            Socket s = host.Tcp;
            try
            {
                var local = (IPEndPoint)s.LocalEndPoint;
                udp = Track(new Socket(local.AddressFamily, SocketType.Dgram, ProtocolType.Udp));
                udp.Blocking = false;
                // The datagram socket takes the stream connection's local address with any free
                // port. The host learns that port from the pairing datagram.
                udp.Bind(new IPEndPoint(local.Address, 0));
            }
            catch (Exception e) { Fail(DirectReason.SocketFailed, "the UDP socket: " + e.Message); return; }

            State = DirectState.Handshaking;
            host.LastHeard = now;
            myToken = NewToken();
            var body = DirectWire.TokenBody(myToken);
            if (Queue(host, TagHello, body, 0, body.Length)) Flush(host);   // the first bytes the host will read from us
        }

        // Not called while the shim's blackout stands, so nothing behind it can happen while it is closed: a body that polled around it would accept a connection and pair a peer under a link that stood closed.
        void AcceptNew()
        {
            // At most 16 accepts a tick, so a burst of connections cannot hold up the rest of the
            // tick.
            for (int i = 0; i < 16; i++)
            {
                bool waiting;
                try { waiting = listener.Poll(0, SelectMode.SelectRead); } catch { break; }
                if (!waiting) return;
                Socket s;
                try { s = listener.Accept(); } catch { break; }
                Track(s);
                // ConnectionCount includes connections still waiting on their hello, so
                // connections that never finish their hello still count against MaxConnections.
                if (ConnectionCount >= S.MaxConnections) { Stats.ConnectionsRefused++; Shut(ref s, reset: false); continue; }
                try
                {
                    s.Blocking = true;
                    s.Blocking = false;
                    s.NoDelay = true;
                    peers.Add(new Peer { Id = nextPeerId++, Tcp = s, Remote = (IPEndPoint)s.RemoteEndPoint, ConnectedAt = now, LastHeard = now, LastSent = now });
                }
                catch { Shut(ref s, reset: false); }
            }
        }

        void PumpPeer(Peer p)
        {
            // Blackout applies only to accepted peers. Connections still in their handshake keep
            // being pumped.
            if (p.Accepted && Black)
            {
                // The reliable stream is the one channel a blackout simply suspends: these bytes are flow-controlled and resent by TCP, so nothing is lost and nothing is written while it is, and only the silence is still measured.
                if (now - p.LastHeard > S.SilenceMs) Drop(p, DirectReason.Timeout, "silent for " + (now - p.LastHeard) + " ms (in the shim's blackout)");
                return;
            }
            Flush(p);
            if (p.Dead) return;
            Read(p);
            if (p.Dead || p.Leaving || closed) return;
            if (!p.Accepted)
            {
                // Only the host times out a missing hello here. A guest's wait for an accept runs
                // on the join deadline.
                if (IsHost && now - p.ConnectedAt > S.HelloTimeoutMs) Drop(p, DirectReason.HelloTimedOut, "no hello within " + S.HelloTimeoutMs + " ms");
                return;
            }
            if (now - p.LastHeard > S.SilenceMs) { Drop(p, DirectReason.Timeout, "silent for " + (now - p.LastHeard) + " ms"); return; }
            // Queue stamps LastSent, so any frame sent recently postpones the keep-alive.
            if (now - p.LastSent >= S.KeepAliveMs && Queue(p, TagKeepAlive, null, 0, 0)) Flush(p);
        }

        void Read(Peer p)
        {
            // At most 64 reads of 16 KiB a tick, which is 1 MiB per peer.
            for (int guard = 0; guard < 64; guard++)
            {
                var s = p.Tcp;
                if (s == null) return;
                int n; SocketError err;
                try { n = s.Receive(rx, 0, rx.Length, SocketFlags.None, out err); }
                catch (Exception e) { Drop(p, Unaccepted(p, DirectReason.Lost), e.Message); break; }
                if (err == SocketError.WouldBlock) return;
                if (err != SocketError.Success) { Drop(p, Unaccepted(p, DirectReason.Lost), "the connection was reset (" + err + ")"); return; }
                if (n == 0) { Drop(p, Unaccepted(p, DirectReason.Lost), "the connection closed without a goodbye"); return; }
                p.LastHeard = now;
                Stats.TcpBytesReceived += n;
                // A leaving peer is still read so its close is noticed, but its frames are not
                // parsed.
                if (p.Leaving) continue;
                Feed(p, rx, n);
                if (p.Dead || p.Leaving || closed) return;
            }
        }

        /// <summary>
        /// A guest whose connection fails before its accept reports Refused rather than the
        /// specific cause.
        /// </summary>
        DirectReason Unaccepted(Peer p, DirectReason r) { return IsHost || p.Accepted ? r : DirectReason.Refused; }

        // Reads a stream of bytes out as frames. The length is bounded, and a size that is not one a frame can be stops the read instead of resizing anything.
        void Feed(Peer p, byte[] b, int n)
        {
            int i = 0;
            while (i < n)
            {
                if (p.InHave < 2)
                {
                    int take = Math.Min(2 - p.InHave, n - i);
                    Buffer.BlockCopy(b, i, p.In, p.InHave, take);
                    p.InHave += take; i += take;
                    if (p.InHave < 2) return;
                    int want = DirectWire.GetU16(p.In, 0);
                    // The length field counts the kind byte plus the body, so zero can never be a
                    // frame and the largest is a full game payload plus its kind byte. That is
                    // exactly what the In buffer holds after its two length bytes, so a larger
                    // claim is dropped before any copy could run past it.
                    if (want == 0 || want > WireFormat.MaxGamePayloadBytes + 1) { Drop(p, DirectReason.Malformed, "a frame of " + want + " bytes"); return; }
                    continue;
                }
                int total = DirectWire.GetU16(p.In, 0);
                // Copies only what this frame still lacks. With a 10-byte frame (total 10) and 5
                // bytes already held, 2 + 10 - 5 = 7 more are wanted, and anything after that in
                // the chunk starts the next frame.
                int copy = Math.Min(2 + total - p.InHave, n - i);
                Buffer.BlockCopy(b, i, p.In, p.InHave, copy);
                p.InHave += copy; i += copy;
                if (p.InHave < 2 + total) return;
                // Reset before the frame is handed over, because the In buffer is reused by the
                // next frame. A handler must copy what it keeps.
                p.InHave = 0;
                Stats.FramesReceived++;
                OnFrame(p, p.In, 2, total);
                if (p.Dead || p.Leaving || closed) return;
            }
        }

        // The surface itself, gated. Before a connection's hello and its accept, data is refused, because its token has not been checked and its id has not been given to the match.
        void OnFrame(Peer p, byte[] b, int off, int len)
        {
            byte kind = b[off];
            int body = off + 1, n = len - 1;
            switch (kind)
            {
                case TagMessage:
                    if (!p.Accepted) { Drop(p, DirectReason.Malformed, "data before the handshake"); return; }
                    Received?.Invoke(p.Id, MatchChannel.Reliable, b, body, n);
                    return;
                case TagKeepAlive:
                    if (n != 0) Drop(p, DirectReason.Malformed, "a keep-alive with a body");
                    return;
                case TagDisconnect:
                    Drop(p, p.Accepted ? DirectReason.Left : Unaccepted(p, DirectReason.Left), "said goodbye");
                    return;

                case TagHello:
                    ulong token;
                    if (!IsHost || p.Accepted || !DirectWire.ReadTokenBody(b, body, n, out token)) { Drop(p, DirectReason.Malformed, "a hello out of turn or unreadable"); return; }
                    // Two accepted connections with one token would make a pairing datagram
                    // ambiguous, so the second hello carrying it is refused.
                    foreach (var o in peers) if (o != p && !o.Dead && o.Accepted && o.Token == token) { Drop(p, DirectReason.Malformed, "a token already in use"); return; }
                    p.Token = token; p.Accepted = true;
                    var id = new byte[4];
                    // The id goes out big-endian in four bytes. The guest's TagAccept case
                    // reassembles it in the same order.
                    id[0] = (byte)((uint)p.Id >> 24); id[1] = (byte)(p.Id >> 16); id[2] = (byte)(p.Id >> 8); id[3] = (byte)p.Id;
                    if (!Queue(p, TagAccept, id, 0, 4)) return;
                    Flush(p);                                // the host's side of the handshake is not up until the guest has read its id
                    if (p.Dead) return;
                    PeerConnected?.Invoke(p.Id);
                    return;

                case TagAccept:
                    if (IsHost || p.Accepted || n != 4) { Drop(p, DirectReason.Malformed, "an accept out of turn"); return; }
                    LocalPeer = (b[body] << 24) | (b[body + 1] << 16) | (b[body + 2] << 8) | b[body + 3];
                    p.Accepted = true;
                    State = DirectState.Open;
                    // The first pairing datagram goes out on the next guest tick.
                    nextPairAt = now;
                    PeerConnected?.Invoke(HostPeerId);
                    return;

                default:
                    // A kind this build has not got at all is not something to skip over, because skipping is a choice about what a message meant.
                    Drop(p, DirectReason.Malformed, "frame kind " + kind);
                    return;
            }
        }

        // A frame goes behind everything that waits to be sent, on the ordered channel: the match expects this order. Over the limit is a peer that is not reading, and is cut off rather than buffered without bound.
        bool Queue(Peer p, byte kind, byte[] body, int offset, int count)
        {
            if (p.Dead) return false;
            int need = 3 + count;
            if (p.Queued + need > S.MaxSendQueueBytes) { Drop(p, DirectReason.Overflow, "over " + S.MaxSendQueueBytes + " bytes waiting to be sent"); return false; }
            // Space is found first by sliding the unsent bytes to the front, and only then by
            // doubling. The check above already caps what is waiting, so the doubling is bounded
            // by the queue limit plus one frame.
            if (p.OutEnd + need > p.Out.Length)
            {
                if (p.OutStart > 0) { Buffer.BlockCopy(p.Out, p.OutStart, p.Out, 0, p.Queued); p.OutEnd -= p.OutStart; p.OutStart = 0; }
                if (p.OutEnd + need > p.Out.Length)
                {
                    int size = p.Out.Length;
                    while (size < p.OutEnd + need) size *= 2;
                    var bigger = new byte[size];
                    Buffer.BlockCopy(p.Out, 0, bigger, 0, p.OutEnd);
                    p.Out = bigger;
                }
            }
            // The length written is kind plus body, while need also counts the two length bytes. A
            // 10-byte body takes 13 bytes in Out and carries 11 in its length field.
            DirectWire.PutU16(p.Out, p.OutEnd, 1 + count);
            p.Out[p.OutEnd + 2] = kind;
            if (count > 0) Buffer.BlockCopy(body, offset, p.Out, p.OutEnd + 3, count);
            p.OutEnd += need;
            p.LastSent = now;
            Stats.FramesSent++;
            return true;
        }

        void Flush(Peer p)
        {
            while (p.Queued > 0)
            {
                var s = p.Tcp;
                if (s == null) return;
                int n; SocketError err;
                try
                {
                    // Writes only when the socket can take one, so a socket still waiting for its connect to end is not written to.
                    if (!s.Poll(0, SelectMode.SelectWrite)) return;
                    n = s.Send(p.Out, p.OutStart, Math.Min(p.Queued, WriteChunk), SocketFlags.None, out err);
                }
                catch (Exception e) { Drop(p, Unaccepted(p, DirectReason.Lost), e.Message); return; }
                // A write that reports success but takes nothing is treated like WouldBlock. The
                // bytes stay queued for the next flush instead of looping.
                if (err == SocketError.WouldBlock || (err == SocketError.Success && n <= 0)) return;
                if (err != SocketError.Success) { Drop(p, Unaccepted(p, DirectReason.Lost), "a write failed (" + err + ")"); return; }
                p.OutStart += n;
                Stats.TcpBytesSent += n;
            }
            // Reached only when everything was written, so the next frame starts writing at offset
            // 0 again.
            p.OutStart = p.OutEnd = 0;
        }

        // The most handed to one write.
        const int WriteChunk = 2048;

        // Receives until Poll says nothing is waiting, at most 1024 datagrams a tick.
        void DrainUdp()
        {
            if (udp == null) return;
            for (int guard = 0; guard < 1024; guard++)
            {
                bool waiting;
                try { waiting = udp.Poll(0, SelectMode.SelectRead); } catch { break; }
                if (!waiting) return;
                if (Black)
                {
                    // What the shim's blackout would hide is never seen and never answered: it is read and discarded here, and a pairing lost this way is one the guest sends again after the link reopens.
                    try { EndPoint sink = new IPEndPoint(IPAddress.Any, 0); udp.ReceiveFrom(dgram, 0, dgram.Length, SocketFlags.None, ref sink); }
                    catch { break; }
                    continue;
                }
                var from = udp.AddressFamily == AddressFamily.InterNetworkV6
                    ? (EndPoint)new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = udp.ReceiveFrom(dgram, 0, dgram.Length, SocketFlags.None, ref from); }
                catch (SocketException e) { if (e.SocketErrorCode == SocketError.WouldBlock) break; Stats.DatagramsIgnored++; continue; }
                catch { break; }
                Stats.DatagramsReceived++;
                Stats.UdpBytesReceived += n;
                if (IsHost) HostDatagram((IPEndPoint)from, n);
                else GuestDatagram((IPEndPoint)from, n);
                if (closed || udp == null) return;
            }
        }

        // A datagram is trusted for nothing: only a pairing the matching connection's token names, from that connection's address, and only data from the paired address and port.
        void HostDatagram(IPEndPoint from, int n)
        {
            byte kind = n > 0 ? dgram[0] : (byte)0;
            if (kind == TagPair && DirectWire.ReadTokenBody(dgram, 1, n - 1, out var token))
            {
                foreach (var p in peers)
                    if (!p.Dead && !p.Leaving && p.Accepted && p.Token == token)
                    {
                        // A token from an address other than its connection's is not a pairing.
                        // The break falls through to counting the datagram as ignored.
                        if (!DirectWire.SameAddress(p.Remote.Address, from.Address)) break;
                        p.Udp = new IPEndPoint(from.Address, from.Port);
                        SendDatagram(DirectWire.TokenDatagram(TagPaired, token), 13, p.Udp);
                        return;
                    }
                Stats.DatagramsIgnored++;
                return;
            }
            if (kind == TagData && n >= 3 && n <= WireFormat.MaxGamePayloadBytes + 3)
            {
                foreach (var p in peers)
                    if (!p.Dead && !p.Leaving && p.Accepted && DirectWire.SameEndPoint(p.Udp, from))
                    { Deliver(p, n); return; }
            }
            Stats.DatagramsIgnored++;
        }

        void GuestDatagram(IPEndPoint from, int n)
        {
            byte kind = n > 0 ? dgram[0] : (byte)0;
            if (kind == TagPaired && DirectWire.ReadTokenBody(dgram, 1, n - 1, out var token) && token == myToken && DirectWire.SameAddress(from.Address, host.Remote.Address))
            { hostUdp = new IPEndPoint(from.Address, from.Port); paired = true; return; }
            if (kind == TagData && paired && DirectWire.SameEndPoint(from, hostUdp) && n >= 3 && n <= WireFormat.MaxGamePayloadBytes + 3)
            { Deliver(host, n); return; }
            Stats.DatagramsIgnored++;
        }

        // An unreliable datagram carries its sender-order number, and one that is not newer than the last one from that peer is dropped here rather than handed over, because the match's newer-state-wins rule is exactly this comparison.
        void Deliver(Peer p, int n)
        {
            var num = (ushort)DirectWire.GetU16(dgram, 1);
            // The first datagram from a peer is always taken. After that, only numbers that
            // DirectWire.Newer ranks above the last one pass.
            if (p.HaveRecvSeq && !DirectWire.Newer(num, p.RecvSeq)) { Stats.DatagramsStale++; return; }
            p.HaveRecvSeq = true; p.RecvSeq = num;
            Received?.Invoke(p.Id, MatchChannel.Unreliable, dgram, 3, n - 3);
        }

        // Send never waits: a queue the limit would overflow is a failure naming it, not a frame silently dropped.

        bool SendDatagram(byte[] b, int count, IPEndPoint to)
        {
            if (udp == null || to == null) return false;
            try
            {
                // Writes only when the socket can take one without blocking, because a send that would have to wait is a datagram the link simply does not carry.
                if (!udp.Poll(0, SelectMode.SelectWrite)) return false;
                int n = udp.SendTo(b, 0, count, SocketFlags.None, to);
                Stats.DatagramsSent++;
                Stats.UdpBytesSent += n;
                return true;
            }
            catch { return false; }
        }

        public void Send(int peer, MatchChannel channel, byte[] data, int offset, int count)
        {
            // Written as offset > data.Length - count so the bounds check cannot overflow the way
            // offset + count could.
            if (closed || data == null || offset < 0 || count < 0 || offset > data.Length - count) return;
            var p = Find(peer);
            // The payload cap matches udpOut, which has room for a tag, a 2-byte sequence number
            // and at most MaxGamePayloadBytes.
            if (p == null || !p.Accepted || count > WireFormat.MaxGamePayloadBytes) { Stats.SendsRefused++; return; }
            if (channel == MatchChannel.Reliable) { if (Queue(p, TagMessage, data, offset, count)) Flush(p); return; }

            IPEndPoint to = IsHost ? p.Udp : (paired ? hostUdp : null);
            if (to == null) { Stats.UnreliableUnsent++; return; }
            // The number advances even when the send below fails, so the receiver sees a gap,
            // never a repeat. In an unchecked context a ushort goes from 65535 to 0.
            p.SendSeq++;
            udpOut[0] = TagData; DirectWire.PutU16(udpOut, 1, p.SendSeq);
            Buffer.BlockCopy(data, offset, udpOut, 3, count);
            if (!SendDatagram(udpOut, 3 + count, to)) Stats.UnreliableUnsent++;
        }

        public void Disconnect(int peer)
        {
            if (closed) return;
            var p = Find(peer);
            if (p == null) return;
            p.Leaving = true;
            // Taken out of peers and marked Leaving before its goodbye is queued, so Find no
            // longer returns it and a later Drop raises nothing for it.
            peers.Remove(p);
            if (!IsHost) EndGuestQuietly();
            Queue(p, TagDisconnect, null, 0, 0);
            // One more attempt at the flush, and then the socket either way once the linger runs out, so a player cancelling is back in a moment rather than minutes away.
            p.LingerUntil = now + S.DisconnectLingerMs;
            Flush(p);
            // Closed at once when the goodbye went out in full or the socket already failed.
            // Anything still unwritten waits in lingering until the linger runs out.
            if (p.Dead || p.Queued == 0) { Shut(ref p.Tcp, reset: false); p.Dead = true; }
            else lingering.Add(p);
        }

        // A departing peer keeps its goodbye going out until it is written or the linger runs out.
        void TickLingering()
        {
            for (int i = lingering.Count - 1; i >= 0; i--)
            {
                var p = lingering[i];
                if (!p.Dead) Flush(p);
                if (!p.Dead) Read(p);
                // The deadline is strictly after LingerUntil, so a linger of 0 still gets the
                // flush on the next tick.
                if (p.Dead || p.Queued == 0 || now > p.LingerUntil)
                {
                    Shut(ref p.Tcp, reset: false);
                    p.Dead = true;
                    lingering.RemoveAt(i);
                }
            }
        }

        // Says goodbye to every peer that can still take it, then closes everything. A second close does nothing.
        public void Close()
        {
            if (closed) return;
            closed = true;
            var all = new List<Peer>(peers);
            if (!IsHost && host != null) all.Add(host);
            foreach (var p in all)
                if (!p.Dead && !p.Leaving)
                {
                    // The goodbye is only queued when it fits, because Queue would otherwise drop
                    // the peer for overflow in the middle of closing.
                    if (p.Accepted && p.Tcp != null && p.Queued + 3 <= S.MaxSendQueueBytes) { Queue(p, TagDisconnect, null, 0, 0); Flush(p); }
                    Shut(ref p.Tcp, reset: false);
                    p.Dead = true;
                }
            foreach (var p in lingering) { if (!p.Dead) Flush(p); Shut(ref p.Tcp, reset: false); p.Dead = true; }
            ShutAll(reset: false);
            if (State != DirectState.Failed) State = DirectState.Closed;
        }

        // The player cancelling out of a lobby that was never a match, it does not get to pause for the other end.
        public void Abort()
        {
            if (closed) return;
            closed = true;
            // Abort resets the connections instead of sending a goodbye. The guest's own
            // connection is reset in ShutAll.
            foreach (var p in peers) { Shut(ref p.Tcp, reset: true); p.Dead = true; }
            foreach (var p in lingering) { Shut(ref p.Tcp, reset: true); p.Dead = true; }
            ShutAll(reset: true);
            State = DirectState.Closed;
        }

        void ShutAll(bool reset)
        {
            if (host != null) Shut(ref host.Tcp, reset);
            // The listener and the datagram socket are never reset. Reset only applies linger to
            // stream connections.
            Shut(ref listener, false); Shut(ref udp, false);
            peers.Clear(); lingering.Clear(); lost.Clear();
            resolving = null;
        }

        void EndGuestQuietly()
        {
            Shut(ref udp, false);
            paired = false;
            State = DirectState.Closed;
            LastReason = DirectReason.None;
        }

        void Drop(Peer p, DirectReason reason, string detail)
        {
            if (p.Dead) return;
            p.Dead = true; p.Reason = reason; p.Detail = detail;
            Shut(ref p.Tcp, reset: false);
            // The peer is still marked dead and its socket shut, but a departure the caller asked
            // for is not added to lost, so no event follows it.
            if (p.Leaving) return;              // a peer that went away on purpose is no one's failure, there is nothing to re-raise
            if (IsHost && !p.Accepted) Stats.ConnectionsDroppedUnaccepted++;
            if (!IsHost)
            {
                Shut(ref udp, false);
                paired = false;
                // Only a goodbye from the host ends a guest in Closed. Every other loss leaves it
                // Failed, with the reason kept for LastReason.
                State = (reason == DirectReason.Left) ? DirectState.Closed : DirectState.Failed;
                LastReason = reason;
                LastDetail = detail;
            }
            lost.Add(p);
        }

        void RaiseLost()
        {
            // Stops as soon as a handler closes the transport, because Close has already cleared
            // lost and torn everything down.
            while (lost.Count > 0 && !closed)
            {
                var p = lost[0]; lost.RemoveAt(0);
                peers.Remove(p);
                // A host-side connection that never finished its hello disappears without an
                // event. On a guest, a connection that was never accepted is reported through
                // Failed.
                if (p.Accepted)
                {
                    PeerLost?.Invoke(p.Id, p.Reason, p.Detail);
                    if (closed) return;
                    PeerDisconnected?.Invoke(p.Id);
                }
                else if (!IsHost)
                {
                    Failed?.Invoke(p.Reason, p.Detail);
                }
            }
        }

        // A fault stops the transport's body at once, so a tick still queued behind it reads the teardown, not a half-open connection that might still pair.
        void Fail(DirectReason reason, string detail)
        {
            // Fail acts once. A second fault, or one after Close, changes neither the state nor
            // the reason already reported.
            if (State == DirectState.Failed || closed) return;
            State = DirectState.Failed;
            LastReason = reason;
            LastDetail = detail;
            // Marking the guest's connection dead and leaving makes Find return null. ShutAll then
            // closes its socket.
            if (host != null) { host.Dead = true; host.Leaving = true; }
            ShutAll(reset: false);
            Failed?.Invoke(reason, detail);
        }

        Peer Find(int peer)
        {
            if (!IsHost)
            {
                if (host == null || peer != HostPeerId || host.Dead || host.Leaving) return null;
                return host;
            }
            foreach (var p in peers) if (p.Id == peer && !p.Dead && !p.Leaving) return p;
            return null;
        }

        Socket Track(Socket s) { openSockets++; mine++; return s; }
        void Shut(ref Socket s, bool reset)
        {
            if (s == null) return;
            var x = s; s = null;
            try
            {
                // A zero-second linger makes Close reset the connection. Otherwise the send side
                // is shut first, so the far end reads a clean end of stream.
                if (reset) x.LingerState = new LingerOption(true, 0);
                else if (x.SocketType == SocketType.Stream && x.Connected) x.Shutdown(SocketShutdown.Send);
            }
            catch { }
            try { x.Close(); } catch { }
            openSockets--; mine--;
        }

        static ulong NewToken()
        {
            var b = new byte[8];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            var t = DirectWire.GetU64(b, 0);
            // A zero draw becomes 1, so a token is never zero.
            return t == 0 ? 1 : t;
        }

        sealed class Peer
        {
            public int Id;
            public Socket Tcp;
            public IPEndPoint Remote;
            public bool Accepted;
            public ulong Token;
            public IPEndPoint Udp;

            /// <summary>
            /// The 4096-byte starting size grows by doubling in Queue when a frame does not fit.
            /// </summary>
            public byte[] Out = new byte[4096];
            public int OutStart, OutEnd;
            public int Queued { get { return OutEnd - OutStart; } }

            /// <summary>
            /// Holds two length bytes, one kind byte and the largest game payload.
            /// </summary>
            public readonly byte[] In = new byte[2 + WireFormat.MaxGamePayloadBytes + 1];
            public int InHave;

            public long ConnectedAt, LastHeard, LastSent;
            public ushort SendSeq;
            public bool HaveRecvSeq;
            public ushort RecvSeq;

            public bool Dead, Leaving;
            public DirectReason Reason;
            public string Detail;
            public long LingerUntil;
        }
    }
}
