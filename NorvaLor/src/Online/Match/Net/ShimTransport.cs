using System;
using System.Collections.Generic;

namespace NorvaLor.Online.Match.Net
{
    /// <summary>
    /// Wraps a real transport and makes a proportion of its unreliable datagrams
    /// late, lost, duplicated, or reordered. Reliable messages are delayed too,
    /// but keep their order per peer and are never lost.
    /// </summary>
    public sealed class ShimTransport : ITransport
    {
        private readonly ITransport inner;
        public readonly ShimSpec Spec;
        /// <summary>
        /// Every random draw comes from this one generator in a fixed order, so the same seed and
        /// the same traffic replay the same losses and delays.
        /// </summary>
        private readonly SplitMix rng;
        /// <summary>
        /// Grows with each queued message and breaks ties between equal release times, which keeps
        /// release first-in, first-out.
        /// </summary>
        private long order;

        public long Lost { get; private set; }
        public long Repeated { get; private set; }
        public long Held { get; private set; }
        public long BlackedOut { get; private set; }
        public int InFlight => flight.Count;

        /// <summary>Fires on the pump's thread when a blackout begins or ends,
        /// with the milliseconds since the connection opened.</summary>
        public event Action<bool, long> BlackoutChanged;

        /// <summary>
        /// Unsorted. Pump scans it for the earliest due message on each pass.
        /// </summary>
        private readonly List<Msg> flight = new List<Msg>();
        /// <summary>
        /// Keyed by (outbound, peer), holding the latest release time given to a reliable message
        /// in that direction, so none overtakes an earlier one.
        /// </summary>
        private readonly Dictionary<(bool, int), long> lastReliable = new Dictionary<(bool, int), long>();
        /// <summary>
        /// Only ever moves forward, through Pump and BlackoutNow.
        /// </summary>
        private long now;

        /// <summary>A blackout started by <see cref="BlackoutNow"/>, from nowFrom
        /// until nowTo on the pump's clock; -1 when none was started.</summary>
        private long nowFrom = -1, nowTo = -1;

        /// <summary>When the connection became open, on the pump's clock. The
        /// blackout schedule counts from here.</summary>
        public long ConnectedAt { get; private set; } = -1;
        /// <summary>
        /// The last state reported, so BlackoutChanged fires only on a change.
        /// </summary>
        private bool wasBlack;

        public ShimTransport(ITransport inner, ShimSpec spec)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.Spec = spec ?? throw new ArgumentNullException(nameof(spec));
            // A seed of 0 runs the same as seed 1.
            rng = new SplitMix(spec.Seed == 0 ? 1 : spec.Seed);

            inner.PeerConnected += OnConnected;
            // A disconnect is queued as a marker, not raised at once.
            inner.PeerDisconnected += p => OnGone(p);
            inner.Received += (p, c, d, o, n) => OnReceived(p, c, d, o, n);
        }

        public bool IsHost => inner.IsHost;
        public int LocalPeer => inner.LocalPeer;
        public event Action<int> PeerConnected, PeerDisconnected;
        public event BytesReceived Received;

        /// <summary>Whether the given instant falls in a blackout started by
        /// <see cref="BlackoutNow"/> or in one of the spec's, counted from the
        /// connection.</summary>
        public bool InBlackout(long nowMs)
        {
            // Only the latest BlackoutNow window is kept. A second call replaces the first.
            if (nowFrom >= 0 && nowMs >= nowFrom && nowMs < nowTo) return true;
            // The spec's schedule applies only once a connection time is known.
            return ConnectedAt >= 0 && Spec.InBlackout(nowMs - ConnectedAt);
        }

        /// <summary>Starts a blackout at nowMs lasting durationMs, and moves the
        /// transport's clock up to nowMs. No random draw is consumed, so the rest
        /// of a seeded run stays as it would be without it.</summary>
        public void BlackoutNow(long nowMs, long durationMs)
        {
            // The clock never goes back, even when nowMs is behind it.
            if (nowMs > now) now = nowMs;
            nowFrom = nowMs;
            // A negative duration gives an empty window.
            nowTo = nowMs + Math.Max(0, durationMs);
        }

