using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using NorvaLor.Local;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Online;
using NorvaLor.Services;
using NorvaLor.Services.Boards;

namespace NorvaLor.Front
{
    /// <summary>
    /// The game's own main menu (U03). The game asks GameDrawsMain whether it draws the main page; the page itself is built by
    /// ListFor and painted both live (OnGUI) and onto captured stills (OffscreenCapture's overlay seam).
    /// </summary>
    [DefaultExecutionOrder(12)]
    public sealed class FrontMenu : MonoBehaviour
    {
        public static FrontMenu Instance { get; private set; }
        public const string Flag = "-frontMenu";
        public const string StandInFlag = "-frontStandIn";
        public const float FadeIn = 0.2f;

        /// <summary>Stands aside for the demo hosts (-tape, -film, -riglab, -autopilot), for "-frontMenu off", and for a batch run
        /// without -frontMenu; otherwise creates the menu and tells the game that it draws the main page.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Without a RunManager there is no run to hold. A second boot would make a second
            // menu.
            if (RunManager.Instance == null || Instance != null) return;
            string[] args = Environment.GetCommandLineArgs();
            foreach (string host in new[] { "-tape", "-film", "-riglab", "-autopilot" })
                if (Array.IndexOf(args, host) >= 0) return;     // a demo page: the old menu, or the tour's autopilot, is the page
            int i = Array.IndexOf(args, Flag);
            // The word after -frontMenu, lower-cased, so "OFF" also stands aside. It is null when
            // the flag is absent or comes last.
            string opt = i >= 0 && i + 1 < args.Length ? args[i + 1].ToLowerInvariant() : null;
            if (opt == "off" || (i < 0 && Application.isBatchMode))
            {
                // The one deliberate line: WHY the old menu stands.
                Debug.Log("[FrontMenu] the old main menu (" + (opt == "off" ? "-frontMenu off" : "a batch run without -frontMenu") + ")");
                return;
            }
            var go = new GameObject("Main menu (U03)");
            // Survives scene loads, so the menu and Instance persist across them.
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<FrontMenu>();
            // Read once at boot, and it controls the extra crew names in FrontData.Now.
            FrontData.StandIn = Array.IndexOf(args, StandInFlag) >= 0;
            // Reads Instance on every call, so after the menu is destroyed the game draws its own
            // main page again.
            GameFlow.GameDrawsMain = () => Instance != null && Instance.Here;
            Debug.Log("[FrontMenu] the main menu is the game's own (U03)" + (FrontData.StandIn ? ", stand-in social data" : ""));
        }

        private void Start()
        {
            // Answers the tour's frontFocus checks and hands every other check to the previous one.
            MenuTour.ExtraCheck prev = MenuTour.Extra;
            // Wraps whatever checker was already installed. It returns true only for the checks it
            // answered, and reports "none" while the page is not showing.
            MenuTour.Extra = (string what, string want, out bool ok, out string said) =>
            {
                if (what == "frontFocus")
                {
                    said = Instance == null ? "none" : Instance.Showing ? Instance.Focus.ToString() : "none";
                    ok = said == want;
                    return true;
                }
                if (prev != null) return prev(what, want, out ok, out said);
                ok = false;
                said = "";
                return false;
            };
        }

        /// <summary>
        /// The subscribe and unsubscribe are paired, so a disabled menu paints nothing onto stills.
        /// </summary>
        private void OnEnable() => OffscreenCapture.OverlayTop += DrawOnStill;
        private void OnDisable() => OffscreenCapture.OverlayTop -= DrawOnStill;
        /// <summary>
        /// Clears the static only when it still points at this menu.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }

        // ------------------------------------------------------------------ Items ------------------------------------------------------------------
        public enum Item { Multiplayer, Sesh, Split, Career, Rider, Gear, Tapes, Settings, Discord }
        private Item[][] rows;
        private int row, col;
        private bool wasShowing;

        /// <summary>The rows in order; CAREER only when the game's HomeEntries offers it.</summary>
        private void Rows()
        {
            HomeEntries home = GameFlow.Instance != null ? GameFlow.Instance.Home : null;
            bool career = home != null && ((IList<HomeEntries.Entry>)home.Entries).Contains(HomeEntries.Entry.Career);
            var r = new List<Item[]> { new Item[] { Item.Multiplayer }, new Item[] { Item.Sesh }, new Item[] { Item.Split } };
            if (career) r.Add(new Item[] { Item.Career });
            r.Add(new Item[] { Item.Rider, Item.Gear, Item.Tapes });
            r.Add(new Item[] { Item.Settings, Item.Discord });
            rows = r.ToArray();
        }

