/*
 * Runs a scripted two-process test of the relay transport as a per-frame state machine. Update
 * ticks the current transport and match, then dispatches on the stage. Each stage handler waits,
 * moves on with Next, or ends the run with Finish. During WaitPeer, Exchange and Ping, OnReceived
 * decodes small hand-packed messages and echoes them, so each sender measures round trips against
 * its own clock. From the handover on, an OnlineMatch carries the traffic and the probe only
 * steers it through ready, countdown, ride and results. Fact records each check, and Finish tears
 * everything down exactly once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Online.Match;
using NorvaLor.Online.Match.Net.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// Test driver for the relay transport, started with `-relayProbe host|guest ARG`. The host
    /// writes its join code to the file ARG, the guest joins with the code ARG. Both exchange
    /// reliable and unreliable messages, measure round trips, then the guest rejoins through a
    /// new transport and both play two rounds through the match logic; the host finally hosts
    /// again. Every check is logged as a FACT line and, with `-relayProbeOut FILE`, written to
    /// that file; the process exits with 0 when all passed, otherwise 1.
    /// </summary>
    public sealed class RelayProbe : MonoBehaviour
    {
        /// <summary>
        /// Message totals per direction in the exchange; uSeen is sized by UnreliableCount, and the
        /// final checks compare received counts against these totals.
        /// </summary>
        const int ReliableCount = 200;
        const int UnreliableCount = 2000;
        /// <summary>
        /// With these caps, sending the reliable batch takes at least 50 frames (200 / 4) and the
        /// unreliable batch at least 200 frames (2000 / 10).
        /// </summary>
        const int ReliablePerFrame = 4;
        const int UnreliablePerFrame = 10;
        /// <summary>
        /// Highest unreliable loss fraction accepted on either side: 0.05 of 2000 lets at most 100
        /// messages go missing.
        /// </summary>
        const double MaxLoss = 0.05;

        /// <summary>
        /// The invariant culture formats the numbers in FACT lines the same way whatever the
        /// machine's locale.
        /// </summary>
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// Fixed compatibility record handed to every OnlineMatch the probe creates; both processes
        /// build the same hash values.
        /// </summary>
        sealed class Compat : ICompatibilitySource
        {
            public CompatRecord Current { get; } = new CompatRecord
            {
                BuildId = "probe-" + Application.version,
                CourseHash = 1UL,
                RulesHash = 2UL,
                RigSchemaHash = 3UL,
                CatalogueHash = 4UL,
            };
        }

        // ---- the run ----

        readonly Stopwatch sw = Stopwatch.StartNew();
        /// <summary>
        /// Collects every FACT line so that Finish can write them all to the output file at the
        /// end.
        /// </summary>
        readonly StringBuilder facts = new StringBuilder();

        bool host;
        string arg, outFile, profile;
        /// <summary>
        /// Number of failed facts; Finish turns it into the exit code.
        /// </summary>
        int fails;

        /// <summary>
        /// Stages run in this order. Finish can jump to Done from most of them; the guest ends
        /// inside Match, and only the host reaches Rehost.
        /// </summary>
        enum Stage { Start, WaitPeer, Exchange, Ping, Handover, Rejoin, Match, Rehost, Done }
        Stage stage;
        /// <summary>
        /// Time the current stage was entered, set by Next; every stage timeout is measured from
        /// it.
        /// </summary>
        long stageAt;
        long startAt;          // time to a code, and to a joined room

        /// <summary>
        /// The transport in use; it is replaced on the guest's rejoin and dropped after the match.
        /// </summary>
        RelayTransport t;
        /// <summary>
        /// Relay id of the other side; -1 until the first PeerConnected, and later connections are
        /// ignored.
        /// </summary>
        int peer = -1;

        // ---- the message exchange ----

        OnlineMatch m;
        /// <summary>
        /// Set when the chosen peer disconnects; Exchange, Ping and the host's Handover read it.
        /// </summary>
        bool peerGone;
        /// <summary>
        /// One flag per unreliable sequence number, so a duplicate arrival is counted only once in
        /// uRecv.
        /// </summary>
        readonly bool[] uSeen = new bool[UnreliableCount];
        /// <summary>
        /// rLast holds the next reliable sequence expected; after 0, 1, 2 it is 3, so any other seq
        /// counts as out of order.
        /// </summary>
        int rSent, uSent, rRecv, rLast, rOutOfOrder, uRecv;
        readonly List<long> rttR = new List<long>(), rttU = new List<long>();
        /// <summary>
        /// sentDone means this side sent its 'D' summary; otherDone means the peer's summary
        /// arrived and filled otherR and otherU.
        /// </summary>
        bool sentDone, otherDone;
        /// <summary>
        /// Time this side finished sending and collecting; -1 until then, so the 1.5 s grace starts
        /// only once.
        /// </summary>
        long mineDoneAt = -1;
        int otherR = -1, otherU = -1;
        /// <summary>
        /// Outgoing layout: byte 0 kind, bytes 1-2 the sequence, bytes 3-6 the sender's clock, both
        /// little-endian.
        /// </summary>
        readonly byte[] msg = new byte[16];

        // ---- rounds, tables, the handover, the re-host ----

        int round;
        /// <summary>
        /// Position in the scripted match sequence that Match walks through.
        /// </summary>
        int matchStep;
        /// <summary>
        /// One formatted line per ResultsReady event; the two-round check expects exactly two.
        /// </summary>
        readonly List<string> tables = new List<string>();
        long matchAt;
        /// <summary>
        /// Makes sure the host writes the join code file only once.
        /// </summary>
        bool codeWritten;
        readonly List<long> rttP = new List<long>();
        /// <summary>
        /// Send time of the outstanding ping; reset to -1 when its echo arrives, so the next ping
        /// goes out on the following frame.
        /// </summary>
        long pingSentAt = -1;
        const int Pings = 40;
        /// <summary>
        /// Set on the guest when the host's 'E' mark arrives.
        /// </summary>
        bool pingsEnded;
        /// <summary>
        /// Separate buffer for echoes, so replying inside OnReceived never overwrites msg.
        /// </summary>
        readonly byte[] echo = new byte[16];
        /// <summary>
        /// Second host transport, used only by Rehost.
        /// </summary>
        RelayTransport again;

        // ---- entry ----

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Without -relayProbe the game starts normally and no probe object is created.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-relayProbe") < 0) return;
            var g = new GameObject("RelayProbe");
            // DontDestroyOnLoad keeps the probe alive across scene loads.
            DontDestroyOnLoad(g);
            g.AddComponent<RelayProbe>();
        }

        /// <summary>
        /// Milliseconds since the component was created; this clock feeds every Tick and every
        /// message timestamp.
        /// </summary>
        long Now { get { return sw.ElapsedMilliseconds; } }

        void Awake()
        {
            // runInBackground keeps Update running while the window is not focused.
            Application.runInBackground = true;
            Application.targetFrameRate = 200;

            string[] argv = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(argv, "-relayProbe");
            // Anything after -relayProbe other than "host", including nothing at all, makes this
            // process a guest.
            host = i + 1 < argv.Length && argv[i + 1] == "host";
            // For the host arg is the path of the code file; for the guest it is the join code; it
            // is empty when missing.
            arg = i + 2 < argv.Length ? argv[i + 2] : "";
            int o = Array.IndexOf(argv, "-relayProbeOut");
            outFile = o >= 0 && o + 1 < argv.Length ? argv[o + 1] : null;
            // A valid -relayProfile on the command line wins; otherwise host and guest use
            // different profile names.
            profile = RelayBackend.ProfileFromCommandLine(host ? "probehost" : "probeguest");

            Log("start as " + (host ? "host" : "guest") + ", profile " + profile
                + ", cloud project " + Application.cloudProjectId);
        }

        void Update()
        {
            // The clock is read once, so both ticks and the stage handler use the same time.
            long nowMs = Now;
            // Ticking comes first, so the stage handler reads state after this frame's tick.
            t?.Tick(nowMs);
            m?.Tick(nowMs);

            // Done has no case, so after Finish Update only keeps ticking.
            switch (stage)
            {
                case Stage.Start: Begin(); break;
                case Stage.WaitPeer: WaitPeer(); break;
                case Stage.Exchange: Exchange(); break;
                case Stage.Ping: Ping(); break;
                case Stage.Handover: Handover(); break;
                case Stage.Rejoin: Rejoin(); break;
                case Stage.Match: Match(); break;
                case Stage.Rehost: Rehost(); break;
            }
        }

        /// <summary>Begin starts the first transport, as host or as guest.</summary>
        void Begin()
        {
            // Reference time for the "time to a join code" and "time to join" facts.
            startAt = Now;
            t = RelayBackend.NewTransport(new RelaySettings { Profile = profile });
            t.PeerConnected += r => { if (peer < 0) peer = r; };
            t.PeerLost += (r, reason, d) =>
                Log("peer " + r + " lost: " + RelayWords.Say(reason) + " (" + d + ")");
            t.PeerDisconnected += r => { if (r == peer) peerGone = true; };
            t.Failed += (reason, d) => Log("transport failed: " + RelayWords.Say(reason) + " (" + d + ")");
            t.Received += OnReceived;

            // The host allocates a room; the guest joins with the code in arg. A false return is
            // an immediate refusal; later failures show up as RelayState.Failed in WaitPeer.
            bool ok = host ? t.StartHost(Now) : t.StartJoin(arg, Now);
            if (!ok) { Fact("start", false, t.LastWords + ": " + t.LastDetail); Finish(); return; }
            Next(Stage.WaitPeer);
        }

        /// <summary>WaitPeer</summary>
        void WaitPeer()
        {
            if (t.State == RelayState.Failed)
            {
                Fact(host ? "host" : "join", false, t.LastWords + ": " + t.LastDetail);
                Finish();
                return;
            }

            // The code becomes available some time after StartHost, so the host polls until
            // JoinCode is non-empty.
            if (host && !codeWritten && t.JoinCode.Length > 0)
            {
                codeWritten = true;
                Fact("time to a join code", true, Ms(Now - startAt)
                    + " (sign-in " + Ms(t.Stats.SignInMs) + ", allocation and code " + Ms(t.Stats.AllocateMs)
                    + ", relay bind " + Ms(t.Stats.ConnectMs) + "), region " + t.Region);
                // Writing to a .tmp file and then moving it means anyone watching arg sees the
                // whole code at once. File.Move throws if arg already exists, and that ends the
                // run as a failed fact.
                try { File.WriteAllText(arg + ".tmp", t.JoinCode + "\n"); File.Move(arg + ".tmp", arg); }
                catch (Exception ex) { Fact("code file", false, ex.Message); Finish(); return; }
            }

            // peer is set by the PeerConnected handler hooked in Begin.
            if (peer >= 0)
            {
                if (!host) Fact("time to join", true, Ms(Now - startAt)
                    + " (sign-in " + Ms(t.Stats.SignInMs) + ", join " + Ms(t.Stats.JoinMs)
                    + ", connect " + Ms(t.Stats.ConnectMs) + "), region " + t.Region);
                else Log("guest connected as peer " + peer);
                Next(Stage.Exchange);
                return;
            }

            // The host waits up to 3 minutes for a guest; the guest gets 1 minute to connect.
            if (Now - stageAt > (host ? 180_000 : 60_000))
            {
                Fact(host ? "a guest came" : "join", false, "nothing within the time; state " + t.State);
                Finish();
            }
        }

        /// <summary>Exchange</summary>
        void Exchange()
        {
            long nowMs = Now;
            // Losing the peer counts as a failure only while either done mark is still missing.
            if ((!sentDone || !otherDone) && (peerGone || t.State == RelayState.Failed))
            {
                Fact("exchange", false, "the peer went: " + t.LastWords);
                Finish();
                return;
            }

            // Sequence numbers run 0..199 and 0..1999, well within the 16-bit field.
            for (int k = 0; k < ReliablePerFrame && rSent < ReliableCount; k++)
                Put('R', rSent++, nowMs, MatchChannel.Reliable);
            for (int k = 0; k < UnreliablePerFrame && uSent < UnreliableCount; k++)
                Put('U', uSent++, nowMs, MatchChannel.Unreliable);

            // Once everything is sent, all reliable messages of the peer have arrived and all
            // reliable echoes are back, wait a little for late unreliable ones, then report.
            if (rSent == ReliableCount && uSent == UnreliableCount
                && rRecv == ReliableCount && rttR.Count == ReliableCount && mineDoneAt < 0)
                mineDoneAt = nowMs;
            // After a 1.5 s grace period the 5-byte 'D' mark reports how many reliable and
            // unreliable messages this side received.
            if (!sentDone && mineDoneAt >= 0 && nowMs - mineDoneAt > 1500 && !peerGone)
            {
                msg[0] = (byte)'D';
                PutU16(1, rRecv);
                PutU16(3, uRecv);
                // The done mark goes on the reliable channel.
                t.Send(peer, MatchChannel.Reliable, msg, 0, 5);
                sentDone = true;
            }

            // Once both summaries are known the lists are sorted, so Median and Last can read them
            // by position.
            if (sentDone && otherDone)
            {
                rttR.Sort();
                rttU.Sort();

                Fact("reliable, " + ReliableCount + " each way, in order",
                    rRecv == ReliableCount && rOutOfOrder == 0 && otherR == ReliableCount,
                    "received " + rRecv + " (out of order " + rOutOfOrder + "), the other received " + otherR);

                // Loss is measured on each side: if 1950 of 2000 arrive, loss is 0.025, within
                // MaxLoss. otherU comes from the peer's 'D' mark.
                double loss = 1.0 - uRecv / (double)UnreliableCount;
                double lossH = 1.0 - otherU / (double)UnreliableCount;
                Fact("unreliable loss, " + UnreliableCount + " each way",
                    loss <= MaxLoss && lossH <= MaxLoss,
                    "here " + Pct(loss) + " (" + uRecv + " arrived), there " + Pct(lossH)
                    + " (" + otherU + " arrived); late ones count as lost (the pipeline drops what is older than the newest)");

                // The reliable round trip passes only if every echo came back; the unreliable one
                // needs at least one.
                Fact("round trip through the relay under load, reliable",
                    rttR.Count == ReliableCount,
                    "median " + Ms(Median(rttR)) + ", worst " + Ms(Last(rttR)) + " (" + rttR.Count + " echoes)");
                Fact("round trip through the relay under load, unreliable",
                    rttU.Count > 0,
                    "median " + Ms(Median(rttU)) + ", worst " + Ms(Last(rttU)) + " (" + rttU.Count + " echoes, 10 sent a frame)");

                Next(Stage.Ping);
                return;
            }

            // The whole exchange stage has a 90 s limit.
            if (nowMs - stageAt > 90_000)
            {
                Fact("exchange", false, "unfinished after 90 s: sent " + rSent + "/" + uSent
                    + ", got " + rRecv + "/" + uRecv + ", echoes " + rttR.Count + "/" + rttU.Count);
                Finish();
            }
        }

        /// <summary>Ping</summary>
        void Ping()
        {
            long nowMs = Now;
            // Only the host sends pings; the guest echoes them in OnReceived and waits for the 'E'
            // mark.
            if (host)
            {
                // After 40 answered pings, the host sends the 'E' mark with zeroed fields; this
                // fact always passes.
                if (rttP.Count >= Pings)
                {
                    // end of pings
                    msg[0] = (byte)'E';
                    PutU16(1, 0);
                    PutU16(3, 0);
                    t.Send(peer, MatchChannel.Reliable, msg, 0, 5);
                    rttP.Sort();
                    Fact("round trip through the relay, one reliable ping at a time",
                        true, "median " + Ms(Median(rttP)) + ", worst " + Ms(Last(rttP))
                        + " (" + rttP.Count + " pings)");
                    Next(Stage.Handover);
                    return;
                }
                // A ping goes out when none is outstanding, or after 3 s without an echo. In that
                // case it reuses the same sequence, because rttP.Count has not grown.
                if (pingSentAt < 0 || nowMs - pingSentAt > 3000)
                {
                    Put('P', rttP.Count, nowMs, MatchChannel.Reliable);
                    pingSentAt = nowMs;
                }
            }
            else if (pingsEnded)
            {
                Next(Stage.Handover);
                return;
            }

            // The guest applies this same 60 s limit; for the guest rttP stays empty, so the
            // detail reads 0.
            if (peerGone || nowMs - stageAt > 60_000)
            {
                Fact("pings", false, "unfinished: " + rttP.Count + " came back");
                Finish();
            }
        }

        // Message: kind, seq, sender's clock
        void Put(char kind, int seq, long time, MatchChannel ch)
        {
            // Packs a 7-byte message; the echo returns the timestamp unchanged, and the sender
            // subtracts it from its own Now.
            msg[0] = (byte)kind;
            PutU16(1, seq);
            // The cast keeps the low 32 bits of the clock.
            PutI32(3, (int)time);
            t.Send(peer, ch, msg, 0, 7);
        }

        /// <summary>
        /// Active only during the first three stages; after Handover the host unsubscribes, and the
        /// guest's new transport never hooks this handler.
        /// </summary>
        void OnReceived(int from, MatchChannel ch, byte[] d, int o, int c)
        {
            if (stage != Stage.Exchange && stage != Stage.WaitPeer && stage != Stage.Ping) return;
            // Anything shorter than 5 bytes is ignored. The 5-byte 'D' and 'E' marks carry no
            // timestamp, so their stays 0 for them.
            if (c < 5) return;

            char kind = (char)d[o];
            // Little-endian 16-bit sequence, matching PutU16.
            int seq = d[o + 1] | d[o + 2] << 8;
            long their = c >= 7 ? d[o + 3] | d[o + 4] << 8 | d[o + 5] << 16 | d[o + 6] << 24 : 0;

            switch (kind)
            {
                default: break;
                // The reliable channel is ordered; a gap here would mean it is not.
                case 'R':
                    if (seq != rLast) rOutOfOrder++;
                    rLast = seq + 1;
                    rRecv++;
                    Echo('r', d, o, c, MatchChannel.Reliable, from);
                    break;

                case 'U':
                    // The range check keeps seq inside uSeen, and only the first copy of each
                    // sequence counts.
                    if (seq >= 0 && seq < uSeen.Length && !uSeen[seq]) { uSeen[seq] = true; uRecv++; }
                    Echo('u', d, o, c, MatchChannel.Unreliable, from);
                    break;

                // An echo carries back this side's original send time, so Now minus it is the
                // round trip.
                case 'r': rttR.Add(Now - their); break;
                case 'P': Echo('p', d, o, c, MatchChannel.Reliable, from); break;
                case 'p':
                    rttP.Add(Now - their);
                    // Clearing the send time lets Ping send the next ping on the following frame.
                    pingSentAt = -1;
                    break;
                case 'E': pingsEnded = true; break;
                case 'u': rttU.Add(Now - their); break;

                case 'D':
                    otherDone = true;
                    // In a 'D' mark the two 16-bit fields are the peer's reliable and unreliable
                    // receive counts.
                    otherR = seq;
                    otherU = d[o + 3] | d[o + 4] << 8;
                    break;
            }
        }

        void Echo(char kind, byte[] d, int o, int c, MatchChannel ch, int to)
        {
            // The whole message is copied and only the kind byte is changed to lowercase, so the
            // timestamp travels back unchanged.
            Buffer.BlockCopy(d, o, echo, 0, c);
            echo[0] = (byte)kind;
            t.Send(to, ch, echo, 0, c);
        }

        /// <summary>Handover</summary>
        void Handover()
        {
            // The host waits for the guest's first connection to end; the guest waits 300 ms and
            // then closes its transport.
            if (host)
            {
                if (!peerGone)
                {
                    if (Now - stageAt > 15_000) { Fact("the guest's first connection ends", false, "still there after 15 s"); Finish(); }
                    return;
                }
                Fact("the guest's first connection ends with a goodbye", true, "after " + Ms(Now - stageAt));

                // From here on the match logic handles what arrives.
                t.Received -= OnReceived;
                NewMatch();
                // The host keeps the same transport and room, so the guest can rejoin with the
                // same join code.
                if (!m.Host(t, Now)) { Fact("match host", false, "Host() refused"); Finish(); return; }
                Next(Stage.Match);
            }
            else
            {
                if (Now - stageAt < 300) return;

                // Close the first transport, then connect again.
                t.Close();
                // OpenLinks counts live links across all transports; after closing the only one,
                // the check expects 0.
                if (RelayTransport.OpenLinks != 0)
                    Fact("close releases the driver", false, RelayTransport.OpenLinks + " links open");
                // A failed link check is only recorded; the run goes on to the rejoin.
                t = null;
                Next(Stage.Rejoin);
            }
        }

        /// <summary>Rejoin, meaning the join code is still good.</summary>
        void Rejoin()
        {
            // Waits 1.5 s after the close before joining again.
            if (Now - stageAt < 1500) return;
            // m stays null until NewMatch runs below, so the join happens only once.
            if (m != null) return;

            startAt = Now;
            // No Received handler is hooked here; the match logic reads the traffic.
            t = RelayBackend.NewTransport(new RelaySettings { Profile = profile });
            t.PeerLost += (r, reason, d) => Log("match transport: peer " + r + " lost: "
                + RelayWords.Say(reason) + " (" + d + ")");
            t.Failed += (reason, d) => Log("match transport failed: "
                + RelayWords.Say(reason) + " (" + d + ")");

            // Uses the same join code as the first join.
            if (!t.StartJoin(arg, Now)) { Fact("join again", false, t.LastWords); Finish(); return; }

            NewMatch();
            if (!m.Join(t, Now)) { Fact("match join", false, "Join() refused"); Finish(); return; }
            Next(Stage.Match);
        }

        /// <summary>NewMatch creates the match and hooks its results and disconnects.</summary>
        void NewMatch()
        {
            // Round ids are seeded from the current UTC ticks, so each new match gets a different
            // seed.
            m = new OnlineMatch(new Compat(), new SeededRoundIds((ulong)DateTime.UtcNow.Ticks));
            m.SetPlayer(host ? "Probe Host" : "Probe Guest", "rider.probe", new[] { "board.probe" });
            m.ResultsReady += tb => { tables.Add(TableLine(tb)); };
            m.Disconnected += why => Log("match disconnected: " + why + " (transport: "
                + (t != null ? t.LastWords + " " + t.LastDetail : "") + ")");
        }

        /// <summary>Match</summary>
        void Match()
        {
            long nowMs = Now;
            // The whole match stage is capped at 2 minutes.
            if (nowMs - stageAt > 120_000)
            {
                Fact("the match", false, "stuck at step " + matchStep + ", phase " + m.Phase
                    + ", round " + round);
                Finish();
                return;
            }

            switch (matchStep)
            {
                default: break;
                case 0:
                    // The host moves on once the guest is present in the lobby; the guest also
                    // waits for the clock to sync.
                    if (m.Phase == MatchPhase.Lobby && m.OtherPresent && (host || m.ClockSynced))
                    {
                        if (!host) Fact("join again through a new transport and the match logic",
                            true, Ms(nowMs - startAt) + ", host " + m.OtherName);
                        else Log("guest in the station: " + m.OtherName);
                        matchStep = 1;
                    }
                    else if (!m.InSession)
                    {
                        Fact("match join", false, "session ended: " + m.LastDisconnect);
                        Finish();
                    }
                    break;

                case 1:
                    // Step 1 runs again for the second round.
                    if (m.Phase == MatchPhase.Lobby) { m.SetReady(true); matchStep = 2; }
                    break;

                case 2:
                    // Only the host starts the round; StartRound is retried every frame until it
                    // succeeds and the phase changes.
                    if (host && m.OtherReady && m.MyReady)
                        if (m.StartRound()) Log("round " + round + " started");
                    if (m.Phase == MatchPhase.Countdown || m.Phase == MatchPhase.Racing)
                    { matchStep = 3; Log("countdown " + m.CountdownRemainingMs + " ms"); }
                    break;

                case 3:
                    if (m.MayRide) { matchStep = 4; matchAt = nowMs; }
                    break;

                case 4:
                    // A preview every half second, then a clean finish. The host wins;
                    // the round number tells the two rounds apart.
                    if (nowMs - matchAt < 1500)
                    {
                        // Fires when elapsed time falls within 20 ms past a multiple of 500 ms, so
                        // depending on frame timing a window may get several previews or none.
                        if ((nowMs - matchAt) % 500 < 20)
                            m.ReportPreview((int)(nowMs - matchAt), (int)(nowMs - matchAt));
                    }
                    else
                    {
                        // Round 0: host 4200 and guest 3900; round 1: host 4201 and guest 4000.
                        // The guest reports a shorter time, 60500 against 61000.
                        int score = host ? 4200 + round : 3900 + 100 * round;
                        m.ReportFinish(true, true, score, host ? 61_000 : 60_500);
                        matchStep = 5;
                    }
                    break;

                case 5:
                    if (m.Phase == MatchPhase.Results && m.Results != null)
                    {
                        Log("table " + TableLine(m.Results));
                        // Step 6 then waits for the phase to return to Lobby.
                        m.AcknowledgeResults();
                        matchStep = 6;
                    }
                    break;

                case 6:
                    if (m.Phase == MatchPhase.Lobby)
                    {
                        // After round 0, round becomes 1 and play goes back to step 1 for the
                        // rematch; after round 1 it becomes 2 and the check runs.
                        round++;
                        if (round < 2) { matchStep = 1; break; }

                        Fact("two rounds (one rematch) played, " + tables.Count + " tables",
                            tables.Count == 2, string.Join(" | ", tables));

                        // The host waits to see, from inside its own room, that the guest left.
                        matchStep = 7;
                        matchAt = nowMs;
                    }
                    break;

                case 7:
                    if (!host)
                    {
                        // The guest waits 500 ms, then leaves; this is the guest's last fact
                        // before Finish.
                        if (nowMs - matchAt >= 500)
                        {
                            m.Leave();
                            Fact("the guest leaves", m.Phase == MatchPhase.Offline
                                    && RelayTransport.OpenLinks == 0,
                                "phase " + m.Phase + ", links open " + RelayTransport.OpenLinks);
                            Finish();
                        }
                    }
                    else if (!m.OtherPresent)
                    {
                        // After the guest leaves, the host is expected to still be in the lobby.
                        Fact("the host sees the guest leave", m.Phase == MatchPhase.Lobby,
                            "phase " + m.Phase + ", faults " + m.Stats.Faults);

                        m.Leave();
                        t = null;

                        Next(Stage.Rehost);
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds one line per table: round, outcome and winner, then for each entry its place, F
        /// if finished, C if clean, score and elapsed ms.
        /// </summary>
        static string TableLine(ResultsTable tb)
        {
            var b = new StringBuilder();
            b.Append(tb.Round).Append(' ').Append(tb.Outcome).Append(" winner ").Append(tb.Winner);
            foreach (var r in tb.Entries)
                b.Append(" [").Append(r.Place).Append(' ').Append(r.Finished ? "F" : "-")
                 .Append(r.Clean ? "C" : "-").Append(' ').Append(r.Score).Append(' ')
                 .Append(r.ElapsedMs).Append(']');
            return b.ToString();
        }

        /// <summary>Rehost</summary>
        void Rehost()
        {
            // The first call starts a fresh host and returns; Update ticks only t, so later calls
            // tick this transport here.
            if (again == null)
            {
                again = RelayBackend.NewTransport(new RelaySettings { Profile = profile });
                again.StartHost(Now);
                matchAt = Now;
                return;
            }
            again.Tick(Now);
            // The stage ends when a code arrives, when hosting fails, or after 60 s.
            if (again.JoinCode.Length > 0 || again.State == RelayState.Failed || Now - matchAt > 60_000)
            {
                bool ok = again.JoinCode.Length > 0;
                Fact("host again in the same process", ok,
                    ok ? "a new code in " + Ms(Now - matchAt) + ", region " + again.Region
                        : again.LastWords + " " + again.LastDetail);
                // Closing the last transport should leave no links open, which the next fact
                // checks.
                again.Close();
                Fact("everything released", RelayTransport.OpenLinks == 0, RelayTransport.OpenLinks + " links open");
                Finish();
            }
        }

        /// <summary>
        /// Every stage change resets stageAt, which restarts that stage's timeout.
        /// </summary>
        void Next(Stage s) { stage = s; stageAt = Now; }

        void Fact(string name, bool pass, string value)
        {
            // Each failed fact raises fails, which decides the exit code.
            if (!pass) fails++;
            string line = "FACT " + name + " | " + (pass ? "PASS" : "FAIL") + " | " + value;
            facts.AppendLine(line);
            Log(line);
        }

        void Log(string s)
        {
            UnityEngine.Debug.Log("[RelayProbe] " + s);
        }

        void Finish()
        {
            // The guard makes repeated calls harmless. Each teardown step has its own try, so one
            // failure does not block the others or the report.
            if (stage == Stage.Done) return;
            stage = Stage.Done;
            try { m?.Leave(); } catch { }
            try { t?.Close(); } catch { }
            try { again?.Close(); } catch { }
            if (!string.IsNullOrEmpty(outFile)) try { File.WriteAllText(outFile, facts.ToString()); } catch { }
            // The exit code is 0 only if no fact failed.
            int code = fails == 0 ? 0 : 1;
            Log("done, " + fails + " failed, exit " + code);
            Application.Quit(code);
        }

        /// <summary>
        /// Little-endian 16-bit write; values above 65535 lose their high bits.
        /// </summary>
        void PutU16(int at, int v) { msg[at] = (byte)v; msg[at + 1] = (byte)(v >> 8); }
        void PutI32(int at, int v) { msg[at] = (byte)v; msg[at + 1] = (byte)(v >> 8); msg[at + 2] = (byte)(v >> 16); msg[at + 3] = (byte)(v >> 24); }
        /// <summary>
        /// On a sorted list Median picks index Count/2 (index 20 of 40 pings, the upper middle) and
        /// Last the worst value. Both return -1 when the list is empty, which Ms prints as "-".
        /// </summary>
        static long Median(List<long> l) { return l.Count == 0 ? -1 : l[l.Count / 2]; }
        static long Last(List<long> l) { return l.Count == 0 ? -1 : l[l.Count - 1]; }
        static string Ms(long v) { return v < 0 ? "-" : v.ToString(Ci) + " ms"; }
        static string Pct(double v) { return (100.0 * v).ToString("0.00", Ci) + "%"; }
    }
}
