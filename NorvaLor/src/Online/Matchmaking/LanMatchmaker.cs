using System;
using System.Collections.Generic;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Matchmaking
{
    /// <summary>A game with a seat free in it, as one rider sees it.</summary>
    public struct OpenGame
    {
        public MatchMode Mode;
        public byte Free;

        /// <summary>Riders in the host's own party (one or two).</summary>
        public byte HostParty;
        public ushort Port;
        public ushort Protocol;
        public ulong Build;
        public ulong Ticket;

        /// <summary>
        /// 4 magic + version + mode + free + party + 2 port + 2 protocol + 8 build + 7 ticket = 27
        /// bytes.
        /// </summary>
        public const int Size = 27;

        static readonly byte[] Magic = { 78, 75, 81, 49 };

        public int Write(byte[] b)
        {
            Array.Copy(Magic, b, 4);
            // Format version 1; TryRead rejects any other.
            b[4] = 1;
            b[5] = (byte)Mode;
            b[6] = Free;
            b[7] = HostParty;
            // Multi-byte fields go low byte first.
            b[8] = (byte)Port; b[9] = (byte)(Port >> 8);
            b[10] = (byte)Protocol; b[11] = (byte)(Protocol >> 8);
            for (int i = 0; i < 8; i++) b[12 + i] = (byte)(Build >> (8 * i));
            // Only seven ticket bytes are sent, which is why Enqueue masks tickets to 56 bits; a
            // wider ticket would not read back equal, and Drain could no longer skip our own
            // broadcast.
            for (int i = 0; i < 7; i++) b[20 + i] = (byte)(Ticket >> (8 * i));
            return Size;
        }

        public static bool TryRead(byte[] b, int n, out OpenGame g)
        {
            g = default(OpenGame);
            // Only a datagram of exactly Size bytes is accepted.
            if (n != Size || b[0] != Magic[0] || b[1] != Magic[1] || b[2] != Magic[2] || b[3] != Magic[3]
                || b[4] != 1) return false;
            // Rejects unknown modes, more than eight free seats, and host parties other than one
            // or two.
            if (b[5] > (byte)MatchMode.FreeForAll || b[6] > 8 || b[7] < 1 || b[7] > 2) return false;
            g.Mode = (MatchMode)b[5];
            g.Free = b[6];
            g.HostParty = b[7];
            g.Port = (ushort)(b[8] | (b[9] << 8));
            g.Protocol = (ushort)(b[10] | (b[11] << 8));
            for (int i = 0; i < 8; i++) g.Build |= (ulong)b[12 + i] << (8 * i);
            for (int i = 0; i < 7; i++) g.Ticket |= (ulong)b[20 + i] << (8 * i);
            // Port 0 cannot be joined, so such a game is refused.
            return g.Port != 0;
        }
    }

    /// <summary>Quick match over the LAN. No central piece at all: every
    /// client tries to join a fitting open game it hears about, and a client
    /// that hears nothing for a while opens one of its own and waits. A host
    /// whose game is still empty yields to a fitting game with a lower ticket
    /// once it hears it.</summary>
    public sealed class LanMatchmaker : IMatchmaker
    {
        public sealed class Settings
        {
            /// <summary>How long a searcher listens for a game before giving
            /// up and hosting one.</summary>
            public long ListenMs = 1500;

            /// <summary>A little per-client jitter on the listen time, so two
            /// searchers do not start their listen windows in lockstep.</summary>
            public long ListenJitterMs = 500;

            /// <summary>How often an open game re-announces its free seat.</summary>
            public long AdvertiseEveryMs = 1000;

            /// <summary>An open game unheard from this long is forgotten.</summary>
            public long StaleMs = 3500;
        }

        readonly IDatagramLink link;
        readonly ICompatibilitySource compat;
        readonly Settings set;
        readonly Func<ulong> random;
        /// <summary>
        /// Larger than Size, so a longer datagram of up to 128 bytes is read whole and then refused
        /// by its length.
        /// </summary>
        readonly byte[] buf = new byte[128];
        readonly byte[] outBuf = new byte[OpenGame.Size];

        MatchParty party;
        MatchMode mode;
        ulong ticket;
        long now;
        long listenUntil;
        long nextAdvert;
        bool hosting;
        bool open;
        ushort openPort;
        int openFree;

        /// <summary>What we have heard, by ticket. Re-announcements refresh it.</summary>
        readonly Dictionary<ulong, (OpenGame g, string from, long at)> heard =
            new Dictionary<ulong, (OpenGame, string, long)>();

        public LanMatchmaker(IDatagramLink link, ICompatibilitySource compat,
            Func<ulong> random = null, Settings settings = null)
        {
            this.link = link ?? throw new ArgumentNullException(nameof(link));
            this.compat = compat ?? throw new ArgumentNullException(nameof(compat));
            this.set = settings ?? new Settings();
            // Seeded from a fresh Guid, so clients started at the same moment are unlikely to draw
            // the same tickets.
            var rand = new Random(Guid.NewGuid().GetHashCode());
            // Two draws below 2^31, one shifted by 24, give values below 2^55, inside the 56-bit
            // ticket mask.
            this.random = random ?? (() => ((ulong)(uint)rand.Next() << 24) ^ (uint)rand.Next());
        }

        public MatchmakerState State { get; private set; }
        public ulong Ticket => ticket;
        public int Heard => heard.Count;

        public event Action<MatchFound> Matched;
        public event Action<string> Failed;

        // FNV-1a over the id; any compatible build computes the same.
        static ulong BuildHash(string id)
        {
            // Each UTF-16 char is XORed in whole, not byte by byte; both ends must hash the same
            // way for Fits to match.
            ulong h = 1469598103934665603UL;
            var s = id ?? "";
            for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 1099511628211UL; }
            return h;
        }

        public void Enqueue(MatchParty p, MatchMode m)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            // OneVsOne takes only solo riders; a misfit fails through the Failed event rather than
            // by throwing.
            if (p.Size > MatchModes.QuickCapacity(m) || (m == MatchMode.OneVsOne && p.Size != 1))
            {
                State = MatchmakerState.Failed;
                Failed?.Invoke("THAT PARTY DOES NOT FIT THIS MODE");
                return;
            }
            party = p;
            mode = m;
            hosting = false;
            open = false;
            // Masked to the seven ticket bytes on the wire; zero is bumped to one so every ticket
            // is nonzero.
            ticket = random() & 0x00FFFFFFFFFFFFFFUL;
            if (ticket == 0) ticket = 1;
            heard.Clear();
            // The listen window below is ListenMs plus ticket modulo jitter: ticket 1234 with the
            // defaults listens 1500 + 234 = 1734 ms. Max(1, …) keeps a zero jitter from dividing
            // by zero.
            State = MatchmakerState.Searching;
            // First, listen: someone may already be waiting.
            listenUntil = now + set.ListenMs + (long)(ticket % (ulong)Math.Max(1, set.ListenJitterMs));
        }

        public void Cancel()
        {
            hosting = false;
            open = false;
            // A Failed state survives Cancel; only Searching and Matched return to Idle.
            if (State == MatchmakerState.Searching || State == MatchmakerState.Matched)
                State = MatchmakerState.Idle;
            party = null;
        }

        public void SetOpen(ushort port, int freePlaces)
        {
            openPort = port;
            openFree = freePlaces;
            // Values given before hosting are kept, but nothing is advertised until hosting with a
            // real port and a free seat.
            open = hosting && port != 0 && freePlaces > 0;
        }

        public void Tick(long nowMs)
        {
            now = nowMs;
            // The link is drained even with no search, so a later search does not begin on a
            // backlog of old datagrams.
            if (party == null) { Drain(); return; }
            Drain();

            if (State == MatchmakerState.Searching && !hosting)
            {
                // A fitting game heard during the listen window is joined at once, ending the wait
                // early.
                if (TryJoin(false)) return;
                if (now >= listenUntil)
                {
                    hosting = true;
                    // Hosting reports Matched straight away; the game is announced only once
                    // SetOpen supplies a port.
                    State = MatchmakerState.Matched;
                    Matched?.Invoke(new MatchFound
                    {
                        IsHost = true, HostOrJoin = "",
                        Places = MatchModes.QuickCapacity(mode), Mode = mode,
                    });
                }
                return;
            }
            if (hosting)
            {
                // While nobody has joined our open game yet, an earlier one
                // that fits is joined instead.
                int full = MatchModes.QuickCapacity(mode) - party.Size;
                // openFree equals capacity minus our party only while nobody has joined: with a
                // capacity of 4 and a party of 2, yielding is tried only while openFree is 2.
                if (openFree == full && TryJoin(true)) return;

                if (open && now >= nextAdvert)
                {
                    // Scheduled from the current tick, so a late tick pushes later adverts back
                    // instead of bunching them.
                    nextAdvert = now + set.AdvertiseEveryMs;
                    var g = new OpenGame { Mode = mode, Free = (byte)openFree,
                        HostParty = (byte)party.Size, Port = openPort, Protocol = compat.Current.ProtocolVersion,
                        Build = BuildHash(compat.Current.BuildId), Ticket = ticket };
                    // This broadcast reaches us too; Drain skips it by ticket.
                    link.Broadcast(outBuf, g.Write(outBuf));
                }
            }
        }

        void Drain()
        {
            // At most 64 datagrams per tick, so a flood cannot stall a frame; the rest wait for
            // the next tick.
            for (int guard = 0; guard < 64 && link.TryReceive(buf, out int n, out string from); guard++)
            {
                if (!OpenGame.TryRead(buf, n, out var g)) continue;
                if (g.Ticket == ticket) continue; // ourselves, by broadcast
                // The latest announcement for a ticket replaces the earlier one and refreshes its
                // time.
                heard[g.Ticket] = (g, from, now);
            }
            // Forget the silent.
            if (heard.Count > 0)
            {
                // Stale tickets are collected first, since a Dictionary cannot be changed while it
                // is enumerated.
                List<ulong> dead = null;
                foreach (var kv in heard)
                    if (now - kv.Value.at > set.StaleMs)
                        (dead ?? (dead = new List<ulong>())).Add(kv.Key);
                if (dead != null) foreach (var t in dead) heard.Remove(t);
            }
        }

        bool Fits(OpenGame g, bool yielding)
        {
            // The game's mode must match ours, and it needs room for the whole party.
            if (g.Mode != mode || g.Free < party.Size) return false;
            if (g.Protocol != compat.Current.ProtocolVersion
                || g.Build != BuildHash(compat.Current.BuildId)) return false;
            // An open game only ever yields to one with a lower ticket.
            if (yielding && g.Ticket >= ticket) return false;
            return true;
        }

        bool TryJoin(bool yielding)
        {
            // Yielding prefers the lowest ticket, searching the game whose
            // last announcement is the oldest.
            (OpenGame g, string from, long at) best = default;
            bool found = false;
            foreach (var kv in heard)
            {
                if (!Fits(kv.Value.g, yielding)) continue;
                // On a tie, the entry met first in dictionary order is kept, since equal values
                // are skipped.
                if (found && (yielding ? kv.Value.g.Ticket >= best.g.Ticket : kv.Value.at >= best.at)) continue;
                best = kv.Value;
                found = true;
            }
            if (!found) return false;

            // Leaving host mode stops our own adverts; the Matched state keeps Tick out of the
            // searching branch.
            hosting = false;
            open = false;
            State = MatchmakerState.Matched;
            // The join address is the sender's address as received, a colon, then the advertised
            // port.
            Matched?.Invoke(new MatchFound
            {
                IsHost = false,
                HostOrJoin = best.from + ":" + best.g.Port,
                Places = MatchModes.QuickCapacity(mode), Mode = mode,
                Yield = yielding,
            });
            return true;
        }
    }
}
