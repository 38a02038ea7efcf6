// Online play: the jobs started as the README starts them, then the codecs and rules they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorvaLor.Online.Match;
using NorvaLor.Online.Match.Net;
using NorvaLor.Online.Match.Net.Relay;
using NorvaLor.Online.Matchmaking;
using NorvaLor.Online.Party;
using Xunit;

namespace NorvaLor.Tests
{
    // The probes' two processes time their datagrams: they run alone, not beside other players.
    [CollectionDefinition("Online processes", DisableParallelization = true)]
    public class OnlineProcesses { }

    /// <summary>
    /// Wire keeps its host in a static field, RelayTransport counts OpenLinks statically and
    /// MatchHost.SeshLengthMs is static, so tests in this class share state across instances;
    /// running them one at a time keeps one test's values from reaching another while it runs.
    /// </summary>
    [Collection("Online processes")]
    public class OnlineTests
    {
        [Fact]
        public void AcceptProbeEndsWithItsCount()
        {
            // The temporary folder is both the Player's data path and the folder of the probe's
            // out file, so what the run keeps stays together.
            string dir = PlayerRun.TempDir(), f = Path.Combine(dir, "accept.txt");
            // The relay case: its silences end the link on both sides, and the next guest by the same code joins.
            var r = PlayerRun.Start("-batchmode -onlineAcceptProbe -acceptRounds 4 -onlineAcceptOut \"" + f + "\"", 300, dir);
            Assert.True(r.ExitCode == 0, r.Output);
            // [1-9][0-9]* refuses "0 passed", so a probe that ran nothing fails here; the line
            // must also be the file's last.
            Assert.Matches("DONE [1-9][0-9]* passed, 0 failed\n$", File.ReadAllText(f));
        }

        [Fact]
        public void DirectMatchRidesARoundAndAJoinWithNobodyThereSaysWhy()
        {
            string port = Path.Combine(PlayerRun.TempDir(), "port");
            // Start blocks until the Player quits or prints the until text, so the host runs on a
            // task; it is stopped only once it prints "FACT other gone", after the guest has left.
            var host = Task.Run(() => PlayerRun.Start("-host 0 -onlineRobot -onlinePortFile \"" + port + "\"", 240, until: "FACT other gone"));
            // The host was given port 0 and writes the port it got to the file; Written waits for
            // it, so the guest never joins before the host listens.
            string at = "127.0.0.1:" + Written(port);
            var guest = PlayerRun.Start("-onlineRobot -onlineRobotLeaveAfter 60 -join " + at, 180);
            Assert.True(guest.ExitCode == 0, guest.Output);
            Assert.Contains("FACT my result: finished", guest.Output);
            // Reading host.Result waits for the host task, so the host Player has been stopped
            // before the next join is tried.
            Assert.Contains("FACT my result: finished", host.Result.Output);
            // The same address is joined again with no host behind it, so the refusal must reach
            // the output as its reason.
            Assert.Contains("the connection failed: ConnectRefused", PlayerRun.Start("-onlineRobot -join " + at, 120).Output);
        }

        [Fact]
        public void CrewBotsJoinTheHostRideTheSeshAndEnd()
        {
            // Three crew bots give a table of 4 entries, so the host's own rider is counted on the
            // table too.
            var r = PlayerRun.Start("-host 0 -onlineCrewBots 3 -onlineCrewMode ffa -onlineRobot -seshSeconds 10", 180);
            Assert.True(r.ExitCode == 0, r.Output);
            Assert.Contains("CREW table 1 of 1 (FREE FOR ALL, 4 entries)", r.Output);
        }

