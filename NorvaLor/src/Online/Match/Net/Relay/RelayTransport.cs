/*
 * Carries match bytes between this game and its peers through a relay service. StartHost or
 * StartJoin checks the settings and starts sign-in on the thread pool. Each Tick then polls that
 * task, then the room grant, builds and starts the link and waits for it to connect. Once past
 * those steps, each Tick pumps the link, accepts peers (host only), flushes queued reliable
 * frames, retires lingering peers and drains a bounded number of receive events. Close and Fail
 * both release the link and clear the peer lists; Fail also records why.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// An ITransport through a relay: sign in, get a room (host) or look up its code (guest), then
    /// carry Match frames over the link. No engine type. Every frame on the link is one kind byte
    /// and its body: a message, or the goodbye a closing side sends, so the far end tells a player
    /// who left from a connection that went quiet. One thread; the caller's Tick moves the clock.
    /// </summary>
    public sealed class RelayTransport : ITransport
    {
        /// <summary>
        /// A data frame is the kind byte followed by a message. A goodbye frame is the bare kind
        /// byte. Any other first byte, or a goodbye frame with a body, counts as malformed.
        /// </summary>
        const byte FrameData = 1, FrameBye = 5;

        readonly IRelayServices services;
        readonly Func<IRelayLink> makeLink;
        readonly RelaySettings S;
        readonly List<Peer> peers = new List<Peer>();
        readonly List<Peer> lingering = new List<Peer>();
        /// <summary>
        /// Both buffers hold one frame plus its kind byte. Received gets a view into rx from offset
        /// 1, so the next Receive overwrites it.
        /// </summary>
        readonly byte[] rx = new byte[DirectWire.MaxFrame + 1];
        byte[] tx = new byte[DirectWire.MaxFrame + 1];

        IRelayLink link;
        Task step;
        Task<RelayGrant> granting;
        /// <summary>
        /// stepAt marks when the current step began. It feeds both the step timings in Stats and
        /// the service and connect timeouts.
        /// </summary>
        long now, stepAt;
        string code = "";
        bool started, closed;
        /// <summary>
        /// Shared by every instance. It is raised when Tick makes a link and lowered in Release,
        /// which nulls link so each link is counted down once.
        /// </summary>
        static int openLinks;

        /// <summary>Links made and not yet released, process-wide.</summary>
        public static int OpenLinks { get { return openLinks; } }

        /// <summary>The shim's blackout hook: while it answers true the link is neither pumped nor
        /// written, reliable frames wait in their queue and unreliable ones are dropped. Null is off.</summary>
        public Func<long, bool> Blackout;
        bool Black { get { return Blackout != null && Blackout(now); } }

        public RelayTransport(IRelayServices services, Func<IRelayLink> link, RelaySettings settings = null)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
            makeLink = link ?? throw new ArgumentNullException(nameof(link));
            S = (settings ?? new RelaySettings()).Copy();
        }

        public bool IsHost { get; private set; }
        /// <summary>
        /// Peer ids are link handles from 1 up, so 0 never names a connection.
        /// </summary>
        public int LocalPeer { get { return 0; } }
        public RelayState State { get; private set; }
        public RelayStats Stats { get; } = new RelayStats();
        public RelaySettings Settings { get { return S; } }

        /// <summary>The code a guest types, once the host's room is open; empty before.</summary>
        public string JoinCode { get; private set; } = "";
        public string Region { get; private set; } = "";
        public RelayReason LastReason { get; private set; }
        public string LastDetail { get; private set; } = "";
        public string LastWords { get { return RelayWords.Say(LastReason); } }

        public int PeerCount { get { int n = 0; foreach (var p in peers) if (p.Open) n++; return n; } }

        /// <summary>Reliable bytes waiting for a peer's link.</summary>
        public int QueuedBytes(int peer) { var p = Find(peer); return p == null ? 0 : p.Queued; }

        public event Action<int> PeerConnected;
        public event Action<int> PeerDisconnected;
        public event BytesReceived Received;
        public event Action<int, RelayReason, string> PeerLost;
        public event Action<RelayReason, string> Failed;

        public bool StartHost(long nowMs)
        {
            // A transport starts at most once; a second StartHost or StartJoin returns false.
            if (!Begin(nowMs, true)) return false;
            State = RelayState.SigningIn;
            step = Call(() => services.SignInAsync(S.Profile));
            return true;
        }

        public bool StartJoin(string joinCode, long nowMs)
        {
            if (!Begin(nowMs, false)) return false;
            code = (joinCode ?? "").Trim();
            // "ab12CD" passes, while "ab-12cd" fails on the '-'. A rejected code still leaves the
            // transport started, so it cannot be retried.
            if (!CodeOk(code)) { Fail(RelayReason.BadCode, "\"" + code + "\""); return false; }
            State = RelayState.SigningIn;
            step = Call(() => services.SignInAsync(S.Profile));
            return true;
        }

        /// <summary>Six to twelve ASCII letters and digits.</summary>
        static bool CodeOk(string c)
        {
            // Length is checked first, so "abc12" (five characters) fails before any character is
            // looked at.
            if (c.Length < 6 || c.Length > 12) return false;
            foreach (char ch in c)
                if (!((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))) return false;
            return true;
        }

        bool Begin(long nowMs, bool host)
        {
            // started is set before the profile check, so a bad profile also uses up the single
            // start.
            if (started || closed) return false;
            started = true; IsHost = host; now = nowMs; stepAt = nowMs;
            if (!RelaySettings.ValidProfile(S.Profile)) { Fail(RelayReason.Refused, "profile \"" + S.Profile + "\""); return false; }
            return true;
        }

        /// <summary>A service call started on the pool, so a service that answers at once still
        /// reports through Tick.</summary>
        static Task Call(Func<Task> f) { return Task.Run(f); }

        public void Tick(long nowMs)
        {
            // The clock never goes back: an earlier nowMs keeps the old time, so elapsed times
            // never shrink.
            if (nowMs > now) now = nowMs;
            if (closed || !started || State == RelayState.Failed) return;
            switch (State)
            {
                case RelayState.SigningIn:
                    // Done may itself Fail on an error or a timeout; the next Tick then returns
                    // early on Failed.
                    if (!Done(step)) return;
                    Stats.SignInMs = now - stepAt; stepAt = now;
                    State = IsHost ? RelayState.Allocating : RelayState.Joining;
                    granting = IsHost ? Task.Run(() => services.HostAsync(S.MaxConnections)) : Task.Run(() => services.JoinAsync(code));
                    return;
                case RelayState.Allocating:
                case RelayState.Joining:
                    if (!Done(granting)) return;
                    // Result cannot throw here, because Done returned true only for a task that
                    // ran to completion.
                    var grant = granting.Result;
                    if (IsHost) Stats.AllocateMs = now - stepAt; else Stats.JoinMs = now - stepAt;
                    stepAt = now;
                    Region = grant.Region ?? "";
                    link = makeLink();
                    // The count is raised before Start, so a link that fails to start is still
                    // counted down by Fail's Release.
                    openLinks++;
                    if (!link.Start(grant, IsHost, out string error)) { Fail(RelayReason.RelayClosed, error); return; }
                    // The host keeps the code private until its link is Connected, and only then
                    // publishes it as JoinCode.
                    if (IsHost) code = grant.JoinCode ?? "";
                    State = RelayState.Connecting;
                    return;
            }
            // During a blackout the connect timeout is not checked, but stepAt does not move. On
            // the first pumped tick still in Connecting, a blackout longer than ConnectTimeoutMs
            // fails at once.
            if (Black) return;
            link.Update();
            if (State == RelayState.Connecting)
            {
                // A guest leaves Connecting only through Opened. A guest that times out is
                // reported as AllocationFull, a host as TimedOut.
                if (IsHost && link.Status == RelayLinkStatus.Connected) { Stats.ConnectMs = now - stepAt; JoinCode = code; State = RelayState.Open; }
                else if (now - stepAt > S.ConnectTimeoutMs) { Fail(IsHost ? RelayReason.TimedOut : RelayReason.AllocationFull, "no connection within " + S.ConnectTimeoutMs + " ms"); return; }
            }
            if (link.Status == RelayLinkStatus.Lost) { Fail(RelayReason.RelayClosed, "the relay dropped the allocation"); return; }
            if (IsHost)
                for (int h; (h = link.Accept()) >= 0;)
                {
                    peers.Add(new Peer { Id = h, Open = true });
                    PeerConnected?.Invoke(h);
                    // A PeerConnected handler may Close the transport, which nulls link, so
                    // accepting stops there.
                    if (closed) return;
                }
            foreach (var p in peers.ToArray()) if (p.Open) Flush(p);
            // Iterates a copy because entries are removed inside the loop.
            foreach (var p in lingering.ToArray())
            {
                // The goodbye is retried each tick. When LingerUntil passes, the connection is
                // dropped whether or not the goodbye went.
                Bye(p);
                if (now >= p.LingerUntil) { lingering.Remove(p); link.Disconnect(p.Id); }
            }
            // Draining stops early if a handler closed the transport or something failed it.
            for (int i = 0; i < S.MaxEventsPerTick && !closed && State != RelayState.Failed; i++)
            {
                int n = link.Receive(out int c, out MatchChannel ch, rx);
                if (n == IRelayLink.NoEvent) break;
                if (n == IRelayLink.Opened) { Opened(c); continue; }
                var p = Find(c);
                // An open peer whose connection ends without a goodbye ends as TimedOut. For a
                // guest still connecting with no peer yet, an ended connection reads as refused.
                if (n == IRelayLink.Ended) { lingering.RemoveAll(x => x.Id == c); if (p != null) End(p, RelayReason.TimedOut, "the connection ended without a goodbye"); else if (!IsHost && State == RelayState.Connecting) Fail(RelayReason.AllocationFull, "the connection was refused"); continue; }
                if (p == null) continue;
                Stats.BytesReceived += n;
                // Received gets the body without its kind byte: n - 1 bytes from offset 1, so a
                // one-byte data frame delivers count 0.
                if (n >= 1 && rx[0] == FrameData)
                {
                    if (ch == MatchChannel.Reliable) Stats.ReliableReceived++; else Stats.UnreliableReceived++;
                    Received?.Invoke(c, ch, rx, 1, n - 1);
                }
                else if (n == 1 && rx[0] == FrameBye) End(p, RelayReason.Left, "");
                else Stats.FramesMalformed++;
            }
        }

        void Opened(int c)
        {
            // Only a guest in Connecting acts on Opened, and only for a handle it has not already
            // added.
            if (IsHost || State != RelayState.Connecting || Find(c) != null) return;
            Stats.ConnectMs = now - stepAt;
            peers.Add(new Peer { Id = c, Open = true });
            State = RelayState.Open;
            PeerConnected?.Invoke(c);
        }

        /// <summary>True once the call ended well; a failed call fails the transport with the reason
        /// it threw, and one past the service timeout with TimedOut.</summary>
        bool Done(Task t)
        {
            if (!t.IsCompleted)
            {
                // The service timeout counts from stepAt, so it runs separately for sign-in and
                // for the grant.
                if (now - stepAt > S.ServiceTimeoutMs) Fail(RelayReason.TimedOut, "the online service did not answer within " + S.ServiceTimeoutMs + " ms");
                return false;
            }
            if (t.Status == TaskStatus.RanToCompletion) return true;
            Exception e = t.Exception;
            while (e is AggregateException g && g.InnerExceptions.Count == 1) e = g.InnerException;
            Fail(e is RelayCallException r ? r.Reason : RelayReason.Offline, e != null ? e.GetType().Name + ": " + e.Message : "canceled");
            return false;
        }

        public void Send(int peer, MatchChannel channel, byte[] data, int offset, int count)
        {
            // Bad arguments are dropped without being counted. Refusals below (no peer, no link,
            // too large) are counted.
            if (closed || data == null || offset < 0 || count < 0 || offset > data.Length - count) return;
            var p = Find(peer);
            // The +1 is the kind byte, so a body exactly MaxPayload long is refused.
            if (p == null || link == null || count + 1 > link.MaxPayload(channel)) { Stats.SendsRefused++; return; }
            if (channel == MatchChannel.Unreliable)
            {
                if (Black || !Write(p, channel, FrameData, data, offset, count)) Stats.UnreliableDropped++;
                else Stats.UnreliableSent++;
                return;
            }
            Stats.ReliableSent++;
            // Once anything is queued, later reliable frames queue behind it even if the link
            // would take them, so order holds.
            if (p.Queue.Count > 0 || Black || !Write(p, channel, FrameData, data, offset, count)) Hold(p, FrameData, data, offset, count);
        }

        /// <summary>A reliable frame the link would not take yet waits, in order, for the next tick;
        /// a peer whose backlog passes the limit is dropped rather than grown without bound.</summary>
        void Hold(Peer p, byte kind, byte[] data, int offset, int count)
        {
            // The frame is stored with its kind byte, so Flush can resend it as is.
            var f = new byte[count + 1];
            f[0] = kind;
            Buffer.BlockCopy(data, offset, f, 1, count);
            p.Queue.Enqueue(f);
            p.Queued += f.Length;
            Pressure();
            // With MaxSendQueueBytes 1000 and 990 queued, a 20-byte body adds 21 bytes, giving
            // 1011, and the peer ends with Overflow.
            if (p.Queued > S.MaxSendQueueBytes) End(p, RelayReason.Overflow, "over " + S.MaxSendQueueBytes + " bytes waiting to be sent");
        }

        void Flush(Peer p)
        {
            while (p.Queue.Count > 0)
            {
                var f = p.Queue.Peek();
                // Stops at the first refusal and leaves the rest, in order, for the next tick.
                if (!Write(p, MatchChannel.Reliable, f[0], f, 1, f.Length - 1)) return;
                p.Queue.Dequeue();
                p.Queued -= f.Length;
            }
            Pressure();
        }

        void Pressure()
        {
            long q = 0;
            foreach (var p in peers) q += p.Queued;
            Stats.ReliableQueued = q;
            if (q > Stats.MaxQueuedBytes) Stats.MaxQueuedBytes = (int)q;
        }

        bool Write(Peer p, MatchChannel channel, byte kind, byte[] data, int offset, int count)
        {
            tx[0] = kind;
            Buffer.BlockCopy(data, offset, tx, 1, count);
            // A negative answer from the link means refused. The caller's bytes are copied into tx
            // behind the kind byte.
            if (link.Send(p.Id, channel, tx, 0, count + 1) < 0) return false;
            Stats.BytesSent += count + 1;
            return true;
        }

        /// <summary>Says goodbye and lets the connection linger, so what is queued before the
        /// goodbye (a Reject, a Leave) still reaches the far end before the link drops it.</summary>
        public void Disconnect(int peer)
        {
            var p = Find(peer);
            if (p == null) return;
            // The goodbye is tried before the peer leaves the open list. Disconnect raises neither
            // PeerLost nor PeerDisconnected.
            Bye(p);
            p.Open = false;
            peers.Remove(p);
            p.LingerUntil = now + S.DisconnectLingerMs;
            lingering.Add(p);
        }

        /// <summary>Sends what waits, then the goodbye, once; true when the goodbye went.</summary>
        bool Bye(Peer p)
        {
            // During a blackout this only reports whether the goodbye already went.
            if (p.ByeSent || Black) return p.ByeSent;
            Flush(p);
            // The goodbye goes only once the queue is empty, so it never overtakes queued frames.
            // It writes just the kind byte.
            p.ByeSent = p.Queue.Count == 0 && Write(p, MatchChannel.Reliable, FrameBye, tx, 0, 0);
            return p.ByeSent;
        }

        /// <summary>Says goodbye to every peer, lets the link carry it, and releases the link. A
        /// second close does nothing.</summary>
        public void Close()
        {
            if (closed) return;
            // After a failure the link is already released, so there is nothing to say goodbye on.
            if (link != null && State != RelayState.Failed)
            {
                foreach (var p in peers) if (p.Open) Bye(p);
                foreach (var p in lingering) Bye(p);
                // The first Update carries the goodbyes and the second carries the disconnects.
                if (!Black) link.Update();
                foreach (var p in peers) link.Disconnect(p.Id);
                foreach (var p in lingering) link.Disconnect(p.Id);
                if (!Black) link.Update();
            }
            // closed is set before the lists are cleared, so End no longer raises PeerDisconnected
            // from here on.
            closed = true;
            peers.Clear();
            lingering.Clear();
            Release();
            if (State != RelayState.Failed) State = RelayState.Closed;
        }

        void Release()
        {
            if (link == null) return;
            (link as IDisposable)?.Dispose();
            link = null;
            openLinks--;
        }

        void End(Peer p, RelayReason reason, string detail)
        {
            // A host keeps running when it loses a peer. A guest has one peer, so losing it ends
            // the transport: Left gives Closed, anything else gives Failed. A guest failed this
            // way raises PeerLost but not Failed.
            if (!p.Open) return;
            p.Open = false;
            peers.Remove(p);
            link?.Disconnect(p.Id);
            if (!IsHost)
            {
                State = reason == RelayReason.Left ? RelayState.Closed : RelayState.Failed;
                LastReason = reason; LastDetail = detail;
            }
            PeerLost?.Invoke(p.Id, reason, detail);
            if (!closed) PeerDisconnected?.Invoke(p.Id);
        }

        void Fail(RelayReason reason, string detail)
        {
            // The first failure wins, and nothing fails after Close.
            if (State == RelayState.Failed || closed) return;
            State = RelayState.Failed;
            LastReason = reason;
            LastDetail = detail ?? "";
            peers.Clear();
            lingering.Clear();
            Release();
            Failed?.Invoke(reason, LastDetail);
        }

        Peer Find(int peer)
        {
            // Lingering peers are closed and live only in lingering, so Send and QueuedBytes do
            // not find them.
            foreach (var p in peers) if (p.Id == peer && p.Open) return p;
            return null;
        }

        sealed class Peer
        {
            public int Id;
            public bool Open;
            public readonly Queue<byte[]> Queue = new Queue<byte[]>();
            /// <summary>
            /// Counts queued bytes including each frame's kind byte.
            /// </summary>
            public int Queued;
            public bool ByeSent;
            public long LingerUntil;
        }
    }
}