        /// <summary>
        /// Clamps a column left over from a wider row: col 2 on a one-item row gives index 0. It
        /// needs rows to be built, which Showing guarantees.
        /// </summary>
        public Item Focus => rows[row][Mathf.Min(col, rows[row].Length - 1)];

        /// <summary>The game sits on its main route in front mode, the run is held, and no local or online session is live.</summary>
        public bool Here
        {
            get
            {
                GameFlow g = GameFlow.Instance;
                if (g == null || g.Model == null || g.Place != Place.MainMenu || g.Model.Route != MenuRoute.Main) return false;
                RunManager run = RunManager.Instance;
                return run != null && run.Held && LocalSession.Current == null && OnlineSession.Current == null;
            }
        }

        /// <summary>The screen actually shows (not just armed): no veil in front, the keys are free, and no picture wipe is running.</summary>
        public bool Showing
        {
            get
            {
                if (!Here || GameFlow.IsVeiled) return false;
                if (GameFlow.KeysTaken != null && GameFlow.KeysTaken.Invoke()) return false;
                if (PictureWipe.Running) return false;
                // False until the rows exist, so Focus and ListFor never index a null array.
                return rows != null;
            }
        }

        /// <summary>The page fades in over FadeIn seconds from the moment it starts showing. -1: not fading now.</summary>
        private float appearAt = -1f;
        /// <summary>
        /// No fade is running at -1. Example: 0.1 s after appearing, 0.1 / 0.2 gives an alpha of
        /// 0.5.
        /// </summary>
        private float Alpha => appearAt < 0f ? 1f : Mathf.Clamp01((UiClock.Now - appearAt) / FadeIn);

        private void Update()
        {
            // The rows are built once, on the first Update. A CAREER entry that HomeEntries offers
            // only later does not add a row.
            if (rows == null) Rows();
            bool now = Showing;
            // Set only on the rising edge, so every return to the page fades in again.
            if (now && !wasShowing) appearAt = UiClock.Now;
            if (now) FrontNews.Ask(this);
            wasShowing = now;
            // Keys wait 0.12 s into the 0.2 s fade, when alpha is about 0.6, so a press that lands
            // as the page appears does not also move or choose.
            if (!now || UiClock.Now - appearAt < 0.12f) return;   // keys wait until the fade has started to settle
            Keys();
        }