        // Two Players on one menu tour (keys on its virtual keyboard, checks, quit 0 when they hold); the
        // second starts once the first has written a file matching bAfter under DIR; bSteps, when given, is the second's tour.
        static PlayerRun[] Pair(string args, string steps, string bAfter = null, string bSteps = null)
        {
            // One folder serves both sides: "DIR" in the arguments becomes it, so both Players
            // find the same port file or lobby folder.
            string dir = PlayerRun.TempDir();
            Task<PlayerRun> Side(string s)
            {
                // Each side gets its own tour file (a.txt, b.txt) and its own folder path, given
                // as the second -menuKeys argument.
                string tour = Path.Combine(dir, s + ".txt");
                // Only side b takes bSteps, and only when it is given; otherwise both sides follow
                // the same steps.
                File.WriteAllText(tour, s == "b" && bSteps != null ? bSteps : steps);
                return Task.Run(() => PlayerRun.Start(args.Replace("DIR", dir) + " -menuKeys \"" + tour + "\" \"" + Path.Combine(dir, s) + "\"", 180));
            }
            var a = Side("a");
            // Polls every 100 ms for up to 1200 tries (about 120 s) for a file matching bAfter
            // anywhere under the folder; with no bAfter the loop never runs and b starts at once,
            // and on timeout b starts anyway.
            for (int i = 0; i < 1200 && bAfter != null && Directory.GetFiles(dir, bAfter, SearchOption.AllDirectories).Length == 0; i++) Thread.Sleep(100);
            // The array keeps the start order, so r[0] is side a (the one that hosts or lists
            // first) and r[1] is side b.
            return Task.WhenAll(a, Side("b")).Result;
        }

        [Fact]
        public void LanQuickMatchPairsTwoPlayersByTheirAdverts()
        {
            // The variable is set in the test process; ProcessStartInfo takes its environment from
            // the current process, so each Player started afterwards inherits it, and the loopback
            // broadcast address keeps the adverts on this machine.
            Environment.SetEnvironmentVariable("NORVALOR_LAN_BROADCAST", "127.255.255.255");
            // The second looks once the first hosts (its port written), the menus at the wall clock's pace (-onlinePace), and joins the game it hears;
            // both ride, the guest ends there and the host once it has gone.
            const string Quick = "2 press o\n2.3 press downArrow\n2.6 press downArrow\n2.9 press downArrow\n3.2 press enter\n4 wait online phase Riding 90r\n";
            // bAfter "port" holds the second Player back until the first has written its port,
            // that is, until it hosts; only the first then waits for the other to be gone before
            // it ends.
            var r = Pair("-onlineRobot -onlinePace -onlinePortFile \"DIR/port\"", Quick + "5 wait online other none 90r\n6 end\n", "port", Quick + "5 end\n");
            Assert.True(r[0].ExitCode == 0 && r[1].ExitCode == 0, r[0].Output + r[1].Output);
            // The second Player (r[1]) is the one that finds the game and joins it.
            Assert.Matches("quick match: found after [0-9]+ ms: joining 127.0.0.1:[0-9]+", r[1].Output);
            // Checked over both outputs, since either side could print the phrase.
            Assert.DoesNotContain("giving mine up", r[0].Output + r[1].Output);
        }

        [Fact]
        public void PartyFindMatchFollowsTheLobbyTheOtherListed()
        {
            // The host stays until the guest, having seen the party of 2, has gone: the last to see it ends first.
            const string Tour = "1 wait online phase Station 60r\n2 press f\n3 wait online party 2 60r\n";
            // -lobbyDir counts only in batch mode, where -menuKeys opens the menu.
            var r = Pair("-batchmode -host 0 -party -lobbyDir \"DIR/lobbies\"", Tour + "4 wait online other none 60r\n5 end\n", "*.lobby", Tour + "4 end\n");
            Assert.True(r[0].ExitCode == 0 && r[1].ExitCode == 0, r[0].Output + r[1].Output);
            Assert.Contains("FACT find match: my lobby is listed (1 in, 7 free)", r[0].Output);
            Assert.Contains("FACT find match: a lobby with room (1 in, 7 free); the party follows", r[1].Output);
        }

        [Fact]
        public void InviteLinkJoinsTheHostAndAMalformedOneIsRefused()
        {
            string code = Path.Combine(PlayerRun.TempDir(), "code");
            // The host writes its relay join code to the file and is stopped once it prints "FACT
            // other gone".
            var host = Task.Run(() => PlayerRun.Start("-host relay -party -codeFile \"" + code + "\"", 180, until: "FACT other gone"));   // once the guest, stopped, has gone
            // The code is trimmed of any trailing whitespace before it goes into the link; the
            // guest is stopped once joined, and that stop is what lets the host see it go.
            var guest = PlayerRun.Start("-deepLink keeper://join/" + Written(code).Trim(), 120, until: "FACT other joined");
            Assert.Contains("FACT invite link: joining the party by its code", guest.Output);
            Assert.Contains("(I am the host", host.Result.Output);
            // A two-character code must be refused; the run is stopped at the first line holding
            // "invite link", since it would not quit by itself.
            Assert.Contains("an invite link was refused: 16 characters", PlayerRun.Start("-deepLink keeper://join/AB", 120, until: "invite link").Output);
        }

