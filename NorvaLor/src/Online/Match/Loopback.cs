/*
 * Simulates a network in memory. LoopbackNetwork keeps a list of in-flight packets, each stamped
 * with a delivery time and a sequence number, and Pump delivers every due packet in (time,
 * sequence) order to its target LoopbackTransport, which raises the matching event. Transports
 * send through the network. Data gets a delay and jitter, and only unreliable channels get seeded
 * loss, reorder and duplication; reliable data between one sender and receiver never gets an
 * earlier time than the packet before it. Connect, Drop, Close and DropSuddenly schedule Connected
 * or Gone notices that change each side's peer set, and data passes only between ends that list
 * each other. The same seeded generator drives all random choices; the file also holds a median
 * clock-offset estimator and a per-class token bucket.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Online.Match
{
    /// <summary>Two-ended deterministic pair with controllable latency, jitter,
    /// loss, reorder, duplication, and TCP-like reliable/ordered delivery.</summary>
    public sealed class LoopbackNetwork
    {
        /// <summary>
        /// Every transport created, host included; Find scans it by LocalPeer.
        /// </summary>
        private readonly List<LoopbackTransport> ends = new List<LoopbackTransport>();
        /// <summary>
        /// Unsorted; Pump scans it linearly for the earliest due packet.
        /// </summary>
        private readonly List<Packet> flight = new List<Packet>();
        /// <summary>
        /// Latest scheduled reliable delivery time per Key(from, to). Only reliable data sets it;
        /// Drop reads it so a Gone notice cannot overtake queued reliable data.
        /// </summary>
        private readonly Dictionary<long, long> lastReliable = new Dictionary<long, long>();
        private readonly SplitMix rng;
        /// <summary>
        /// Increasing counter given to each packet by Add; Pump uses it to break ties so packets
        /// due at the same time arrive in the order they were added.
        /// </summary>
        private long order;
        private LoopbackTransport host;

        public readonly LoopbackConditions Conditions;
        public long Now { get; private set; }
        public int InFlight => flight.Count;
        public long SentCount { get; private set; }
        public long LostCount { get; private set; }
        public long RepeatedCount { get; private set; }

        private sealed class Packet
        {
            public PacketKind kind;
            public LoopbackTransport from, to;
            public MatchChannel channel;
            public byte[] bytes;
            public long at;
            public long order;
        }

        private enum PacketKind : byte { Data, Connected, Gone }

        /// <summary>
        /// Only Send and Delay draw from rng, so the same seed and the same sequence of calls
        /// reproduce the same losses and delays.
        /// </summary>
        public LoopbackNetwork(ulong seed, LoopbackConditions conditions = null)
        {
            rng = new SplitMix(seed);
            Conditions = conditions ?? LoopbackConditions.Clean;
        }

        public LoopbackTransport CreateHost()
        {
            if (host != null) throw new InvalidOperationException("one host per loopback network");
            // The host is always peer 1; a second call throws.
            host = new LoopbackTransport(this, 1, true);
            ends.Add(host);
            return host;
        }

        public LoopbackTransport CreateGuest()
        {
            // Ids grow with ends.Count and start at 2, so they never clash with the host's 1. For
            // example, host first gives ends.Count 1 and guest id 3, then 4.
            var g = new LoopbackTransport(this, ends.Count + 2, false);
            ends.Add(g);
            return g;
        }

        // Connecting waits until BOTH sides are installed, the way a connect
        // completes on both ends of a real stream; P2P peers installed after a
        // broadcast would otherwise never hear it.
        public void Connect(LoopbackTransport guest)
        {
            // Does nothing without a host, for a null guest, or when given the host itself.
            if (host == null || guest == null || guest.IsHost) return;
            // Base delay only, no jitter, clamped to zero or more.
            var at = Now + Math.Max(0, Conditions.DelayMs);
            Add(new Packet { kind = PacketKind.Connected, from = guest, to = host, at = at });
            // Both notices are due at the same time. The guest-to-host one was added first, so the
            // host hears of the connection before the guest does.
            Add(new Packet { kind = PacketKind.Connected, from = host, to = guest, at = at });
        }

        public void Pump(long nowMs)
        {
            // Now never moves backward; an earlier nowMs only delivers what is already due.
            if (nowMs > Now) Now = nowMs;
            // At most 100000 deliveries per call. Handlers that reply with zero-delay packets add
            // work that is due at once, and without the cap that would never end; the remaining
            // packets wait for the next Pump.
            for (var guard = 0; guard < 100000; guard++)
            {
                var best = -1;
                for (var i = 0; i < flight.Count; i++)
                {
                    var p = flight[i];
                    if (p.at > Now) continue;
                    // Picks the due packet with the smallest time, then the smallest order:
                    // packets at 50/order 7 and 50/order 3 deliver order 3 first.
                    if (best < 0 || p.at < flight[best].at ||
                        (p.at == flight[best].at && p.order < flight[best].order)) best = i;
                }
                if (best < 0) return;
                var packet = flight[best];
                flight.RemoveAt(best);
                // Deliver may raise events that Add packets; the rescan on the next pass picks
                // them up if they are due.
                Deliver(packet);
            }
        }

        public void Inject(LoopbackTransport from, LoopbackTransport to, MatchChannel channel,
                           byte[] bytes)
        {
            // Skips the peer-list, closed and severed checks on the sending side, and skips loss
            // and delay. Deliver still requires the receiver to list the sender. The clone lets
            // the caller reuse its buffer.
            Add(new Packet { kind = PacketKind.Data, from = from, to = to,
                             channel = channel, bytes = (byte[])bytes.Clone(), at = Now });
        }

        /// <summary>Freeze/OS kill: a guest's link and process die at once and its
        /// host's socket sees the connection end after the notice delay.</summary>
        public void DropSuddenly(LoopbackTransport t)
        {
            // All queued traffic to or from t vanishes at once, including data already in flight.
            flight.RemoveAll(p => p.from == t || p.to == t);
            t.severed = true;
            var at = Now + Conditions.SuddenNoticeMs;
            // Gone notices go both ways to every end linked to t in either direction, all due at
            // the same notice time.
            foreach (var other in ends)
                if (other != t && (other.peers.Contains(t.LocalPeer) || t.peers.Contains(other.LocalPeer)))
                {
                    Add(new Packet { kind = PacketKind.Gone, from = t, to = other, at = at });
                    Add(new Packet { kind = PacketKind.Gone, from = other, to = t, at = at });
                }
        }

        internal void Send(LoopbackTransport from, int toPeer, MatchChannel channel,
                           byte[] data, int offset, int count)
        {
            // Silently ignored, not counted.
            if (from.closed || from.severed || !from.peers.Contains(toPeer)) return;
            var to = Find(toPeer);
            if (to == null || to.severed || data == null || offset < 0 || count < 0
                || offset + count > data.Length) return;
            // Counts accepted sends, including ones the loss draw later discards.
            SentCount++;
            var bytes = new byte[count];
            Buffer.BlockCopy(data, offset, bytes, 0, count);
            var c = Conditions;
            // Reliable data is never lost, reordered or repeated. Its jittered time is raised to
            // the previous reliable time for the pair: a send at 0 with delay 120 is due at 120,
            // and a send at 10 with delay 80 gets 90, which is raised to 120. Order then keeps
            // send order.
            if (channel == MatchChannel.Reliable)
            {
                var key = Key(from, to);
                var at = Now + Delay();
                if (lastReliable.TryGetValue(key, out var last) && last > at) at = last;
                lastReliable[key] = at;
                Add(new Packet { kind = PacketKind.Data, from = from, to = to,
                                 channel = channel, bytes = bytes, at = at });
                return;
            }
            // The loss draw happens only when Loss > 0, so settings change how far rng advances.
            if (c.Loss > 0 && rng.NextDouble() < c.Loss) { LostCount++; return; }
            Add(new Packet { kind = PacketKind.Data, from = from, to = to, channel = channel,
                             bytes = bytes, at = Now + Delay()
                               + ((c.Reorder > 0 && rng.NextDouble() < c.Reorder) ? c.ReorderExtraMs : 0) });
            // The duplicate shares the same byte array and gets its own delay draw, without the
            // reorder extra.
            if (c.Repeat > 0 && rng.NextDouble() < c.Repeat)
            {
                RepeatedCount++;
                Add(new Packet { kind = PacketKind.Data, from = from, to = to,
                                 channel = channel, bytes = bytes, at = Now + Delay() });
            }
        }

        internal void Drop(LoopbackTransport from, int toPeer)
        {
            // Acts only if toPeer was still listed; the local removal is immediate, and the other
            // side learns of it through Gone.
            if (!from.peers.Remove(toPeer)) return;
            var to = Find(toPeer);
            if (to == null) return;
            var at = Now + Math.Max(0, Conditions.DelayMs);
            // Not earlier than the last reliable packet from→to; on an equal time the Gone has a
            // higher order, so queued reliable data still arrives while the sender is listed.
            if (lastReliable.TryGetValue(Key(from, to), out var last) && last > at) at = last;
            Add(new Packet { kind = PacketKind.Gone, from = from, to = to, at = at });
        }

        internal void Close(LoopbackTransport t)
        {
            // Iterates over a copy because Drop removes from peers.
            foreach (var p in new List<int>(t.peers)) Drop(t, p);
            t.closed = true;
            // Packets addressed to t are removed; packets from t, including the Gone notices just
            // queued, stay in flight.
            flight.RemoveAll(p => p.to == t);
        }

        private void Deliver(Packet p)
        {
            var to = p.to;
            // A closed end receives nothing, not even notices.
            if (to.closed) return;
            switch (p.kind)
            {
                case PacketKind.Connected:
                    if (p.from.closed || p.from.severed || to.severed) return;
                    // HashSet.Add returns false for a repeat, so PeerConnected fires once per
                    // connection.
                    if (to.peers.Add(p.from.LocalPeer)) to.RaiseConnected(p.from.LocalPeer);
                    break;
                case PacketKind.Gone:
                    // A second Gone for the same peer is silent. A severed but not closed end
                    // still gets its disconnect events.
                    if (to.peers.Remove(p.from.LocalPeer)) to.RaiseDisconnected(p.from.LocalPeer);
                    break;
                default:
                    if (to.severed || p.from.severed || !to.peers.Contains(p.from.LocalPeer)) return;
                    to.RaiseReceived(p.from.LocalPeer, p.channel, p.bytes);
                    break;
            }
        }

        private LoopbackTransport Find(int peer)
        {
            foreach (var e in ends) if (e.LocalPeer == peer) return e;
            return null;
        }

        private int Delay()
        {
            var c = Conditions;
            // Uniform integer in [-J, J]: for J=5, NextDouble×11 lies in [0,11) and truncates to
            // 0..10, and minus 5 gives -5..5.
            var jitter = c.JitterMs > 0 ? (int)(rng.NextDouble() * (2 * c.JitterMs + 1)) - c.JitterMs : 0;
            return Math.Max(0, c.DelayMs + jitter);
        }

        /// <summary>
        /// Sender id in the high 32 bits and receiver in the low 32; the uint cast stops sign
        /// extension. (1,3) and (3,1) are distinct keys.
        /// </summary>
        private static long Key(LoopbackTransport a, LoopbackTransport b)
            => ((long)a.LocalPeer << 32) | (uint)b.LocalPeer;

        private void Add(Packet p)
        {
            if (p.order == 0) p.order = ++order;
            flight.Add(p);
        }
    }

    public sealed class LoopbackTransport : ITransport
    {
        private readonly LoopbackNetwork net;
        /// <summary>
        /// Peer ids this end treats as connected; only the network changes it.
        /// </summary>
        internal readonly HashSet<int> peers = new HashSet<int>();
        /// <summary>
        /// closed is set by Close and severed by DropSuddenly; neither is reset here.
        /// </summary>
        internal bool closed, severed;
        public bool IsHost { get; }
        public int LocalPeer { get; }
        public bool IsClosed => closed;
        public int PeerCount => peers.Count;
        public event Action<int> PeerConnected;
        public event Action<int> PeerDisconnected;
        public event BytesReceived Received;

        internal LoopbackTransport(LoopbackNetwork net, int peer, bool isHost)
        {
            this.net = net;
            LocalPeer = peer;
            IsHost = isHost;
        }

        /// <summary>
        /// Total subscribers across the three events.
        /// </summary>
        public int HandlerCount => (PeerConnected?.GetInvocationList().Length ?? 0)
            + (PeerDisconnected?.GetInvocationList().Length ?? 0)
            + (Received?.GetInvocationList().Length ?? 0);
        public void Send(int peer, MatchChannel channel, byte[] data, int offset, int count)
            => net.Send(this, peer, channel, data, offset, count);
        public void Disconnect(int peer) => net.Drop(this, peer);
        public void Close() { if (!closed) net.Close(this); }
        internal void RaiseConnected(int peer) => PeerConnected?.Invoke(peer);
        internal void RaiseDisconnected(int peer) => PeerDisconnected?.Invoke(peer);
        /// <summary>
        /// Always offset 0 and the whole array; a duplicated packet hands the same array object
        /// over twice.
        /// </summary>
        internal void RaiseReceived(int peer, MatchChannel ch, byte[] b)
            => Received?.Invoke(peer, ch, b, 0, b.Length);
    }

    /// <summary>Tiny deterministic PRNG (SplitMix64) so loopback failures replay.</summary>
    public sealed class SplitMix
    {
        private ulong s;
        public SplitMix(ulong seed) { s = seed; }
        public ulong Next()
        {
            // The state advances by a fixed step on each call, so the same seed gives the same
            // sequence.
            ulong z = (s += 0x9E3779B97F4A7C15UL);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
        /// <summary>
        /// The top 53 bits are scaled by 2^-53, giving a value in [0, 1) that never reaches 1.
        /// </summary>
        public double NextDouble() => (Next() >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>Fork-owned smoothing over the median of up to nine samples:
    /// one spike can neither set nor delay an estimate.</summary>
    public sealed class TimeSync
    {
        /// <summary>
        /// Ring of the last nine offsets; sorted is scratch space for the median.
        /// </summary>
        private readonly long[] offsets = new long[9];
        private readonly long[] sorted = new long[9];
        private int next;
        public int Count { get; private set; }
        public bool Synced => Count >= 3;   // never before three samples (938)
        public long OffsetMs { get; private set; }
        public long LastRttMs { get; private set; }

        /// <summary>
        /// t0 is the local send time, hostMs the host clock in the reply, now the local receive
        /// time. The host is assumed to stamp halfway through the round trip: t0=1000, hostMs=5060,
        /// now=1100 gives d=100 and offset 5060+50−1100=4010.
        /// </summary>
        public bool Add(long t0, long hostMs, long now)
        {
            var d = now - t0;
            // Negative round trips and ones over two seconds are rejected without touching any
            // state.
            if (d < 0 || d > 2000L) return false;
            offsets[next] = hostMs + d / 2 - now;
            // Wraps, so the tenth sample overwrites the oldest.
            next = (next + 1) % offsets.Length;
            if (Count < offsets.Length) Count++;
            Array.Copy(offsets, sorted, Count);
            Array.Sort(sorted, 0, Count);
            // Index Count/2 is the upper middle for even counts: four sorted samples a,b,c,d yield
            // c.
            OffsetMs = sorted[Count / 2];
            LastRttMs = d;
            return true;
        }

        public void Clear()
        {
            // The arrays keep old values, but Count 0 hides them until they are overwritten.
            Count = 0;
            next = 0;
            OffsetMs = 0;
            LastRttMs = 0;
        }
    }

    /// <summary>Token bucket of 1000ths per message class; lifecycle edges are
    /// never admitted once their bucket is dry.</summary>
    public sealed class RateLimiter
    {
        /// <summary>
        /// Messages per second for Move, Course and all other kinds, each multiplied by scale.
        /// </summary>
        private static readonly int[] Rates = { 30, 5, 10 };
        private readonly int scale;
        /// <summary>
        /// Balances in thousandths of a message; each admitted message costs 1000.
        /// </summary>
        private readonly long[] tokens = new long[3];
        private readonly long[] last = new long[3];
        private readonly bool[] started = new bool[3];

        public RateLimiter(int scale = 1) { this.scale = scale; }

        public static int ClassOf(byte kind)
        {
            if (kind == (byte)MsgKind.Move) return 0;
            if (kind == (byte)MsgKind.Course) return 1;
            return 2;
        }

        public bool Take(byte kind, long now)
        {
            var c = ClassOf(kind);
            var rate = Rates[c] * scale;                 // messages per second (per peer)
            var max = rate * 1000L;                      // 1000ths
            // The first call for a class starts it full, allowing a burst of up to rate messages.
            if (!started[c]) { started[c] = true; tokens[c] = max; last[c] = now; }
            var dt = now - last[c];
            // Refill is dt ms × rate thousandths, which equals rate per second: rate 5 over 150 ms
            // adds 750, capped at max. If the clock moves back, nothing is added and last is kept.
            if (dt > 0) { tokens[c] = Math.Min(max, tokens[c] + dt * rate); last[c] = now; }
            // Below one whole message: rejected without deducting.
            if (tokens[c] < 1000) return false;
            tokens[c] -= 1000;
            return true;
        }
    }
}