        private void OnConnected(int p)
        {
            // Only the first connection sets the time, so a reconnect does not restart the
            // schedule.
            if (ConnectedAt < 0) ConnectedAt = now;
            PeerConnected?.Invoke(p);
        }

        private void OnGone(int p)
        {
            // A disconnect can arrive while reliable bytes from that peer are still
            // delayed here, so the marker waits behind them rather than truncating them.
            long at = now;
            // Inbound reliable traffic uses the (false, p) key. The marker takes the latest
            // pending release time and a larger order, so it comes out after those bytes.
            if (lastReliable.TryGetValue((false, p), out long last) && last > at)
                at = last;
            flight.Add(new Msg { gone = true, peer = p, at = at, order = order++ });
        }

        private void OnReceived(int peer, MatchChannel channel, byte[] data, int offset, int count)
        {
            // The message is released later, so it keeps its own copy, not the caller's buffer.
            var copy = new byte[count];
            Buffer.BlockCopy(data, offset, copy, 0, count);
            Enqueue(outbound: false, peer, channel, copy);
        }

        public void Send(int peer, MatchChannel channel, byte[] data, int offset, int count)
        {
            // Bad arguments are dropped silently. Comparing with data.Length - count avoids
            // overflowing offset + count.
            if (data == null || offset < 0 || count < 0 || offset > data.Length - count) return;
            var copy = new byte[count];
            Buffer.BlockCopy(data, offset, copy, 0, count);
            Enqueue(outbound: true, peer, channel, copy);
        }

        private int Delay()
        {
            // DelayMs plus a uniform offset within ±JitterMs, floored at 0. Delay 100 with jitter
            // 30 gives 70 to 130, and delay 10 gives 0 to 40. It draws only when jitter is on.
            int d = Spec.DelayMs;
            if (Spec.JitterMs > 0)
                d += (int)Math.Round((rng.NextDouble() * 2 - 1) * Spec.JitterMs);
            return Math.Max(0, d);
        }

        private void Enqueue(bool outbound, int peer, MatchChannel channel, byte[] b)
        {
            // An unreliable datagram during a blackout is never sent and never
            // arrives, and nothing reliable moves until it ends, so the far side's
            // silence counter runs, which is the whole point of the test.
            if (InBlackout(now))
            {
                if (channel == MatchChannel.Unreliable) { BlackedOut++; return; }
                // The message is still queued. Pump releases nothing while the blackout lasts, so
                // it goes out once the blackout ends.
                Held++;     // reliable traffic waits until the blackout ends
            }

            if (channel == MatchChannel.Reliable)
            {
                long when = now + Delay();
                var key = (outbound, peer);
                // This keeps release times non-decreasing: a first message due at 130 and a second
                // drawn at 110 both go at 130, and order puts the first ahead.
                if (lastReliable.TryGetValue(key, out long prev) && prev > when) when = prev;
                lastReliable[key] = when;
                flight.Add(new Msg { outbound = outbound, peer = peer, channel = channel,
                    bytes = b, at = when, order = order++ });
                return;
            }

            // The loss draw comes first. A lost datagram consumes no delay, reorder or dup draws.
            if (Spec.Loss > 0 && rng.NextDouble() < Spec.Loss) { Lost++; return; }
            // The reorder draw runs after the delay draw. An extra 60 ms lets later datagrams
            // overtake this one.
            long late = now + Delay() + (Spec.Reorder > 0 && rng.NextDouble() < Spec.Reorder ? 60 : 0);
            flight.Add(new Msg { outbound = outbound, peer = peer, channel = channel,
                bytes = b, at = late, order = order++ });
            if (Spec.Dup > 0 && rng.NextDouble() < Spec.Dup)
            {
                Repeated++;
                // The duplicate draws its own delay without the reorder penalty, so it may arrive
                // before the original.
                flight.Add(new Msg { outbound = outbound, peer = peer, channel = channel,
                    bytes = b, at = now + Delay(), order = order++ });
            }
        }