        [Fact]
        public void RelayProbeHostAndGuestPassThroughTheRelay()
        {
            // Both relay probe Players share one data folder; only the host's facts go to
            // host.txt.
            string dir = PlayerRun.TempDir(), code = Path.Combine(dir, "code"), facts = Path.Combine(dir, "host.txt");
            var host = Task.Run(() => PlayerRun.Start("-batchmode -relayProbe host \"" + code + "\" -relayProbeOut \"" + facts + "\"", 240, dir));
            // The code file is trimmed so a trailing newline doesn't become part of the argument.
            var guest = PlayerRun.Start("-batchmode -relayProbe guest " + Written(code).Trim(), 240, dir);
            Assert.True(guest.ExitCode == 0, guest.Output);
            Assert.True(host.Result.ExitCode == 0, host.Result.Output);
            // The host's out file, not its console output, carries the verdict.
            Assert.Contains("FACT two rounds (one rematch) played, 2 tables | PASS", File.ReadAllText(facts));
        }

        [Fact]
        public void AFinishedRunLeavesAGhostThatReplays()
        {
            var run = PlayerRun.Start("-batchmode -autopilot -recordTapes", 120);
            // Single() also asserts the recording run kept exactly one ghost.
            string ghost = Directory.GetFiles(Path.Combine(run.DataPath, "Tapes"), "*.ghost").Single(), csv = Path.Combine(run.DataPath, "m.csv");
            // A ghost must have its .tape twin beside it under the same name.
            Assert.True(File.Exists(Path.ChangeExtension(ghost, ".tape")));
            // The replay run gets a fresh data path of its own, so the ghost is passed by its full
            // path from the first run.
            Assert.Equal(0, PlayerRun.Start("-batchmode -autopilot -ghost \"" + ghost + "\" -ghostMeasureCsv \"" + csv + "\"", 120).ExitCode);
            // More than 100 CSV lines shows the ghost was replayed and measured over a real
            // stretch of the ride.
            Assert.True(File.ReadAllLines(csv).Length > 100);
        }

        [Fact]
        public void OnlinePanelSheetWritesItsLogAndQuits()
        {
            string dir = Path.Combine(PlayerRun.TempDir(), "sheet");
            var r = PlayerRun.Start("-batchmode -onlinePanelSheet \"" + dir + "\" -stillSize 32x18", 180);
            Assert.True(r.ExitCode == 0, r.Output);
            // Only the first line of fixture.txt is fixed; anything after it may vary.
            Assert.StartsWith("fixture stills at 32x18, main menu up\n", File.ReadAllText(Path.Combine(dir, "fixture.txt")));
        }

        static string Written(string file)
        {
            // The sleep sits in the loop's step, so the file is checked up to 1200 times about 100
            // ms apart; an existing but empty file counts as not written yet, since the writer may
            // not have filled it.
            for (int i = 0; i < 1200; i++, Thread.Sleep(100)) if (File.Exists(file) && File.ReadAllText(file) is { Length: > 0 } s) return s;
            throw new TimeoutException("nothing in " + file);
        }

        static CodecError RoundTrip(MatchMessage m, out MatchMessage back)
        {
            var w = new WireWriter();
            var e = MatchCodec.Encode(m, w);
            back = null;
            // Encode's error is returned without decoding, and back stays null; otherwise exactly
            // w.Length bytes of the writer's buffer are decoded, as the buffer may be larger than
            // what was written.
            return e != CodecError.None ? e : MatchCodec.Decode(w.Buffer, 0, w.Length, out back);
        }