        private void Keys()
        {
            Keyboard kb = Keyboard.current;
            Gamepad pad = Gamepad.current;
            int dx = 0, dy = 0;
            bool confirm = false;
            if (kb != null)
            {
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) dy = -1;
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) dy = 1;
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) dx = -1;
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) dx = 1;
                confirm |= kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame;
            }
            if (pad != null)
            {
                // Pad checks run after the keyboard ones, so a pad direction overrides a key
                // pressed in the same frame. Within each device, down beats up and right beats
                // left.
                if (pad.dpad.up.wasPressedThisFrame || pad.leftStick.up.wasPressedThisFrame) dy = -1;
                if (pad.dpad.down.wasPressedThisFrame || pad.leftStick.down.wasPressedThisFrame) dy = 1;
                if (pad.dpad.left.wasPressedThisFrame || pad.leftStick.left.wasPressedThisFrame) dx = -1;
                if (pad.dpad.right.wasPressedThisFrame || pad.leftStick.right.wasPressedThisFrame) dx = 1;
                confirm |= pad.buttonSouth.wasPressedThisFrame;
            }
            // Only one action per frame: vertical beats horizontal, and horizontal beats confirm.
            if (dy != 0)
            {
                // Wraps both ways. Up from row 0 with 6 rows gives (0 - 1 + 6) % 6 = 5.
                row = (row + dy + rows.Length) % rows.Length;
                // The column carries over between rows but is lowered to fit. Going from TAPES
                // (col 2) to SESH stores col 0, so coming back lands on RIDER.
                col = Mathf.Min(col, rows[row].Length - 1);
                Moved();
            }
            else if (dx != 0 && rows[row].Length > 1)
            {
                col = (col + dx + rows[row].Length) % rows[row].Length;
                Moved();
            }
            // Once per frame however the confirm came in.
            else if (confirm && chosenFrame != Time.frameCount) { chosenFrame = Time.frameCount; Choose(Focus); }
        }
        private int chosenFrame = -1;

        private void Moved()
        {
            GameFlow g = GameFlow.Instance;
            g?.Model?.FocusMoved.Raise();
        }

        private void Choose(Item it)
        {
            GameFlow g = GameFlow.Instance;
            if (g == null || g.Model == null) return;
            MenuModel m = g.Model;
            HomeEntries home = g.Home;
            Debug.Log("[FrontMenu] " + Word(it) + " chosen");
            switch (it)
            {
                case Item.Multiplayer: if (home != null) home.Choose(HomeEntries.Entry.Online); break;
                case Item.Split: if (home != null) home.Choose(HomeEntries.Entry.SplitScreen); break;
                case Item.Career: if (home != null) home.Choose(HomeEntries.Entry.Career); break;
                case Item.Discord: if (home != null) home.Choose(HomeEntries.Entry.Discord); break;
                // SESH: the gough street unless one of its variants is already chosen, then START.
                case Item.Sesh:
                    // Keeps an already chosen gough variant, such as night, rather than resetting
                    // it. The match is case-sensitive.
                    if (!m.ChoiceKey.StartsWith("gough", StringComparison.Ordinal)) m.SetStreet("gough", true);
                    // Indices 0 to 4 are the main entries, the same ones Line reads from the
                    // binder's menu lines at 1 to 4.
                    m.ChooseMain(0);
                    break;
                case Item.Rider: m.ChooseMain(1); break;    // RIDE WITH ... -> the character screen
                case Item.Gear: m.ChooseMain(2); break;     // GEAR -> the gear easel
                case Item.Tapes: m.ChooseMain(3); break;    // TAPES -> the game's own replay-card page
                case Item.Settings: m.ChooseMain(4); break; // SETTINGS -> their doors
            }
        }

        public static string Word(Item it)
        {
            switch (it)
            {
                case Item.Multiplayer: return "MULTIPLAYER";
                case Item.Sesh: return "SESH GOUGH";
                case Item.Split: return "SPLIT SCREEN";
                case Item.Career: return "CAREER";
                case Item.Rider: return "RIDER";
                case Item.Gear: return "GEAR";
                case Item.Tapes: return "TAPES";
                case Item.Settings: return "SETTINGS";
                default: return "DISCORD";
            }
        }

        /// <summary>The focused row's sub-line: the binder's own menu lines where it has them, the built-in text as the fallback.</summary>
        private string Line(Item it)
        {
            GameFlow g = GameFlow.Instance;
            string[] old = g != null && g.Binder != null ? g.Binder.MenuLines() : null;
            // Falls back to the built-in text when there are no lines, too few lines, or an empty
            // line.
            string O(int i, string d) => old != null && i < old.Length && !string.IsNullOrEmpty(old[i]) ? old[i] : d;
            switch (it)
            {
                case Item.Multiplayer:
                    return "";
                case Item.Sesh:
                    return "JUST YOU — " + (g != null && g.Model != null && g.Model.StreetNight ? "GOUGH ST. NIGHT" : "GOUGH ST.");
                case Item.Split:
                    return "TWO ON ONE SCREEN — A PAD EACH";
                case Item.Career:
                    return "CHALLENGES — SPONSORS — GEAR";
                case Item.Rider:
                    return O(1, "WHO RIDES");
                case Item.Gear:
                    return O(2, "GOGGLES — JACKET — BOARD");
                case Item.Tapes:
                    return O(3, "YOUR RUNS ON TAPE");
                case Item.Settings:
                    return O(4, "HUD — SOUND");
                default:
                    return "THE CREW ON DISCORD";
            }
        }

        // -------------------------------------------------------------- The piece ---------------------------------------------------------------
        /// <summary>Which control family the shown keys follow: the online panel's while it exists, else the binder's, else keyboard.</summary>
        private ControlFamily Family()
        {
            // The online panel's family wins whenever the panel exists, even if it is not on
            // screen.
            if (OnlinePanel.Instance != null) return OnlinePanel.Family;
            GameFlow g = GameFlow.Instance;
            return g != null && g.Binder != null ? g.Binder.PromptFamily : ControlFamily.Keyboard;
        }

        /// <summary>The front page's panel list for the given size. Null while the page doesn't show or no panel font is loaded.</summary>
        public PanelList ListFor(Vector2 size)
        {
            // Null here means that both the live path and the still path draw nothing.
            if (!Showing) return null;
            PanelFont f = PanelFont.Get();
            if (f == null) return null;
            GameFlow g = GameFlow.Instance;
            string note = g != null && g.Home != null ? g.Home.Note : "";
            // The Max gives an elapsed time measured from zero when the page is drawn before any
            // Update has set appearAt.
            return FrontMenuLayout.Build(size, rows, row, col, Line(Focus), note, Family(), FrontData.Now(), Alpha, f, UiClock.Now - Mathf.Max(0f, appearAt));
        }

        /// <summary>The capture path (OffscreenCapture's overlay seam): the page painted onto the grabbed still.</summary>
        private bool DrawOnStill(Texture2D still)
        {
            PanelList list = ListFor(new Vector2(still.width, still.height));
            // Returns false when nothing was painted.
            return list != null && PanelPainter.OntoStill(still, list);
        }

        /// <summary>The live screen, as one more IMGUI overlay.</summary>
        private void OnGUI()
        {
            // Builds and paints only on Repaint, not on layout or input events.
            if (Event.current.type != EventType.Repaint) return;
            PanelList list = ListFor(new Vector2(Screen.width, Screen.height));
            if (list == null) return;
            // Lower depth draws above IMGUI scripts with a higher depth.
            GUI.depth = -880;
            PanelPainter.PaintGui(list);
        }
    }

    /// <summary>The social data the front page shows: the account, the party, the weekly board's top rows, the player's own week,
    /// the guest and offline states.</summary>
    public sealed class FrontData
    {
        public static bool StandIn;
        public string Account = ""; public string AccountKind = "";
        public string[] Party = new string[0];
        /// <summary>
        /// -1 means the board has given no online count.
        /// </summary>
        public int Online = -1;
        public string Course = "GOUGH ST.";
        public Row Me;                  // the player's own week on the board
        public bool Guest;              // the board knows the player only as a guest
        public string Ends = "";        // when the board's week ends, as text
        public bool Offline;            // the board is offline
        public Row[] Top = new Row[0];

        public struct Row
        {
            public int Rank;
            public string Name;         // already upper-case
            public int Score;
            public Row(int r, string n, int s) { Rank = r; Name = n; Score = s; }
        }

        public static FrontData Now()
        {
            var d = new FrontData();
            GameFlow g = GameFlow.Instance;
            string me = g != null && g.Model != null ? g.Model.Name.Shown : "";
            if (string.IsNullOrEmpty(me)) me = "YOU";
            // Just this rider, and -- stand-in only (-frontStandIn) -- a crew, so the multi-name layouts can be seen.
            d.Party = StandIn ? new[] { me, "MARCUS", "DEV" } : new[] { me };

            BoardsCache cache = BoardsCache.Current;
            if (cache != null)
            {
                // Called each time the data is built, which is every frame the page draws.
                cache.Want(BoardsView.Home);
                BoardsHome home = cache.Home;
                if (home != null)
                {
                    d.Online = home.Online;
                    var top = new List<Row>();
                    foreach (BoardsRow r in home.Top)
                        if (top.Count < 3) top.Add(new Row(r.Rank, (r.Name ?? "").ToUpperInvariant(), r.Score));
                    d.Top = top.ToArray();
                    // Carries the player's shown name, not the board's name for them.
                    if (home.YouWeek != null) d.Me = new Row(home.YouWeek.Rank, me, home.YouWeek.Score);
                    d.Guest = home.YouState == "guest" || cache.State == BoardsState.Guest;
                    d.Ends = home.WeekEndsAtMs > 0 && home.ServiceTimeMs > 0 ? BoardsJson.EndsIn(home.WeekEndsAtMs, home.ServiceTimeMs) : "";
                }
                // Set even when the board home has not arrived yet.
                d.Offline = cache.State == BoardsState.Offline;
            }

            // The account: the keeper session when it holds a token, else the account gate when it says signed in.
            KeeperLogin login = KeeperSession.Current;
            // A keeper token takes precedence over the account gate.
            if (login != null && !string.IsNullOrEmpty(login.Token))
            {
                d.Account = string.IsNullOrEmpty(login.Name) ? "SIGNED IN" : login.Name.ToUpperInvariant();
                d.AccountKind = "DISCORD";
            }
            else if (AccountGate.SignedIn != null && AccountGate.SignedIn.Invoke())
            {
                d.Account = "SIGNED IN"; d.AccountKind = "UNITY";
            }
            else if (StandIn) { d.Account = me; d.AccountKind = "DISCORD"; }
            return d;
        }
    }
}