        public void Pump(long nowMs)
        {
            if (nowMs > now) now = nowMs;
            // With at=start, the schedule counts from the first pump instead of from the first
            // connection.
            if (Spec.FromStart && ConnectedAt < 0) ConnectedAt = now;

            bool black = InBlackout(now);
            if (black != wasBlack)
            {
                wasBlack = black;
                // The time is reported as 0 while no connection time is known.
                BlackoutChanged?.Invoke(black, ConnectedAt >= 0 ? now - ConnectedAt : 0);
            }
            if (black)
            {
                // Nothing crosses; but a connection whose closure was already in
                // flight still announces itself, so the host is not left holding
                // a socket that can never move.
                foreach (var g in flight)
                    if (g.gone) { var end = g;
                        // RemoveAll has changed the list under the foreach, so the break is
                        // required. At most one marker is handled per pump, whatever its due time.
                        // The marker, being inbound for that peer, goes too.
                        flight.RemoveAll(m => m.peer == end.peer && !m.outbound); PeerDisconnected?.Invoke(end.peer); break; }
                return;
            }

            // Bounds one pump. Handlers that queue more zero-delay messages are picked up within
            // the same call.
            for (int pass = 0; pass < 100000; pass++)
            {
                int next = -1;
                for (int i = 0; i < flight.Count; i++)
                {
                    var m = flight[i];
                    if (m.at > now) continue;
                    // The earliest due time wins, and equal times go by order, first queued first.
                    if (next < 0 || m.at < flight[next].at || (m.at == flight[next].at && m.order < flight[next].order))
                        next = i;
                }
                if (next < 0) return;
                var msg = flight[next];
                flight.RemoveAt(next);

                if (msg.gone)
                {
                    // This drops the peer's remaining inbound messages, including ones not yet
                    // due. Outbound messages to it stay.
                    flight.RemoveAll(m => !m.outbound && m.peer == msg.peer);
                    PeerDisconnected?.Invoke(msg.peer);
                }
                else if (msg.outbound) inner.Send(msg.peer, msg.channel, msg.bytes, 0, msg.bytes.Length);
                else Received?.Invoke(msg.peer, msg.channel, msg.bytes, 0, msg.bytes.Length);
            }
        }

        /// <summary>
        /// This ignores any blackout: held reliable bytes go straight to the inner transport.
        /// </summary>
        public void Disconnect(int peer)
        {
            // Reliable bytes the caller wrote just before closing are already in
            // the real stream in Send order. Release only this peer's delayed
            // reliable bytes, preserving their order, instead of discarding the
            // final frame and hanging up behind it.
            for (int pass = 0; pass < 4096; pass++)
            {
                int next = -1;
                for (int i = 0; i < flight.Count; i++)
                    if (flight[i].outbound && flight[i].peer == peer &&
                        (next < 0 || flight[i].order < flight[next].order))
                        next = i;
                if (next < 0) break;
                var m = flight[next];
                flight.RemoveAt(next);
                // Unreliable messages are discarded, not sent.
                if (m.channel == MatchChannel.Reliable)
                    inner.Send(m.peer, m.channel, m.bytes, 0, m.bytes.Length);
            }
            // This removes inbound messages, any disconnect marker, and anything left past the
            // 4096 cap. The shim then raises no PeerDisconnected for this peer.
            flight.RemoveAll(m => m.peer == peer);
            inner.Disconnect(peer);
        }

        public void Close()
        {
            // Reliable outbound traffic still held here was delayed, never
            // dropped, so send it in order before discarding everything else.
            foreach (var m in flight)
                if (m.outbound && m.channel == MatchChannel.Reliable)
                    inner.Send(m.peer, m.channel, m.bytes, 0, m.bytes.Length);
            flight.Clear();
            inner.Close();
        }

        /// <summary>
        /// A disconnect marker uses only gone, peer, at and order.
        /// </summary>
        private sealed class Msg
        {
            public bool gone, outbound;
            public int peer;
            public MatchChannel channel;
            public byte[] bytes;
            public long at, order;
        }
    }
}