        [Fact]
        public void MatchCodecKeepsWhatItSendsAndRefusesWhatItCannot()
        {
            var hello = new MatchMessage { Kind = MsgKind.Hello, Compat = new CompatRecord { BuildId = "b-1", CourseHash = 7 },
                Player = new PlayerCard { Name = "ZAIN", RiderId = "rider.01", Items = new[] { "board.a" } } };
            Assert.Equal(CodecError.None, RoundTrip(hello, out var back));
            Assert.Equal(MsgKind.Hello, back.Kind);
            Assert.Equal("ZAIN", back.Player.Name);
            // FirstDifference returning None shows the compat record came back equal.
            Assert.Equal(CompatPart.None, CompatRecord.FirstDifference(hello.Compat, back.Compat));

            var w = new WireWriter();
            MatchCodec.Encode(new MatchMessage { Kind = MsgKind.Ready, Place = 1, Ready = true }, w);
            // The copy is one byte longer than the message; that extra zero byte must make the
            // decode fail.
            var bytes = new byte[w.Length + 1];
            Array.Copy(w.Buffer, bytes, w.Length);
            Assert.Equal(CodecError.TrailingBytes, MatchCodec.Decode(bytes, 0, bytes.Length, out _));
            // Decoding now stops at w.Length, so the extra byte no longer counts and only the
            // changed first byte, read as the kind, is refused.
            bytes[0] = 24;
            Assert.Equal(CodecError.UnknownKind, MatchCodec.Decode(bytes, 0, w.Length, out _));
            // With the kind put back, a changed second byte is refused as a version the decoder
            // doesn't know.
            bytes[0] = (byte)MsgKind.Ready; bytes[1] = 2;
            Assert.Equal(CodecError.UnknownVersion, MatchCodec.Decode(bytes, 0, w.Length, out _));

            // Out-of-range enum values are refused as BadValue, whether Encode or Decode catches
            // them.
            Assert.Equal(CodecError.BadValue, RoundTrip(new MatchMessage { Kind = MsgKind.Reject, RejectReason = (RejectReason)6 }, out _));
            Assert.Equal(CodecError.None, RoundTrip(new MatchMessage { Kind = MsgKind.Reject, RejectReason = RejectReason.Incompatible, Part = CompatPart.Catalogue }, out back));
            Assert.Equal(CompatPart.Catalogue, back.Part);
            Assert.Equal(CodecError.BadValue, RoundTrip(new MatchMessage { Kind = MsgKind.Leave, Leave = (LeaveReason)3 }, out _));
        }

        [Fact]
        public void LanAdvertReadsBackAndRefusesStrangers()
        {
            var g = new OpenGame { Mode = MatchMode.FreeForAll, Free = 3, HostParty = 2, Port = 47700, Protocol = 5, Build = 0x1122334455667788UL, Ticket = 0x00AABBCCDDEEFFUL };
            var b = new byte[64];
            // Write returns the bytes it wrote, the fixed advert size, though the buffer is
            // larger.
            Assert.Equal(OpenGame.Size, g.Write(b));
            Assert.True(OpenGame.TryRead(b, OpenGame.Size, out var r));
            Assert.Equal(g.Mode, r.Mode);
            Assert.Equal(g.Port, r.Port);
            Assert.Equal(g.Ticket, r.Ticket);
            // TryRead takes only the exact size: one byte more is refused.
            Assert.False(OpenGame.TryRead(b, OpenGame.Size + 1, out _));
            b[5] = 2;
            Assert.False(OpenGame.TryRead(b, OpenGame.Size, out _));
            // Byte 5 goes back to the 0 it held, so only bytes 8 and 9 differ in this last check.
            b[5] = 0; b[8] = 0; b[9] = 0;
            Assert.False(OpenGame.TryRead(b, OpenGame.Size, out _));
        }

        [Fact]
        public void InviteLinksAndShimSpecsParseOnlyWhatTheySay()
        {
            // The code comes back in upper case.
            Assert.True(InviteLink.TryParse("keeper://join/ab12cd", false, out var code));
            Assert.Equal("AB12CD", code);
            Assert.False(InviteLink.TryParse("keeper://join/127.0.0.1:47700", false, out _));
            // The second argument allows an address in place of a code; with false the same link
            // is refused.
            Assert.True(InviteLink.TryParse("keeper://join/127.0.0.1:47700", true, out var at));
            Assert.Equal("127.0.0.1:47700", at);
            // A wrong path word is refused even when addresses are allowed.
            Assert.False(InviteLink.TryParse("keeper://joni/AB12CD", true, out _));

            Assert.NotNull(ShimSpec.Parse("delay=50,on=Watching:2:3", out var error));
            Assert.Null(ShimSpec.Parse("on=Title:2", out error));
            // Phase names are matched case for case: "watching" is refused where "Watching"
            // passes.
            Assert.Null(ShimSpec.Parse("on=watching:2", out error));
        }

