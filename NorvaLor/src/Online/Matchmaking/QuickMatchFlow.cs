using System;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Matchmaking
{
    /// <summary>One quick match from search to start: the words under Quick
    /// Match, the host's advertisement of its free seats, and the events the
    /// game starts or stops on. The tick supplies the clock.</summary>
    public sealed class QuickMatchFlow
    {
        public QuickMatchFlow(IMatchmaker matchmaker)
        {
            mm = matchmaker ?? throw new ArgumentNullException(nameof(matchmaker));
            mm.Matched += OnMatched;
            mm.Failed += OnFailed;
        }

        /// <summary>The host's open port and how many riders it already
        /// holds, for its advertisement.</summary>
        public Func<ushort> HostPort = () => 0;
        /// <summary>
        /// With the default port of 0, SetOpen keeps the LAN game closed.
        /// </summary>
        public Func<int> HostRiders = () => 1;

        /// <summary>The words on the console under Quick Match.</summary>
        public string Words { get; private set; } = "";

        /// <summary>0 once a match settled, or -1 while none has.</summary>
        public long MatchedMs { get; private set; } = -1;

        /// <summary>True from <see cref="Start"/> until the search stopped.</summary>
        public bool Active { get; private set; }

        /// <summary>True while this console hosts the matched game.</summary>
        public bool Hosting { get; private set; }
        public MatchMode Mode { get; private set; }
        public MatchFound Found { get; private set; }
        public long StartedMs { get; private set; }

        /// <summary>A match formed, as host or joiner.</summary>
        public event Action<MatchFound> Begin;

        /// <summary>An earlier game fits: this console gives up its own open
        /// game and joins that one.</summary>
        public event Action<MatchFound> Yield;

        /// <summary>The matchmaker failed; the string says why.</summary>
        public event Action<string> Ended;

        /// <summary>One search for one party and one mode.</summary>
        public void Start(MatchParty p, MatchMode mode, long nowMs)
        {
            party = p; Mode = mode; Active = true; Hosting = false;
            Found = null; MatchedMs = -1; StartedMs = nowMs;
            Words = "LOOKING FOR RIDERS";
            // The matchmaker sees the clock first, so its listen window starts now.
            mm.Tick(nowMs);
            mm.Enqueue(p, mode);
            // A party that does not fit the mode fails inside Enqueue, and the flow stops at once;
            // OnFailed has already put the reason in Words.
            if (mm.State == MatchmakerState.Failed) Active = false;
        }

        /// <summary>Stops advertising and searching and clears the words. Safe
        /// whenever nothing is active.</summary>
        public void Cancel()
        {
            if (!Active) return;
            Active = false; Hosting = false;
            // Unlike Done, Cancel also clears the words.
            mm.Cancel(); Words = "";
        }

        /// <summary>Stops advertising and searching once the game took over,
        /// leaving the words as they are.</summary>
        public void Done()
        {
            if (!Active) return;
            Active = false; Hosting = false;
            mm.Cancel();
        }

        /// <summary>One frame: the matchmaker's clock, the host's
        /// advertisement of its open seats, and the words.</summary>
        public void Tick(long nowMs)
        {
            if (!Active) return;
            mm.Tick(nowMs);
            // Only the LAN matchmaker takes open seats; other matchmakers skip this step.
            if (Hosting && mm is LanMatchmaker lan)
            {
                // A capacity of 4 with 3 riders gives 1 free seat; any overflow becomes 0, which
                // closes the game.
                int free = MatchModes.QuickCapacity(Mode) - HostRiders();
                lan.SetOpen(HostPort(), Math.Max(0, free));
            }
            // The dots cycle from 0 to 3 every 400 ms: 1000 ms after the start, 1000 / 400 = 2
            // dots.
            if (!Hosting && Found == null)
                Words = "LOOKING FOR RIDERS"
                    + new string('.', (int)(((nowMs - StartedMs) / 400) % 4));
        }

        void OnMatched(MatchFound f)
        {
            // A match that arrives after Cancel or Done is ignored.
            if (!Active) return;
            Found = f;
            if (MatchedMs < 0) MatchedMs = 0;
            // A yield raises Yield instead of Begin, and never leaves this console hosting.
            if (f.Yield) { Hosting = false; Words = "FOUND AN EARLIER GAME: JOINING"; Yield?.Invoke(f); return; }
            Hosting = f.IsHost;
            Words = f.IsHost ? "OPENING A GAME: WAITING FOR RIDERS" : "FOUND A GAME: JOINING";
            Begin?.Invoke(f);
        }

        void OnFailed(string why)
        {
            // Failed stops the flow whether or not it was active, and always shows the reason.
            Active = false; Hosting = false;
            Words = why;
            Ended?.Invoke(why);
        }
        readonly IMatchmaker mm;
        MatchParty party;
    }
}
