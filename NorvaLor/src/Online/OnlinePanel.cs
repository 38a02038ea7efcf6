/*
 * Bridges the menu, the station and the online session layer with one Unity component that Boot
 * creates after scene load, unless any of four run-mode flags is on the command line. Each Update
 * may pace the frame, runs the command line once, advances a local-network quick match or an inbox
 * invitation, then re-reads the current session. With no session it reads the chooser and
 * join-field keys; with one it turns keys into flow presses and logs screen and arrival facts.
 * Drawing runs apart from input: OnGUI, the still overlay and PaintInto all call ListFor, which
 * builds a PanelList from StateNow or the Forced state. Static fields such as Instance, LastWords,
 * Forced, Bare and FrontTakes let other code read and steer the panel.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NorvaLor.Menu;
using NorvaLor.Online.Match;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace NorvaLor.Online
{
    /// <summary>
    /// The online panel: on the main menu (or walking free at the station) it opens a chooser to host, join by code or
    /// address, or find a quick match on the local network; in a session it shows the station, countdown, round and table
    /// screens and turns keys and pad buttons into flow presses.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class OnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Set only by Boot and cleared in OnDestroy while it still points at this object; static
        /// readers such as Family, PaintInto and ScreenName fall back when it is null.
        /// </summary>
        public static OnlinePanel Instance { get; private set; }
        /// <summary>
        /// A notice for the panel. StateNow shows it only while it is non-empty and the real time
        /// is still before wordsUntil.
        /// </summary>
        public static string LastWords { get; private set; } = "";
        /// <summary>
        /// A real-time deadline, so notices run out even when Time.timeScale is zero.
        /// </summary>
        private static float wordsUntil;

        /// <summary>
        /// The join field's text. Add stops at 64 characters, the same limit IsAddressShape
        /// accepts.
        /// </summary>
        private readonly StringBuilder field = new StringBuilder(64);
        /// <summary>
        /// Polled by ControlFamilyReader each Update; its Family picks the words in every prompt.
        /// </summary>
        private readonly ControlKeys keys = new ControlKeys();
        /// <summary>
        /// Only the menu-side screens. Once a session exists, Update sets it back to Closed.
        /// </summary>
        private Screen screen = Screen.Closed;

        /// <summary>A state to show instead of the live one.</summary>
        public static PanelState Forced;
        /// <summary>True while the panel must not be drawn onto stills.</summary>
        public static bool Bare;
        public static string QuickModeWords = "FREE FOR ALL";
        public const float SignAboveHead = 0.38f;
        public const string NotACode = "A CODE IS SIX LETTERS AND DIGITS";
        public const string NotAnAddress = "THAT IS NOT AN ADDRESS";
        /// <summary>
        /// The chooser rows in order: host through the relay, host on the local network, join,
        /// quick match, back. Focus wraps modulo this count.
        /// </summary>
        private const int ChooseItems = 5;

        /// <summary>
        /// The chooser row in focus, 0 to 4. Row 3 is quick match, where left and right change the
        /// mode.
        /// </summary>
        private int focus;
        private string screenSaid = "";
        private bool listening;
        private float holdX;
        /// <summary>
        /// The real time until which the station shows the "copied" badge; CopyCode sets it two
        /// seconds ahead.
        /// </summary>
        private float copiedUntil;
        /// <summary>
        /// Set when the typed text fails both shape tests. It is cleared by Backspace or by
        /// reopening the join screen, and it names the state "menu-join-refused".
        /// </summary>
        private bool refused;
        /// <summary>
        /// The command line is read once, after the main menu has held for more than 30 frames in a
        /// row.
        /// </summary>
        private bool argsDone;
        /// <summary>
        /// Counts Update frames in a row on the main menu and drops to 0 as soon as the panel
        /// leaves it.
        /// </summary>
        private int menuFrames;
        /// <summary>
        /// A countdown to the after-session log line. It starts at -2 so nothing counts before the
        /// first session, and it is held at -1 while a session runs. After the session ends it goes
        /// 0, 1, 2, and the line is logged on the second frame after that.
        /// </summary>
        private int endedFrames = -2;
        private RunManager run;
        /// <summary>
        /// Set by "-onlinePace"; Update then sleeps to hold the loop near 60 frames a second.
        /// </summary>
        private bool pace;
        private bool hadSession;
        private static readonly System.Diagnostics.Stopwatch paceClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// The paceClock time of the last frame slot Update waited for.
        /// </summary>
        private double paceLast;
        /// <summary>
        /// Makes the party of one be left only once while a friend's invitation waits; cleared
        /// whenever there is no session.
        /// </summary>
        private bool leavingForInvite;
        /// <summary>
        /// The match finder and the session it belongs to. When the current session changes, Update
        /// ends the finder and drops it.
        /// </summary>
        private Party.MatchFinder finder;
        private OnlineSession finderOf;
        private OnlineSession lastSession;
        /// <summary>
        /// The real time until which the "invited" badge shows. Invite sets it four seconds ahead,
        /// and a session change clears it.
        /// </summary>
        private float invitedUntil;
        /// <summary>
        /// The quick-match search. quickFlow drives lan, which talks over lanLink on UDP port
        /// 47701. StartQuick creates all three and ReleaseQuick drops them together.
        /// </summary>
        private Matchmaking.QuickMatchFlow quickFlow;
        private Matchmaking.LanMatchmaker lan;
        private Matchmaking.UdpDatagramLink lanLink;
        /// <summary>
        /// Records that the search has produced a session. If that session later disappears, the
        /// search is cancelled rather than resumed.
        /// </summary>
        private bool quickSawSession;
        /// <summary>
        /// A found game to join once my own session has been left; set by the Yield handler and
        /// read by TickQuick.
        /// </summary>
        private Matchmaking.MatchFound yieldTo;
        private MatchMode quickMode = MatchMode.FreeForAll;
        /// <summary>
        /// The millisecond clock given to QuickMatchFlow.Start and Tick, and used for the "found
        /// after" time.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch quickClock = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Each once-only fact flag is cleared when its condition stops holding, so the fact is
        /// logged again the next time.
        /// </summary>
        private bool readyLogged;
        private bool togetherLogged;

        /// <summary>The panel stands on the main menu or at the free station.</summary>
        private bool PanelPlace => OnMainMenu || InStationFree;
        /// <summary>When true for a state, the panel's own slot items are left out of its list.</summary>
        public static System.Func<PanelState, bool> FrontTakes;

        /// <summary>
        /// Keyboard when no panel exists, so prompt words can still be chosen.
        /// </summary>
        public static ControlFamily Family => Instance != null ? Instance.keys.Family : ControlFamily.Keyboard;

        /// <summary>
        /// True only while the run is held, the route is the station and there is no session. The
        /// stage must also be in the station and walking, with no station look and no picture wipe
        /// running.
        /// </summary>
        private bool InStationFree
        {
            get
            {
                var flow = GameFlow.Instance;
                return flow != null && flow.Model != null && run != null && run.Held
                    && flow.Model.Route == MenuRoute.Station && OnlineSession.Current == null
                    && flow.Stage != null && flow.Stage.InStation && flow.Stage.Walking
                    && !flow.Model.StationLooking && !PictureWipe.Running;
            }
        }

        /// <summary>
        /// Like InStationFree, but for the main route, and it also needs the game not to be veiled.
        /// </summary>
        private bool OnMainMenu
        {
            get
            {
                var flow = GameFlow.Instance;
                return flow != null && flow.Model != null && run != null && run.Held
                       && flow.Model.Route == MenuRoute.Main
                       && OnlineSession.Current == null && !GameFlow.IsVeiled;
            }
        }

        /// <summary>
        /// A null notice becomes empty. Say("") is used to clear the notice when a session starts.
        /// </summary>
        public static void Say(string words) { LastWords = words ?? ""; wordsUntil = Time.realtimeSinceStartup + 8f; }

        /// <summary>
        /// TourCheck is registered before the RunManager test, so the online tour checks work even
        /// when no panel is made. Any of the four listed flags on the command line also leaves the
        /// panel unmade.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            MenuTour.Extra = new MenuTour.ExtraCheck(TourCheck);
            if (RunManager.Instance == null) return;
            var args = System.Environment.GetCommandLineArgs();
            foreach (var flag in new[] { "-tape", "-film", "-riglab", "-autopilot" })
                if (Array.IndexOf(args, flag) >= 0) return;
            Instance = new GameObject("Online panel").AddComponent<OnlinePanel>();
            Instance.run = RunManager.Instance;
        }

        /// <summary>
        /// Pacing is read once at start from the command line.
        /// </summary>
        private void Start() =>
            pace = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-onlinePace") >= 0;

        /// <summary>
        /// Delegates to the same method on the same object compare equal. So KeysTaken is cleared
        /// only if it still points at this panel's TakesKeys and not at someone else's hook.
        /// </summary>
        private void OnDestroy()
        {
            StopListening();
            if (GameFlow.KeysTaken == new System.Func<bool>(TakesKeys)) GameFlow.KeysTaken = null;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// GameFlow asks this hook; any open menu-side screen takes the keys away from the menu.
        /// </summary>
        private bool TakesKeys() => screen != Screen.Closed;

        /// <summary>Opens the chooser on the main menu, when no session runs.</summary>
        public void OpenChoose()
        {
            if (screen != Screen.Closed || !OnMainMenu || OnlineSession.Current != null) return;
            screen = Screen.Choose; focus = 0;
        }

        /// <summary>Hosts a party session through the relay.</summary>
        public void OpenParty()
        {
            if (OnlineSession.Current != null || !PanelPlace) return;
            Close(); Say("");
            OnlineSession.PartyNext = true;
            OnlineSession.Begin(true, 0, null, false, true);
            UnityEngine.Debug.Log("[Online] FACT party: opened (mine, through the internet)");
        }

        /// <summary>
        /// Order matters here: TickQuick and TakeInvite can start or leave a session, so the
        /// session is read again before the change bookkeeping and key handling.
        /// </summary>
        private void Update()
        {
            if (pace)
            {
                // Sleeps in 1 ms steps until a sixtieth of a second has passed since the last
                // slot.
                const double Frame = 1.0 / 60.0;
                while (paceClock.Elapsed.TotalSeconds - paceLast < Frame) System.Threading.Thread.Sleep(1);
                double now = paceClock.Elapsed.TotalSeconds;
                // Moves the slot on by exactly one frame so the rate holds steady. After a stall
                // of more than four frames (say 100 ms), it jumps to now instead of running
                // catch-up frames with no sleep.
                paceLast = (now - paceLast > Frame * 4) ? now : paceLast + Frame;
            }
            // See endedFrames: the ++ runs only after a session has run, and the log fires on the
            // second frame after the session ends.
            if (OnlineSession.Current != null) endedFrames = -1;
            else if (endedFrames >= -1 && ++endedFrames == 2 && hadSession)
                UnityEngine.Debug.Log($"[Online] after the session: copies of the rider left {RemoteRiderView.All.Count}, time scale {Time.timeScale}, keep time running {RunManager.KeepTimeRunning}, solo controls off {RunManager.SoloControlsOff}");
            hadSession |= OnlineSession.Current != null;
            var flow = GameFlow.Instance;
            if (flow == null || flow.Model == null) return;
            // Puts the hook back if something cleared it, so an open panel screen keeps taking the
            // menu's keys.
            if (GameFlow.KeysTaken == null) GameFlow.KeysTaken = new System.Func<bool>(TakesKeys);
            menuFrames = OnMainMenu ? menuFrames + 1 : 0;
            // CommandLine runs at most once, on the 31st main-menu frame in a row.
            if (!argsDone && menuFrames > 30) CommandLine();

            var k = Keyboard.current;
            var g = Gamepad.current;
            ControlFamilyReader.Poll(keys);

            var s = OnlineSession.Current;
            TickQuick(s);
            // Invitations wait until the command line has had its turn, so a session started by
            // arguments comes first.
            if (argsDone && Party.PartyInbox.Waiting) TakeInvite(s);

            s = OnlineSession.Current;
            // On any change of session the invited badge clears, and a finder that belongs to
            // another session is ended.
            if (s != lastSession)
            {
                lastSession = s; invitedUntil = 0;
                if (finder != null && finderOf != s) { finder.End(); finder = null; }
            }
            // The finder ticks with my own join value and real time; that value is empty outside
            // the relay host and batch-mode loopback cases.
            if (s != null && finder != null) finder.Tick(s, OwnJoin(s), Time.realtimeSinceStartup);
            // With no session the leave hold resets and only the menu keys are read.
            if (s == null)
            {
                holdX = 0;
                MainMenuKeys(k, g);
                return;
            }
            if (screen == Screen.Quick) screen = Screen.Closed; // the search is over: here is the match
            else if (screen != Screen.Closed) Close();
            // Keys are handled before the screen is logged, so a press made this frame shows up in
            // the logged text in the same Update.
            SessionKeys(s, k, g);
            SayScreen(s);
            TogetherFact(s);
            ReadyFact(s);
        }

        /// <summary>
        /// Logs the flow screen as one line, and only when that line changes. The countdown title
        /// is replaced by "3-2-1", so the ticking countdown does not log a new line every second.
        /// </summary>
        private void SayScreen(OnlineSession s)
        {
            // Skips a session that is no longer the current one, for example one left earlier in
            // this Update.
            if (s.Flow == null || OnlineSession.Current != s) return;
            var fs = s.Flow.Screen();
            if (s.Flow.State == FlowState.Countdown) fs.Title = "3-2-1";
            var text = s.Flow.State + (s.Flow.PauseOpen ? " (pause)" : "") + ": " + fs.Title
                       + " | " + string.Join(" | ", fs.Lines) + (fs.Focus >= 0 ? " | focus " + fs.Focus : "")
                       + " | prompts " + fs.PromptLine(keys.Family);
            if (text == screenSaid) return;
            screenSaid = text;
            UnityEngine.Debug.Log($"[Online] FACT screen {text}");
        }

        /// <summary>A friend's invitation from the inbox: joined from an idle panel place, or, from a party of one at the
        /// station, that party is left first.</summary>
        private void TakeInvite(OnlineSession s)
        {
            // With no session, the invitation is taken only at a panel place. An empty code means
            // nothing was waiting.
            if (s == null)
            {
                leavingForInvite = false;
                if (!PanelPlace) return;
                var code = Party.PartyInbox.Take();
                if (code.Length == 0) return;
                Close(); Say("");
                OnlineSession.PartyNext = true;
                OnlineSession.Begin(false, 0, code, false, false);
                // A value with a colon is logged as an address join, and anything else as a code.
                UnityEngine.Debug.Log("[Online] FACT invite link: joining the party " + (code.Contains(":") ? "at this Mac's address (a test)" : "by its code"));
                return;
            }
            // From a party of one at the station, the party is left once without taking the
            // invitation. The idle branch above takes it on a later call, once the session has
            // gone.
            if (s.Party && s.Match != null && s.Match.Phase == MatchPhase.Station && s.Match.PlayerCount <= 1 && !leavingForInvite)
            {
                leavingForInvite = true;
                UnityEngine.Debug.Log("[Online] FACT invite link: leaving my party of one for the friend's");
                s.Leave("joining a friend's party");
            }
        }

        /// <summary>This session's own join value: the relay code, or my own loopback direct address.</summary>
        private static string OwnJoin(OnlineSession s)
        {
            if (s.ViaRelay) return s.Hosting ? s.JoinCode ?? "" : "";
            if (!Application.isBatchMode || !s.Hosting) return "";
            foreach (var a in s.HostAddresses) if (a.StartsWith("127.0.0.1:", StringComparison.Ordinal)) return a;
            return "";
        }

        /// <summary>Find a match: host-only at the station of a party, not already searching.</summary>
        private bool CanFind(OnlineSession s) =>
            s.Party && s.Hosting && s.Match != null && s.Match.Phase == MatchPhase.Station
            && OwnJoin(s).Length > 0 && (finder == null || finder.Now == Party.MatchFinder.Step.Idle || finder.Now == Party.MatchFinder.Step.Failed || finder.Now == Party.MatchFinder.Step.Open);

        /// <summary>The find prompt's screen word: F on a keyboard, the Start key's word elsewhere.</summary>
        public static string FindWord(ControlFamily f) =>
            f == ControlFamily.Keyboard ? "F" : FlowKeys.Word(FlowKey.Start, f);

        /// <summary>
        /// Invites need a party at the station with fewer than eight players and a link to give
        /// out.
        /// </summary>
        private static bool CanInvite(OnlineSession s) => s.Party && InviteOf(s).Length > 0 && s.Match != null && s.Match.Phase == MatchPhase.Station
                                                          && s.Match.PlayerCount < 8;

        /// <summary>The invitation link for this session: a web link over the relay, a loopback link in batch mode.</summary>
        private static string InviteOf(OnlineSession s)
        {
            if (s.ViaRelay) return Party.InviteLink.MakeWeb(!s.Hosting ? s.Address ?? "" : s.JoinCode ?? "");
            if (!Application.isBatchMode) return "";
            if (!s.Hosting) return Party.InviteLink.MakeLoopback(s.Address ?? "");
            foreach (var a in s.HostAddresses) if (a.StartsWith("127.0.0.1:", StringComparison.Ordinal)) return Party.InviteLink.MakeLoopback(a);
            return "";
        }

        /// <summary>A real build copies the link; batch mode logs it.</summary>
        private void Invite(OnlineSession s)
        {
            var link = InviteOf(s);
            if (link.Length == 0) return;
            invitedUntil = Time.realtimeSinceStartup + 4;
            if (Application.isBatchMode)
            {
                UnityEngine.Debug.Log($"[Online] FACT invite: the link made (batch mode, the clipboard untouched): {link}");
                return;
            }
            GUIUtility.systemCopyBuffer = link;
            UnityEngine.Debug.Log("[Online] FACT invite: the link copied to the clipboard");
        }

        /// <summary>
        /// Precedence: "-party" alone opens a party. Otherwise "-host relay" hosts through the
        /// relay, "-host" with any other value hosts directly, and only then is "-join" read. So
        /// "-host" wins over "-join", and PartyNext follows "-party" in every case but the first.
        /// </summary>
        private void CommandLine()
        {
            argsDone = true;
            var args = System.Environment.GetCommandLineArgs();
            int host = Array.IndexOf(args, "-host"), join = Array.IndexOf(args, "-join");
            bool party = Array.IndexOf(args, "-party") >= 0;
            if (party && host < 0 && join < 0)
            {
                OpenParty();
                return;
            }
            OnlineSession.PartyNext = party;
            if (host >= 0 && string.Equals(OnlineSession.Arg(args, "-host"), "relay", StringComparison.OrdinalIgnoreCase))
            {
                OnlineSession.Begin(true, 0, null, false, true);
                return;
            }
            if (host >= 0)
            {
                var hostValue = OnlineSession.Arg(args, "-host");
                // Example: "-host 48000" hosts on port 48000. A missing value or one that is not
                // an integer (say "-host x") falls back to 47700.
                int port = hostValue != null && int.TryParse(hostValue, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int p) ? p : 47700;
                OnlineSession.Begin(true, port, null, Array.IndexOf(args, "-hostLan") >= 0, false);
                return;
            }
            if (join >= 0)
            {
                var value = OnlineSession.Arg(args, "-join");
                if (value == null) { Say("-join NEEDS A CODE OR AN ADDRESS"); return; }
                OnlineSession.Begin(false, 0, value, false, false);
            }
        }

        /// <summary>
        /// Leaving the panel place closes any open menu-side screen. O or the pad's select button
        /// opens the chooser from closed, and in the chooser the same key closes it.
        /// </summary>
        private void MainMenuKeys(Keyboard k, Gamepad g)
        {
            if (!PanelPlace) { if (screen != Screen.Closed) Close(); return; }
            bool open = k != null && k.oKey.wasPressedThisFrame || g != null && g.selectButton.wasPressedThisFrame;
            if (screen == Screen.Closed)
            {
                if (open) { screen = Screen.Choose; focus = 0; }
                return;
            }
            bool up = k != null && (k.upArrowKey.wasPressedThisFrame || k.wKey.wasPressedThisFrame) || g != null && g.dpad.up.wasPressedThisFrame;
            bool down = k != null && (k.downArrowKey.wasPressedThisFrame || k.sKey.wasPressedThisFrame) || g != null && g.dpad.down.wasPressedThisFrame;
            bool confirm = k != null && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame) || g != null && g.buttonSouth.wasPressedThisFrame;
            bool back = k != null && k.escapeKey.wasPressedThisFrame || g != null && g.buttonEast.wasPressedThisFrame;
            if (screen == Screen.Choose)
            {
                // Space confirms only in the chooser; in the join field it is dropped, because Add
                // does not accept spaces.
                if (k != null && k.spaceKey.wasPressedThisFrame) confirm = true;
                if (open || back) { Close(); return; }
                // Adding ChooseItems - 1 keeps the result non-negative: up from row 0 gives (0 +
                // 4) % 5 = 4.
                if (up) focus = (focus + ChooseItems - 1) % ChooseItems;
                if (down) focus = (focus + 1) % ChooseItems;
                bool left = k != null && (k.leftArrowKey.wasPressedThisFrame || k.aKey.wasPressedThisFrame) || g != null && g.dpad.left.wasPressedThisFrame;
                bool right = k != null && (k.rightArrowKey.wasPressedThisFrame || k.dKey.wasPressedThisFrame) || g != null && g.dpad.right.wasPressedThisFrame;
                // On the quick-match row, left and right both flip between the two first mode
                // values, (0 + 1) % 2 = 1 and (1 + 1) % 2 = 0, and update the shown label.
                if (focus == 3 && (left || right))
                {
                    quickMode = (MatchMode)(((byte)quickMode + 1) % 2);
                    QuickModeWords = MatchModes.Name(quickMode);
                }
                if (!confirm) return;
                if (focus == 0) // host through the relay
                {
                    Close(); Say("");
                    OnlineSession.Begin(true, 0, null, false, true);
                    return;
                }
                if (focus == 1) // host on the local network
                {
                    Close(); Say("");
                    // The local-network host uses fixed port 47700, the same default as the
                    // command line.
                    OnlineSession.Begin(true, 47700, null, true, false);
                    return;
                }
                if (focus == 2) // join
                {
                    // The join screen starts with an empty field and no refusal, and starts
                    // listening for typed characters.
                    screen = Screen.Join; field.Clear(); refused = false;
                    StartListening();
                    return;
                }
                if (focus == 3) // quick match
                {
                    StartQuick();
                    return;
                }
                // Row 4, back.
                Close(); // back
                return;
            }
            // During the search, back or the open key cancels it and returns to the chooser.
            if (screen == Screen.Quick)
            {
                if (back || open) { CancelQuick(); screen = Screen.Choose; }
                return;
            }
            // From here on the screen is the join field.
            if (back) { StopListening(); screen = Screen.Choose; return; }
            if (k != null && k.backspaceKey.wasPressedThisFrame && field.Length > 0) { field.Length--; refused = false; }
            // Cmd+V or Ctrl+V pastes; OnText drops characters while those modifiers are held, so
            // the "v" is not typed as well.
            if (k != null && k.vKey.wasPressedThisFrame && (k.leftCommandKey.isPressed || k.rightCommandKey.isPressed || k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed))
                Add(Paste(), true);
            if (confirm && field.Length > 0)
            {
                // Only a six-character code shape or an address shape is joined. The refusal
                // notice is chosen by LooksLikeCode, and the log records only the length, not the
                // text.
                var typed = field.ToString().Trim();
                if (!IsCodeShape(typed) && !IsAddressShape(typed))
                {
                    refused = true;
                    Say(OnlineSession.LooksLikeCode(typed) ? NotACode : NotAnAddress);
                    UnityEngine.Debug.Log($"[Online] the join field refused: {typed.Length} characters, neither a code nor an address (not logged)");
                    return;
                }
                Close(); Say("");
                OnlineSession.Begin(false, 0, typed, false, false);
            }
        }

        /// <summary>
        /// Cancels any earlier search first. If the UDP link on port 47701 cannot open, both
        /// objects are closed and dropped, and the chooser comes back with a notice.
        /// </summary>
        private void StartQuick()
        {
            CancelQuick();
            var flow = GameFlow.Instance;
            string me = flow != null && flow.Model != null ? flow.Model.Name.Shown : "RIDER";
            try
            {
                lanLink = new Matchmaking.UdpDatagramLink(47701, null);
                lan = new Matchmaking.LanMatchmaker(lanLink, new OnlineCompat(RunManager.Instance), null, null);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Online] QUICK MATCH could not open the network: {e.Message}");
                Say("QUICK MATCH NEEDS THE LOCAL NETWORK");
                lan = null; lanLink?.Close(); lanLink = null;
                screen = Screen.Choose;
                return;
            }
            quickFlow = new Matchmaking.QuickMatchFlow(lan);
            // These delegates read the current session each time they run, so the flow always sees
            // the live port and rider count. With no session, the port is 0 and the rider count is
            // 1.
            quickFlow.HostPort = () => { var o = OnlineSession.Current; return o != null && o.Hosting ? (ushort)o.Port : (ushort)0; };
            quickFlow.HostRiders = () => OnlineSession.Current?.Match?.PlayerCount ?? 1;
            quickFlow.Begin += BeginQuick;
            // Yielding leaves my own session and keeps the found game; TickQuick joins it only
            // after that session is gone.
            quickFlow.Yield += f => { UnityEngine.Debug.Log($"[Online] FACT quick match: an earlier game was found, giving mine up and joining {f.HostOrJoin}"); OnlineSession.Current?.Leave("QUICK MATCH: joining an earlier game"); yieldTo = f; };
            quickFlow.Ended += why => Say(why);
            quickSawSession = false;
            screen = Screen.Quick;
            Say("");
            UnityEngine.Debug.Log($"[Online] FACT quick match: looking for riders in {MatchModes.Name(quickMode)} on this network");
            // An empty shown name, or no model at all, becomes "RIDER".
            quickFlow.Start(new Matchmaking.MatchParty(new[] { string.IsNullOrEmpty(me) ? "RIDER" : me }),
                quickMode, quickClock.ElapsedMilliseconds);
        }

        /// <summary>
        /// QuickMode is set before Begin so the new session takes the found mode. As host, it hosts
        /// on port 0 with the fourth argument true, as the local-network row does.
        /// </summary>
        private void BeginQuick(Matchmaking.MatchFound m)
        {
            UnityEngine.Debug.Log($"[Online] FACT quick match: found after {quickClock.ElapsedMilliseconds - quickFlow.StartedMs} ms: {(m.IsHost ? $"I host ({MatchModes.Name(m.Mode)}, {m.Places} places)" : $"joining {m.HostOrJoin}")}");
            OnlineSession.QuickMode = m.Mode;
            if (m.IsHost)
            {
                OnlineSession.Begin(true, 0, null, true, false);
                return;
            }
            OnlineSession.Begin(false, 0, m.HostOrJoin, false, false);
        }

        /// <summary>
        /// Order of checks: an ended flow is released; a pending yield waits for no session and
        /// then joins; a match in Riding or later ends the search as done; a session lost after
        /// being seen cancels it; otherwise the flow ticks.
        /// </summary>
        private void TickQuick(OnlineSession s)
        {
            if (quickFlow == null) return;
            if (!quickFlow.Active)
            {
                ReleaseQuick();
                return;
            }
            if (yieldTo != null)
            {
                // the yielded game is joined once my own session has gone
                if (s == null)
                {
                    var found = yieldTo;
                    yieldTo = null;
                    quickSawSession = false;
                    BeginQuick(found);
                }
                return;
            }
            if (s != null) quickSawSession = true;
            // Relies on the phase enum's order: every phase from Riding on counts as a finished
            // search.
            if (s != null && s.Match != null && s.Match.Phase >= MatchPhase.Riding)
            {
                quickFlow.Done();
                ReleaseQuick();
                return;
            }
            if (s == null && quickSawSession) { quickFlow.Cancel(); ReleaseQuick(); return; }
            quickFlow.Tick(quickClock.ElapsedMilliseconds);
        }

        /// <summary>
        /// Logs only a search that was still active, but always releases the link and flow.
        /// </summary>
        private void CancelQuick()
        {
            if (quickFlow != null && quickFlow.Active) { quickFlow.Cancel(); UnityEngine.Debug.Log("[Online] FACT quick match: cancelled"); }
            ReleaseQuick();
        }

        private void ReleaseQuick()
        {
            lanLink?.Close(); lanLink = null; lan = null; quickFlow = null;
        }

        /// <summary>
        /// Trims the text, then keeps only ASCII letters, digits and ". : - [ ]", stopping at 64.
        /// Example: a pasted " ab c:12 " becomes "abc:12", because the inner space is dropped.
        /// </summary>
        private void Add(string s, bool paste)
        {
            if (s == null) return;
            var t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (field.Length >= 64) break;
                bool ok = c >= '0' && c <= '9' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c is '.' or ':' or '-' or '[' or ']';
                if (ok) field.Append(c);
            }
        }

        /// <summary>
        /// Characters typed while Cmd or Ctrl is held are shortcuts, not text.
        /// </summary>
        private void OnText(char c)
        {
            var kb = Keyboard.current;
            if (kb != null && (kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed || kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed)) return;
            Add(c.ToString(), false);
        }

        /// <summary>
        /// The guard keeps the handler from being added twice to the same keyboard.
        /// </summary>
        private void StartListening()
        {
            if (listening || Keyboard.current == null) return;
            Keyboard.current.onTextInput += OnText;
            listening = true;
        }

        private void StopListening()
        {
            // every keyboard is unhooked, not only the current one
            if (listening)
                foreach (var d in InputSystem.devices)
                    if (d is Keyboard kb) kb.onTextInput -= OnText;
            listening = false;
        }

        /// <summary>
        /// Cancels any search and unhooks text input before closing, so neither outlives the
        /// screen.
        /// </summary>
        private void Close()
        {
            CancelQuick();
            StopListening();
            screen = Screen.Closed;
        }

        /// <summary>
        /// The leave hold counts unscaled time, so it keeps running while the game is paused. It is
        /// updated before the Match/Flow check, so a hold keeps counting even while those are
        /// missing.
        /// </summary>
        private void SessionKeys(OnlineSession s, Keyboard k, Gamepad g)
        {
            bool P(ButtonControl b) => b != null && b.wasPressedThisFrame;
            var mt = s.Match;
            var fl = s.Flow;
            bool xHeld = k != null && k.xKey.isPressed || g != null && g.leftShoulder.isPressed;
            holdX = xHeld ? holdX + Time.unscaledDeltaTime : 0;
            if (mt == null || fl == null) return;
            var flowState = fl.State;
            bool table = flowState is FlowState.Table or FlowState.Chosen;
            bool running = flowState is FlowState.Riding or FlowState.Watching;
            // Escape means pause while riding or watching with the pause menu closed, and back
            // everywhere else.
            bool esc = k != null && P(k.escapeKey);
            // R on the keyboard and select on a pad also confirm, but only on table screens.
            bool confirm = k != null && (P(k.enterKey) || P(k.numpadEnterKey) || P(k.spaceKey) || (table && P(k.rKey))) || g != null && (P(g.buttonSouth) || table && P(g.selectButton));
            bool back = k != null && esc && (!running || fl.PauseOpen) || g != null && P(g.buttonEast);
            bool pause = running && !fl.PauseOpen && esc || g != null && P(g.startButton);
            bool up = k != null && (P(k.upArrowKey) || P(k.wKey)) || g != null && P(g.dpad.up);
            bool down = k != null && (P(k.downArrowKey) || P(k.sKey)) || g != null && P(g.dpad.down);

            // Pause and back never both go out in one frame; pause wins.
            if (pause) s.Press(FlowKey.Pause);
            else if (back) s.Press(FlowKey.Back);
            if (confirm && s.Party && table) s.Press(FlowKey.Back); // the party's table has no rounds: its Confirm heads back to the lobby
            else if (confirm) s.Press(FlowKey.Confirm);
            // Up and down move focus only inside the pause menu.
            if (fl.PauseOpen && up) s.Press(FlowKey.Up);
            if (fl.PauseOpen && down) s.Press(FlowKey.Down);

            // C or the right shoulder invites in a party; for a solo relay host it copies the code
            // instead.
            bool shareKey = k != null && P(k.cKey) || g != null && P(g.rightShoulder);
            if (flowState == FlowState.Station && shareKey && CanInvite(s))
                Invite(s);
            else if (flowState == FlowState.Station && CanCopy(s) && shareKey) CopyCode(s.JoinCode);
            // Restart is offered only in sesh rounds while riding or watching, with the pause menu
            // closed.
            if (running && mt.IsSesh && !fl.PauseOpen)
            {
                if (k != null && P(k.rKey) || g != null && P(g.selectButton)) s.Press(FlowKey.Restart);
            }
            if ((k != null && P(k.gKey)) || (g != null && P(g.buttonNorth))) s.Press(FlowKey.Ready);
            // M cycles the mode only at the station, outside parties, and when quick match has not
            // fixed a mode.
            if (k != null && P(k.mKey) && flowState == FlowState.Station && !OnlineSession.QuickMode.HasValue && !s.Party)
                s.CycleMode();
            // The pad's west button is shared: in a party it starts a find, and outside one it
            // presses Start. In a party where CanFind fails, it does nothing.
            bool findKey = k != null && P(k.fKey) || g != null && P(g.buttonWest);
            if (flowState == FlowState.Station && findKey && CanFind(s))
            {
                if (finder == null) { finder = new Party.MatchFinder(); finderOf = s; }
                finder.Start(s);
            }
            else if (!s.Party)
            {
                if (k != null && P(k.tKey) || g != null && P(g.buttonWest)) s.Press(FlowKey.Start);
            }
            // holding X (or the left shoulder) for a second and a half leaves
            if (holdX >= 1.5f)
            {
                // The timer resets so one hold gives one leave press.
                holdX = 0;
                s.Press(FlowKey.HoldLeave);
            }
        }

        public bool OnMainMenuNow => OnMainMenu;

        /// <summary>
        /// Registered only while enabled, so a disabled panel is not drawn onto stills.
        /// </summary>
        private void OnEnable() => Look.OffscreenCapture.OverlayTop += DrawOnStill;

        private void OnDisable() => Look.OffscreenCapture.OverlayTop -= DrawOnStill;

        // the panel is painted on repaint events only; the still path draws the same list onto the picture
        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            // A low depth draws the panel above most other GUI.
            GUI.depth = -900;
            PanelPainter.PaintGui(ListFor(new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height)));
        }

        /// <summary>
        /// Bare keeps the panel off stills; a null list is left to PanelPainter.
        /// </summary>
        private bool DrawOnStill(Texture2D still) => !Bare && PanelPainter.OntoStill(still, ListFor(new Vector2(still.width, still.height)));

        /// <summary>
        /// Paints the same list the screen shows, sized to the render texture.
        /// </summary>
        public static void PaintInto(RenderTexture rt)
        {
            if (rt == null || Instance == null || Bare) return;
            PanelPainter.Paint(rt, Instance.ListFor(new Vector2(rt.width, rt.height)));
        }

        /// <summary>What stands on screen right now: the forced state, or the live one with the current control family.</summary>
        public PanelState StateFor(Vector2 size)
        {
            var st = Forced;
            if (st == null)
            {
                st = StateNow(size);
                if (st != null) st.Family = keys.Family;
            }
            return st;
        }

        /// <summary>
        /// Returns null when there is no font, no state, or a closed screen with no head sign to
        /// draw.
        /// </summary>
        public PanelList ListFor(Vector2 size)
        {
            var font = PanelFont.Get();
            if (font == null) return null;
            var st = StateFor(size);
            var list = st == null || st.Show == PanelState.Screen.Closed && !st.Sign ? null : PanelBuild.Build(st, size, font);
            if (list != null && FrontTakes != null && FrontTakes(st)) list.Items.RemoveAll(it => it.Slot >= 0 || it.Slot == -3);
            return list;
        }

        private static PanelState.Prompt Pr(FlowKey k, ControlFamily f, string label) =>
            new PanelState.Prompt(FlowKeys.Word(k, f), label);

        /// <summary>
        /// The share key's word per family; unknown families get "R SHOULDER".
        /// </summary>
        public static string CopyWord(ControlFamily f)
        {
            switch (f)
            {
                case ControlFamily.Xbox: return "RB";
                case ControlFamily.PlayStation: return "R1";
                case ControlFamily.Keyboard: return "C";
            }
            return "R SHOULDER";
        }

        /// <summary>
        /// In the station the name's "menu-" prefix becomes "walk-", e.g. "menu-choose-focus2"
        /// becomes "walk-choose-focus2".
        /// </summary>
        public static PanelState MenuState(int screenIndex, int focus, string field, string words, bool refused, ControlFamily fam, bool inStation = false)
        {
            var st = MenuStateOf(screenIndex, focus, field, words, refused, fam);
            st.Family = fam;
            if (inStation)
            {
                st.InStation = true;
                st.Name = "walk-" + st.Name.Substring("menu-".Length);
            }
            return st;
        }

        /// <summary>
        /// screenIndex 0 is the chip, 1 the chooser, and any other value the join field. The join
        /// name prefers refused (only while a notice shows), then empty, then typed.
        /// </summary>
        private static PanelState MenuStateOf(int screenIndex, int focus, string field, string words, bool refused, ControlFamily fam)
        {
            var st = new PanelState { Words = words ?? "", Field = field ?? "", Focus = focus, Quick = "QUICK MATCH: " + QuickModeWords };
            if (screenIndex == 0)
            {
                st.Show = PanelState.Screen.MenuChip;
                st.Name = "menu-chip";
                st.Prompts = new[] { new PanelState.Prompt(OpenWord(fam), "PLAY WITH A FRIEND") };
            }
            else if (screenIndex == 1)
            {
                st.Show = PanelState.Screen.MenuChoose;
                st.Name = "menu-choose-focus" + focus;
                st.Prompts = new[] { Pr(FlowKey.Down, fam, "MOVE"), Pr(FlowKey.Confirm, fam, "CHOOSE"), Pr(FlowKey.Back, fam, "BACK") };
            }
            else
            {
                st.Show = PanelState.Screen.MenuJoin;
                st.Name = refused && st.Words.Length > 0 ? "menu-join-refused" : st.Field.Length == 0 ? "menu-join-empty" : "menu-join-typed";
                if (fam == ControlFamily.Keyboard)
                    st.Prompts = new[] { Pr(FlowKey.Confirm, fam, "JOIN"), Pr(FlowKey.Back, fam, "BACK"), new PanelState.Prompt("CMD+V", "PASTE") };
                else
                {
                    st.Prompts = new[] { Pr(FlowKey.Confirm, fam, "JOIN"), Pr(FlowKey.Back, fam, "BACK") };
                    st.KeyboardOnly = "TYPE OR PASTE (CMD+V) ON THE KEYBOARD";
                }
            }
            return st;
        }

        /// <summary>
        /// Cases in order: the quick-match search, the menu or notice with no session, then the
        /// session's joining, station, countdown, table and round screens. An unknown flow state
        /// gives null.
        /// </summary>
        public PanelState StateNow(Vector2 size)
        {
            var flow = GameFlow.Instance;
            if (flow == null || flow.Model == null) return null;
            var fam = keys.Family;
            bool saying = LastWords.Length > 0 && Time.realtimeSinceStartup < wordsUntil;
            var s = OnlineSession.Current;
            if (s == null && screen == Screen.Quick && quickFlow != null && quickFlow.Active)
            {
                // The search screen starts from the chooser state with row 3 in focus and replaces
                // its screen, words, mode line and prompts.
                var q = MenuState(1, 3, "", "", false, fam, false);
                q.Show = PanelState.Screen.Quick;
                q.Name = "quick-match";
                q.Words = quickFlow.Words;
                q.Quick = "MODE " + MatchModes.Name(quickMode);
                q.Prompts = new[] { Pr(FlowKey.Back, fam, "CANCEL") };
                return q;
            }
            if (s == null)
            {
                // Away from both panel places only a notice can show. On the main menu with the
                // panel closed while MainByGame holds, the chip also stays hidden.
                bool inStation = !OnMainMenu && InStationFree;
                if (!OnMainMenu && !inStation)
                    return new PanelState { Show = saying ? PanelState.Screen.Words : PanelState.Screen.Closed, Name = "words", Words = saying ? LastWords : "" };
                if (!inStation && screen == Screen.Closed && GameFlow.MainByGame)
                    return new PanelState { Show = saying ? PanelState.Screen.Words : PanelState.Screen.Closed, Name = "words", Words = saying ? LastWords : "" };
                var menu = MenuState(screen == Screen.Closed ? 0 : screen == Screen.Choose ? 1 : 2, focus, field.ToString(), saying ? LastWords : "", refused, fam, inStation);
                // The caret blinks half a second on and half a second off.
                menu.Caret = Mathf.Repeat(Time.realtimeSinceStartup, 1f) < 0.5f;
                return menu;
            }
            var mt = s.Match;
            var fl = s.Flow;
            if (mt == null || fl == null) return null;
            var fs = fl.Screen();
            // Dots cycles 1, 2, 3 twice a second: at 0.4 s, 0.8 gives 1; at 0.6 s, 1.2 gives 2; at
            // 1.1 s, 2.2 gives 3.
            var st = new PanelState { Dots = 1 + (int)Mathf.Repeat(Time.realtimeSinceStartup * 2f, 3f) };
            st.MyName = mt.MyName ?? "";
            st.OtherName = mt.OtherPresent ? mt.OtherName ?? "" : "";
            st.IsHost = mt.IsHost;
            st.MyReady = mt.MyReady;
            st.OtherReady = mt.OtherReady;
            st.OtherPresent = mt.OtherPresent;
            FillRiders(s, mt, st);
            st.Poor = mt.OtherPresent && s.OtherStale;
            st.ViaRelay = s.ViaRelay;
            st.CanStart = fl.CanStart;
            st.JoinCode = s.JoinCode ?? "";
            st.RelayStep = s.ViaRelay ? s.RelayStep ?? "" : "";
            st.Address = s.Address ?? "";
            st.HostAddresses = s.HostAddresses.ToArray();
            st.Copied = Time.realtimeSinceStartup < copiedUntil;
            // The leave bar's fill, e.g. 0.75 s held gives 0.5.
            st.Hold = Mathf.Clamp01(holdX / 1.5f);
            var prompts = new List<PanelState.Prompt>();
            foreach (var p in fs.Prompts) prompts.Add(Pr(p.Key, fam, p.Label));
            var phase = mt.Phase;
            // Before the station phase everyone sees joining, except the relay host, which goes on
            // to the station screen to show its code or the sign-in step.
            if (fl.State == FlowState.Joining || phase < MatchPhase.Station && (!s.Hosting || !s.ViaRelay))
            {
                st.Show = PanelState.Screen.Joining;
                st.Name = "joining";
                st.Prompts = prompts.ToArray();
                return st;
            }
            if (fl.State == FlowState.Station)
            {
                st.Show = PanelState.Screen.Station;
                // The message comes from the flow's first line, then the session message, then a
                // live notice.
                st.Message = fs.Lines.Count > 0 ? fs.Lines[0] : s.Message.Length > 0 ? s.Message : saying ? LastWords : "";
                if (CanCopy(s)) prompts.Insert(0, new PanelState.Prompt(CopyWord(fam), "COPY THE CODE"));
                if (s.Party) PartyState(s, mt, st, prompts, fam, size);
                st.Prompts = prompts.ToArray();
                // Examples: a friend present, me ready and him not, no message gives
                // "station-friend-ready"; a relay host alone with its code gives "station-code". A
                // party replaces this with e.g. "party-3-invited".
                st.Name = "station-" + (mt.OtherPresent
                              ? "friend" + (mt.MyReady ? "-ready" : "") + (mt.OtherReady ? "-hisready" : "")
                              : s.ViaRelay && s.Hosting ? st.JoinCode.Length > 0 ? "code" : "signing-in" : "alone")
                          + (st.Message.Length > 0 ? "-notice" : "");
                if (s.Party)
                    st.Name = "party-" + st.PartyRows.Length + (st.Invited ? "-invited" : "") + (st.Message.Length > 0 ? "-notice" : "");
            }
            else if (fl.State == FlowState.Countdown || s.RoundOn && !s.Released && fl.State == FlowState.Riding)
            {
                st.Show = PanelState.Screen.Countdown;
                st.Name = "countdown";
                long left = mt.CountdownRemainingMs;
                // Remaining time rounds up: 2100 ms shows 3, 1000 ms shows 1, and 0 or less shows
                // "GO".
                st.Title = left > 0 ? Mathf.CeilToInt(left / 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture) : "GO";
                st.Lines = fs.Lines.FindAll(PanelBuild.IsQuiet).ToArray();
            }
            else if (fl.State == FlowState.Table || fl.State == FlowState.Chosen || fl.State == FlowState.Hold)
            {
                st.Show = PanelState.Screen.Table;
                // Examples: "table-Table-keys", or "table-Chosen-" followed by the choice.
                st.Name = "table-" + fl.State + (fl.State == FlowState.Chosen ? "-" + fl.Choice : fl.TableKeys ? "-keys" : "");
                st.Title = fs.Title;
                st.Lines = fs.Lines.ToArray();
                st.Prompts = prompts.ToArray();
                // Tables return here, before SignOf, so no head sign is drawn on them.
                if (s.Party) LeaderboardState(s, mt, fl, st, fam);
                return st;
            }
            else if (fl.State == FlowState.Riding || fl.State == FlowState.Watching)
            {
                st.Show = PanelState.Screen.Round;
                st.Name = fl.State + (fl.PauseOpen ? "-pause" + fl.PauseFocus : "");
                st.Title = fs.Title;
                st.Lines = fs.Lines.ToArray();
                st.Focus = fs.Focus;
                st.Prompts = prompts.ToArray();
                // The leave bar shows only while riding.
                if (fl.State != FlowState.Riding) st.Hold = 0f;
                if (FriendMarkerView.Visible)
                {
                    st.Marker = true;
                    st.MarkerWords = FriendMarkerView.Words;
                    st.MarkerRight = FriendMarkerView.StackAtRight;
                    st.MarkerArrow = FriendMarker.ArrowName(FriendMarkerView.Arrow);
                    st.MarkerTurn = FriendMarker.Turn(FriendMarkerView.Arrow);
                }
            }
            else return null;
            // The station, countdown and round screens get the other rider's head sign.
            SignOf(s, size, st);
            return st;
        }

        /// <summary>The party's station: ready key, lobby clock, a head sign over each other rider, the rows, invite and find prompts.</summary>
        private void PartyState(OnlineSession s, OnlineMatch mt, PanelState st, List<PanelState.Prompt> prompts, ControlFamily fam, Vector2 size)
        {
            string readyWord = FlowKeys.Word(FlowKey.Ready, fam);
            string startWord = FlowKeys.Word(FlowKey.Start, fam);
            prompts.RemoveAll(p => p.Key == readyWord || p.Key == startWord);
            st.ReadyCall = true;
            st.ReadyKey = readyWord;
            // Whole seconds rounded up, or -1 when the lobby clock is off.
            st.LobbyLeftS = mt.LobbyClockOn ? Mathf.CeilToInt(mt.LobbyClockLeftMs / 1000f) : -1;
            st.Sign = false;
            var heads = new List<PanelState.Head>();
            int notReady = 0;
            // Places run 0 to 7; my own place is kept in the count but gets no head sign.
            for (byte place = 0; place < 8; place++)
            {
                if (!mt.PlayerPresent(place) && place != mt.MyPlace) continue;
                bool ready = mt.PlayerReady(place);
                if (!ready) notReady++;
                if (place != mt.MyPlace && HeadAt(s.ViewOf(place), size, out var at, out bool front))
                    heads.Add(new PanelState.Head { At = at, InFront = front, Name = mt.PlayerName(place), Ready = ready });
            }
            st.NotReady = notReady;
            st.Heads = heads.ToArray();
            st.Party = true;
            st.PartyRows = Party.PartyRows.Of(new Party.PartyRows.MatchSeats(mt));
            st.InviteLink = InviteOf(s);
            st.Invited = Time.realtimeSinceStartup < invitedUntil;
            // Shows waiting for a relay host whose invite link is not there yet.
            st.PartyWaiting = s.Hosting && s.ViaRelay && st.InviteLink.Length == 0;
            if (CanInvite(s)) prompts.Insert(0, new PanelState.Prompt(CopyWord(fam), "INVITE FRIEND"));
            if (CanFind(s)) prompts.Insert(0, new PanelState.Prompt(FindWord(fam), "FIND MATCH"));
            st.FindWords = finder != null ? finder.Line(st.Dots) : "";
        }

        /// <summary>
        /// Standings, then the winner line, then either the back-to-lobby seconds or a waiting
        /// line. The only prompt is the confirm key, and only on a table that takes keys.
        /// </summary>
        private static void LeaderboardState(OnlineSession s, OnlineMatch mt, RoundFlow fl, PanelState st, ControlFamily fam)
        {
            st.Name = "leaderboard-" + fl.State;
            st.Title = "LEADERBOARD";
            var lines = Party.PartyBoard.Lines(mt.Results, p => fl.NameOf(p), p => mt.LapsOf(p));
            lines.Add(Party.PartyBoard.Winner(mt.Results, p => fl.NameOf(p), p => mt.LapsOf(p)));
            if (fl.State == FlowState.Table && s.BoardLeftS >= 0) lines.Add("BACK TO THE LOBBY IN " + s.BoardLeftS + " S");
            else if (fl.State == FlowState.Chosen) lines.Add("WAITING FOR THE OTHERS");
            st.Lines = lines.ToArray();
            st.Prompts = fl.State == FlowState.Table && fl.TableKeys
                ? new[] { Pr(FlowKey.Confirm, fam, "BACK TO LOBBY") }
                : new PanelState.Prompt[0];
        }

        /// <summary>
        /// Place 0 is marked as host. Mode words show for any mode other than free for all or with
        /// more than two riders. With two riders in free for all, only the host at the station sees
        /// the "MODE 1V1" hint.
        /// </summary>
        private static void FillRiders(OnlineSession s, OnlineMatch mt, PanelState st)
        {
            var riders = new List<PanelState.RiderRow>();
            for (byte place = 0; place < 8; place++)
                if (place != mt.MyPlace && mt.PlayerPresent(place))
                    riders.Add(new PanelState.RiderRow { Name = mt.PlayerName(place), Ready = mt.PlayerReady(place), Host = place == 0 });
            st.Riders = riders.ToArray();
            if (mt.Mode != MatchMode.FreeForAll || mt.PlayerCount > 2)
            {
                st.ModeWords = "MODE " + MatchModes.Name(mt.Mode) + (mt.IsHost ? ": M CHANGES IT" : "");
                return;
            }
            if (mt.IsHost && mt.Phase == MatchPhase.Station) st.ModeWords = "MODE 1V1: M CHANGES IT";
        }

        /// <summary>
        /// Copying is for a solo relay host that has its code and is still alone.
        /// </summary>
        private bool CanCopy(OnlineSession s) =>
            !s.Party && s.ViaRelay && s.Hosting && s.JoinCode.Length > 0 && s.Match != null && !s.Match.OtherPresent;

        /// <summary>
        /// The two-second badge is set even in batch mode, where the code is only logged.
        /// </summary>
        private void CopyCode(string code)
        {
            copiedUntil = Time.realtimeSinceStartup + 2f;
            if (Application.isBatchMode)
            {
                UnityEngine.Debug.Log("[Online] FACT copy: the code would be copied (batch mode, the clipboard untouched): " + code);
                return;
            }
            GUIUtility.systemCopyBuffer = code;
            UnityEngine.Debug.Log("[Online] FACT copy: the code copied to the clipboard");
        }

        /// <summary>Where a rider's head sign lands on a picture of this size, and whether it is in front of the camera.</summary>
        private static bool HeadAt(RemoteRiderView v, Vector2 size, out Vector2 at, out bool front)
        {
            at = default;
            front = false;
            if (v == null || !v.Shown || !v.IsBound || WatchCamView.Dark) return false;
            var flow = GameFlow.Instance;
            var cam = flow != null && flow.Stage != null && flow.Stage.Camera != null ? flow.Stage.Camera : Camera.main;
            if (cam == null) return false;
            var head = v.Skeleton.bones[6];
            Vector3 anchor = (head != null ? head.position : v.transform.position + Vector3.up * 1.6f) + Vector3.up * SignAboveHead;
            float savedAspect = cam.aspect;
            cam.aspect = size.x / Mathf.Max(1f, size.y);
            Vector3 vp = cam.WorldToViewportPoint(anchor);
            cam.ResetAspect();
            if (Mathf.Abs(cam.aspect - savedAspect) > 0.0001f) cam.aspect = savedAspect;
            // Points farther than 80 along the view axis are dropped; points within 0.3 count as
            // behind the camera.
            if (vp.z > 80f) return false;
            front = vp.z > 0.3f;
            at = new Vector2(vp.x * size.x, (1f - vp.y) * size.y);
            return true;
        }

        /// <summary>
        /// The same projection as HeadAt, for the session's single View, with the other rider's
        /// name on the sign.
        /// </summary>
        private void SignOf(OnlineSession s, Vector2 size, PanelState st)
        {
            if (st.Party) return; // the party shows each mate by the head signs
            RemoteRiderView v = s.View;
            if (v == null || !v.Shown || !v.IsBound) return;
            if (WatchCamView.Dark) return;
            var flow = GameFlow.Instance;
            var cam = flow != null && flow.Stage != null && flow.Stage.Camera != null ? flow.Stage.Camera : Camera.main;
            if (cam == null) return;
            var head = v.Skeleton.bones[6];
            Vector3 anchor = (head != null ? head.position : v.transform.position + Vector3.up * 1.6f) + Vector3.up * SignAboveHead;
            float savedAspect = cam.aspect;
            cam.aspect = size.x / Mathf.Max(1f, size.y);
            Vector3 vp = cam.WorldToViewportPoint(anchor);
            cam.ResetAspect();
            if (Mathf.Abs(cam.aspect - savedAspect) > 0.0001f) cam.aspect = savedAspect;
            if (vp.z > 80f) return; // far past the end of the camera's reach: not on screen
            st.Sign = true;
            st.SignInFront = vp.z > 0.3f;
            st.SignAt = new Vector2(vp.x * size.x, (1f - vp.y) * size.y);
            st.SignName = st.OtherName;
        }

        /// <summary>The name of the screen the panel shows right now, or "none".</summary>
        public static string ScreenName()
        {
            if (Instance == null) return "none";
            var st = Instance.StateNow(new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height));
            return st != null && st.Show != PanelState.Screen.Closed ? st.Name : "none";
        }

        /// <summary>The online family's own tour checks: "online panel|field|copied|marker|heads|phase|find|invited|party|partyready|prompts|prompticons|keyicons".</summary>
        private static bool TourCheck(string what, string want, out bool ok, out string said)
        {
            if (what == "online")
            {
                var w = want.Split(' ');
                string part = w[0];
                string onlineWant = w.Length > 1 ? string.Join(" ", w, 1, w.Length - 1) : "";
                string got = null;
                var screenSize = new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
                if (part == "panel") got = OnlinePanel.ScreenName();
                else if (part == "field") { var f = Instance != null ? Instance.field.ToString().Trim() : ""; got = f.Length == 0 ? "empty" : IsCodeShape(f) ? "code" : IsAddressShape(f) ? "address" : "other"; }
                else if (part == "copied") got = Instance != null && Time.realtimeSinceStartup < Instance.copiedUntil ? "true" : "false";
                else if (part == "marker") got = FriendMarkerView.Visible ? "true" : "false";
                else if (part == "heads")
                {
                    PanelList pl = PromptRows.ListFor(screenSize);
                    got = (pl != null ? pl.HeadsDrawn : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (part == "phase") got = OnlineSession.Current != null && OnlineSession.Current.Match != null ? OnlineSession.Current.Match.Phase.ToString() : "None";
                else if (part == "find") got = Instance != null && Instance.finder != null ? Instance.finder.Now.ToString() : "Idle";
                else if (part == "invited") got = Instance != null && Time.realtimeSinceStartup < Instance.invitedUntil ? "true" : "false";
                else if (part == "party" || part == "partyready")
                {
                    var s = OnlineSession.Current;
                    var rows = s != null && s.Party && s.Match != null ? Party.PartyRows.Of(new Party.PartyRows.MatchSeats(s.Match)) : new Party.PartyRow[0];
                    int just = 0;
                    foreach (var r in rows) if (part == "party" || r.Ready) just++;
                    got = just.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (part == "prompts")
                    got = PromptRows.Chips(screenSize).ToString(System.Globalization.CultureInfo.InvariantCulture);
                else if (part == "prompticons")
                    got = PromptRows.Icons(screenSize);
                else if (part == "keyicons")
                    got = PromptRows.Icons(screenSize, true);
                if (got != null)
                {
                    ok = string.Equals(got, onlineWant, StringComparison.OrdinalIgnoreCase);
                    said = $"online {part} is {got}" + (ok ? "" : $", wanted {onlineWant}");
                    return true;
                }
            }
            return OnlineSession.TourCheck(what, want, out ok, out said);
        }

        /// <summary>
        /// Batch mode reads "-onlinePasteTest" instead of the clipboard. The text is logged only
        /// when it has a code or address shape. The raw text is returned, and Add trims it.
        /// </summary>
        private static string Paste()
        {
            string raw;
            if (!Application.isBatchMode)
                raw = GUIUtility.systemCopyBuffer ?? "";
            else
                raw = OnlineSession.Arg(System.Environment.GetCommandLineArgs(), "-onlinePasteTest") ?? "";
            var t = raw.Trim();
            bool code = IsCodeShape(t);
            bool address = IsAddressShape(t);
            UnityEngine.Debug.Log($"[Online] pasted {(code ? "a code: " + t : address ? "an address: " + t : t.Length + " characters that are neither a code nor an address (not logged)")}{(Application.isBatchMode ? " (batch mode: the test value, not the clipboard)" : "")}");
            return raw;
        }

        /// <summary>Six ASCII letters or digits: a whole invitation-code shape by itself, pasted or typed.</summary>
        public static bool IsCodeShape(string t) => t != null && t.Length == 6
            && System.Text.RegularExpressions.Regex.IsMatch(t, "^[A-Za-z0-9]+$");

        /// <summary>A dotted address or host name, with an optional :port, and nothing else.</summary>
        public static bool IsAddressShape(string t) => t != null && t.Length <= 64
            && System.Text.RegularExpressions.Regex.IsMatch(t,
                @"^[0-9]{1,3}(\.[0-9]{1,3}){3}(:[0-9]{1,5})?$|^\[[0-9A-Fa-f:]+\](:[0-9]{1,5})?$|^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+(:[0-9]{1,5})?$|^localhost(:[0-9]{1,5})?$");

        /// <summary>Logged once when both riders are at the station: the clearance to the nearest crowd rider and to the other rider.</summary>
        private void TogetherFact(OnlineSession s)
        {
            var mt = s.Match;
            bool together = mt != null && mt.Phase == MatchPhase.Station && s.View != null && s.View.Shown;
            if (!together) { togetherLogged = false; return; }
            if (togetherLogged) return;
            var flow = GameFlow.Instance;
            if (flow == null || flow.Stage == null || !flow.Stage.ClearanceNow(out float nearest, out string rider, out float other)) return;
            if (float.IsInfinity(other)) return; // the second rider has no avatar yet: keep watching until the picture is real
            togetherLogged = true;
            UnityEngine.Debug.Log($"[Online] FACT both arrived: nearest crowd rider {nearest.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} m ({rider}), the other {other.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} m");
        }

        /// <summary>Logged once when both riders are ready at the station.</summary>
        private void ReadyFact(OnlineSession s)
        {
            var mt = s.Match;
            bool bothReady = mt != null && mt.Phase == MatchPhase.Station && mt.MyReady && mt.OtherReady;
            if (!bothReady) { readyLogged = false; return; }
            if (readyLogged) return;
            readyLogged = true;
            var flow = GameFlow.Instance;
            if (flow == null || flow.Stage == null || !flow.Stage.ClearanceNow(out float nearest, out string rider, out float other)) return;
            UnityEngine.Debug.Log($"[Online] FACT at ready: nearest crowd rider {nearest.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} m ({rider}), the other {(float.IsInfinity(other) ? "none" : other.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m")}");
        }

        /// <summary>
        /// The open key's word per family; unknown families get "SELECT".
        /// </summary>
        public static string OpenWord(ControlFamily f)
        {
            switch (f)
            {
                case ControlFamily.Xbox: return "VIEW";
                case ControlFamily.PlayStation: return "CREATE";
                case ControlFamily.Keyboard: return "O";
            }
            return "SELECT";
        }

        private static string Dots() => new string('.', 1 + (int)Mathf.Repeat(Time.realtimeSinceStartup * 2f, 3f));

        /// <summary>
        /// Only the menu-side screens; session screens come from the flow state.
        /// </summary>
        private enum Screen
        {
            Closed,
            Choose,
            Join,
            Quick,
        }
    }
}