        sealed class Compat : ICompatibilitySource
        {
            /// <summary>
            /// Current is get-only but the record it holds can be changed, which the stranger test
            /// does on its own Compat instance.
            /// </summary>
            public CompatRecord Current { get; } = new CompatRecord { BuildId = "t", CourseHash = 1 };
        }

        // Matches on the in-memory network, every side ticked on one clock.
        sealed class Loop
        {
            public readonly LoopbackNetwork net = new LoopbackNetwork(7);
            readonly List<OnlineMatch> all = new List<OnlineMatch>();
            /// <summary>
            /// These hold the last transports made: each new guest replaces GuestT, so Inject uses
            /// the latest guest's.
            /// </summary>
            public LoopbackTransport HostT, GuestT;
            /// <summary>
            /// One clock, in ms, shared by every Run call, so time only goes forward through a
            /// test.
            /// </summary>
            long now;
            public OnlineMatch Side(string name, bool host = false, Compat c = null)
            {
                // Each side's round ids are seeded by its place in the list (1, 2, 3, ...), so
                // sides differ but every run repeats.
                var m = new OnlineMatch(c ?? new Compat(), new SeededRoundIds((ulong)all.Count + 1));
                m.SetPlayer(name, "rider.01", new string[0]);
                all.Add(m);
                if (host) m.Host(HostT = net.CreateHost(), 0);
                else { var t = GuestT = net.CreateGuest(); m.Join(t, 0); net.Connect(t); }
                return m;
            }
            /// <summary>
            /// Each 10 ms step pumps the network, then ticks every match; hitting the time limit
            /// doesn't fail, so callers assert what they waited for.
            /// </summary>
            public void Run(Func<bool> until, long ms = 20000) { for (long end = now + ms; now < end && !until(); now += 10) { net.Pump(now); foreach (var m in all) m.Tick(now); } }
            /// <summary>
            /// Brings a host and one guest to Station, both ready and both allowed to ride, so
            /// tests can start mid-round.
            /// </summary>
            public (OnlineMatch h, OnlineMatch g) Riding()
            {
                var h = Side("HOST", true);
                var g = Side("GUEST");
                Run(() => g.Phase == MatchPhase.Station && h.OtherPresent && g.ClockSynced);
                h.SetReady(true); g.SetReady(true);
                Run(() => h.AllReady);
                Assert.True(h.StartRound());
                Run(() => h.MayRide && g.MayRide);
                return (h, g);
            }
        }

        [Fact]
        public void LoopbackMatchSeatsOneRacesAndTurnsTheRestAway()
        {
            var l = new Loop();
            var h = l.Side("HOST", true);
            var g = l.Side("GUEST");
            l.Run(() => g.Phase == MatchPhase.Station && h.OtherPresent && g.ClockSynced);
            Assert.Equal(MatchPhase.Station, g.Phase);

            var third = l.Side("THIRD");
            var odd = new Compat();
            odd.Current.CourseHash = 2;
            var stranger = l.Side("ODD", false, odd);
            // The host already has its guest, so THIRD is turned away as full, and ODD, whose
            // course hash alone differs, as incompatible.
            l.Run(() => !third.InSession && !stranger.InSession);
            Assert.Equal(RejectReason.Full, third.RejectReason);
            Assert.Equal(RejectReason.Incompatible, stranger.RejectReason);
            Assert.Equal(CompatPart.Course, stranger.RejectPart);

            h.SetReady(true); g.SetReady(true);
            l.Run(() => h.AllReady);
            Assert.True(h.StartRound());
            l.Run(() => h.MayRide && g.MayRide);
            h.ReportFinish(true, true, 4200, 61000);
            g.ReportFinish(true, true, 3900, 60500);
            l.Run(() => g.Results != null && h.Results != null);
            Assert.Equal(MatchOutcome.Win, g.Results.Outcome);
            Assert.Equal(0, g.Results.Winner);
        }

