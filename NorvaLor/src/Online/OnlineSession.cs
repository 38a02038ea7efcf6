/*
 * Runs one online match on top of the single-player ride. Begin creates the component from its
 * options. Start checks that the menu, the station and a bound rider exist, then opens a direct or
 * relay transport, optionally wrapped in a test network shim, and hosts or joins an OnlineMatch
 * through it. Each Update ticks the transport, shim, match and RoundFlow, turns match phases into
 * round steps (start line, release, finish, back downstairs) and runs quick-match and party
 * lobbies. LateUpdate then sends this rider's snapshot and draws every other rider from a
 * per-place snapshot buffer. Match and transport events only set pendingEnd or rehostWanted, which
 * the next Update acts on. OnDestroy undoes the static hooks and flags that Start set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using NorvaLor.Menu;
using NorvaLor.Online.Match;
using NorvaLor.Online.Match.Net;
using NorvaLor.Online.Match.Net.Relay;
using NorvaLor.Online.Party;
using NorvaLor.Rig;
using NorvaLor.Station;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// An online session: this Mac hosts or joins a match, directly or
    /// through the relay, sends its own rider's snapshots and draws the
    /// copies of the other riders.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class OnlineSession : MonoBehaviour
    {
        /// <summary>
        /// The one live session. Begin hands back this instance instead of making a second one, and
        /// OnDestroy clears it only while it still points at the object being destroyed.
        /// </summary>
        public static OnlineSession Current { get; private set; }
        /// <summary>True when the text reads as a relay code rather than an address.</summary>
        public static bool LooksLikeCode(string s)
        {
            return !string.IsNullOrWhiteSpace(s) && s.IndexOf('.') < 0 && s.IndexOf(':') < 0;
        }

        /// <summary>True between start and end of a session that kept the
        /// game running in the background.</summary>
        public bool KeptRunning => keptRunning;

        /// <summary>The live network shim, or null.</summary>
        public ShimTransport Shim => shim;

        /// <summary>The live match, or null.</summary>
        public OnlineMatch Match => match;

        /// <summary>The live comparison source the match checks, or null.</summary>
        public ICompatibilitySource Compat => compat;

        // ------------------------------------------------------------------ the moving copy
        /// <summary>Half a lane to each side of the line, so two riders read as two.</summary>
        public const float Lateral = 1.1f;
        /// <summary>
        /// Snapshots per second that SendMine aims for in each mode: 30 while riding, 10 on foot in
        /// the station and 2 while hidden. At 30, the send time steps by about 33 ms.
        /// </summary>
        public const float RidingRate = 30f;
        public const float OnFootRate = 10f;
        public const float HiddenRate = 2f;
        public const float HoldToLeave = 1.5f;

        /// <summary>True while a round is live.</summary>
        public static bool InRound => Current != null && Current.roundOn;

        public bool Started => started;
        public RiderSnapshot MineSnapshot => mine;
        /// <summary>Snapshots of mine sent so far.</summary>
        public int MineSeq { get; private set; }
        public DirectTransport Transport => direct;
        public RelayTransport Relay => relay;
        public bool ViaRelay => viaRelay;
        public bool Hosting => hosting;
        /// <summary>
        /// Before the direct transport exists, and for the whole of a relay session, this reports
        /// the port that Begin was given rather than one the transport opened.
        /// </summary>
        public int Port => direct != null ? direct.Port : port;
        /// <summary>
        /// Empty for a guest and for a direct session. Only a relay host has a code to hand out.
        /// </summary>
        public string JoinCode => relay != null && hosting ? relay.JoinCode : "";
        /// <summary>
        /// Turns the relay's progress into the words the panel shows while it waits. Idle shares
        /// the sign-in words, and Open or any other state gives an empty string, so nothing is
        /// shown once the link is up.
        /// </summary>
        public string RelayStep
        {
            get
            {
                if (relay == null) return "";
                switch (relay.State)
                {
                    case RelayState.Idle: case RelayState.SigningIn: return "SIGNING IN TO THE ONLINE SERVICE";
                    case RelayState.Allocating: return "GETTING A CODE";
                    case RelayState.Joining: return "LOOKING UP THE CODE";
                    case RelayState.Connecting: return hosting ? "OPENING THE ROOM" : "CONNECTING TO YOUR FRIEND";
                    default: return "";
                }
            }
        }
        public string Address => address;
        /// <summary>Every way to reach this Mac, shown so the guest can pick
        /// one.</summary>
        public List<string> HostAddresses { get; } = new List<string>();
        /// <summary>
        /// The panel's words. Several places overwrite it only when it is empty or holds their own
        /// kind of message, so a failure message is not replaced by a routine one.
        /// </summary>
        public string Message { get; private set; } = "";

        /// <summary>
        /// One stopwatch per session. NowMs and NowS both read it, so millisecond and second values
        /// taken in the same frame line up, and Unity's time scale does not affect them.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private long NowMs => clock.ElapsedMilliseconds;
        private float NowS => (float)clock.Elapsed.TotalSeconds;
        /// <summary>Seconds on this Mac's own clock, for the diagnosis log so
        /// one Mac's lines can be joined with another's by time.</summary>
        private static double AbsSeconds => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        /// <summary>
        /// AbsSeconds with three decimals in the invariant culture, so logs from machines with
        /// different locales parse the same way.
        /// </summary>
        private static string Clock => AbsSeconds.ToString("0.000", CultureInfo.InvariantCulture);

        /// <summary>
        /// -1 means no frame has been seen yet, so Watch skips the stall check on its first call.
        /// </summary>
        private long lastFrameMs = -1;
        private bool focused = true;
        /// <summary>
        /// Round-trip samples, capped at 100000 by Watch. ClosingLine sorts a copy of them to take
        /// the median.
        /// </summary>
        private readonly List<long> rtts = new List<long>(1024);
        /// <summary>
        /// Watch adds a sample only when the match's value changes, so a reading that was not
        /// refreshed is not counted twice.
        /// </summary>
        private long lastRttSeen = -1;

        /// <summary>
        /// Set by Begin before Start runs. viaRelay decides which of Start's two branches opens the
        /// connection.
        /// </summary>
        private bool hosting, everyInterface, viaRelay;
        private int port;
        /// <summary>
        /// Values of command-line flags read in Begin. A null value means the flag was absent, and
        /// each use checks for null.
        /// </summary>
        private string address, portFile, nameOverride, codeFile, profile;
        /// <summary>Whether snapshots carry this Mac's clock, so the arrival delay can be logged.</summary>
        public static readonly bool ClockBytes = Array.IndexOf(Environment.GetCommandLineArgs(), "-onlineClock") >= 0;
        /// <summary>
        /// True only once a transport has started. Update and LateUpdate do nothing until it is
        /// set, and the closing summary is logged only when it is set.
        /// </summary>
        private bool started;
        private long startedMs;
        /// <summary>
        /// codeSaid and joinSaid mark that the relay's code, or the guest's arrival, has been
        /// logged. OnRelayFailed relies on them: a host re-hosts only after a code existed, and a
        /// guest reports a lost connection only after joining. matchJoined records that match.Join
        /// was called.
        /// </summary>
        private bool codeSaid, joinSaid, matchJoined;
        /// <summary>The transport a relay host opens its rooms on; the test
        /// build installs the Unity one. Consulted again for a new room when a
        /// code stops working.</summary>
        public static Func<RelaySettings, RelayTransport> RelayMaker;

        /// <summary>The rider's draw delay, behind his snapshots: a tenth of a
        /// second on a direct link, fifteen hundredths on the relayed one.</summary>
        public const float DirectDelay = 0.1f;
        /// <summary>
        /// SetDelay applies this to every buffer when the session uses the relay, unless
        /// -onlineDelay gives a valid value between 0 and 1 s.
        /// </summary>
        public const float RelayDelay = 0.15f;

        private RunManager run;
        private GameFlow flow;
        private RiderRig rig;
        private Transform startPoint;
        /// <summary>
        /// The transport the match talks to: the shim when one is installed, otherwise the direct
        /// or relay transport itself. direct and relay keep the concrete object for Tick, Stats and
        /// their events.
        /// </summary>
        private ITransport transport;
        private DirectTransport direct;
        private RelayTransport relay;
        private OnlineMatch match;
        private OnlineCompat compat;
        /// <summary>
        /// The runInBackground value from before the session, handed back to KeepRunning.Exit in
        /// OnDestroy.
        /// </summary>
        private bool prevRunInBackground;
        private bool keptRunning;
        private ShimTransport shim;

        /// <summary>
        /// Counters for the closing summary. firstSeq and lastSeq give the range of sequence
        /// numbers seen from the primary rider, and seqsIn is how many arrived. The Done fields
        /// hold the totals of earlier riders who have left.
        /// </summary>
        private int stalls;
        private long longestStallMs;
        private uint firstSeq, lastSeq;
        private bool anySeq;
        private int seqsIn;
        private long seqRangeDone;
        private long seqsInDone;
        private double pastNewestS;
        private float nextRtt;

        /// <summary>
        /// Bumped on every jump of this rider (GoDown, StartRound, Release, OnDropIn and EndRound)
        /// and carried in each snapshot sent. It is a byte, so it wraps from 255 back to 0.
        /// </summary>
        private byte resetCount;
        /// <summary>
        /// The NowS time at which the next regular snapshot is due. SendMine moves it on, and
        /// forced sends leave it alone.
        /// </summary>
        private float nextSend;
        /// <summary>
        /// The last ride state that was sent while riding. A change forces an immediate snapshot.
        /// </summary>
        private RideState lastState;
        /// <summary>
        /// Running totals for the traffic and closing logs. snapBytesIn holds only the size of the
        /// latest received snapshot, which is logged as the size of one snapshot.
        /// </summary>
        private int snapsIn, snapsOut, snapsBad, snapBytesIn;
        private long snapBytesOut;
        /// <summary>
        /// Counts, for the current round, of how each riding frame of the other was sampled.
        /// LogDelay turns them into percentages and then zeroes them.
        /// </summary>
        private int shownInterp, shownExtrap, shownHeld, shownStale;
        private float trafficSince;
        /// <summary>
        /// Byte totals at the last traffic log. LogTraffic subtracts them to get the rates for the
        /// span since that log.
        /// </summary>
        private long tcpOut0, tcpIn0, udpOut0, udpIn0;
        private long relayOut0, relayIn0;
        /// <summary>
        /// NowS times for the next once-a-second position log of a walking or riding copy.
        /// </summary>
        private float nextFactWalk, nextFactRide;

        public RemoteRiderView View => Watched.View;
        public RiderSnapshot ShownSnapshot => Watched.Shown;
        public Vector3 ShownVelocity => Watched.LastVel;
        /// <summary>Every other rider's view, for the tests' index loop.</summary>
        public RemoteRiderView ViewOf(int place) => place >= 0 && place < remotes.Length ? remotes[place].View : null;

        // ---------------------------------------- more than two in the line
        public const long StallMs = 1000;
        /// <summary>
        /// Eight slots indexed by place, one of which is this machine's own place. ShowOther skips
        /// that one, so it never holds a drawn copy.
        /// </summary>
        private readonly OnlineSession.Remote[] remotes = MakeRemotes();
        /// <summary>
        /// Builds each slot once with its place number. The slots, buffers and snapshots are reused
        /// for the whole session and are only cleared, never replaced.
        /// </summary>
        private static OnlineSession.Remote[] MakeRemotes()
        {
            var r = new OnlineSession.Remote[8];
            for (var i = 0; i < r.Length; i++) r[i] = new OnlineSession.Remote((byte)i);
            return r;
        }
        /// <summary>The snapshot buffers measured: the first other rider's.</summary>
        private byte primaryPlace = 1;
        /// <summary>
        /// Reading this has side effects. While the match reports another rider, it takes that
        /// rider's place; with none (-1) it keeps the last one. In both cases it points buffer at
        /// that slot's buffer.
        /// </summary>
        private byte PrimaryPlace
        {
            get
            {
                var other = match != null ? match.FirstOtherPlace : -1;
                if (other >= 0) primaryPlace = (byte)other;
                buffer = remotes[primaryPlace].Buffer;
                return primaryPlace;
            }
        }
        /// <summary>
        /// The first other rider's slot. The closing summary, the counts and the sequence
        /// statistics are all measured on this one.
        /// </summary>
        public OnlineSession.Remote Primary { get { return remotes[PrimaryPlace]; } }
        /// <summary>Which rider's copy the camera shows, one at a time.</summary>
        private byte watchPlace = 1;
        /// <summary>
        /// Falls back to Primary when the chosen place is this machine's own place or is no longer
        /// in the match.
        /// </summary>
        public OnlineSession.Remote Watched
        {
            get { return match != null && watchPlace != match.MyPlace && match.PlayerPresent(watchPlace) ? remotes[watchPlace] : Primary; }
        }
        public byte WatchPlace { get { return Watched.Place; } }
        /// <summary>
        /// Steps forward through the places modulo 8 from the watched one, skipping this machine's
        /// place and empty places. Example: this machine at 0 with others at 2 and 5, watching 2. A
        /// press tries 3 and 4, then takes 5; the next press wraps through 6, 7, 0 and 1 back to 2.
        /// </summary>
        public void WatchNext()
        {
            if (match == null) return;
            // Step 8 lands back on the current place, so with a single other rider the watch stays
            // where it is.
            for (var step = 1; step <= 8; step++)
            {
                var p = (byte)((WatchPlace + step) % 8);
                if (p == match.MyPlace || !match.PlayerPresent(p)) continue;
                watchPlace = p;
                UnityEngine.Debug.Log("[Online] FACT watching \"" + match.PlayerName(p) + "\" (place " + p + ")");
                return;
            }
        }
        /// <summary>
        /// Yields only the slots whose copy has been built, hidden copies included.
        /// </summary>
        public IEnumerable<OnlineSession.Remote> Remotes
        {
            get { foreach (var r in remotes) if (r.View != null) yield return r; }
        }
        /// <summary>Take every other rider away and drop their copies.</summary>
        private void ClearRemotes() { foreach (var r in remotes) r.Clear(); }
        /// <summary>Set every buffer's draw delay.</summary>
        private void SetDelay(float d) { foreach (var r in remotes) r.Buffer.Delay = d; }
        /// <summary>
        /// A scratch buffer reused for every send. Pack writes the snapshot from offset 0, and with
        /// ClockBytes on, 8 more bytes follow it, so both have to fit.
        /// </summary>
        private readonly byte[] wire = new byte[158];
        /// <summary>
        /// This rider's snapshot, reused for each send. In Hidden mode only time, mode and
        /// resetCount are refreshed, and the last position stays in it.
        /// </summary>
        private readonly RiderSnapshot mine = new RiderSnapshot();
        /// <summary>Delays observed (to log the percentiles).</summary>
        private readonly List<float> delays = new List<float>(4096);
        /// <summary>
        /// "station", "street" or empty. When it changes, Update logs the traffic for the place
        /// being left.
        /// </summary>
        private string trafficPlace = "";

        // -------------------------------------------------- the round flow
        public ResultsTable Table { get; private set; }
        /// <summary>
        /// roundOn runs from StartRound to EndRound. released runs from Release until EndRound or a
        /// drop-in. finished, abandoned and fell each stop a second result from being recorded for
        /// the same run.
        /// </summary>
        public bool RoundOn => roundOn;
        public bool Released => released;
        public bool Finished => finished;
        public bool Abandoned => abandoned;
        public bool Acked => acked;
        private bool roundOn, released, finished, abandoned, acked;
        /// <summary>
        /// The host's clock at release. Elapsed time is HostNowMs minus this value, clamped to
        /// 0..600000 ms, so both ends measure a run on the same clock.
        /// </summary>
        private long releaseHostMs;
        /// <summary>
        /// The NowS time of the next ReportPreview while riding. It starts at the release time, so
        /// the first preview is sent at once.
        /// </summary>
        private float nextPreview;
        private int rounds;
        /// <summary>
        /// When the other rider last became present. OtherStale uses it while nothing has been
        /// buffered yet.
        /// </summary>
        private float otherSince;
        private bool otherWas;
        private OnlineRideBot bot;
        private RoundFlow rflow;
        private MatchPhase prevPhase;
        /// <summary>
        /// One entry per release, taken from -onlineFallAt. Release reads entry releases-1.
        /// </summary>
        private string[] fallAt;
        private int releases;
        private float releasedAtS;
        private bool fell;
        public const int MaxRehosts = 5;
        /// <summary>
        /// The number of re-hosts so far. OnRelayFailed stops asking for new rooms once it reaches
        /// MaxRehosts.
        /// </summary>
        private int rehosts;
        /// <summary>
        /// True while Rehost leaves the old match, so OnDisconnected ignores that match's ending
        /// instead of ending the session.
        /// </summary>
        private bool rehosting;
        /// <summary>
        /// Set by OnRelayFailed and acted on in the next Update, so the new room is opened outside
        /// the relay's own callback.
        /// </summary>
        private RelayReason? rehostWanted;
        /// <summary>
        /// The worn list as last sent. While the match is in the Station phase, Update sends a new
        /// card whenever the list no longer matches this.
        /// </summary>
        private string wornSent;
        /// <summary>
        /// Added to a host's items when its own layout is "civic". GearOnly strips it before
        /// dressing a copy, and TakeHostStation looks for it on the guest side.
        /// </summary>
        public const string StationCardItem = "station.civic";
        /// <summary>
        /// Set once End starts, so End runs only once and Update, LateUpdate and Press stop acting.
        /// </summary>
        private bool ending;
        private bool quitting;
        /// <summary>
        /// The words the session should end with. Events only fill it when it is still empty, so
        /// the first cause wins, and Update calls End with it.
        /// </summary>
        private string pendingEnd;
        /// <summary>
        /// Set before Begin for a quick match. Start copies it into quick, and OnDestroy clears it.
        /// </summary>
        public static MatchMode? QuickMode;
        private bool quickModeSet;
        public const float QuickFillWaitS = 10f;
        /// <summary>
        /// A one-shot flag: Start copies it into party and resets it, so only the next session
        /// becomes a party.
        /// </summary>
        public static bool PartyNext;
        public static Func<string> UnityPlayerId;
        /// <summary>
        /// The NowS time when PartyStep last offered the keeper id. It retries once a second.
        /// </summary>
        private float keeperIdAt;
        private bool party;
        private bool partyModeSet;
        private bool clockSaid;
        /// <summary>
        /// Stored by the match's FollowTo event. PartyStep acts on it in the next Update, so the
        /// session is not left from inside the match's event.
        /// </summary>
        private string followTo;
        public const float QuietAfterS = 2f;
        /// <summary>
        /// The prefix of every quiet message. Quiet recognizes its own words by it, and only
        /// overwrites or clears a Message that starts with it.
        /// </summary>
        public const string QuietWords = "NOTHING FROM YOUR FRIEND";
        public const string ConnectionLost = "THE CONNECTION WAS LOST";
        /// <summary>
        /// Four riders per start row. From the fifth place on, StartSpot puts a rider in the second
        /// row, StartRowBack metres behind the first.
        /// </summary>
        public const int StartRowRiders = 4;
        public const float StartRowBack = 2f;
        /// <summary>
        /// A drop-in waits this long at the start line before Release.
        /// </summary>
        public const float DropHoldS = 0.5f;
        /// <summary>
        /// StartRound sets it to 0, so the first release happens as soon as the match allows
        /// riding. OnDropIn sets it DropHoldS ahead.
        /// </summary>
        private float dropAt;
        /// <summary>
        /// Releases in the current round. It counts sesh runs and goes back to 0 at each
        /// StartRound.
        /// </summary>
        private int laps;
        /// <summary>
        /// Stops the "sesh clock over" line from being logged again in the same round.
        /// </summary>
        private bool seshOverSaid;

        /// <summary>How many runs this Mac has started so far in the sesh.</summary>
        public int Laps => laps;
        /// <summary>The round flow, for the test line.</summary>
        public RoundFlow Flow { get { return rflow; } }
        /// <summary>
        /// True after the flow reported a fall. It stops OnRunFinished from also recording a finish
        /// for the same run.
        /// </summary>
        public bool Fell => fell;
        // ------------------------------------------------------------------ building

        /// <summary>Put the session object in the running scene. Command-line
        /// flags are the only way in for a build with no menus.</summary>
        public static OnlineSession Begin(bool host, int hostPort, string joinAddress, bool lan, bool relayHost = false)
        {
            // A second Begin while a session lives returns the existing one, and the new arguments
            // are ignored.
            if (Current != null)
            {
                return Current;
            }
            var go = new GameObject("Online session");
            var s = go.AddComponent<OnlineSession>();
            s.hosting = host;
            s.port = hostPort;
            // The address is trimmed so that stray spaces don't turn a code into something
            // LooksLikeCode rejects.
            s.address = joinAddress == null ? null : joinAddress.Trim();
            s.everyInterface = lan;
            s.viaRelay = host ? relayHost : LooksLikeCode(s.address);
            var args = Environment.GetCommandLineArgs();
            s.portFile = Arg(args, "-onlinePortFile");
            s.codeFile = Arg(args, "-codeFile");
            s.profile = Arg(args, "-onlineProfile") ?? Arg(args, "-relayProfile");
            // The keeper id from the command line is used only in batch mode.
            if (Application.isBatchMode) PartyMatch.TestId = Arg(args, "-onlineKeeperId");
            s.nameOverride = Arg(args, "-onlineName");
            var ride = Arg(args, "-onlineRide");
            if (ride != null) s.bot = new OnlineRideBot(ride);
            var fall = Arg(args, "-onlineFallAt");
            if (fall != null) s.fallAt = fall.Split(',');
            // Start runs later, once Unity enables the component, and reads the fields set here.
            Current = s;
            return s;
        }

        /// <summary>
        /// Returns the word after the first occurrence of the flag. It returns null when the flag
        /// is absent, is the last argument, or is followed by another word starting with '-': for
        /// "-onlineName -x" it gives null.
        /// </summary>
        internal static string Arg(string[] a, string flag)
        {
            var i = Array.IndexOf(a, flag);
            return i >= 0 && i + 1 < a.Length && !a[i + 1].StartsWith("-", System.StringComparison.Ordinal) ? a[i + 1] : null;
        }

        // ------------------------------------------------------------------ lifecycle

        private void Start()
        {
            // Start needs the run, the game flow with its model and stage, a station-enabled flow
            // and a bound rider rig. Without any of them it says so on the panel and destroys
            // itself, so OnDestroy clears Current.
            run = RunManager.Instance;
            flow = GameFlow.Instance;
            rig = run != null && run.rider != null ? run.rider.GetComponentInChildren<RiderRig>() : null;
            if (run == null || flow == null || flow.Model == null || flow.Stage == null || !flow.StationWanted || rig == null || !rig.IsBound)
            {
                // Don't silently do nothing: say it and go.
                Message = "ONLINE PLAY NEEDS THE MENU AND THE STATION";
                UnityEngine.Debug.LogWarning("[Online] no session: " + (flow == null ? "no menu in this session" : !flow.StationWanted ? "no station in this session" : "no rider"));
                OnlinePanel.Say(Message);
                Destroy(gameObject);
                return;
            }

            // An empty child transform used as the start-line pose. StartRound positions it, and
            // it is handed to the flow's OnlineToStart.
            startPoint = new GameObject("Online start").transform;
            startPoint.SetParent(transform, false);

            // The game runs while the session lives, on either end.
            prevRunInBackground = KeepRunning.Enter();
            keptRunning = true;
            focused = Application.isFocused;
            UnityEngine.Debug.Log("[Online] the game keeps running in the background while the session lives (runInBackground true, was " + prevRunInBackground + "); focus " + (focused ? "yes" : "no"));
            RunManager.KeepTimeRunning = true;
            // An online round's runs are not recorded.
            RunRecorder.SkipRun = () => OnlineSession.InRound;

            // Removed again in OnDestroy, so a finished run after the session ends doesn't reach
            // this object.
            run.Finished += OnRunFinished;
            quick = QuickMode.HasValue;
            if (quick) UnityEngine.Debug.Log("[Online] this is a QUICK MATCH session (" + MatchModes.Name(QuickMode.Value) + ")");
            party = PartyNext;
            PartyNext = false;
            if (party) UnityEngine.Debug.Log("[Online] this session is a PARTY (" + (hosting ? "mine: I lead it" : "a friend's") + ")");
            // The compatibility record the match compares between the two ends. Its Skew is set
            // only by a test flag.
            compat = new OnlineCompat(run);
            if (compat.Skew != CompatPart.None) UnityEngine.Debug.Log("[Online] my compatibility record is made different in its " + compat.Skew + " (-onlineCompatSkew, tests only)");
            // Has to run before the match is built and hosts, so the host uses the changed round
            // and sesh lengths.
            RoundLengthFromArgs();
            match = new OnlineMatch(compat, new GuidRoundIds());
            match.PhaseChanged += OnPhase;
            // Only stored here. PartyStep leaves the session during the next Update.
            match.FollowTo += target => { followTo = target; };
            match.OtherChanged += OnOther;
            match.PlayerSnapshot += OnSnapshot;
            match.ResultsReady += OnResults;
            match.RoundCancelled += OnCancelled;
            match.RoundAborted += OnAborted;
            match.Disconnected += OnDisconnected;

            // The round flow wraps the match and reads the clocks.
            rflow = new RoundFlow(match);
            rflow.GoDown += OnFlowDown;
            rflow.GaveUp += OnGaveUp;
            rflow.LeaveAsked += () => Leave("LEAVE THE SESSION chosen");
            rflow.Reported += OnReported;
            rflow.DropIn += OnDropIn;
            rflow.SeshDone += OnSeshDone;

            // Only logged. A host that turns a guest away keeps hosting.
            match.TurnedAway += (why, part) =>
            {
                UnityEngine.Debug.Log("[Online] FACT turned a guest away: " + why + (why == RejectReason.Incompatible ? " (" + part + ")" : "") + " -> \"" + RejectWords(why, part) + "\"; still hosting, phase " + match.Phase);
            };
            // Sends this rider's name, rider id and worn items to the match before any transport
            // starts.
            SetMe();

            // Hall flags read the live session through these hooks.
            GameFlow.OnlineSessionOn = () => Current != null;
            GameFlow.OnlineRoundOn = () => InRound;
            StreetHudBinder.OnlineRound = () => InRound;

            gameObject.AddComponent<WatchCamView>();

            // The base for every "ms into the session" log. It is also passed to the transports'
            // and the match's start calls.
            startedMs = NowMs;
            float delay = DirectDelay;
            var cliArgs = Environment.GetCommandLineArgs();
            string delayArg = Arg(cliArgs, "-onlineDelay");
            // Accepts only 0..1 seconds. A parse failure or an out-of-range value leaves
            // delayGiven false and the default delay is used, so "-onlineDelay 0.25" shows the
            // others 250 ms behind their newest snapshot.
            bool delayGiven = delayArg != null && float.TryParse(delayArg, NumberStyles.Float, CultureInfo.InvariantCulture, out delay) && delay >= 0f && delay <= 1f;

            if (viaRelay)
            {
                SetDelay(delayGiven ? delay : RelayDelay);
                // A build without a relay maker cannot play through the relay, and it ends with
                // words instead of failing later.
                if (RelayMaker == null)
                {
                    Fail("PLAYING OVER THE INTERNET IS NOT IN THIS BUILD");
                    return;
                }
                // The first room gets the network shim. MakeRelay already called Fail when it
                // returns false.
                if (!MakeRelay(true)) return;
                if (hosting)
                {
                    if (!relay.StartHost(startedMs))
                    {
                        Fail(RelayFailWords(relay.LastReason, true));
                        return;
                    }
                    // The match hosts at once, but the code arrives later, and RelayFrame logs and
                    // writes it.
                    match.Host(transport, startedMs);
                    MenuStage.ArriveOffset = Vector2.zero;
                    if (flow.Stage != null && flow.Stage.InStation) UnityEngine.Debug.Log("[Online] FACT hosting from the station: the player stays where he walks");
                    else GoDown("hosting through the relay");
                }
                else
                {
                    // The guest's match is not joined here. RelayFrame joins it once the relay
                    // reaches Connecting or Open.
                    if (!relay.StartJoin(address, startedMs))
                    {
                        Fail(RelayFailWords(relay.LastReason, false));
                        return;
                    }
                    UnityEngine.Debug.Log("[Online] joining by the code " + address.ToUpperInvariant() + "; compatibility: build " + compat.Current.BuildId + ", rules " + compat.Current.RulesHash.ToString("x16"));
                }
                // Started only after the transport's start call succeeded. Any failure above went
                // through Fail and returned first.
                started = true;
                Message = "";
                trafficSince = NowS;
                return;
            }

            SetDelay(delayGiven ? delay : DirectDelay);
            // The direct transport is created without an argument, and its host or join call below
            // opens the socket.
            direct = new DirectTransport(null);
            transport = direct;
            // InstallShim wraps whatever transport holds, so it must come after transport is set
            // to direct, and before Received is hooked.
            InstallShim();
            if (shim != null) direct.Blackout = shim.InBlackout;
            transport.Received += Heard;
            direct.Failed += OnFailed;
            // A guest that loses the host ends with the reason's words. A host only marks the loss
            // so the later "other gone" wording says the connection was lost rather than that the
            // friend left.
            direct.PeerLost += (peer, why, detail) =>
            {
                UnityEngine.Debug.Log("[Online] the connection to peer " + peer + " ended: " + why + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
                if (!hosting && why != DirectReason.Left && pendingEnd == null) pendingEnd = FailWords(why);
                if (hosting && why != DirectReason.Left) guestLostSilently = true;
            };

            if (hosting)
            {
                if (!direct.StartHost(port, everyInterface, startedMs))
                {
                    Fail("THE PORT " + port + " IS TAKEN OR CLOSED (" + direct.LastReason + ")");
                    return;
                }
                match.Host(transport, startedMs);
                // FindAddresses reads direct.Port, so it has to come after StartHost has opened
                // the port, which may differ from the one requested.
                FindAddresses();
                // Writes the port actually opened, so another process can read which port to join.
                if (portFile != null)
                {
                    try { System.IO.File.WriteAllText(portFile, direct.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[Online] the port file was not written: " + e.Message); }
                }
                UnityEngine.Debug.Log("[Online] hosting on port " + direct.Port + (everyInterface ? " (every interface: " + string.Join(", ", HostAddresses.ToArray()) + ")" : " (this Mac only, 127.0.0.1)") + "; compatibility: build " + compat.Current.BuildId + ", course " + compat.Current.CourseHash.ToString("x16") + ", rules " + compat.Current.RulesHash.ToString("x16") + ", rig " + compat.Current.RigSchemaHash.ToString("x16") + ", gear " + compat.Current.CatalogueHash.ToString("x16"));
                // A host arrives at the station with no offset. A guest gets the layout's arrival
                // offset in OnPhase.
                MenuStage.ArriveOffset = Vector2.zero;
                if (flow.Stage != null && flow.Stage.InStation) UnityEngine.Debug.Log("[Online] FACT hosting from the station: the player stays where he walks");
                else GoDown("hosting");
            }
            else
            {
                if (!direct.StartJoin(address, startedMs))
                {
                    Fail(FailWords(direct.LastReason));
                    return;
                }
                // Unlike the relay, a direct guest joins the match at once, because the connection
                // attempt has already started.
                match.Join(transport, startedMs);
                matchJoined = true;
                UnityEngine.Debug.Log("[Online] joining " + address + "; compatibility: build " + compat.Current.BuildId + ", rules " + compat.Current.RulesHash.ToString("x16"));
            }
            started = true;
            Message = hosting ? "" : "JOINING " + address;
            trafficSince = NowS;
        }

        // --------------------------------------------- over the internet

        /// <summary>Make a relay transport and wire it: the match sees a plain
        /// transport, recorded and shielded exactly as a direct one is.</summary>
        /// <param name="withShim">Install the network shim: only the first room
        /// has one.</param>
        private bool MakeRelay(bool withShim)
        {
            // A profile is used only when RelaySettings accepts it; otherwise the settings keep
            // their own profile.
            var settings = new RelaySettings();
            if (profile != null && RelaySettings.ValidProfile(profile)) settings.Profile = profile;
            try { relay = RelayMaker(settings); }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Online] the relay was not made: " + e.Message);
                Fail("THE ONLINE SERVICE COULD NOT START");
                return false;
            }
            // shim is reset before InstallShim, so a re-hosted room never keeps the first room's
            // shim.
            transport = relay; shim = null;
            if (withShim) InstallShim();
            else if (ShimSpec.FromArgs(Environment.GetCommandLineArgs()) != null) UnityEngine.Debug.Log("[Online] the new room has no network shim (the shim's blackouts were the first room's)");
            if (shim != null) relay.Blackout = shim.InBlackout;
            transport.Received += Heard;
            relay.Failed += OnRelayFailed;
            // The relay this handler was made for. After a re-host, relay points at the new room,
            // and events from the old one are then ignored.
            var mineNow = relay;
            relay.PeerLost += (peer, why, detail) =>
            {
                if (relay != mineNow) return; // a room the session no longer uses: no end, no re-host
                UnityEngine.Debug.Log("[Online] the relay connection to peer " + peer + " ended: " + why + (string.IsNullOrEmpty(detail) ? "" : " (" + detail.Replace("Exception", " error") + ")") + " at " + (NowMs - startedMs) + " ms");
                // Same split as the direct handler: a guest ends with ConnectionLost, and a host
                // only marks the loss for the wording.
                if (!hosting && why != RelayReason.Left && pendingEnd == null) pendingEnd = ConnectionLost;
                if (hosting && why != RelayReason.Left) guestLostSilently = true;
            };
            UnityEngine.Debug.Log("[Online] through the relay (profile \"" + settings.Profile + "\"); the other is shown " + (Primary.Buffer.Delay * 1000f).ToString("0", CultureInfo.InvariantCulture) + " ms behind his newest");
            return true;
        }

        /// <summary>One check from where the other copy is: on screen,
        /// distance, whether anything in the world is between, how tall it
        /// reads: what a camera at my view reports about him.</summary>
        private void SeenFact(RemoteRiderView v, StationRoot st)
        {
            // Logs one line about how the other copy looks from this machine's camera. It changes
            // no state.
            if (flow == null || flow.Stage == null || v == null || !v.IsBound) return;
            Vector2 me;
            var cam = flow.Stage.Camera;
            if (cam == null) return;
            // When the bone is missing, the head is taken as 1.6 m above the copy's root.
            var headBone = v.Skeleton.bones[6];
            var head = headBone != null ? headBone.position : v.transform.position + Vector3.up * 1.6f;
            var floor = new Vector3(v.transform.position.x, st.FloorY, v.transform.position.z);
            var chest = head + Vector3.up * 0.14f;
            var toes = head + Vector3.up * 0.38f;
            // Three-quarters of the way from the floor to the head. This is the point the "chest"
            // blocking test aims at.
            var mid = Vector3.Lerp(floor, head, 0.75f);
            var vp = cam.WorldToViewportPoint(head);
            var vpChest = cam.WorldToViewportPoint(chest);
            var vpFloor = cam.WorldToViewportPoint(floor);
            var vpToes = cam.WorldToViewportPoint(toes);
            // A point counts as on screen only inside a 4 % border and more than 0.3 units in
            // front of the camera.
            float margin = 0.04f;
            bool In(Vector3 p)
            {
                return p.z > 0.3f && p.x >= margin && p.x <= 1f - margin && p.y >= margin && p.y <= 1f - margin;
            }
            string Block(Vector3 to)
            {
                var from = cam.transform.position;
                var d = to - from;
                var len = d.magnitude;
                // A vertical cylinder across that line, where along it and how tall there.
                bool Cyl(Vector2 c, float r, float yTop)
                {
                    var a = new Vector2(from.x, from.z);
                    var dd = new Vector2(d.x, d.z);
                    // Projects the cylinder's centre onto the camera-to-target line in the ground
                    // plane, clamped to the segment. Example: from (0,3,0) to a target at (0,1,10)
                    // with a centre at (0,5), along is 0.5 and the line is at height 2 there, so a
                    // 1.8 m person standing on a floor at 0 does not block it.
                    var along = dd.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(c - a, dd) / dd.sqrMagnitude);
                    // Anything within 0.35 m of the target end is ignored, so the target's own
                    // body does not count as blocking.
                    if (along * len > len - 0.35f) return false;
                    return Vector2.Distance(a + dd * along, c) < r && from.y + d.y * along < st.FloorY + yTop;
                }
                if (len < 0.01f) return "nothing";
                var ray = new Ray(from, d / len);
                for (var i = 0; i < st.solids.Length; i++)
                {
                    float t;
                    // A solid counts only when it is hit more than 0.25 m before the target and
                    // the camera is not inside it.
                    if (st.solids[i].IntersectRay(ray, out t) && t < len - 0.25f && !st.solids[i].Contains(from)) return "a solid at " + st.solids[i].center.x.ToString("0.0", CultureInfo.InvariantCulture) + " " + st.solids[i].center.z.ToString("0.0", CultureInfo.InvariantCulture);
                }
                // The first blocker found is reported, in this order: solids, then crowd members,
                // then this machine's own walker.
                foreach (var c in st.crowd) if (c.body != null && Cyl(new Vector2(c.body.position.x, c.body.position.z), 0.28f, 1.8f)) return "the crowd's " + c.name;
                // My own walker: the other would be hidden behind it.
                if (Cyl(me, 0.26f, 1.75f)) return "my own rider";
                return "nothing";
            }
            var headInView = In(vp);
            // The raised point has to be on screen and no more than 80 units deep.
            var toesInView = In(vpToes) && vpToes.z <= 80f;
            // The viewport height between floor and chest, as a fraction of the picture's height.
            // It is 0 when the head is behind the camera.
            var spanHead = vpChest.y - vpFloor.y;
            var spanY = vp.z > 0.3f ? Mathf.Max(0f, spanHead) : 0f;
            // Has to be set before the first Block call, because the local functions read me.
            me = flow.Stage.WalkerNow.Position;
            var blockedHead = Block(head);
            var blockedChest = Block(mid);
            UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] FACT seen: on screen {0} at ({1:F2}, {2:F2}); {3:F1} m from my camera, {4:F1} m from me; {5:F1} % of the picture's height ({6:0} px at 982); the sign on screen {7}; head blocked by {8}; chest blocked by {9}",
                headInView ? "yes" : "no", vp.x, vp.y, Vector3.Distance(cam.transform.position, head), Vector2.Distance(new Vector2(floor.x, floor.z), me), spanY * 100f, spanY * 982f, toesInView ? "yes" : "no", blockedHead, blockedChest));
        }

        /// <summary>Go back to being a host after a code stopped working: a new
        /// room and a new code, with the same names and the same ride.</summary>
        private void Rehost(RelayReason why)
        {
            // Reached only from Update, and only when the session is not already ending.
            rehosts++;
            UnityEngine.Debug.Log("[Online] FACT the room under the code " + lastCode + " died (" + why + ", " + (relay != null ? relay.LastDetail : "") + ") at " + (NowMs - startedMs) + " ms: getting a new code by itself (re-host " + rehosts + ")");
            // A live round cannot survive a new room: the round ends and this rider goes back
            // downstairs first.
            if (roundOn)
            {
                EndRound();
                GoDown("the room died in a round");
            }
            // rehosting is true only during the old match's Leave and the close, so OnDisconnected
            // ignores exactly those endings.
            rehosting = true;
            try { match.Leave(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[Online] leave: " + e.Message); }
            try { transport?.Close(); } catch (Exception e) { UnityEngine.Debug.LogWarning("[Online] close: " + e.Message); }
            // Unhooks the old room's failures, so its late errors cannot ask for another re-host.
            if (relay != null) relay.Failed -= OnRelayFailed;
            rehosting = false;
            ClearRemotes();
            // Resets the once-only flags, so the next guest is logged as new and RelayFrame logs
            // and writes the new code.
            otherLogged = false;
            codeSaid = false;
            // Only the first room has a shim. A false return means MakeRelay already ended the
            // session.
            if (!MakeRelay(false)) return;
            var now = NowMs;
            if (!relay.StartHost(now))
            {
                Fail(RelayFailWords(relay.LastReason, true));
                return;
            }
            // The same OnlineMatch hosts again on the new transport, so names, items and the
            // chosen mode carry over.
            match.Host(transport, now);
            Message = "THE CODE STOPPED WORKING: GIVE THEM THE NEW CODE";
            OnlinePanel.Say(Message);
        }
        public int Rehosts => rehosts;

        // ----------------------------- local traffic shim (tests only)
        /// <summary>Reads -onlineShim into a timed link the test steers; absent
        /// the flag, this is null and nothing else changes.</summary>
        private void InstallShim()
        {
            // ShimSpec gives a reason for a flag it could not read. When it returns no spec, shim
            // is left as it was, which is null in every path that calls this.
            string why;
            var spec = ShimSpec.FromArgs(Environment.GetCommandLineArgs(), out why);
            if (spec == null)
            {
                if (why != null) UnityEngine.Debug.LogWarning("[Online] -onlineShim not understood (" + why + "): no shim");
                UnityEngine.Debug.Log("[Online] network shim: none");
                return;
            }
            // The shim takes the real transport and stands in for it, so the match and the
            // Received hook see only the shim.
            shim = new ShimTransport(transport, spec);
            // Logs each blackout edge with the time since the connection, given in milliseconds,
            // so the test can match it against the match's state.
            shim.BlackoutChanged += (on, at) => UnityEngine.Debug.Log("[Online] FACT shim blackout " + (on ? "starts" : "ends") + " at " + (at / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s after the connection; the other " + (match != null && match.OtherPresent ? "still present" : "not present") + "; phase " + (match != null ? match.Phase.ToString() : "?"));
            transport = shim;
            UnityEngine.Debug.Log("[Online] NETWORK SHIM ON (tests only): " + spec);
        }

        /// <summary>-onlineRoundMs N and -seshSeconds N: shorter rounds and
        /// seshes for the tests, applied when this Mac hosts.</summary>
        private static void RoundLengthFromArgs()
        {
            // The round length accepts 5000..120000 ms and otherwise uses 120000. These are static
            // values on MatchHost that OnDestroy sets back.
            var a = Arg(Environment.GetCommandLineArgs(), "-onlineRoundMs");
            int ms;
            MatchHost.RoundLengthMs = (a != null && int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out ms) && ms >= 5000 && ms <= 120000)
                ? ms : 120000;
            if (MatchHost.RoundLengthMs != 120000)
            {
                UnityEngine.Debug.Log("[Online] a round lasts " + MatchHost.RoundLengthMs + " ms (-onlineRoundMs, tests only)");
            }
            var s = Arg(Environment.GetCommandLineArgs(), "-seshSeconds");
            int sec;
            // Given in seconds and accepted between 10 and 600: "-seshSeconds 60" gives 60000 ms,
            // and a missing or out-of-range value gives 300000.
            MatchHost.SeshLengthMs = (s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out sec) && sec * 1000 >= 10000 && sec * 1000 <= 600000)
                ? sec * 1000 : 300000;
            UnityEngine.Debug.Log("[Online] a sesh lasts " + (MatchHost.SeshLengthMs / 1000) + " s" + (MatchHost.SeshLengthMs != 300000 ? " (-seshSeconds, tests only)" : "") + " when this copy hosts");
        }

        // --------------------------------------------- who I am for the other
        private void SetMe()
        {
            // The -onlineName flag wins over the profile's name. A missing rider id falls back to
            // "rider.01".
            var name = nameOverride ?? flow.Model.Name.Shown;
            var rider = string.IsNullOrEmpty(flow.Model.Save.rider) ? "rider.01" : flow.Model.Save.rider;
            var worn = new List<string>();
            var model = flow.Model.Worn;
            // Empty slots are skipped, so only real items are sent.
            for (int set = 0; set < model.Count; set++) if (!string.IsNullOrEmpty(model[set])) worn.Add(model[set]);
            // A host in its own "civic" layout adds the station card while fewer than 8 items are
            // listed, so the guest can pick the same station.
            if (hosting && StationLayouts.Own == "civic" && worn.Count < 8) worn.Add(StationCardItem);
            if (!match.SetPlayer(name, rider, worn))
            {
                UnityEngine.Debug.LogWarning("[Online] my card was refused: " + name + " / " + rider + " / " + string.Join(",", worn.ToArray()));
            }
            // Recorded even when the match refused the card, so Update retries only after the worn
            // list changes.
            wornSent = model.ToString();
        }

        /// <summary>The worn items as gear only: the station card is not worn.</summary>
        private static string GearOnly(IReadOnlyList<string> items)
        {
            // Keeps order and duplicates. The joined string is also the key Dress compares to skip
            // dressing a copy twice.
            var kept = new List<string>();
            foreach (var id in items)
            {
                if (id == StationCardItem) continue;
                kept.Add(id);
            }
            return string.Join(",", kept.ToArray());
        }

        /// <summary>Which station the guest shows: the host's pick, read from
        /// the station card among the host's items. "today" when the host
        /// does not carry it.</summary>
        private void TakeHostStation(string when)
        {
            // Only a guest follows the host's station.
            if (hosting) return;
            var civic = false;
            foreach (var id in match.OtherItems) if (id == StationCardItem) civic = true;
            var want = civic ? "civic" : "today";
            // Nothing changes when both the chosen and the session station already match.
            if (StationLayouts.Chosen == want && StationLayouts.Session == want) return;
            StationLayouts.SetSession(want);
            UnityEngine.Debug.Log("[Online] FACT the host's station: " + want + " (" + when + ")" + (flow.Stage != null && flow.Stage.InStation && StationRoot.Instance != null && StationRoot.Instance.layoutId != want ? "; I am in the " + StationRoot.Instance.layoutId + " station until I go down again" : ""));
        }

        private void FindAddresses()
        {
            HostAddresses.Clear();
            // Without every interface, the only address offered is loopback.
            if (!everyInterface) { HostAddresses.Add("127.0.0.1:" + direct.Port); return; }
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only interfaces that are up, and only their non-loopback IPv4 addresses, are
                    // listed with the port.
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    foreach (var ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                        if (System.Net.IPAddress.IsLoopback(ua.Address)) continue;
                        HostAddresses.Add(ua.Address + ":" + direct.Port);
                    }
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Online] this Mac's addresses were not read: " + e.Message); }
            // When reading fails or finds nothing, loopback is still offered, so the list is never
            // empty.
            if (HostAddresses.Count == 0) HostAddresses.Add("127.0.0.1:" + direct.Port);
        }

        public void Leave(string why)
        {
            UnityEngine.Debug.Log("[Online] leaving: " + why);
            // A null reason becomes empty words, which End shows as an empty panel.
            End(why == null ? "" : why);
        }

        // ------------------------------------------------------------------ teardown

        private void Fail(string words)
        {
            // Same path as Leave with a different log line. Start returns straight after calling
            // it.
            UnityEngine.Debug.Log("[Online] could not start: " + words);
            End(words);
        }

        private void End(string words)
        {
            // The guard makes a second End, for instance from an event raised while the match
            // leaves, do nothing.
            if (ending) return;
            ending = true;
            Message = words ?? "";
            OnlinePanel.Say(Message);
            // Traffic and delay are logged while the transport and the buffers still hold their
            // numbers.
            LogTraffic();
            LogDelay();

            var hadRound = roundOn;
            if (roundOn) EndRound();
            // Leave and Close each have their own try, so a failure in one still lets the other
            // run.
            try { match?.Leave(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Online] leave: " + e.Message); }
            try { transport?.Close(); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[Online] close: " + e.Message); }
            if (relay != null) UnityEngine.Debug.Log("[Online] the relay closed; links still open " + RelayTransport.OpenLinks);
            // Goes back downstairs only if a round was live and the application is not quitting.
            if (hadRound && flow != null && !quitting) GoDown("the session ended in a round");
            // OnDestroy then removes the hooks and restores the global state.
            Destroy(gameObject);
        }

        private void OnApplicationQuit()
        {
            // Set before Leave, so End skips GoDown while the application shuts down.
            quitting = true;
            if (!ending) Leave("quit");
        }

        private void OnDestroy()
        {
            // Clears the quick-match request, so only the session it was set for uses it.
            QuickMode = null;
            // Reached without End when the object is destroyed some other way, such as a scene
            // change. The match and transport are then closed quietly.
            if (!ending && match != null)
            {
                try
                {
                    match.Leave();
                    transport?.Close();
                }
                catch (Exception) { }
            }
            if (run != null) run.Finished -= OnRunFinished;
            if (rflow != null)
            {
                rflow.GoDown -= OnFlowDown;
                rflow.GaveUp -= OnGaveUp;
                rflow.Reported -= OnReported;
                rflow.DropIn -= OnDropIn;
                rflow.SeshDone -= OnSeshDone;
            }
            if (match != null)
            {
                match.PhaseChanged -= OnPhase;
                match.OtherChanged -= OnOther;
                match.PlayerSnapshot -= OnSnapshot;
                match.ResultsReady -= OnResults;
                match.RoundCancelled -= OnCancelled;
                match.RoundAborted -= OnAborted;
                match.Disconnected -= OnDisconnected;
            }
            // The remote copies are separate scene objects, so they are destroyed here with the
            // session.
            foreach (var r in remotes)
            {
                if (r.View != null) Destroy(r.View.gameObject);
                r.View = null;
            }
            RunManager.KeepTimeRunning = false;
            RunManager.SoloControlsOff = false;
            MenuStage.PairWith = Vector3.zero;
            GameFlow.OnlineSessionOn = null;
            GameFlow.OnlineRoundOn = null;
            StreetHudBinder.OnlineRound = null;
            if (run != null) run.StartOffset = Vector3.zero;
            MenuStage.ArriveOffset = Vector2.zero;
            // Drops the guest's session station, so the station goes back to the player's own
            // choice.
            if (StationLayouts.Session != null) StationLayouts.SetSession(null);
            if (bot != null && run != null && run.rider != null) bot.Detach(run.rider);
            RunRecorder.SkipRun = null;
            // Restores runInBackground only if Start changed it.
            if (keptRunning) KeepRunning.Exit(prevRunInBackground);
            keptRunning = false;
            // MatchHost's lengths are statics, so they are put back for the next session.
            MatchHost.RoundLengthMs = 120000;
            MatchHost.SeshLengthMs = 0;
            if (Current == this) Current = null;
            UnityEngine.Debug.Log("[Online] the session is over: " + (Message.Length > 0 ? Message : "-"));
            // The one overall summary line.
            if (started) UnityEngine.Debug.Log("[Online] FACT session closing: " + ClosingLine());
        }

        private string ClosingLine()
        {
            // The range counts riders who left plus the current primary rider. Example: first 10
            // and last 109 gives 100; with 97 received, 3 are lost, 3.00 %.
            long range = seqRangeDone + (anySeq ? (long)lastSeq - (long)firstSeq + 1 : 0);
            // Floored at 0, because repeated sequence numbers can make the received count larger
            // than the range.
            var lost = Math.Max(0L, range - seqsInDone - (anySeq ? seqsIn : 0));
            var rttText = "n/a (the host does not ping)";
            if (rtts.Count > 0)
            {
                var sorted = new List<long>(rtts);
                sorted.Sort();
                // The middle element of the sorted samples; with an even count, the upper of the
                // two middle values.
                rttText = sorted[sorted.Count / 2] + " ms over " + sorted.Count + " samples";
            }
            else if (!hosting) rttText = "no samples";
            var playClock = Primary.Buffer.Clock;
            return string.Format(CultureInfo.InvariantCulture,
                "{0} s long; stalls {1} (longest {2} ms); snapshots sent {3}, received {4}, lost {5} ({6:0.00}%); past the newest {7:0.0} s; round trip median {8}; rounds {9}; play clock snaps {11} (start {12}, after a pause {13}, error {14}), slewing {15:F1} of {16:F1} s{10}",
                ((NowMs - startedMs) / 1000.0).ToString("0.0", CultureInfo.InvariantCulture),
                stalls, longestStallMs, snapsOut, snapsIn, lost, range > 0 ? 100.0 * lost / range : 0.0,
                pastNewestS, rttText, rounds,
                shim != null ? "; shim lost " + shim.Lost + ", repeated " + shim.Repeated + ", blacked out " + shim.BlackedOut + ", held " + shim.Held : "",
                playClock.Snaps, playClock.SnapsStart, playClock.SnapsGap, playClock.SnapsError, playClock.SlewedSeconds, playClock.RunSeconds);
        }

        // ------------------------------------------------------------------ the clock

        private void Update()
        {
            // Nothing runs before a transport has started or once End has begun.
            if (!started || ending) return;
            var now = NowMs;
            // Watch first, so a long frame is measured before the transports catch up.
            Watch(now);
            if (direct != null) direct.Tick(now);
            else relay.Tick(now);
            if (shim != null) shim.Pump(now);
            if (relay != null) RelayFrame(now);
            // A relay guest's match is ticked only after RelayFrame has joined it, and a session
            // that is ending does not tick the match again.
            if (pendingEnd == null && matchJoinedOrHost) match.Tick(now);
            // Events raised during the ticks above only set rehostWanted or pendingEnd. The
            // re-host or the end happens here, outside any transport callback, and an end wins
            // over a re-host.
            if (pendingEnd == null && rehostWanted.HasValue)
            {
                var wanted = rehostWanted.Value;
                rehostWanted = null;
                Rehost(wanted);
            }
            if (pendingEnd != null)
            {
                End(pendingEnd);
                return;
            }

            FallIfDue();
            var rider = run.rider;
            // Lying down means bailed during a released round. The next argument also requires the
            // rider to be nearly still, below 0.5.
            var laying = roundOn && released && rider != null && rider.State == RideState.Bailed;
            // The flow gets the host-clock elapsed time, clamped to 0..600000 ms, the same as in
            // the previews and the result.
            rflow.Tick(now, roundOn && released, laying, laying && rider.Speed < 0.5f, MyScore, (int)Mathf.Clamp(match.HostNowMs - releaseHostMs, 0f, 600000f));
            ShimOnState(now);
            // The flow's tick can ask to leave, which starts End. Nothing else may run after that.
            if (ending) return;
            if (match.OtherPresent)
            {
                // Catches readiness changes on either side that have not been logged yet.
                if (match.MyReady != loggedMyReady || match.OtherReady != loggedOtherReady) OnOther();
            }

            // The run is paused only while the flow's pause menu is open. Closing it resumes the
            // run, and opening it pauses a racing run that is not being held.
            if (run.Mode == RunMode.Paused && !rflow.PauseOpen) run.Resume();
            else if (rflow.PauseOpen && run.Mode == RunMode.Racing && !run.Held) run.OnlinePause();

            // Gear changes made in the station reach the match while the match is in the Station
            // phase.
            if (match.Phase == MatchPhase.Station && flow.Model.Worn.ToString() != wornSent) SetMe();
            // Release waits for the match to allow riding and for the drop-in hold to pass.
            if (roundOn && !released && match.MayRide && NowS >= dropAt) Release();
            SeshFacts();
            // Sends a score preview every half second while this run is live.
            if (roundOn && released && !finished && !abandoned && NowS >= nextPreview)
            {
                nextPreview = NowS + 0.5f;
                match.ReportPreview(MyScore, (int)Mathf.Clamp(match.HostNowMs - releaseHostMs, 0f, 600000f));
            }
            QuickLobbyStep();
            PartyStep();

            // Records when the other appeared, which OtherStale needs before the first snapshot.
            if (match.OtherPresent && !otherWas) otherSince = NowS;
            otherWas = match.OtherPresent;
            Quiet();
            var place = flow.Stage != null && flow.Stage.Walking ? "station" : roundOn ? "street" : "";
            // Leaving the station or the street logs the traffic for that stretch and starts a new
            // one.
            if (place != trafficPlace) { LogTraffic(); trafficPlace = place; }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame, so the snapshot sent and the copies
            // drawn use this frame's positions.
            if (!started || ending || match == null) return;
            SendMine();
            ShowOther();
        }

        // ------------------------------------------------------- lobby behaviour

        /// <summary>A quick match reads the lobby for itself: ready the moment
        /// two meet, and the round starts ten seconds after that or at once
        /// when the lobby is full.</summary>
        public bool Quick => quick;
        /// <summary>
        /// Copied from QuickMode in Start and fixed for the whole session.
        /// </summary>
        private bool quick;

        private void QuickLobbyStep()
        {
            if (!quick || match == null) return;
            // The first call marks the opening, and the first countdown is measured from it.
            if (quickStartMs < 0) quickStartMs = NowMs;
            if (match.Phase == MatchPhase.Countdown && quickCountdownMs < 0)
            {
                quickCountdownMs = NowMs;
                UnityEngine.Debug.Log("[Online] FACT quick match: the first countdown " + (NowMs - quickStartMs) + " ms after the session opened (" + match.PlayerCount + " riders, " + MatchModes.Name(match.Mode) + ")");
            }
            // Outside the station the lobby rules wait. The two-rider timer resets if the roster
            // drops below two.
            if (match.Phase != MatchPhase.Station)
            {
                if (match.PlayerCount < 2) quickSecondSince = -1f;
                return;
            }
            // A quick host sets the requested mode once, the first time the lobby is in the
            // station.
            if (hosting && !quickModeSet && QuickMode.HasValue)
            {
                quickModeSet = true;
                SetMode(QuickMode.Value);
            }
            if (match.PlayerCount < 2)
            {
                quickSecondSince = -1f;
                return;
            }
            // The timer starts when a second rider is first seen. Example: two riders meet at 20.0
            // s, so the round starts at 30.0 s unless the mode's capacity fills first; if one
            // leaves at 25 s, the timer starts again.
            if (quickSecondSince < 0f) quickSecondSince = NowS;
            // A quick match readies this rider by itself as soon as two are present.
            if (!match.MyReady)
            {
                match.SetReady(true);
                OnOther();
            }
            if (hosting && match.CanStartRound)
            {
                if (match.PlayerCount >= MatchModes.QuickCapacity(match.Mode) || NowS - quickSecondSince >= QuickFillWaitS)
                {
                    UnityEngine.Debug.Log("[Online] quick lobby starts: " + (match.StartRound() ? match.PlayerCount + " riders, " + MatchModes.Name(match.Mode) : "refused by the match"));
                }
            }
        }

        // ------------------------------------------------------- party behaviour
        public bool Party => party;

        /// <summary>-lobbySeconds N: the lobby clock, a minute unless the tests shorten it.</summary>
        private static int LobbyClockMs()
        {
            var a = Arg(Environment.GetCommandLineArgs(), "-lobbySeconds");
            int sec;
            // Accepts 5..60 seconds and otherwise uses a minute.
            if (a == null || !int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out sec) || sec < 5 || sec > 60) return 60000;
            return sec * 1000;
        }

        /// <summary>Seconds until the leaderboard goes back to the lobby by itself, or -1.</summary>
        public int BoardLeftS
        {
            // Example: the board came up at 100.0 s and it is now 106.2 s, so 15 − 6.2 = 8.8,
            // rounded up to 9 seconds.
            get { return boardSince < 0f ? -1 : Mathf.Max(0, Mathf.CeilToInt(15f - (NowS - boardSince))); }
        }

        private void PartyStep()
        {
            if (!party || match == null) return;
            // Offers the keeper id at most once a second, and sends it only when it is non-empty,
            // has changed and the match accepts it.
            if (NowS - keeperIdAt > 1f)
            {
                keeperIdAt = NowS;
                var id = PartyMatch.MyId();
                if (id.Length > 0 && id != keeperIdSent && match.SetKeeperId(id))
                {
                    keeperIdSent = id;
                    UnityEngine.Debug.Log("[Online] FACT party: my player id is in the roster (" + id.Length + " characters)");
                }
            }
            // A guest told to follow the party offers the target to the inbox, then leaves this
            // session.
            if (followTo != null && !hosting)
            {
                var target = followTo;
                followTo = null;
                PartyInbox.OfferTarget(target);
                Leave("following my party to a lobby");
                return;
            }
            // Logs only when the lobby clock turns on or off.
            if (match.LobbyClockOn != clockSaid)
            {
                clockSaid = match.LobbyClockOn;
                UnityEngine.Debug.Log("[Online] FACT lobby clock: " + (clockSaid ? "on, " + Mathf.CeilToInt(match.LobbyClockLeftMs / 1000f) + " s left (" + (hosting ? "mine" : "the host's") + ")" : "off"));
            }
            if (rflow != null && rflow.State == FlowState.Table)
            {
                // Announces the party match once per board. boardSince is still -1 here, so this
                // runs only on the board's first frame.
                if (boardSince < 0f && match.Results != null)
                {
                    var riders = PartyMatch.Riders(match, match.Results);
                    UnityEngine.Debug.Log("[Online] FACT party match ended: round " + match.Results.Round + ", " + riders.Length + " player ids of " + match.Results.Entries.Count + " riders");
                    PartyMatch.Raise(match.Results.Round.ToString(), riders);
                }
                if (boardSince < 0f)
                {
                    boardSince = NowS;
                    UnityEngine.Debug.Log("[Online] FACT match: the leaderboard (" + (match.Results != null ? match.Results.Entries.Count : 0) + " riders): " + PartyBoard.Winner(match.Results, p => rflow.NameOf(p), p => match.LapsOf(p)));
                }
                // Goes back to the lobby after 15 s, but only while the table takes keys.
                if (rflow.TableKeys && NowS - boardSince >= 15f)
                {
                    UnityEngine.Debug.Log("[Online] FACT match: back to the lobby by itself after 15 s");
                    Press(FlowKey.Back);
                }
            }
            else if (rflow != null && rflow.State != FlowState.Chosen) boardSince = -1f;

            // The lobby rules below apply only to a host while the match is in the Station phase.
            if (!hosting || match.Phase != MatchPhase.Station) return;
            // A party host sets free-for-all once.
            if (!partyModeSet)
            {
                partyModeSet = true;
                UnityEngine.Debug.Log("[Online] party: free for all, up to " + MatchModes.Capacity(MatchMode.FreeForAll) + " " + (SetMode(MatchMode.FreeForAll) ? "(set)" : "(refused by the match)"));
            }
            var count = match.PlayerCount;
            // Starts at once when at least two are in and the match says the round can start.
            if (count >= 2 && match.CanStartRound)
            {
                UnityEngine.Debug.Log("[Online] FACT lobby: everyone is ready (" + count + "): the round starts" + (match.StartRound() ? "" : " (refused by the match)"));
                return;
            }
            // With three or more riders, a clock starts and the round then begins with or without
            // everyone ready. Example: at host clock 40000 ms with a 60000 ms clock, the deadline
            // is 100000 ms.
            if (count >= 3)
            {
                if (!match.LobbyClockOn)
                {
                    var ms = LobbyClockMs();
                    // Math.Max keeps the deadline at 1 or more, because 0 is the value that stops
                    // the clock below.
                    match.SetLobbyClock(Math.Max(1L, match.HostNowMs + ms));
                    UnityEngine.Debug.Log("[Online] FACT lobby: " + count + " in, the clock runs: the round starts in " + (ms / 1000) + " s, ready or not");
                    return;
                }
                if (match.LobbyClockLeftMs <= 0)
                {
                    var ready = 0;
                    for (byte p = 0; p < 8; p++) if (match.PlayerPresent(p) && match.PlayerReady(p)) ready++;
                    UnityEngine.Debug.Log("[Online] FACT lobby: the clock ran out (" + count + " in, " + ready + " ready): the round starts" + (match.StartRoundAnyway() ? "" : " (refused by the match)"));
                    return;
                }
            }
            else if (match.LobbyClockOn)
            {
                match.SetLobbyClock(0L);
                UnityEngine.Debug.Log("[Online] FACT lobby: " + count + " in, the clock stops");
            }
        }

        /// <summary>
        /// A host's match is live from Start. A guest's is live only after Join.
        /// </summary>
        private bool matchJoinedOrHost => hosting || matchJoined;

        public void Press(FlowKey k)
        {
            // Keys do nothing before the flow exists or once the session is ending.
            if (rflow == null || ending) return;
            var before = rflow.State;
            if (before == FlowState.Watching && !rflow.PauseOpen && (k == FlowKey.Up || k == FlowKey.Down))
            {
                // More than one at the park: up and down change the watched copy.
                if (match.PlayerCount > 2) { WatchNext(); return; }
            }
            if (rflow.Press(k, NowMs))
            {
                // A key the flow accepts on the table records this machine's choice.
                if (before == FlowState.Table || before == FlowState.Chosen)
                {
                    acked = true;
                    UnityEngine.Debug.Log("[Online] FACT table choice " + rflow.Choice + " (" + k + ") at this Mac's clock " + Clock + " s");
                    return;
                }
                UnityEngine.Debug.Log("[Online] key " + k + " in " + before + " -> " + rflow.State + (rflow.PauseOpen ? " pause focus " + rflow.PauseFocus : ""));
            }
        }

        public void Ready(bool on)
        {
            // Readiness can change only in the station.
            if (match == null || match.Phase != MatchPhase.Station) return;
            if (match.SetReady(on))
            {
                UnityEngine.Debug.Log("[Online] I am " + (on ? "ready" : "not ready"));
                OnOther();
            }
        }

        public bool CanStart
        {
            // Only the host can start, in the station, with another rider present, this rider
            // ready and the match agreeing.
            get { return match != null && match.IsHost && match.Phase == MatchPhase.Station && match.OtherPresent && match.MyReady && match.CanStartRound; }
        }

        public void StartAsHost()
        {
            // Does nothing when the round cannot start yet.
            if (!CanStart) return;
            UnityEngine.Debug.Log("[Online] START pressed: " + (match.StartRound() ? "the round starts" : "refused by the match"));
        }

        /// <summary>Choose the match type: the match decides whether it is
        /// allowed.</summary>
        public bool SetMode(MatchMode mode)
        {
            // Refused before the match exists or while the session is ending.
            if (match == null || ending) return false;
            var ok = match.SetMode(mode);
            UnityEngine.Debug.Log("[Online] mode " + MatchModes.Name(mode) + (ok ? " chosen" : " refused by the match (" + (match.IsHost ? "riders present " + match.PlayerCount : "only the host chooses") + ")"));
            return ok;
        }

        /// <summary>Step to the next mode the match accepts.</summary>
        public void CycleMode()
        {
            // Only a host in the station cycles the mode.
            if (match == null || ending || !match.IsHost || match.Phase != MatchPhase.Station) return;
            var mode = match.Mode;
            // Modes are counted modulo 2, so only the first two MatchMode values take turns. If
            // the next one is refused, the second step comes back to the current mode.
            for (int step = 0; step < 2; step++)
            {
                mode = (MatchMode)(((int)mode + 1) % 2);
                if (SetMode(mode)) return;
            }
        }

        /// <summary>
        /// -1 means no scripted fall is due. Release sets it from fallAt, and FallIfDue clears it
        /// once the fall happens.
        /// </summary>
        private float fallDueAt = -1f;

        /// <summary>The last join code said (for the re-host's log).</summary>
        private string lastCode = "";

        /// <summary>When the roster first showed two, for the ten-second rule.</summary>
        private float quickSecondSince = -1f;
        /// <summary>From session start to the first lobby countdown.</summary>
        private long quickStartMs = -1;
        private long quickCountdownMs = -1;
        /// <summary>The keeper id this Mac last put in the roster (party only).</summary>
        private string keeperIdSent = "";
        /// <summary>When the leaderboard came up, or -1.</summary>
        private float boardSince = -1f;
        /// <summary>
        /// The last sesh board line logged. SeshFacts writes a new one only when it differs.
        /// </summary>
        private string boardSaid = "";
        /// <summary>
        /// Set by OnRunFinished when the flow accepts this machine's finish, and cleared by
        /// StartRound.
        /// </summary>
        public string ReportedRoundId { get; private set; } = "";
        public int ReportedElapsedMs { get; private set; }
        public bool ResultReported { get; private set; }

        public int Rounds => rounds;

        /// <summary>This Mac's personal score right now.</summary>
        public int MyScore
        {
            // The banked score, or 0 while there is no run, tracker or scorer.
            get { return run != null && run.tracker != null && run.tracker.Scorer != null ? run.tracker.Scorer.Banked : 0; }
        }

        /// <summary>The other's snapshots stopped for longer than two seconds.</summary>
        public bool OtherStale
        {
            // With nothing buffered, the copy counts as stale once the other has been present for
            // more than 2 s without a snapshot. Otherwise the buffer decides.
            get { return Primary.Buffer.Count == 0 ? match != null && match.OtherPresent && NowS - otherSince > 2f : Primary.Buffer.StaleAt(NowS); }
        }

        /// <summary>The buffer of the first other rider.</summary>
        private SnapshotBuffer buffer;

        /// <summary>
        /// Once per frame: counts stalls, turns runInBackground back on if something switched it
        /// off, and samples the round trip once a second.
        /// </summary>
        private void Watch(long now)
        {
            if (lastFrameMs >= 0)
            {
                var frame = now - lastFrameMs;
                // A frame longer than StallMs, 1000 ms, counts as a stall and keeps the longest
                // one for the summary.
                if (frame > StallMs)
                {
                    stalls++;
                    if (frame > longestStallMs) longestStallMs = frame;
                    UnityEngine.Debug.Log("[Online] STALL a frame took " + frame + " ms (focus " + (Application.isFocused ? "yes" : "no") + ", phase " + match.Phase + ", the other " + (match.OtherPresent ? "present" : "absent") + ")");
                }
            }
            lastFrameMs = now;
            if (!Application.runInBackground)
            {
                Application.runInBackground = true;
                UnityEngine.Debug.LogWarning("[Online] runInBackground was turned off during the session: on again");
            }
            if (NowS >= nextRtt)
            {
                nextRtt = NowS + 1f;
                var v = match.LastRttMs;
                // A negative value means no measurement yet. Samples stop at 100000.
                if (v >= 0 && v != lastRttSeen && rtts.Count < 100000) rtts.Add(v);
                lastRttSeen = v;
            }
        }

        /// <summary>Fire the shim's on-state blackouts on the flow state they
        /// were told: once each, keyed to the round (-onlineShim onState,
        /// tests only).</summary>
        private void ShimOnState(long now)
        {
            // Does nothing unless the shim has state-keyed rules.
            if (shim == null || shim.Spec.OnState.Count == 0) return;
            var flowState = rflow.State;
            // rounds goes up only after a round ends. In Hold the rule keys on the count so far;
            // in any other state it keys on the round about to run or running, so the first round
            // is key 1.
            var roundKey = flowState == FlowState.Hold ? rounds : rounds + 1;
            for (int i = 0; i < shim.Spec.OnState.Count; i++)
            {
                var rule = shim.Spec.OnState[i];
                // Each rule fires at most once: bit i of shimFired marks rule i. A rule needs both
                // the flow state's name and the round key to match.
                if ((shimFired & (1 << i)) != 0 || rule.Item3 != roundKey || rule.Item1 != flowState.ToString()) continue;
                shimFired |= 1 << i;
                shim.BlackoutNow(now, rule.Item2);
                UnityEngine.Debug.Log("[Online] FACT shim blackout on " + flowState + " of round " + roundKey + " for " + rule.Item2 + " ms (phase " + match.Phase + ", the other " + (match.OtherPresent ? "present" : "absent") + ")");
            }
        }
        /// <summary>
        /// One bit per state rule. It is never reset, so each rule fires once per session.
        /// </summary>
        private int shimFired;

        private void OnApplicationFocus(bool on)
        {
            // Logs only real changes, since Unity can report the same focus twice.
            if (on == focused) return;
            focused = on;
            if (started && !ending) UnityEngine.Debug.Log("[Online] focus " + (on ? "gained" : "lost") + " at " + (NowMs - startedMs) + " ms into the session (phase " + (match != null ? match.Phase.ToString() : "?") + ")");
        }

        private void OnApplicationPause(bool paused)
        {
            if (started && !ending) UnityEngine.Debug.Log("[Online] the application was " + (paused ? "paused" : "resumed") + " by the system at " + (NowMs - startedMs) + " ms into the session");
        }

        // ------------------------------------------------------------------ sending

        private void SendMine()
        {
            // Nothing is sent before the match reaches the Station phase.
            if (match.Phase < MatchPhase.Station) return;
            var stage = flow.Stage;
            var st = StationRoot.Instance;

            var now = NowS;
            var rider = run.rider;
            // Walking in the station sends OnFoot, a live round sends Riding, and anything else
            // sends Hidden at 2 per second.
            var mode = stage != null && stage.Walking ? SnapshotMode.OnFoot : roundOn ? SnapshotMode.Riding : SnapshotMode.Hidden;

            // A change of ride state sends a snapshot immediately.
            var force = mode == SnapshotMode.Riding && rider.State != lastState;
            if (mode == SnapshotMode.Riding) lastState = rider.State;
            var rate = mode == SnapshotMode.OnFoot ? OnFootRate : mode == SnapshotMode.Riding ? RidingRate : HiddenRate;
            if (now < nextSend && !force) return;
            // Keeps a steady beat but doesn't burst after a gap. Riding with nextSend at 10.000 s,
            // a send at 10.010 s sets 10.033 s; after a pause to 11.0 s it sets max(10.033,
            // 10.983) = 10.983, so only one catch-up send follows. A forced send leaves nextSend
            // as it was.
            if (now >= nextSend) nextSend = Mathf.Max(nextSend + 1f / rate, now - 0.5f / rate);

            if (mode == SnapshotMode.Riding)
            {
                // GhostRecorder fills the full riding pose from the rider and the rig.
                GhostRecorder.Read(rider.transform, rider.State, rider.Velocity, rig, mine, now, resetCount);
            }
            else
            {
                mine.time = now;
                mine.mode = mode;
                mine.resetCount = resetCount;
                if (mode == SnapshotMode.OnFoot)
                {
                    var w = stage.WalkerNow;
                    // The station floor's height, not the bound rider's.
                    var floorY = st != null ? st.FloorY : rider.transform.position.y;
                    // The walker's position is 2-D: x maps to x and its y maps to world z.
                    mine.rootPosition = new Vector3(w.Position.x, floorY, w.Position.y);
                    mine.heading = w.Yaw;
                    mine.velocity = new Vector3(w.Velocity.x, 0f, w.Velocity.y);
                }
            }

            var n = SnapshotCodec.Pack(mine, wire, 0);
            // Counts every packed snapshot, whether or not the match sends it.
            MineSeq++;
            // With the -onlineClock flag, the sender's AbsSeconds follows the snapshot, so the
            // receiver can log the arrival delay.
            if (ClockBytes) { Buffer.BlockCopy(BitConverter.GetBytes(AbsSeconds), 0, wire, n, 8); n += 8; }
            // Counted as sent only when the match accepts it.
            if (match.SendSnapshot((byte)mode, wire, 0, n)) { snapsOut++; snapBytesOut += n; }
        }

        // ------------------------------------------------------------------ receiving

        private float lastHeardS;

        /// <summary>Any received byte counts as the other being there.</summary>
        private void Heard(int peer, MatchChannel channel, byte[] data, int offset, int count)
        {
            // Any received bytes count as hearing from the other. Quiet measures silence from this
            // time.
            lastHeardS = NowS;
        }

        private void OnSnapshot(byte place, uint seq, byte mode, byte[] data, int offset, int count)
        {
            // The place comes from the match and indexes the eight slots directly.
            var rm = remotes[place];
            var got = rm.Got;
            var at = offset;
            // Drops a snapshot shorter than 8 bytes, one that fails to unpack, or one that unpacks
            // past its own length.
            if (count < 8 || !SnapshotCodec.Unpack(data, ref at, got) || at - offset > count)
            {
                snapsBad++;
                return;
            }
            // The trailing clock is read only when at least 8 bytes follow the snapshot. Delays
            // outside 0..5000 ms are left out, and the list stops at 100000 entries.
            if (ClockBytes && offset + count - at >= 8)
            {
                var sentAt = BitConverter.ToDouble(data, at);
                var delayMs = (AbsSeconds - sentAt) * 1000.0;
                if (delayMs >= 0.0 && delayMs < 5000.0 && delays.Count < 100000) delays.Add((float)delayMs);
            }
            snapsIn++;
            snapBytesIn = count;
            lastHeardS = NowS;
            // The sequence range is measured only for the primary rider. The first snapshot after
            // a reset starts a new range.
            if (place == PrimaryPlace)
            {
                if (!anySeq)
                {
                    anySeq = true;
                    firstSeq = seq;
                    lastSeq = seq;
                    seqsIn = 0;
                }
                if (seq > lastSeq) lastSeq = seq;
                if (seq < firstSeq) firstSeq = seq;
                seqsIn++;
            }
            // Buffered with this machine's arrival time, which the buffer's play time works from.
            rm.Buffer.Add(got, NowS);
        }

        // -------------------------------------------------- drawing the others

        private void ShowOther()
        {
            // Every place but this machine's own is drawn or hidden each frame.
            for (byte p = 0; p < 8; p++)
            {
                if (p != match.MyPlace) ShowRemote(remotes[p]);
            }
        }

        private void ShowRemote(OnlineSession.Remote rm)
        {
            var view = rm.View;
            var buf = rm.Buffer;
            var shown = rm.Shown;
            // A copy is hidden while its place is empty or nothing has been buffered.
            if (!match.PlayerPresent(rm.Place) || buf.Count == 0)
            {
                view?.Hide();
                return;
            }
            // Built on first need. After a failed build View stays null, so the next frame tries
            // again and this frame returns.
            if (view == null)
            {
                BuildView(rm);
                view = rm.View;
            }
            if (view == null) return;
            // Dressing is checked only in the Station phase, the one place where gear can change.
            if (match.Phase == MatchPhase.Station) Dress(rm);

            var now = NowS;
            // The buffer picks a play time behind its newest snapshot, and Sample writes the pose
            // for that time into Shown.
            var t = buf.PlayTime(now);
            var sampled = buf.Sample(t, shown);
            // A change in the buffer's reset count snaps the copy to its new pose, and the
            // previous time is forgotten, so dt is 0.
            if (buf.Resets != rm.SeenResets)
            {
                rm.SeenResets = buf.Resets;
                view.Snap();
                rm.LastShownT = float.NaN;
            }
            var walking = flow.Stage != null && flow.Stage.Walking;
            // Adds up, across all copies, the time drawn past or at the newest snapshot.
            if (sampled == SnapshotBuffer.Sampled.Extrapolated || sampled == SnapshotBuffer.Sampled.Held || sampled == SnapshotBuffer.Sampled.Stale)
            {
                pastNewestS += Time.unscaledDeltaTime;
            }
            if (roundOn && released && shown.mode == SnapshotMode.Riding)
            {
                if (sampled == SnapshotBuffer.Sampled.Interpolated) shownInterp++;
                else if (sampled == SnapshotBuffer.Sampled.Extrapolated) shownExtrap++;
                else if (sampled == SnapshotBuffer.Sampled.Held) shownHeld++;
                else if (sampled == SnapshotBuffer.Sampled.Stale) shownStale++;
            }
            // An on-foot copy shows only while this machine walks the station. Any other mode
            // shows only off foot, and only during a round or from the countdown on.
            var visible = sampled != SnapshotBuffer.Sampled.Stale && sampled != SnapshotBuffer.Sampled.None && shown.mode != SnapshotMode.None
                && (shown.mode == SnapshotMode.OnFoot ? walking : !walking && (roundOn || match.Phase >= MatchPhase.Countdown));
            var held = sampled == SnapshotBuffer.Sampled.Held || sampled == SnapshotBuffer.Sampled.Stale;
            // Logs only the edges: becoming held or stale, moving again, and a held copy turning
            // stale.
            if (held != rm.HeldSaid)
            {
                rm.HeldSaid = held;
                UnityEngine.Debug.Log("[Online] FACT the friend's copy " + (held ? sampled == SnapshotBuffer.Sampled.Stale ? "hidden (nothing new for over " + 2f.ToString("0.0", CultureInfo.InvariantCulture) + " s)" : "held still at its newest snapshot" : "moving again from his newest snapshots") + " at z " + shown.rootPosition.z.ToString("0.0", CultureInfo.InvariantCulture) + " (phase " + match.Phase + ")");
            }
            else if (held && sampled == SnapshotBuffer.Sampled.Stale && !rm.HiddenSaid)
            {
                rm.HiddenSaid = true;
                UnityEngine.Debug.Log("[Online] FACT the friend's copy hidden (nothing new for over " + 2f.ToString("0.0", CultureInfo.InvariantCulture) + " s) at z " + shown.rootPosition.z.ToString("0.0", CultureInfo.InvariantCulture));
            }
            if (!held) rm.HiddenSaid = false;
            if (!visible)
            {
                view.Hide();
                rm.LastShownT = float.NaN;
                return;
            }
            view.Show();
            // Play-time steps are kept within 0..0.1 s. Example: from 12.37 to 12.40 gives 0.03, a
            // jump of 0.5 gives 0.1, and going backwards gives 0.
            var dt = float.IsNaN(rm.LastShownT) ? 0f : Mathf.Clamp(t - rm.LastShownT, 0f, 0.1f);
            rm.LastShownT = t;
            if (shown.mode == SnapshotMode.OnFoot)
            {
                var st = StationRoot.Instance;
                // Placed on the station floor when there is one, otherwise at the height the
                // snapshot gives.
                view.ApplyOnFoot(shown, st != null ? st.FloorY : shown.rootPosition.y, dt);
                if (now >= nextFactWalk && st != null)
                {
                    nextFactWalk = now + 1f;
                    var pos = view.transform.position;
                    // Counts as on the platform within 5 cm of its edges and of the floor height.
                    var onPlatform = pos.x >= st.floorMin.x - 0.05f && pos.x <= st.floorMax.x + 0.05f && pos.z >= st.floorMin.y - 0.05f && pos.z <= st.floorMax.y + 0.05f && Mathf.Abs(pos.y - st.FloorY) < 0.05f;
                    var walker = flow.Stage.WalkerNow;
                    UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                        "[Online] FACT remote on foot at ({0:F2}, {1:F2}, {2:F2}) heading {3:0} speed {4:0.00} on the platform {5}; my walker at ({6:F2}, {7:F2}); apart {8:F2} m",
                        pos.x, pos.y, pos.z, shown.heading, new Vector2(shown.velocity.x, shown.velocity.z).magnitude, onPlatform ? "yes" : "no", walker.Position.x, walker.Position.y, Vector2.Distance(new Vector2(pos.x, pos.z), flow.Stage.WalkerNow.Position)));
                    SeenFact(view, st);
                }
            }
            else
            {
                // The velocity comes from the buffer at the play time, and acceleration is its
                // change over dt. The first frame after a snap, with dt 0, has no acceleration.
                var vel = buf.VelocityAt(t);
                var acc = dt > 0f ? (vel - rm.LastVel) / dt : Vector3.zero;
                rm.LastVel = vel;
                view.ApplyRiding(shown, vel, acc, dt);
                if (now >= nextFactRide)
                {
                    nextFactRide = now + 1f;
                    UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                        "[Online] FACT remote riding at ({0:F2}, {1:F2}, {2:F2}) state {3} speed {4:0.0}; mine at z {5:F1}",
                        shown.rootPosition.x, shown.rootPosition.y, shown.rootPosition.z, (RideState)shown.rideState, shown.speed, run.rider.transform.position.z));
                }
            }
        }

        private void BuildView(OnlineSession.Remote rm)
        {
            try
            {
                var sw = new Stopwatch();
                sw.Start();
                // The copy is built from this machine's own rig and rest pose. The primary rider's
                // copy is named "Friend" and the others "Friend" plus their place.
                rm.View = RemoteRiderView.Build(rig, OnlineBoot.Rest ?? new RigRest(rig.transform), null, "Friend" + (rm.Place == PrimaryPlace ? "" : " " + rm.Place));
                // A null key forces Dress to dress the new copy.
                rm.DressedIn = null;
                Dress(rm);
                UnityEngine.Debug.Log("[Online] the friend's copy made in " + sw.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Online] the friend's copy was not made: " + e.Message);
                rm.View = null;
            }
        }

        private void Dress(OnlineSession.Remote rm)
        {
            // Nothing to dress for an empty place or a copy not built yet.
            if (rm.View == null || !match.PlayerPresent(rm.Place)) return;
            var gear = GearOnly(match.PlayerItems(rm.Place));
            // Dressing happens only when the gear string changes.
            if (gear == rm.DressedIn) return;
            rm.DressedIn = gear;
            rm.View.Dress(gear);
            UnityEngine.Debug.Log("[Online] the friend's copy dressed in " + gear);
        }

        // ------------------------------------------------------------ match events

        private void OnPhase(MatchPhase p)
        {
            UnityEngine.Debug.Log("[Online] phase " + p + " (" + (hosting ? "host" : "guest") + ")");
            // Remembers the phase it came from, because a return to the station means different
            // things after Results and after an ended round.
            var before = prevPhase;
            prevPhase = p;
            if (p == MatchPhase.Station)
            {
                // Back to the station after Results with the round still on: the round is counted
                // and the table stays up. The round itself ends through the flow later.
                if (roundOn && before == MatchPhase.Results)
                {
                    rounds++;
                    UnityEngine.Debug.Log("[Online] FACT round " + rounds + " over; the table's choice " + rflow.Choice);
                    LogCounts();
                    return;
                }
                // Back to the station while a round is live from any other phase: the round ends,
                // is counted and this rider goes down.
                if (roundOn)
                {
                    EndRound();
                    rounds++;
                    GoDown("back after the round");
                    UnityEngine.Debug.Log("[Online] FACT back in the station after round " + rounds + "; readiness me " + match.MyReady + " other " + match.OtherReady);
                    LogCounts();
                    return;
                }
                // A host, or a guest already in the station, needs nothing more. A guest arriving
                // takes the host's station, the layout's arrival offset (or 1.5 m to the side) and
                // goes down.
                if (hosting || (flow.Stage != null && flow.Stage.InStation)) return;
                TakeHostStation("joined");
                Message = "";
                MenuStage.ArriveOffset = StationRoot.Instance != null && StationRoot.Instance.layout != null ? StationRoot.Instance.layout.guestArrive : new Vector2(1.5f, 0f);
                GoDown("joined");
                return;
            }
            // The countdown is where a round begins on both ends.
            if (p == MatchPhase.Countdown) StartRound();
        }

        /// <summary>Last things logged once, for the record.</summary>
        private bool otherLogged, loggedOtherReady, loggedMyReady;
        /// <summary>
        /// Set by a host's PeerLost handler. The next "other gone" line reads it for its wording
        /// and clears it; OnAborted also reads it.
        /// </summary>
        private bool guestLostSilently;

        private void OnOther()
        {
            // Clears slots whose player has left but still hold snapshots or a shown copy.
            for (byte p = 0; p < 8; p++)
            {
                if (p == match.MyPlace || match.PlayerPresent(p)) continue;
                if (remotes[p].Buffer.Count > 0 || (remotes[p].View != null && remotes[p].View.Shown)) remotes[p].Clear();
            }
            if (match.OtherPresent && !otherLogged)
            {
                otherLogged = true;
                // Hearing starts fresh when the other arrives, so Quiet doesn't count silence from
                // before.
                lastHeardS = NowS;
                UnityEngine.Debug.Log("[Online] FACT other joined: name \"" + match.OtherName + "\" rider " + match.OtherRiderId + " wearing " + GearOnly(match.OtherItems) + " (I am the " + (match.IsHost ? "host" : "guest") + ", \"" + match.MyName + "\")");
                if (hosting) Message = "";
            }
            else if (!match.OtherPresent && otherLogged)
            {
                otherLogged = false;
                // The leaving rider's sequence range and received count go into the totals, so the
                // summary covers every rider.
                if (anySeq)
                {
                    seqRangeDone += (long)lastSeq - (long)firstSeq + 1;
                    seqsInDone += seqsIn;
                    anySeq = false;
                }
                ClearRemotes();
                // A host says whether the friend left or the connection was lost. A guest's words
                // come from the disconnect instead.
                Message = hosting ? guestLostSilently ? "THE CONNECTION WAS LOST: WAITING FOR A FRIEND" : "YOUR FRIEND LEFT: WAITING FOR A FRIEND" : "";
                rflow.GoneWords = guestLostSilently ? ConnectionLost : "YOUR FRIEND LEFT";
                UnityEngine.Debug.Log("[Online] FACT other gone (" + (match.IsHost ? "host alone in the " + match.Phase : "guest") + (guestLostSilently ? ", no goodbye: the connection was lost" : "") + ") at " + (NowMs - startedMs) + " ms; the words \"" + Message + "\"");
                guestLostSilently = false;
            }
            // Readiness is logged only when either side changes it.
            if (match.OtherPresent)
            {
                if (match.OtherReady != loggedOtherReady || match.MyReady != loggedMyReady)
                {
                    loggedOtherReady = match.OtherReady;
                    loggedMyReady = match.MyReady;
                    UnityEngine.Debug.Log("[Online] FACT ready: me " + loggedMyReady + ", \"" + match.OtherName + "\" " + loggedOtherReady);
                }
            }
        }

        private void OnResults(ResultsTable t)
        {
            // Kept for the tour check "table" until StartRound clears it.
            Table = t;
            UnityEngine.Debug.Log("[Online] FACT table " + TableLine(t));
            UnityEngine.Debug.Log("[Online] FACT table up at this Mac's clock " + Clock + " s");
        }

        public string TableLine(ResultsTable t)
        {
            var sb = new StringBuilder();
            // A winner of 255 means no winner.
            sb.Append("round ").Append(t.Round).Append(" mode ").Append(MatchModes.Name(t.Mode)).Append(" outcome ").Append(t.Outcome).Append(" winner ").Append(t.Winner == 255 ? "none" : NameOf(t.Winner));
            foreach (var e in t.Entries)
            {
                sb.Append(" | ").Append(NameOf(e.Place)).Append(e.Finished ? " finished" : " dnf").Append(e.Clean ? " clean" : "").Append(e.NoResult ? " noresult" : "").Append(" score ").Append(e.Score).Append(" ms ").Append(e.ElapsedMs);
            }
            return sb.ToString();
        }

        public string NameOf(byte place)
        {
            if (match == null) return "?";
            // This machine's name for its own place. A place no longer present falls back to the
            // other's name while one other is present, and to "FRIEND" otherwise.
            if (place == match.MyPlace) return match.MyName;
            if (!match.PlayerPresent(place)) return match.OtherPresent ? match.OtherName : "FRIEND";
            return match.PlayerName(place);
        }

        private void OnCancelled(CancelReason why)
        {
            UnityEngine.Debug.Log("[Online] the round was cancelled: " + why);
            Message = "THE START WAS CANCELLED (NO ANSWER): READY AGAIN";
            // Only a live round goes back down; the words tell the player to ready again.
            if (roundOn)
            {
                EndRound();
                GoDown("cancelled");
            }
        }

        private void OnAborted()
        {
            UnityEngine.Debug.Log("[Online] FACT round aborted: the guest left in the round; no winner; back in the station alone");
            // Only a host receives this. The words depend on whether the guest's connection
            // dropped without a goodbye.
            Message = guestLostSilently ? "THE CONNECTION WAS LOST: NO WINNER" : "YOUR FRIEND LEFT: NO WINNER";
            if (roundOn)
            {
                EndRound();
                GoDown("aborted");
            }
        }

        private void OnDisconnected(DisconnectReason why)
        {
            string words;
            switch (why)
            {
                case DisconnectReason.HostLeft: words = "THE HOST LEFT"; break;
                // Leaving on purpose ends with empty words.
                case DisconnectReason.Left: words = ""; break;
                case DisconnectReason.Rejected: words = RejectWords(match.RejectReason, match.RejectPart); break;
                case DisconnectReason.JoinTimeout: words = "NOBODY ANSWERED"; break;
                case DisconnectReason.Removed: words = "THE HOST REMOVED YOU"; break;
                case DisconnectReason.PeerMalformed: words = "THE CONNECTION BROKE"; break;
                default: words = why.ToString().ToUpperInvariant(); break;
            }
            // The old room's match ending during a re-host is expected, so the session doesn't
            // end.
            if (rehosting)
            {
                UnityEngine.Debug.Log("[Online] the old room's match ended (" + why + ") for the re-host");
                return;
            }
            UnityEngine.Debug.Log("[Online] FACT disconnected: " + why + (why == DisconnectReason.Rejected ? " (" + match.RejectReason + ", " + match.RejectPart + ")" : "") + " -> \"" + words + "\"");
            // Only the first reason is kept, and Update ends the session with it.
            if (pendingEnd == null) pendingEnd = words;
        }

        private void OnFailed(DirectReason why, string detail)
        {
            UnityEngine.Debug.Log("[Online] the connection failed: " + why + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
            // The direct transport's failure ends the session in the next Update.
            if (pendingEnd == null) pendingEnd = FailWords(why);
        }

        private void OnRelayFailed(RelayReason why, string detail)
        {
            var said = string.IsNullOrEmpty(detail) ? "" : detail.Replace("Exception", " error");
            UnityEngine.Debug.Log("[Online] the relay failed: " + why + " in state " + (relay != null ? relay.State.ToString() : "?") + (said.Length == 0 ? "" : " (the service said: " + said + ")") + " at " + (NowMs - startedMs) + " ms");
            // A host that already handed out a code asks for a new room, up to MaxRehosts.
            // Example: after five re-hosts, the sixth failure ends the session with the reason's
            // words.
            if (hosting && codeSaid && rehosts < MaxRehosts && pendingEnd == null)
            {
                rehostWanted = why;
                return;
            }
            // A guest that had joined is told the connection was lost rather than the technical
            // reason.
            if (!hosting && joinSaid)
            {
                if (pendingEnd == null) pendingEnd = ConnectionLost;
                return;
            }
            if (pendingEnd == null) pendingEnd = RelayFailWords(why, hosting);
        }

        public static string RelayFailWords(RelayReason r, bool host)
        {
            switch (r)
            {
                case RelayReason.Offline: return "NO INTERNET: THE ONLINE SERVICE CANNOT BE REACHED";
                case RelayReason.SignInFailed: return "SIGN-IN TO THE ONLINE SERVICE FAILED: TRY AGAIN";
                case RelayReason.Refused: return "THE ONLINE SERVICE REFUSED: TRY LATER";
                case RelayReason.CodeUnknown: return "NO SUCH CODE, OR THE CODE HAS EXPIRED: ASK FOR A NEW ONE";
                case RelayReason.AllocationFull: return "FULL, OR NOBODY THERE: ASK FOR A NEW CODE";
                case RelayReason.BadCode: return "THAT IS NOT A CODE: SIX TO TWELVE LETTERS AND DIGITS";
                // A time-out means the service for a host but the other player for a guest.
                case RelayReason.TimedOut: return host ? "THE ONLINE SERVICE DID NOT ANSWER: TRY AGAIN" : "NOBODY ANSWERED";
                case RelayReason.RelayClosed: return "THE ONLINE SERVICE CLOSED THE ROOM";
                case RelayReason.Left: return ConnectionLost;
                case RelayReason.Overflow: return "THE CONNECTION FELL TOO FAR BEHIND";
                default: return "THE CONNECTION FAILED";
            }
        }

        public static string RejectWords(RejectReason r, CompatPart part)
        {
            switch (r)
            {
                case RejectReason.Full: return "FULL: TWO ARE ALREADY PLAYING";
                case RejectReason.InRound: return "IN A RUN: TRY WHEN THEY ARE BACK DOWNSTAIRS";
                // Incompatibility is explained by the part of the record that differed.
                case RejectReason.Incompatible:
                    switch (part)
                    {
                        case CompatPart.Build: return "A DIFFERENT BUILD OF THE GAME";
                        case CompatPart.Rules: return "DIFFERENT RULES: TUNING WAS CHANGED IN THE PANEL";
                        case CompatPart.Course: return "A DIFFERENT COURSE";
                        case CompatPart.RigSchema: return "A DIFFERENT RIDER";
                        case CompatPart.Catalogue: return "A DIFFERENT GEAR LIST";
                        default: return "A DIFFERENT VERSION OF THE GAME";
                    }
                default: return "TURNED AWAY";
            }
        }

        public static string FailWords(DirectReason r)
        {
            switch (r)
            {
                case DirectReason.ConnectRefused: return "NOBODY THERE";
                case DirectReason.HelloTimedOut:
                case DirectReason.ConnectTimedOut: return "NOBODY ANSWERED";
                case DirectReason.BadAddress: return "THAT IS NOT AN ADDRESS";
                case DirectReason.NameNotFound: return "NO SUCH NAME";
                case DirectReason.BindFailed: return "THE PORT IS TAKEN";
                // A refused direct join reads the same as a full room.
                case DirectReason.Refused: return "FULL: TWO ARE ALREADY PLAYING";
                case DirectReason.Left:
                case DirectReason.Lost:
                case DirectReason.TimedOut: return ConnectionLost;
                default: return "THE CONNECTION FAILED (" + r.ToString().ToUpperInvariant() + ")";
            }
        }

        // ------------------------------------------------------------ the round

        private void GoDown(string why)
        {
            // Without a station there is nowhere to go down to.
            if (flow == null || !flow.StationWanted) return;
            // Going down moves this rider, so the snapshots carry a new reset count.
            resetCount++;
            flow.GoDownstairs();
            UnityEngine.Debug.Log("[Online] down to the station (" + why + ")");
        }

        private void StartRound()
        {
            // A countdown that arrives while a round is live ends that round first, and the new
            // one starts from the street.
            if (roundOn)
            {
                EndRound();
                UnityEngine.Debug.Log("[Online] FACT run it back: round " + match.Round + " from the street, not the station");
            }
            // The camera starts on the first other rider, or place 0 when there is none.
            watchPlace = (byte)Mathf.Max(0, match.FirstOtherPlace);
            roundOn = true;
            released = false;
            finished = false;
            abandoned = false;
            acked = false;
            fell = false;
            Table = null;
            dropAt = 0f;
            laps = 0;
            seshOverSaid = false;
            boardSaid = "";
            ResultReported = false;
            ReportedElapsedMs = 0;
            ReportedRoundId = "";
            Message = "";
            // Solo controls stay off for the whole round, and EndRound turns them back on.
            RunManager.SoloControlsOff = true;
            GhostRunner.Stop();
            run.SetSpawn("main");
            var spawn = run.spawn;
            // The spawn's right, flattened onto the ground, so a sloped spawn still spreads the
            // lanes level.
            var right = Vector3.Cross(Vector3.up, Vector3.ProjectOnPlane(spawn.forward, Vector3.up).normalized);
            var mySpot = StartSpot(spawn, right, match.MyPlace);
            run.StartOffset = mySpot;
            // With no other rider present, the pair offset is the spot mirrored across the spawn:
            // with mySpot at +1.1 m right it is −2.2 m, which is the other lane.
            MenuStage.PairWith = match.OtherPresent ? StartSpot(spawn, right, (byte)match.FirstOtherPlace) - mySpot : -2f * mySpot;
            startPoint.SetPositionAndRotation(spawn.position + mySpot, spawn.rotation);
            // Placing the rider at the start is a jump, so the reset count goes up before
            // OnlineToStart.
            resetCount++;
            Message = "";
            flow.OnlineToStart(startPoint);
            UnityEngine.Debug.Log("[Online] round " + match.Round + ": the countdown; held at the start " + (match.MyPlace == 0 ? "left" : "right") + " of the line, " + match.CountdownRemainingMs + " ms to go; this Mac's clock " + Clock + " s");
        }

        /// <summary>Sideways offset of a place on the start line: two riders
        /// either side, more spread over four lanes and two rows.</summary>
        private float LaneOf(byte place)
        {
            // Two or fewer: place 0 is on the left at −1.1 m and any other place on the right.
            if (match.PlayerCount <= 2) return place != 0 ? Lateral : -Lateral;
            int lane = place % StartRowRiders;
            // Four lanes from −1.1 to +1.1 m at about 0.73 m apart. The second row moves a third
            // of Lateral to the right: place 5 is lane 1, −0.37 + 0.37 = 0 m.
            float x = Lateral * (-1f + 2f * lane / 3f);
            if (place >= StartRowRiders) x += Lateral / 3f;
            return x;
        }

        private Vector3 StartSpot(Transform sp, Vector3 right, byte place)
        {
            var side = right * LaneOf(place);
            // The front row, or any start with four or fewer riders, stays level with the spawn.
            if (place < StartRowRiders || match.PlayerCount <= StartRowRiders) return side;
            var forward = Vector3.ProjectOnPlane(sp.forward, Vector3.up).normalized;
            var spot = side - forward * StartRowBack;
            RaycastHit back;
            // Rays cast down from 4 m above the back spot and the front spot, up to 12 m long,
            // using layer mask 512 and ignoring triggers.
            if (Physics.Raycast(sp.position + spot + Vector3.up * 4f, Vector3.down, out back, 12f, 512, QueryTriggerInteraction.Ignore))
            {
                RaycastHit front;
                var lift = Physics.Raycast(sp.position + side + Vector3.up * 4f, Vector3.down, out front, 12f, 512, QueryTriggerInteraction.Ignore) ? sp.position.y - front.point.y : 0f;
                // The back spot's height becomes the ground's height difference, back minus front:
                // front ground at 10.0 and back at 10.3 gives +0.3. If the front ray misses, the
                // back ground is measured from the spawn height; if the back ray misses, the
                // height stays 0.
                spot.y = back.point.y + lift - sp.position.y;
            }
            return spot;
        }

        private void Release()
        {
            released = true;
            // The pair offset is only used at the start line, so it is cleared on release.
            MenuStage.PairWith = Vector3.zero;
            // Both ends time the run from the host's clock, so elapsed times compare across
            // machines.
            releaseHostMs = match.HostNowMs;
            resetCount++;
            flow.OnlineRelease();
            if (bot != null) bot.Attach(run.rider);
            // The first preview goes out on the next Update.
            nextPreview = NowS;
            releasedAtS = NowS;
            releases++;
            laps++;
            fallDueAt = -1f;
            float fallAfter;
            // Entry releases-1 of -onlineFallAt gives seconds after this release. With "3,,5", the
            // first run falls after 3 s, the second entry is empty and doesn't parse so no fall,
            // and the third falls after 5 s.
            if (fallAt != null && releases - 1 < fallAt.Length && float.TryParse(fallAt[releases - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out fallAfter) && fallAfter >= 0f)
            {
                fallDueAt = NowS + fallAfter;
            }
            UnityEngine.Debug.Log("[Online] FACT release round " + match.Round + " at host clock " + releaseHostMs + " ms, this Mac's clock " + AbsSeconds.ToString("0.0000", CultureInfo.InvariantCulture) + " s (" + (match.IsHost ? "host" : "guest, clock offset " + match.ClockOffsetMs + " ms") + "; frame " + (Time.unscaledDeltaTime * 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " ms)" + (match.IsSesh ? "; sesh run " + laps + (match.JoinedLate ? ", joined late" : "") : ""));
        }

        private void OnRunFinished()
        {
            // Only a live, released run that has not already ended records a finish.
            if (!roundOn || !released || finished || abandoned || fell) return;
            int elapsed = (int)Mathf.Clamp(match.HostNowMs - releaseHostMs, 0f, 600000f);
            bool clean = !run.BailedThisRun;
            int score = run.FinalScore;
            int asScore, asMs;
            // A test override replaces the score and time and reports the run as clean.
            if (ReportAs(out asScore, out asMs))
            {
                UnityEngine.Debug.Log("[Online] my result reported as score " + asScore + " in " + asMs + " ms (-onlineReportAs, tests only; the ride's was " + score + " in " + elapsed + " ms)");
                score = asScore;
                elapsed = asMs;
                clean = true;
            }
            // The flow decides whether the finish counts. When it refuses, nothing is marked
            // finished.
            if (!rflow.LineCrossed(clean, score, elapsed)) return;
            finished = true;
            ReportedElapsedMs = elapsed;
            ReportedRoundId = match.Round.ToString();
            ResultReported = true;
            if (bot != null) bot.Detach(run.rider);
            UnityEngine.Debug.Log("[Online] FACT my result: finished " + (clean ? "clean" : "with a bail") + " score " + score + " in " + elapsed + " ms (round " + match.Round + (match.IsSesh ? ", sesh run " + laps : "") + ") at this Mac's clock " + Clock + " s");
        }

        /// <summary>-onlineReportAs score:ms, the result the tests want reported.</summary>
        private static bool ReportAs(out int score, out int ms)
        {
            // "1200:45000" gives score 1200 in 45000 ms. The score must be 0 or more and the time
            // must be within 1..600000 ms.
            score = ms = 0;
            var a = Arg(Environment.GetCommandLineArgs(), "-onlineReportAs");
            if (a == null) return false;
            var parts = a.Split(':');
            return parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out score)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ms)
                && score >= 0 && ms > 0 && ms <= 600000;
        }

        private void OnDropIn()
        {
            // A drop-in is the next sesh run inside the same round.
            if (!roundOn) return;
            var rider = run.rider;
            if (rider != null)
            {
                if (bot != null) bot.Detach(rider);
                // Removes only the braking override that OnGaveUp set, and leaves anyone else's
                // input in place.
                if (rider.InputOverride == (Func<RideInputFrame>)Stop) rider.InputOverride = null;
            }
            released = false;
            finished = false;
            abandoned = false;
            fell = false;
            fallDueAt = -1f;
            Message = "";
            resetCount++;
            flow.OnlineToStart(startPoint);
            // Release follows DropHoldS later, once the match allows riding.
            dropAt = NowS + DropHoldS;
            UnityEngine.Debug.Log("[Online] FACT drop in: run " + (laps + 1) + " of the sesh, " + match.SeshLeftMs + " ms on the clock (round " + match.Round + ")");
        }

        private void OnSeshDone()
        {
            int best, bestMs;
            // Logs this machine's best run of the sesh and its run count.
            match.BestOf(match.MyPlace, out best, out bestMs);
            int again, againMs;
            UnityEngine.Debug.Log("[Online] FACT sesh done: my best " + (match.BestOf(match.MyPlace, out again, out againMs) ? best + " in " + bestMs + " ms" : "none") + " over " + match.LapsOf(match.MyPlace) + " runs (round " + match.Round + ")");
        }

        private void SeshFacts()
        {
            // Only during a live sesh round.
            if (!roundOn || !match.IsSesh) return;
            if (!seshOverSaid && match.SeshOver)
            {
                seshOverSaid = true;
                // When the sesh clock runs out, a run already under way continues to its end.
                UnityEngine.Debug.Log("[Online] FACT sesh clock over at host clock " + match.HostNowMs + " ms; my run " + (released && rflow.Mine == MyEnd.None && !match.MyResultGiven ? "on: it goes on to its end" : "not on") + "; this Mac's clock " + Clock + " s");
            }
            var sb = new StringBuilder();
            for (byte p = 0; p < 8; p++)
            {
                // Lists this machine and every present rider, then logs the board only when it
                // changed.
                if (p != match.MyPlace && !match.PlayerPresent(p)) continue;
                if (sb.Length > 0) sb.Append(" | ");
                int best, bestMs;
                sb.Append(NameOf(p)).Append(" runs ").Append(match.LapsOf(p)).Append(" best ").Append(match.BestOf(p, out best, out bestMs) ? best + " in " + bestMs + " ms" : "-");
            }
            var board = sb.ToString();
            if (board == boardSaid) return;
            boardSaid = board;
            UnityEngine.Debug.Log("[Online] FACT sesh board: " + board + " (" + match.SeshLeftMs + " ms left)");
        }

        private void OnReported(MyEnd how, int score, int ms)
        {
            // A run given up in a sesh is logged as a restart, not a result.
            if (how == MyEnd.GaveUp && match.IsSesh)
            {
                UnityEngine.Debug.Log("[Online] FACT my result: restarted (not finished) score " + score + " in " + ms + " ms (round " + match.Round + ", sesh run " + laps + ") at this Mac's clock " + Clock + " s");
            }
            if (how != MyEnd.Fell) return;
            // A fall ends this run's result: OnRunFinished then ignores the finish line.
            fell = true;
            if (bot != null && run.rider != null) bot.Detach(run.rider);
            UnityEngine.Debug.Log("[Online] FACT my result: fell (not finished) score " + score + " in " + ms + " ms (round " + match.Round + (match.IsSesh ? ", sesh run " + laps : "") + ") at this Mac's clock " + Clock + " s");
        }

        /// <summary>The test's rider falls at the time -onlineFallAt gave for this release.</summary>
        private void FallIfDue()
        {
            // One-shot: the due time is cleared before any further check, so the fall is tried
            // once per release.
            if (fallDueAt < 0f || !roundOn || !released || NowS < fallDueAt) return;
            fallDueAt = -1f;
            var rider = run.rider;
            // No fall for a missing rider, one already down, or a run already finished or
            // abandoned.
            if (rider == null || rider.State == RideState.Bailed || finished || abandoned) return;
            if (bot != null) bot.Detach(rider);
            rider.Bail(BailReason.Crash);
            UnityEngine.Debug.Log("[Online] the test's rider falls (-onlineFallAt) " + (NowS - releasedAtS).ToString("0.00", CultureInfo.InvariantCulture) + " s after the release, at z " + rider.transform.position.z.ToString("0.0", CultureInfo.InvariantCulture) + "; this Mac's clock " + Clock + " s");
        }

        public void Abandon()
        {
            // Goes through the flow as if the leave key were held, so the result arrives through
            // the flow's events when the flow takes the press.
            if (!roundOn || finished || abandoned || fell) return;
            rflow.Press(FlowKey.HoldLeave, NowMs);
        }

        private void OnGaveUp()
        {
            abandoned = true;
            if (run.rider != null)
            {
                if (bot != null) bot.Detach(run.rider);
                // Holds full brake until EndRound or a drop-in removes the override.
                run.rider.InputOverride = Stop;
            }
            UnityEngine.Debug.Log("[Online] FACT my result: abandoned (not finished), round " + match.Round);
        }

        private void OnFlowDown()
        {
            if (roundOn) EndRound();
            // The flow's notice replaces the panel words, unless they report a lost connection.
            if (rflow.Notice.Length > 0 && !Message.StartsWith(ConnectionLost, System.StringComparison.Ordinal)) Message = rflow.Notice;
            GoDown("back after the round");
            UnityEngine.Debug.Log("[Online] FACT back in the station after round " + rounds + "; readiness me " + match.MyReady + " other " + match.OtherReady + (rflow.Notice.Length > 0 ? "; said " + rflow.Notice : ""));
        }

        private static RideInputFrame Stop()
        {
            // Full brake and nothing else, as used by OnGaveUp.
            return new RideInputFrame { brake = 1f };
        }

        private void EndRound()
        {
            // finished, abandoned and fell are left as they were, for the tour checks; StartRound
            // clears them.
            roundOn = false;
            released = false;
            RunManager.SoloControlsOff = false;
            MenuStage.PairWith = Vector3.zero;
            if (run.Menu != null) run.Menu.OnlyResume = false;
            run.StartOffset = Vector3.zero;
            if (run.rider != null)
            {
                if (bot != null) bot.Detach(run.rider);
                // Removes only the braking override from OnGaveUp.
                if (run.rider.InputOverride == (Func<RideInputFrame>)Stop) run.rider.InputOverride = null;
            }
            // Ending the round moves this rider back, so the reset count goes up, and the copies
            // are cleared for the next round.
            resetCount++;
            ClearRemotes();
            LogDelay();
        }

        // ------------------------------------------------------------ the record

        private void LogCounts()
        {
            // With the clock flag on, a full collection runs before the heap is measured.
            var heap = GC.GetTotalMemory(ClockBytes);
            var playClock = Primary.Buffer.Clock;
            UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] FACT counts after round {0}: copies {1}, buffer {2}, stored rounds {3}, handlers {4}, shim in flight {5}, relay links {6}, relay queued {7}, heap {8} KB{9}; play clock snaps {10} (start {11}, after a pause {12}, error {13}), |error| worst {14:F1} ms",
                rounds, RemoteRiderView.All.Count, Primary.Buffer.Count, match.StoredRounds, match.HandlerCount, shim != null ? shim.InFlight : 0, RelayTransport.OpenLinks, relay != null ? relay.Stats.ReliableQueued : 0L, heap / 1024, ClockBytes ? " (collected)" : "",
                playClock.Snaps, playClock.SnapsStart, playClock.SnapsGap, playClock.SnapsError, playClock.ErrorWorst * 1000f));
        }

        private void LogTraffic()
        {
            // Nothing is logged before a transport exists. A relay session has its own line.
            if (transport == null) return;
            if (relay != null)
            {
                LogRelayTraffic();
                return;
            }
            var stats = direct.Stats;
            var span = NowS - trafficSince;
            // Logs only when a place was named and more than a second has passed. Example: 45000
            // bytes over 30 s is 1500 B/s. The baselines move on either way.
            if (trafficPlace.Length > 0 && span > 1f)
            {
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Online] FACT traffic {0}: sent {1:0} B/s, received {2:0} B/s over {3:0.0} s (tcp {4:0}/{5:0}, udp {6:0}/{7:0} B/s out/in; snapshots out {8}, in {9}, bad {10})",
                    trafficPlace, (stats.TcpBytesSent - tcpOut0 + stats.UdpBytesSent - udpOut0) / span, (stats.TcpBytesReceived - tcpIn0 + stats.UdpBytesReceived - udpIn0) / span, span,
                    (stats.TcpBytesSent - tcpOut0) / span, (stats.TcpBytesReceived - tcpIn0) / span, (stats.UdpBytesSent - udpOut0) / span, (stats.UdpBytesReceived - udpIn0) / span,
                    snapsOut, snapsIn, snapsBad));
            }
            tcpOut0 = stats.TcpBytesSent;
            tcpIn0 = stats.TcpBytesReceived;
            udpOut0 = stats.UdpBytesSent;
            udpIn0 = stats.UdpBytesReceived;
            trafficSince = NowS;
        }

        private void LogRelayTraffic()
        {
            var stats = relay.Stats;
            var span = NowS - trafficSince;
            // Payload only, as the log line says; the same rules as the direct log apply.
            if (trafficPlace.Length > 0 && span > 1f)
            {
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Online] FACT traffic {0}: sent {1:0} B/s, received {2:0} B/s over {3:0.0} s (relay payload, the relay's and UDP's headers not counted; reliable {4}/{5}, unreliable {6}/{7} out/in, dropped {8}, queued {9}; snapshots out {10}, in {11}, bad {12}; a snapshot {13} B)",
                    trafficPlace, (stats.BytesSent - relayOut0) / span, (stats.BytesReceived - relayIn0) / span, span,
                    stats.ReliableSent, stats.ReliableReceived, stats.UnreliableSent, stats.UnreliableReceived, stats.UnreliableDropped, stats.ReliableQueued,
                    snapsOut, snapsIn, snapsBad, snapBytesIn));
            }
            relayOut0 = stats.BytesSent;
            relayIn0 = stats.BytesReceived;
            trafficSince = NowS;
        }

        private void LogDelay()
        {
            // A nearest-rank percentile over the sorted delays. With 200 values, p95 is element
            // ceil(190) − 1 = 189, the 190th smallest.
            float P(float q)
            {
                return delays[Mathf.Clamp(Mathf.CeilToInt(q * delays.Count) - 1, 0, delays.Count - 1)];
            }
            // Percentages of the riding frames counted since the last call. The counts reset here,
            // so each round stands alone.
            var frames = shownInterp + shownExtrap + shownHeld + shownStale;
            if (frames > 0)
            {
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Online] FACT shown: {0} riding frames of the other, between two snapshots {1:0.0}%, past the newest {2:0.0}%, held {3:0.0}%, stale {4:0.0}% (shown {5:0} ms behind)",
                    frames, 100f * shownInterp / frames, 100f * shownExtrap / frames, 100f * shownHeld / frames, 100f * shownStale / frames, Primary.Buffer.Delay * 1000f));
            }
            shownInterp = shownExtrap = shownHeld = shownStale = 0;
            var playClock = Primary.Buffer.Clock;
            if (playClock.RunSeconds > 0f)
            {
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Online] FACT play clock: snaps {0} (start {1}, after a pause {2}, error {3}), slewing {4:F1} of {5:F1} s, |error| worst {6:F1} ms",
                    playClock.Snaps, playClock.SnapsStart, playClock.SnapsGap, playClock.SnapsError, playClock.SlewedSeconds, playClock.RunSeconds, playClock.ErrorWorst * 1000f));
            }
            // Delays exist only with the clock flag on. They are sorted before P reads them and
            // cleared afterwards.
            if (delays.Count == 0) return;
            delays.Sort();
            double sum = 0.0;
            foreach (var d in delays) sum += d;
            UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] FACT delay: {0} snapshots arrived after mean {1:0.0} ms (p50 {2:0.0}, p95 {3:0.0}, max {4:0.0}) on this Mac's clock; shown {5:0} ms behind that",
                delays.Count, sum / delays.Count, P(0.5f), P(0.95f), delays[delays.Count - 1], Primary.Buffer.Delay * 1000f));
            delays.Clear();
        }

        // ------------------------------------------------------------ quiet

        /// <summary>Say it when nothing has come from the other for a while.</summary>
        private void Quiet()
        {
            // Silence is measured only while the other is present and something has been heard
            // from them.
            var quietS = match.OtherPresent && lastHeardS > 0 ? NowS - lastHeardS : 0f;
            var now = quietS > 2f;
            if (now)
            {
                if (!quietOn)
                {
                    quietOn = true;
                    quietFrom = NowMs;
                    UnityEngine.Debug.Log("[Online] FACT quiet: nothing from \"" + match.OtherName + "\" for " + quietS.ToString("0.0", CultureInfo.InvariantCulture) + " s (phase " + match.Phase + ")");
                }
                // Counts down from 12 s of silence. Example: 4.3 s quiet gives ceil(7.7) = 8,
                // "WAITING 8 S"; it never goes below 0.
                var count = Mathf.Max(0, Mathf.CeilToInt(12f - quietS));
                // The quiet words go up only on an empty panel or over earlier quiet words, so a
                // failure message stays.
                if (Message.Length == 0 || Message.StartsWith(QuietWords, System.StringComparison.Ordinal)) Message = "NOTHING FROM YOUR FRIEND: WAITING " + count + " S";
                rflow.QuietSecondsLeft = count;
            }
            else if (quietOn)
            {
                quietOn = false;
                UnityEngine.Debug.Log("[Online] FACT quiet over after " + (NowMs - quietFrom) + " ms: \"" + (match.OtherPresent ? match.OtherName : "the other") + "\" " + (match.OtherPresent ? "heard again" : "gone"));
                if (Message.StartsWith(QuietWords, System.StringComparison.Ordinal)) Message = "";
            }
            // -1 tells the flow there is no silence to count down.
            if (!now) rflow.QuietSecondsLeft = -1;
        }
        private bool quietOn;
        private long quietFrom;

        // ------------------------------------------------ the relay's connection
        private void RelayFrame(long now)
        {
            // Skipped when the session is about to end this frame.
            if (pendingEnd != null) return; // the tick already decided to end
            // A guest's match is joined once its relay connection is up.
            if (!hosting && !matchJoined && (relay.State == RelayState.Connecting || relay.State == RelayState.Open))
            {
                matchJoined = true;
                match.Join(transport, now);
            }
            // The code is logged and written once per room. Rehost clears codeSaid, so a new code
            // is reported too.
            if (hosting && !codeSaid && relay.JoinCode.Length > 0)
            {
                codeSaid = true;
                lastCode = relay.JoinCode;
                UnityEngine.Debug.Log("[Online] FACT join code " + relay.JoinCode + (rehosts > 0 ? " (a NEW code, re-host " + rehosts + ")" : "") + " in " + (now - startedMs) + " ms (sign-in " + relay.Stats.SignInMs + ", allocation and code " + relay.Stats.AllocateMs + ", relay bind " + relay.Stats.ConnectMs + " ms; region " + relay.Region + ")");
                if (codeFile != null)
                {
                    try { System.IO.File.WriteAllText(codeFile, relay.JoinCode); }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[Online] the code file was not written: " + e.Message); }
                }
            }
            // A relay guest counts as joined when the match first reaches the Station phase.
            if (!hosting && !joinSaid && match.Phase == MatchPhase.Station)
            {
                joinSaid = true;
                UnityEngine.Debug.Log("[Online] FACT joined through the relay in " + (now - startedMs) + " ms (sign-in " + relay.Stats.SignInMs + ", join " + relay.Stats.JoinMs + ", connect " + relay.Stats.ConnectMs + " ms; region " + relay.Region + ")");
            }
        }

        // ------------------------------------------------------------ tour checks

        /// <summary>Answer one "online" expectation of a test tour: the key is
        /// the first word of <paramref name="want"/>, the wanted value the rest.</summary>
        public static bool TourCheck(string what, string want, out bool ok, out string said)
        {
            ok = false;
            said = "";
            // False means the expectation is not an online one and is left to other checks.
            if (what != "online") return false;
            var parts = want.Split(' ');
            var key = parts.Length != 0 ? parts[0] : "";
            // The key is the first word and the wanted value is the rest: "other Sam Lee" compares
            // the other's name with "Sam Lee".
            var wanted = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "";
            var s = Current;
            var m = s != null ? s.match : null;
            string got;
            switch (key)
            {
                case "session": got = s != null && s.started ? "true" : "false"; break;
                case "message": got = OnlinePanel.LastWords; break;
                case "canDrop": got = s != null && s.rflow != null && s.rflow.CanDropIn ? "true" : "false"; break;
                case "phase": got = m != null ? m.Phase.ToString() : "none"; break;
                case "pause": got = s != null && s.rflow != null && s.rflow.PauseOpen ? "true" : "false"; break;
                case "other": got = m != null && m.OtherPresent ? m.OtherName : "none"; break;
                case "ready": got = m != null && m.MyReady ? "true" : "false"; break;
                case "table": got = s != null && s.Table != null ? "true" : "false"; break;
                case "shown": got = s != null && s.Primary.View != null && s.Primary.View.Shown ? "true" : "false"; break;
                case "otherReady": got = m != null && m.OtherReady ? "true" : "false"; break;
                // Wants the copy at least this many metres further along z than this rider. A
                // value that doesn't parse means 0, and a copy not shown never passes.
                case "otherAhead":
                    {
                        float need;
                        if (!float.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out need)) need = 0f;
                        var rm = RunManager.Instance;
                        var gap = s != null && s.Primary.View != null && s.Primary.View.Shown && rm != null
                            ? s.Primary.View.transform.position.z - rm.rider.transform.position.z
                            : float.NegativeInfinity;
                        ok = gap >= need;
                        said = "online otherAhead " + (float.IsNegativeInfinity(gap) ? "not shown" : gap.ToString("0.0", CultureInfo.InvariantCulture) + " m") + (ok ? "" : ", wanted " + wanted + " m");
                        return true;
                    }
                case "pauseFocus": got = s != null && s.rflow != null ? s.rflow.PauseFocus.ToString(CultureInfo.InvariantCulture) : "-1"; break;
                case "rounds": got = s != null ? s.rounds.ToString(CultureInfo.InvariantCulture) : "0"; break;
                case "screen": got = s != null && s.rflow != null ? s.rflow.State.ToString() : "none"; break;
                case "choice": got = s != null && s.rflow != null ? s.rflow.Choice.ToString() : "none"; break;
                case "timeScale": got = Time.timeScale.ToString("0.##", CultureInfo.InvariantCulture); break;
                case "abandoned": got = s != null && s.abandoned ? "true" : "false"; break;
                case "tableKeys": got = s != null && s.rflow != null && s.rflow.TableKeys ? "true" : "false"; break;
                case "fell": got = s != null && s.fell ? "true" : "false"; break;
                case "kept": got = s != null && s.keptRunning ? "true" : "false"; break;
                case "shim": got = s != null && s.shim != null ? "on" : "off"; break;
                case "sesh": got = m != null && m.IsSesh ? m.SeshOver ? "over" : "on" : "off"; break;
                case "laps": got = s != null && s.match != null ? s.match.LapsOf(s.match.MyPlace).ToString(CultureInfo.InvariantCulture) : "0"; break;
                case "runs": got = RunManager.Instance != null ? RunManager.Instance.RunId.ToString(CultureInfo.InvariantCulture) : "0"; break;
                case "canStart": got = s != null && s.CanStart ? "true" : "false"; break;
                case "runInBackground": got = Application.runInBackground ? "true" : "false"; break;
                // An unknown key is answered with ok false, so the tour reports it instead of
                // skipping it.
                default:
                    said = "no online expectation \"" + key + "\"";
                    return true;
            }
            // Values compare ignoring case.
            ok = string.Equals(got, wanted, System.StringComparison.OrdinalIgnoreCase);
            said = "online " + key + " is " + got + (ok ? "" : ", wanted " + wanted);
            return true;
        }

        // ------------------------------------------------------------ one other rider

        /// <summary>Everything kept about one other rider's place.</summary>
        public sealed class Remote
        {
            /// <summary>
            /// The slot's fixed place number.
            /// </summary>
            public readonly byte Place;
            /// <summary>
            /// Built on first need and kept for the session. Clear only hides it, and OnDestroy
            /// destroys it.
            /// </summary>
            public RemoteRiderView View;
            /// <summary>
            /// The buffer's reset count last acted on. A change snaps the copy.
            /// </summary>
            public int SeenResets;
            /// <summary>
            /// The gear string last dressed. Null forces a new dressing.
            /// </summary>
            public string DressedIn;
            public Vector3 LastVel;
            public bool HeldSaid;
            public bool HiddenSaid;
            public readonly SnapshotBuffer Buffer = new SnapshotBuffer(64);
            /// <summary>
            /// Each received snapshot unpacks into Got before it is buffered, and Sample writes the
            /// pose to draw into Shown. Both are reused.
            /// </summary>
            public readonly RiderSnapshot Got = new RiderSnapshot();
            public readonly RiderSnapshot Shown = new RiderSnapshot();
            /// <summary>
            /// NaN means there was no previous drawn frame, so the next dt is 0.
            /// </summary>
            public float LastShownT = float.NaN;

            public Remote(byte place)
            {
                Place = place;
            }

            /// <summary>
            /// Empties the buffer and hides the copy but keeps it built, so a returning rider
            /// reuses it.
            /// </summary>
            public void Clear()
            {
                Buffer.Clear();
                View?.Hide();
                LastShownT = float.NaN;
            }
        }
    }
}
