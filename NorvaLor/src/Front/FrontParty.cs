using System;
using NorvaLor.Online;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Front
{
    /// <summary>The party screen, painted over the menu. Its state comes from the
    /// live source when one is set, else from the online panel, else from a named
    /// stand-in state. <c>-frontParty</c> boots it with a stand-in, and the
    /// <c>n</c> key walks the stand-ins.</summary>
    [DefaultExecutionOrder(13)]
    public sealed class FrontParty : MonoBehaviour
    {
        public const string Flag = "-frontParty";

        // The named stand-in group states, in order.
        static readonly string[] StandIns =
            { "signing", "alone", "invited", "friends", "lobby", "eight", "board" };

        /// <summary>The party's live source; the first answer it gives wins.</summary>
        public static System.Func<FrontPartyState> Live;

        public static FrontParty Instance { get; private set; }

        int standIn = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // This is set on every scene load, even when no party screen object is made.
            OnlinePanel.FrontTakes = st => FrontPartyState.FromPanel(st) != null;
            // One screen per process, and only once a RunManager exists.
            if (RunManager.Instance == null || Instance != null) return;
            var args = Environment.GetCommandLineArgs();
            // Under these flags no party screen object is made at all.
            foreach (var scriptedArg in new[] { "-tape", "-film", "-riglab", "-autopilot" })
                if (Array.IndexOf(args, scriptedArg) >= 0) return;   // no stand-in under the suite
            var go = new GameObject("Party screen (U03)");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<FrontParty>();
            // The argument names a stand-in state; an unknown name takes the first,
            // no name takes "alone".
            int at = Array.IndexOf(args, Flag);
            if (at >= 0)
                Instance.standIn = Mathf.Max(0, Array.IndexOf(StandIns,
                    at + 1 < args.Length ? args[at + 1].ToLowerInvariant() : "alone"));
            // The menu counts as veiled while a stand-in is up.
            var saved = NorvaLor.Menu.GameFlow.Veiled;
            // The earlier predicate is kept, and either one can veil the menu.
            NorvaLor.Menu.GameFlow.Veiled =
                () => (saved != null && saved()) || (Instance != null && Instance.StandInUp);
        }

        void Start()
        {
            // The menu tour's check for "party": the name of the state shown now.
            // A set predecessor still answers everything else.
            var prev = NorvaLor.Menu.MenuTour.Extra;
            // Only "party" is answered here. Every other check passes to the earlier handler, or
            // fails when there is none.
            NorvaLor.Menu.MenuTour.Extra = (string what, string want, out bool ok, out string said) =>
            {
                if (what == "party")
                {
                    FrontPartyState now = Instance != null ? Instance.Now() : null;
                    said = now == null ? "none" : now.Name;
                    ok = said == want;
                    return true;
                }
                if (prev != null) return prev(what, want, out ok, out said);
                ok = false; said = "";
                return false;
            };
        }

        void OnEnable()
        {
            // The subscription is paired with the removal in OnDisable, so a disabled screen
            // paints nothing onto stills.
            NorvaLor.Look.OffscreenCapture.OverlayTop += DrawOnStill;
        }

        void OnDisable()
        {
            NorvaLor.Look.OffscreenCapture.OverlayTop -= DrawOnStill;
        }

        void OnDestroy()
        {
            // The shared Instance is cleared only when it is this object.
            if (Instance == this) Instance = null;
        }

        // A stand-in shows only on the main menu route.
        bool StandInUp
        {
            get
            {
                if (standIn < 0) return false;
                var g = NorvaLor.Menu.GameFlow.Instance;
                return g != null && g.Model != null && g.Place == default
                    && g.Model.Route == NorvaLor.Menu.MenuRoute.Main;
            }
        }

        void Update()
        {
            if (standIn < 0) return;
            var kb = Keyboard.current;
            if (kb != null && kb.nKey.wasPressedThisFrame)
            {
                // n wraps from the last state back to the first.
                standIn = (standIn + 1) % StandIns.Length;
                Debug.Log("[FrontParty] stand-in state: " + StandIns[standIn]);
            }
        }

        /// <summary>The party state shown now, or null when there is none.</summary>
        public FrontPartyState Now()
        {
            if (Live != null)
            {
                var live = Live();
                if (live != null) return live;
            }
            if (OnlinePanel.Instance != null && !OnlinePanel.Bare)
            {
                var fromPanel = FrontPartyState.FromPanel(
                    OnlinePanel.Instance.StateFor(new Vector2(Screen.width, Screen.height)));
                if (fromPanel != null) return fromPanel;
            }
            if (!StandInUp) return null;
            return FrontPartyState.StandIn(StandIns[standIn], UiClock.Now);
        }

        ControlFamily Family()
        {
            if (OnlinePanel.Instance != null) return OnlinePanel.Family;
            var g = NorvaLor.Menu.GameFlow.Instance;
            return g != null && g.Binder != null ? g.Binder.PromptFamily : ControlFamily.Keyboard;
        }

        /// <summary>The party screen laid out for this size; null while off.</summary>
        public PanelList ListFor(Vector2 size)
        {
            var list = Now();
            PanelFont chrome = PanelFont.Get();
            // Without a state or a font the screen is off. DrawOnStill then returns false and
            // OnGUI draws nothing.
            if (list == null || chrome == null) return null;
            return FrontPartyLayout.Build(size, list, Family(), FrontData.Now(), chrome);
        }

        /// <summary>The capture overlay: the party screen painted onto a still, fresh each call.</summary>
        bool DrawOnStill(Texture2D still)
        {
            var list = ListFor(new Vector2(still.width, still.height));
            return list != null && PanelPainter.OntoStill(still, list);
        }

        // Painted over the menu on every repaint while the screen is up.
        void OnGUI()
        {
            // Only Repaint draws, and other IMGUI events pass through.
            if (Event.current.type != EventType.Repaint) return;
            var list = ListFor(new Vector2(Screen.width, Screen.height));
            if (list == null) return;
            // A lower depth paints over OnGUI scripts with a higher depth, so the screen lies over
            // the menu.
            GUI.depth = -880;
            PanelPainter.PaintGui(list);
        }
    }
}