        [Fact]
        public void ARoundTurnsNewcomersAwayAndEndsWhenTheGuestLeaves()
        {
            var l = new Loop();
            var (h, g) = l.Riding();
            var late = l.Side("LATE");
            l.Run(() => !late.InSession);
            Assert.Equal(RejectReason.InRound, late.RejectReason);
            bool aborted = false;
            // The handler is added before the guest leaves, so the abort can't be missed.
            h.RoundAborted += () => aborted = true;
            g.Leave();
            l.Run(() => aborted);
            Assert.Equal(MatchPhase.Station, h.Phase);
            Assert.Equal(DisconnectReason.Left, g.LastDisconnect);
        }

        [Fact]
        public void AHostRemovesAGuestThatKeepsSendingWhatDoesNotDecode()
        {
            var l = new Loop();
            var h = l.Side("HOST", true);
            var g = l.Side("GUEST");
            l.Run(() => h.OtherPresent);
            // A two-byte frame is sent from the guest's transport to the host on the reliable
            // channel, then 100 ms run, until the guest is no longer in session or 100 tries have
            // passed.
            for (int i = 0; i < 100 && g.InSession; i++) { l.net.Inject(l.GuestT, l.HostT, MatchChannel.Reliable, new byte[] { 200, 1 }); l.Run(() => false, 100); }
            Assert.Equal(DisconnectReason.Removed, g.LastDisconnect);
            Assert.Equal(1, h.PlayerCount);
        }

        [Fact]
        public void ASeshKeepsEachRidersBestLapBesideItsMovementAndAnEqualBestIsADraw()
        {
            // The static sesh length is set for this test and put back to 0 in finally, so later
            // tests don't inherit it.
            MatchHost.SeshLengthMs = 10000;
            try
            {
                var l = new Loop();
                var (h, g) = l.Riding();
                Assert.True(g.IsSesh);
                // the guest's movement at 20 a second leaves its laps room in the host's rate guard
                var snap = new byte[158];
                int n = NorvaLor.Online.SnapshotCodec.Pack(new NorvaLor.Online.RiderSnapshot(), snap, 0);
                // 60 snapshots 50 ms apart, about 3 s at 20 a second.
                for (int i = 0; i < 60; i++)
                {
                    Assert.True(g.SendSnapshot(0, snap, 0, n));
                    // At step 40 the guest reports laps scoring 500 then 400 and the host one
                    // scoring 500.
                    if (i == 40) Assert.True(g.ReportLap(true, true, 500, 9000) && g.ReportLap(true, true, 400, 8000) && h.ReportLap(true, true, 500, 7000));
                    l.Run(() => false, 50);
                }
                Assert.Equal(2, h.LapsOf(1));
                Assert.True(h.FinishSesh() && g.FinishSesh());
                l.Run(() => g.Results != null && h.Results != null);
                Assert.Equal(MatchOutcome.Draw, g.Results.Outcome);
                // The guest's kept score is 500, its best lap, not its later 400; with the host's
                // best also 500 the sesh is a draw.
                Assert.Equal(500, h.Results.Of(1).Score);
            }
            finally { MatchHost.SeshLengthMs = 0; }
        }

        // The relay's service and link as the tests see them: one room, its code, frames handed across in memory.
        sealed class Rooms : IRelayServices
        {
            public Task SignInAsync(string profile) => Task.CompletedTask;
            public Task<RelayGrant> HostAsync(int n) => Task.FromResult(new RelayGrant { JoinCode = "ROOM42" });
            /// <summary>
            /// Only ROOM42 is known: any other code throws RelayCallException with CodeUnknown from
            /// the call itself.
            /// </summary>
            public Task<RelayGrant> JoinAsync(string code) => code == "ROOM42" ? Task.FromResult(new RelayGrant { JoinCode = code })
                : throw new RelayCallException(RelayReason.CodeUnknown, "no such room");
        }

