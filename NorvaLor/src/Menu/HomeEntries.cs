using System;
using System.Collections.Generic;
using NorvaLor.Career;
using NorvaLor.Local;
using NorvaLor.Look;
using NorvaLor.Online;
using NorvaLor.Services;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The extra entries on the main menu: split screen, multiplayer, the street choice and
    /// any entry another part adds. The entries are drawn onto the still and in OnGUI,
    /// fade in when the menu appears, and act on the pick the menu model reports.
    /// </summary>
    [DefaultExecutionOrder(11)]
    public sealed class HomeEntries : MonoBehaviour
    {
        public GameFlow Flow;

        /// <summary>
        /// Add one home entry; the menu model's count of extras follows.
        /// </summary>
        public void Add(Entry e)
        {
            // A duplicate is ignored; the model's extra count is set only when Flow and its model
            // exist at the time of the call.
            if (!entries.Contains(e)) entries.Add(e);
            if (Flow != null && Flow.Model != null) Flow.Model.HomeExtras = entries.Count;
        }

        public int Count => entries.Count;
        public IReadOnlyList<Entry> Entries => entries;
        /// <summary>
        /// Career, account and Discord entries appear only through Add.
        /// </summary>
        readonly List<Entry> entries = new List<Entry>
        { Entry.SplitScreen, Entry.Online, Entry.Street };

        /// <summary>
        /// Raised for entries this class does not act on itself.
        /// </summary>
        public event Action<Entry> Chosen;

        public string Word(Entry e, MenuModel m)
        {
            switch (e)
            {
                case Entry.SplitScreen: return "SPLIT SCREEN";
                case Entry.Online: return "MULTIPLAYER";
                case Entry.Career: return "CAREER";
                // Falls back to fixed words while AccountGate supplies none.
                case Entry.Account: return AccountGate.Word == null ? "SIGN IN" : AccountGate.Word();
                case Entry.AccountUnity: return AccountGate.UnityWord == null ? "SIGN IN WITH UNITY" : AccountGate.UnityWord();
                case Entry.Discord: return "DISCORD";
                // Street, and any entry not listed above.
                default: return "STREET — " + m.StreetName;
            }
        }

        void OnEnable() { OffscreenCapture.OverlayTop += DrawOnStill; }
        void OnDisable() { OffscreenCapture.OverlayTop -= DrawOnStill; }

        /// <summary>
        /// The menu is up and no wipe is running.
        /// </summary>
        public bool Showing => Wanted && !PictureWipe.Running;

        public const float FadeIn = 0.15f;

        /// <summary>
        /// The fade-in, 0..1. appearAt &lt; 0 is held opaque.
        /// </summary>
        public float Alpha => appearAt < 0f ? 1f
            : Mathf.Clamp01((UiClock.Now - appearAt) / FadeIn);

        float appearAt = -1f;
        bool wasShowing;

        void LateUpdate()
        {
            bool s = Showing;
            if (s && !wasShowing)
                appearAt = UiClock.Now;   // every reappearance fades from the moment it shows again
            wasShowing = s;
            // This runs after Update has picked up the choice, so a pick is acted on in the same
            // frame.
            ActPending();
        }

        bool Wanted
        {
            get
            {
                // Needs extras, a held run, the main route, no local or online session, keys not
                // taken, no veil, and a main menu not opened by the game.
                if (Flow == null || Flow.Model == null || Flow.Model.HomeExtras <= 0) return false;
                var run = RunManager.Instance;
                if (run == null || !run.Held || Flow.Model.Route != MenuRoute.Main) return false;
                return LocalSession.Current == null && OnlineSession.Current == null
                    && (GameFlow.KeysTaken == null || !GameFlow.KeysTaken())
                    && !GameFlow.IsVeiled && !GameFlow.MainByGame;
            }
        }

        /// <summary>
        /// The words <see cref="Layout"/> lays out, in row order.
        /// </summary>
        public string[] Words()
        {
            var w = new string[entries.Count];
            // Needs Flow and its model to be set.
            for (int i = 0; i < w.Length; i++) w[i] = Word(entries[i], Flow.Model);
            return w;
        }

        /// <summary>
        /// The note line, while its time lasts.
        /// </summary>
        public string Note
        { get { return UiClock.Now < noteUntil ? note : ""; } }

        /// <summary>
        /// The entry panel for a surface of the given size: the words, the focused row,
        /// the note and the fade.
        /// </summary>
        public PanelList Layout(Vector2 size)
        {
            return HomeEntriesLayout.Build(size, Words(),
                Flow.Model.OnExtra ? Flow.Model.ExtraFocus : -1, Note,
                PanelFont.Get(), Alpha);
        }

        bool DrawOnStill(Texture2D still)
        {
            // Returns false without drawing while the entries are not showing.
            return Showing && PanelPainter.OntoStill(still,
                Layout(new Vector2(still.width, still.height)));
        }

        void OnGUI()
        {
            // Draws only on Repaint; the low depth puts it in front of OnGUI layers with higher
            // depth.
            if (Event.current.type != EventType.Repaint || !Showing) return;
            GUI.depth = -890;
            PanelPainter.PaintGui(Layout(new Vector2(Screen.width, Screen.height)));
        }

        void Update()
        {
            if (Flow == null || Flow.Model == null) return;
            // Taken every frame it is offered, not only while the menu shows.
            if (Flow.Model.ExtraChosen.Take(ref seenChosen) > 0)
                pending = Flow.Model.ChosenExtra;
        }

        void ActPending()
        {
            if (pending < 0 || Flow == null || Flow.Model == null) return;
            int choice = pending;
            // Cleared before the checks, so a pick that is out of range or made off the main route
            // is dropped rather than retried.
            pending = -1;
            if (choice >= entries.Count || Flow.Model.Route != MenuRoute.Main) return;
            Act(entries[choice]);
        }

        /// <summary>
        /// Shows a note under the entries for six seconds.
        /// </summary>
        public void Tell(string words) { note = words ?? ""; noteUntil = UiClock.Now + 6f; }

        /// <summary>
        /// A refusal note lasts four seconds, shorter than Tell's, and raises Refused.
        /// </summary>
        void Say(string words)
        {
            note = words; noteUntil = UiClock.Now + 4f;
            Flow.Model.Refused.Raise();
            Debug.Log("[Menu] home entry refused: " + words);
        }

        public const string NeedsPad = "CONNECT A CONTROLLER: PLAYER ONE ON THE PAD, TWO ON THE KEYBOARD";

        public const string DiscordInvite = "https://discord.gg/example-invite";

        public const string NoOnline = "ONLINE PLAY IS NOT IN THIS BUILD";

        /// <summary>
        /// Skips the range and route checks that a menu pick goes through.
        /// </summary>
        public void Choose(Entry e) { Act(e); }

        void Act(Entry e)
        {
            var m = Flow.Model;
            // Sign-in, Unity sign-in and Discord stay reachable while the account gate holds;
            // everything else is refused.
            if (e != Entry.Account && e != Entry.AccountUnity
                && e != Entry.Discord
                && AccountGate.Holds != null && AccountGate.Holds())
            { Flow.Model.Refused.Raise(); return; }
            switch (e)
            {
                case Entry.SplitScreen:
                    // Player one needs a pad; without one the entry is refused.
                    if (!(LocalRules.Device(0) is Gamepad))
                    { Say(NeedsPad); return; }
                    Debug.Log("[Menu] SPLIT SCREEN from the main menu");
                    LocalSession.Begin(false);
                    break;
                case Entry.Online:
                    // Opens the party straight away.
                    if (OnlinePanel.Instance == null)
                    { Say(NoOnline); return; }
                    Debug.Log("[Menu] MULTIPLAYER from the main menu: your party");
                    // Set before OpenParty runs.
                    LocalFriendMenu.OnlineStraight = true;
                    OnlinePanel.Instance.OpenParty();
                    break;
                case Entry.Street:
                    m.NextStreet();
                    Debug.Log("[Menu] the street for the next run: " + m.StreetName);
                    break;
                case Entry.Discord:
                    // Batch and editor runs do not open a browser.
                    if (Application.isBatchMode || Application.isEditor)
                    { Debug.Log("[Menu] DISCORD would open the invite"); break; }
                    Debug.Log("[Menu] DISCORD opens the invite");
                    Application.OpenURL(DiscordInvite);
                    break;
                default:
                    // This reaches Career, Account and AccountUnity; with no handlers nothing
                    // happens.
                    Chosen?.Invoke(e);
                    break;
            }
        }

        /// <summary>The services name the account entries by their boards: Sky signs in (Discord), Street with
        /// the Unity account, Rain is the Discord invite.</summary>
        public enum Entry { SplitScreen, Online, Street, Career, Account, AccountUnity, Discord,
            LeaderboardSky = Account, LeaderboardStreet = AccountUnity, LeaderboardRain = Discord }

        /// <summary>
        /// seenChosen is the count Take compares against; pending is -1 when no pick waits.
        /// </summary>
        int seenChosen, pending = -1;
        string note = "";
        float noteUntil;
    }
}
