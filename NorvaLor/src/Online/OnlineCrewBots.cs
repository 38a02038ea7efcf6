/*
 * Drives a loopback hosting test from inside the host's own process. Boot reads the command line
 * once after the scene loads and creates a single persistent component. Each Update then waits for
 * a started hosting session in the station, picks the mode once, and creates the bots, each with
 * its own DirectTransport and OnlineMatch. After that it ticks every bot, tracks host-side
 * progress and samples frame times while the host rides. After the asked number of result tables
 * it logs the totals and quits six seconds later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using Debug = UnityEngine.Debug;
using NorvaLor.Online.Match;
using NorvaLor.Online.Match.Net;

namespace NorvaLor.Online
{
    /// <summary>
    /// A hosting test: one machine opens a station and up to seven test riders join it over
    /// loopback from inside the same process, get ready, ride, finish and acknowledge results,
    /// mirroring the host's own rider with an offset.
    /// -onlineCrewBots n, -onlineCrewExtra, -onlineCrewRounds and -onlineCrewMode arm it.
    ///
    /// It also samples frame times while the host rides, from release until the ride ends,
    /// counting the rider copies actually drawn, and quits the process once the asked-for
    /// number of result tables has been seen.
    /// </summary>
    [DefaultExecutionOrder(245)]
    public sealed class OnlineCrewBots : MonoBehaviour
    {
        private readonly List<Bot> bots = new List<Bot>();
        private int want, extra, rounds, tablesSeen;
        private MatchMode mode;
        /// <summary>
        /// Monotonic milliseconds since the component was created; every timestamp here, including
        /// quitAt and ReadyAt, is on this clock.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private bool created, modeSet, doneSaid, allInSaid;
        /// <summary>
        /// A value of -1 means no quit is scheduled; Update resets it to -1 before quitting so the
        /// quit happens only once.
        /// </summary>
        private long quitAt = -1;
        private ResultsTable lastTable;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string[] a = Environment.GetCommandLineArgs();
            string crew = OnlineSession.Arg(a, "-onlineCrewBots");
            // A missing, unparsable or out-of-range count (anything outside 0 to 7) leaves the
            // test unarmed.
            if (crew == null || !int.TryParse(crew, out int n) || n < 0 || n > 7) return;
            // Only one instance is ever created, even if the boot hook runs again.
            if (FindObjectsByType<OnlineCrewBots>(FindObjectsInactive.Include).Length > 0) return;
            var go = new GameObject("Online crew bots"); DontDestroyOnLoad(go);
            var c = go.AddComponent<OnlineCrewBots>();
            c.want = n;
            // Missing or unparsable values fall back to no extra copies and one round.
            c.extra = int.TryParse(OnlineSession.Arg(a, "-onlineCrewExtra"), out int e) ? e : 0;
            c.rounds = int.TryParse(OnlineSession.Arg(a, "-onlineCrewRounds"), out int r) ? r : 1;
            string m = OnlineSession.Arg(a, "-onlineCrewMode");
            // Only the exact text "ffa" selects free-for-all; anything else, including no
            // argument, means one versus one.
            c.mode = m == "ffa" ? MatchMode.FreeForAll : MatchMode.OneVsOne;
            Debug.Log("[Online] CREW " + n + " test riders will join the host (mode " + MatchModes.Name(c.mode) +
                      ", " + c.extra + " real copies besides, " + c.rounds + " rounds)");
        }
        private static void Say(string s) { Debug.Log("[Online] CREW " + s); }

        private void Update()
        {
            long now = clock.ElapsedMilliseconds;
            OnlineSession s = OnlineSession.Current;
            // Nothing runs until the session is hosting, started, has a listening port and has a
            // match.
            if (s == null || !s.Hosting || !s.Started || s.Transport == null || s.Transport.Port <= 0 || s.Match == null)
                return;
            if (!modeSet)
            {
                // The mode is set only in the station phase; until then the whole frame is
                // skipped.
                if (s.Match.Phase != MatchPhase.Station) return; // choose the mode once, in the station
                modeSet = true;
                Say("the host chooses " + MatchModes.Name(mode) + ": " + (s.SetMode(mode) ? "chosen" : "refused"));
            }
            if (!created) Create(s, now);
            foreach (var b in bots) Step(b, s, now);
            Direct(s, now);
            Watch(s);
            if (quitAt > 0 && now >= quitAt) { quitAt = -1; Say("quits the host's process"); Application.Quit(); }
        }

        private void Create(OnlineSession s, long now)
        {
            created = true;
            for (int i = 0; i < want; i++)
            {
                // Bots share the host's compatibility source, so their records match and the join
                // is not refused.
                var b = new Bot { Index = i + 1, T = new DirectTransport(null), M = new OnlineMatch(s.Compat, new GuidRoundIds()) };
                b.M.SetPlayer("BOT " + (i + 1), "rider.01", new string[0]);
                // Bot i+1 scores 800 + 350·i at 14000 + 3000·i ms: bot 1 reaches 800 at 14 s, bot
                // 3 reaches 1500 at 20 s.
                b.FinishScore = 800 + 350 * i;
                b.FinishAtMs = 14000 + 3000 * i;
                // A bot that cannot start its join is logged and left out of the list, so it is
                // never stepped.
                if (!b.T.StartJoin("127.0.0.1:" + s.Transport.Port, now))
                {
                    Say("bot " + b.Index + " could not reach the host: " + b.T.LastReason);
                    continue;
                }
                b.M.Join(b.T, now);
                // The handler captures this bot, so each rejection names the right index.
                b.M.TurnedAway += (why, part) => Say("bot " + b.Index + " was turned away " + why);
                bots.Add(b);
            }
            Say(bots.Count + " test riders are joining 127.0.0.1:" + s.Transport.Port);
        }

        private void Step(Bot b, OnlineSession s, long now)
        {
            b.T.Tick(now);
            b.M.Tick(now);
            MatchPhase phase = b.M.Phase;
            // Once a bot falls back to Idle it is logged a single time and otherwise ignored.
            if (phase == MatchPhase.Idle) { if (!b.Logged) { b.Logged = true; Say("bot " + b.Index + " is out of the session: " + b.M.LastDisconnect + " " + b.M.RejectReason); } return; }
            if (phase == MatchPhase.Station)
            {
                // These per-round flags are reset on every station frame, so the next round starts
                // fresh.
                b.Acked = false; b.Finished = false; b.RideStart = -1;
                if (!allInSaid) return;
                // Bots ready up in a stagger after everyone is in: bot 1 at +600 ms, bot 2 at +800
                // ms.
                if (b.ReadyAt < 0) b.ReadyAt = now + 400 + 200 * b.Index;
                if (now >= b.ReadyAt && !b.M.MyReady) b.M.SetReady(true);
            }
            else b.ReadyAt = -1;
            if (phase == MatchPhase.Riding && b.M.MayRide)
            {
                // The ride start is taken from the host's clock, so elapsed time matches the
                // host's view.
                if (b.RideStart < 0) { b.RideStart = b.M.HostNowMs; Say("bot " + b.Index + " rides (place " + b.M.MyPlace + ")"); }
                // Elapsed ride time is capped at 600000 ms before the int cast.
                int now2 = (int)Math.Min(600000, b.M.HostNowMs - b.RideStart);
                // The preview grows linearly toward the final score: bot 1 at 7000 ms reports 800
                // × 0.5 = 400.
                b.M.ReportPreview((int)(b.FinishScore * Math.Min(1f, now2 / (float)b.FinishAtMs)), now2);
                if (now2 >= b.FinishAtMs && !b.Finished)
                {
                    b.Finished = true;
                    // In a sesh the lap is reported first, and FinishSesh runs only if that report
                    // returned true.
                    bool ok = b.M.IsSesh
                        ? b.M.ReportLap(true, true, b.FinishScore, now2) && b.M.FinishSesh()
                        : b.M.ReportFinish(true, true, b.FinishScore, now2);
                    Say("bot " + b.Index + " finishes with " + b.FinishScore + " in " + now2 + " ms: " + ok);
                }
            }
            // Results are acknowledged once per results phase; Acked clears again in the station.
            if (phase == MatchPhase.Results && !b.Acked) { b.Acked = true; b.M.AcknowledgeResults(); }
            // A snapshot is re-sent only when the host's sequence number changes, and only from
            // the riding phase onward in the MatchPhase ordering.
            if (s.MineSeq != b.SeenSeq && phase >= MatchPhase.Riding)
            {
                // mirror whatever the host's own rider is doing, offset, so the guest draws them
                b.SeenSeq = s.MineSeq; b.Snap.CopyFrom(s.MineSnapshot);
                // Bot n sits 0.9·n to the side and 1.5·n behind the host: bot 2 is 1.8 across and
                // 3 back.
                b.Snap.rootPosition += new Vector3(0.9f * b.Index, 0, -1.5f * b.Index);
                // Pack writes into the bot's own buffer from offset 0 and returns the end, which
                // is the length sent.
                int end = SnapshotCodec.Pack(b.Snap, b.Wire, 0);
                b.M.SendSnapshot((byte)b.Snap.mode, b.Wire, 0, end);
            }
        }

        /// <summary>Host-side progress: who is in, which tables came, and when the test is done.</summary>
        private void Direct(OnlineSession s, long now)
        {
            OnlineMatch m = s.Match;
            // The total counts the host, the bots and the extra real copies asked for on the
            // command line.
            int expected = 1 + want + extra;
            if (!allInSaid && m.Phase == MatchPhase.Station && m.PlayerCount >= expected)
            {
                allInSaid = true;
                Say("everyone is in the station (" + m.PlayerCount + " riders): mode " + MatchModes.Name(m.Mode) + " chosen");
                Say("places: " + Places(m));
            }
            // A new table is detected by reference, so the same table object is counted only once.
            if (s.Table != null && !ReferenceEquals(s.Table, lastTable))
            {
                lastTable = s.Table; tablesSeen++;
                Say("table " + tablesSeen + " of " + rounds + " (" + MatchModes.Name(s.Table.Mode) + ", " + s.Table.Entries.Count + " entries)");
            }
            // The test ends after enough tables, once the flow is back in Chosen, Station or Hold
            // rather than mid-ride.
            if (tablesSeen >= rounds && !doneSaid && s.Flow != null &&
                (s.Flow.State == FlowState.Chosen || s.Flow.State == FlowState.Station || s.Flow.State == FlowState.Hold))
            {
                doneSaid = true;
                LogFrames(s);
                Say("faults host " + m.Stats.Faults + ", dropped " + m.Stats.Dropped + ", bots " + BotFaults());
                // The quit waits six seconds so the final messages can go out first.
                quitAt = now + 6000;
            }
        }
        private static string Places(OnlineMatch m)
        {
            var sb = new System.Text.StringBuilder();
            // Slots 0 to 7 are scanned and only the present ones are listed.
            for (int p = 0; p < 8; p++)
                if (m.PlayerPresent(p)) sb.Append(p).Append('=').Append(m.PlayerName(p)).Append("; ");
            return sb.ToString();
        }
        private int BotFaults()
        {
            int f = 0; foreach (var b in bots) f += b.M.Stats.Faults; return f;
        }

        // ---- frame sample while the host rides ----

        private readonly List<float> frames = new List<float>(8192);
        private int maxCopies;
        private bool wasRiding;

        private void Watch(OnlineSession s)
        {
            // Frames count only after release, so the countdown before the ride is not sampled.
            bool riding = s.Flow != null && s.Flow.State == FlowState.Riding && s.Released;
            if (riding)
            {
                // Unscaled time is used, so time scaling does not distort the sample.
                frames.Add(Time.unscaledDeltaTime * 1000f);
                int shown = 0;
                foreach (var r in s.Remotes)
                    if (r.View != null && r.View.Shown) shown++;
                if (shown > maxCopies) maxCopies = shown;
            }
            else if (wasRiding) LogFrames(s);
            // A drop from riding to not riding flushes the sample once per ride.
            wasRiding = riding;
        }
        private void LogFrames(OnlineSession s)
        {
            if (frames.Count == 0) return;
            // The sort lets percentiles be read by index: with 100 frames p50 is index 50 and p95
            // is index ceil(95) − 1 = 94.
            frames.Sort();
            float sum = 0; foreach (float f in frames) sum += f;
            Say(string.Format(CultureInfo.InvariantCulture,
                "frames riding: {0}, mean {1:0.0} ms, p50 {2:0.0}, p95 {3:0.0}, max {4:0.0}; riders {5}; copies shown at most {6}",
                frames.Count, sum / frames.Count, frames[frames.Count / 2], frames[Mathf.Clamp(Mathf.CeilToInt(frames.Count * 0.95f) - 1, 0, frames.Count - 1)],
                frames[frames.Count - 1], s.Match.PlayerCount, maxCopies));
            // The sample is cleared so each ride is reported on its own; an empty sample returns
            // early above.
            frames.Clear(); maxCopies = 0;
        }

        /// <summary>
        /// Each bot leaves its match on teardown, and an exception from one bot does not stop the
        /// others.
        /// </summary>
        private void OnDestroy() { foreach (var b in bots) { try { b.M.Leave(); } catch (Exception) { } } }

        /// <summary>
        /// Holds one test rider's transport, match, scripted finish and per-round flags.
        /// </summary>
        private sealed class Bot
        {
            public int Index;
            public DirectTransport T;
            public OnlineMatch M;
            public long NextSnap;
            public int FinishScore, FinishAtMs, SeenSeq, TablesAcked;
            public bool Finished, Acked, Logged;
            /// <summary>
            /// A value of -1 means no ready time is scheduled for this station visit.
            /// </summary>
            public long ReadyAt = -1;
            public long RideStart = -1;
            /// <summary>
            /// Reused for every mirrored frame, so sending a snapshot allocates no new snapshot.
            /// </summary>
            public readonly RiderSnapshot Snap = new RiderSnapshot();
            public readonly byte[] Wire = new byte[158];
        }
    }
}