        sealed class Wire : IRelayLink
        {
            /// <summary>
            /// The most recent Wire started as host; guests link to it through this static field.
            /// </summary>
            static Wire host;
            readonly Dictionary<int, Wire> far = new Dictionary<int, Wire>();
            readonly Queue<(int c, int n, MatchChannel ch, byte[] b)> inbox = new Queue<(int, int, MatchChannel, byte[])>();
            readonly Queue<int> waiting = new Queue<int>();
            /// <summary>
            /// Stays 1 for the host; the first guest also takes id 1 (an empty far count plus one),
            /// so both ends call each other 1.
            /// </summary>
            int me = 1;
            public bool Start(RelayGrant g, bool isHost, out string error)
            {
                error = "";
                if (isHost) { host = this; return true; }
                // The guest is registered in the host's peers under its id and queued for the
                // host's Accept.
                me = host.far.Count + 1; host.far[me] = this; host.waiting.Enqueue(me);
                // The guest maps id 1 to the host and gets an Opened event as its first inbox
                // entry.
                far[1] = host; inbox.Enqueue((1, IRelayLink.Opened, 0, null));
                return true;
            }
            public void Update() { }
            public RelayLinkStatus Status => RelayLinkStatus.Connected;
            public int Accept() => waiting.Count > 0 ? waiting.Dequeue() : -1;
            public int Send(int c, MatchChannel ch, byte[] d, int o, int n)
            {
                if (!far.TryGetValue(c, out var to)) return -1;
                // The bytes are copied, so a later change to the sender's buffer doesn't reach the
                // inbox.
                to.inbox.Enqueue((me, n, ch, d.AsSpan(o, n).ToArray()));
                return 0;
            }
            public int Receive(out int c, out MatchChannel ch, byte[] buf)
            {
                c = -1; ch = 0;
                if (inbox.Count == 0) return IRelayLink.NoEvent;
                var e = inbox.Dequeue();
                c = e.c; ch = e.ch;
                e.b?.CopyTo(buf, 0);
                // For data the return is the byte count; for events, which carry no bytes, it is
                // the event code.
                return e.n;
            }
            /// <summary>
            /// Only a known peer is removed, and its side gets an Ended event from this one.
            /// </summary>
            public void Disconnect(int c) { if (far.Remove(c, out var to)) to.inbox.Enqueue((me, IRelayLink.Ended, 0, null)); }
            public int MaxPayload(MatchChannel ch) => 1023;
        }

        [Fact]
        public void RelayTransportJoinsByCodeAndTellsALeaverFromAFailure()
        {
            RelayTransport New() => new RelayTransport(new Rooms(), () => new Wire());
            var h = New();
            var g = New();
            var lost = new List<RelayReason>();
            h.PeerLost += (p, why, d) => lost.Add(why);
            var heard = new List<string>();
            h.Received += (p, ch, b, o, n) => heard.Add(ch + " " + System.Text.Encoding.ASCII.GetString(b, o, n));
            Assert.True(h.StartHost(0));
            // Each 1 ms sleep gives the async host call room to finish before the next tick; the
            // loop gives up after 500 ticks.
            for (long t = 0; t < 5000 && h.JoinCode.Length == 0; t += 10) { Thread.Sleep(1); h.Tick(t); }
            Assert.Equal("ROOM42", h.JoinCode);
            Assert.True(g.StartJoin(h.JoinCode, 0));
            for (long t = 0; t < 5000 && g.State != RelayState.Open; t += 10) { Thread.Sleep(1); g.Tick(t); h.Tick(t); }
            Assert.Equal(1, h.PeerCount);
            g.Send(1, MatchChannel.Reliable, new byte[] { (byte)'h', (byte)'i' }, 0, 2);
            g.Close();
            // One host tick at 6000 ms takes in both the guest's data and its close.
            h.Tick(6000);
            Assert.Equal(new[] { "Reliable hi" }, heard);
            // A close by the guest is reported as Left, not as a failure.
            Assert.Equal(new[] { RelayReason.Left }, lost);
            // The host's link is still open; it is closed at the end.
            Assert.Equal(1, RelayTransport.OpenLinks);

            // "no" is refused at once by StartJoin.
            Assert.False(New().StartJoin("no", 0));
            var stranger = New();
            // NOSUCH passes StartJoin; the refusal comes later, when the join call throws, and
            // ends in Failed with CodeUnknown.
            stranger.StartJoin("NOSUCH", 0);
            for (long t = 0; t < 5000 && stranger.State != RelayState.Failed; t += 10) { Thread.Sleep(1); stranger.Tick(t); }
            Assert.Equal(RelayReason.CodeUnknown, stranger.LastReason);
            h.Close();
        }
    }
}
