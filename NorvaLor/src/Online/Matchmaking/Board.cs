using System;
using System.Collections.Generic;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Matchmaking
{
    /// <summary>The rules that group queued parties into one game.</summary>
    public static class MatchRules
    {
        /// <summary>How long the first FFA party waits before a game that is
        /// not full may start.</summary>
        public const long FfaWaitMs = 20000;

        /// <summary>Which of the queued parties fit one game right now, as
        /// queue indices, or null. <paramref name="sizes"/> is the parties'
        /// sizes in queue order, <paramref name="waited"/> how long the first
        /// has waited.
        ///
        /// OneVsOne: the first party, if a single rider, with the next single
        /// rider. FreeForAll: the oldest fitting subset, first party always
        /// in; it starts when it fills the mode's capacity exactly, or, once
        /// the first party has waited <see cref="FfaWaitMs"/>, with at least
        /// two riders.</summary>
        public static List<int> Pick(IList<int> sizes, MatchMode mode, long waited)
        {
            // An empty queue picks nothing.
            if (sizes.Count == 0) return null;
            int cap = MatchModes.QuickCapacity(mode);
            if (mode == MatchMode.OneVsOne)
            {
                // Every OneVsOne pick starts at index 0, so a first party that is not a single
                // rider blocks the mode.
                if (sizes[0] != 1) return null;
                for (int j = 1; j < sizes.Count; j++)
                    if (sizes[j] == 1) return new List<int> { 0, j };
                return null;
            }
            // Largest fitting subset by depth-first inclusion, indices kept
            // in queue order.
            List<int> best = null;
            int bestTotal = 0;
            // Index 0 is in cur from the start, so every pick includes the first party; Walk
            // begins at index 1 with its size.
            var cur = new List<int> { 0 };
            void Walk(int from, int total)
            {
                // Only a strictly larger total replaces best, so among equal totals the
                // earliest-found, earliest-index subset wins.
                if (total > bestTotal)
                {
                    bestTotal = total;
                    best = new List<int>(cur);
                }
                // A full game cannot grow further.
                if (total == cap) return;
                for (int j = from; j < sizes.Count; j++)
                {
                    if (total + sizes[j] > cap) continue;
                    cur.Add(j);
                    Walk(j + 1, total + sizes[j]);
                    cur.RemoveAt(cur.Count - 1);
                    // Once any subset fills capacity exactly, the whole search stops.
                    if (bestTotal == cap) return;
                }
            }
            // Sizes [2,1,2,1] with a capacity of 4: 0+1 gives 3, 0+1+2 overflows, and 0+1+3 gives
            // 4, so the pick is [0,1,3].
            Walk(1, sizes[0]);
            if (bestTotal == cap) return best;
            // This counts riders, not parties, so after the wait a lone pair can start, but a lone
            // single rider never can.
            if (bestTotal >= 2 && waited >= FfaWaitMs) return best;
            return null;
        }

        /// <summary>The host's index within a pick: always the first.</summary>
        public static int HostOf(IList<int> sizes, IList<int> pick, MatchMode mode)
        {
            // The arguments are not consulted.
            return 0;
        }
    }

    /// <summary>A queue shared by a whole process: the in-process stand-in
    /// for matchmaking between several consoles.</summary>
    public sealed class LoopbackBoard
    {
        /// <summary>How long the first FFA party must wait before a game that
        /// is not full may start; settable for tests.</summary>
        public long FfaWaitMs = 20000;

        public int Waiting => queue.Count;

        internal void Add(LoopbackMatchmaker who, MatchParty p, MatchMode mode, long now)
        {
            // Re-adding replaces the earlier entry, so a matchmaker is queued at most once and its
            // wait restarts.
            Remove(who);
            queue.Add(new Entry { Who = who, Party = p, Mode = mode, Since = now });
        }

        internal void Remove(LoopbackMatchmaker who)
        {
            queue.RemoveAll(e => ReferenceEquals(e.Who, who));
        }

        /// <summary>Starts whatever now fits one game, mode by mode, by
        /// <see cref="MatchRules.Pick"/>.</summary>
        internal void Pair(long now)
        {
            // One pairing pass per moment.
            if (now == lastTick) return;
            // Every searching matchmaker calls Pair each tick; lastTick makes only the first call
            // at a given time do the work, and its MinValue start lets the first call through.
            lastTick = now;
            var modes = new[] { MatchMode.OneVsOne, MatchMode.FreeForAll };
            foreach (var mode in modes)
            {
                // At most eight games per mode are formed in one pass.
                for (int pass = 0; pass < 8; pass++)
                {
                    var group = queue.FindAll(e => e.Mode == mode);
                    if (group.Count == 0) break;
                    var sizes = new List<int>();
                    foreach (var e in group) sizes.Add(e.Party.Size);
                    // The wait is measured from this mode's first entry, which is its oldest
                    // because Add appends.
                    var pick = PickWith(sizes, mode, now - group[0].Since);
                    if (pick == null) break;
                    int game = nextGame++;
                    int total = 0;
                    // A FreeForAll game's Places is this rider total, not the mode's capacity.
                    foreach (int i in pick) total += group[i].Party.Size;
                    // Game numbers start at 1, so the first address is "loopback:1".
                    string addr = "loopback:" + game;
                    int host = MatchRules.HostOf(sizes, pick, mode);
                    for (int k = 0; k < pick.Count; k++)
                    {
                        var e = group[pick[k]];
                        // Removing from the queue does not disturb this loop, because group is a
                        // separate list.
                        queue.Remove(e);
                        e.Who.Found(new MatchFound
                        {
                            IsHost = k == host, HostOrJoin = k == host ? "" : addr,
                            Places = mode == MatchMode.OneVsOne ? 2 : total, Mode = mode,
                        }, addr);
                    }
                }
            }
        }

        /// <summary>The shared pick, with this board's own FFA wait deciding
        /// whether the first party has waited long enough.</summary>
        List<int> PickWith(List<int> sizes, MatchMode mode, long waited)
        {
            // The board's own wait is mapped to either the shared threshold or 0. With FfaWaitMs
            // set to 50, a 60 ms wait passes Pick's 20000 check.
            return MatchRules.Pick(sizes, mode, waited >= FfaWaitMs ? MatchRules.FfaWaitMs : 0);
        }

        readonly List<Entry> queue = new List<Entry>();
        long lastTick = long.MinValue;
        int nextGame = 1;

        sealed class Entry
        {
            public LoopbackMatchmaker Who;
            public MatchParty Party;
            public MatchMode Mode;
            public long Since;
        }
    }

    /// <summary>One process's window onto a <see cref="LoopbackBoard"/>.</summary>
    public sealed class LoopbackMatchmaker : IMatchmaker
    {
        public LoopbackMatchmaker(LoopbackBoard board)
        {
            this.board = board ?? throw new ArgumentNullException(nameof(board));
        }

        /// <summary>The address of the game this matchmaker was placed in.</summary>
        public string GameAddress { get; private set; } = "";

        public MatchmakerState State { get; private set; }
        public event Action<MatchFound> Matched;
        public event Action<string> Failed;

        public void Enqueue(MatchParty party, MatchMode mode)
        {
            if (party == null) throw new ArgumentNullException(nameof(party));
            if (party.Size > MatchModes.QuickCapacity(mode) || (mode == MatchMode.OneVsOne && party.Size != 1))
            {
                State = MatchmakerState.Failed;
                Failed?.Invoke("THAT PARTY DOES NOT FIT THIS MODE");
                return;
            }
            State = MatchmakerState.Searching;
            // now is the time of the last Tick, and 0 before the first one.
            board.Add(this, party, mode, now);
        }

        public void Cancel()
        {
            board.Remove(this);
            // A Matched state stays Matched after Cancel.
            if (State == MatchmakerState.Searching) State = MatchmakerState.Idle;
        }

        public void Tick(long nowMs)
        {
            now = nowMs;
            // Only searching matchmakers drive pairing, and any one of them can pair the whole
            // board.
            if (State == MatchmakerState.Searching) board.Pair(nowMs);
        }

        /// <summary>
        /// Called by the board during Pair, possibly inside another matchmaker's Tick.
        /// </summary>
        internal void Found(MatchFound f, string address)
        {
            State = MatchmakerState.Matched;
            GameAddress = address;
            Matched?.Invoke(f);
        }

        readonly LoopbackBoard board;
        long now;
    }
}
