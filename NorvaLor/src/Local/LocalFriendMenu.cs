/*
 * Puts a two-row choice in front of the online address panel on the main menu: row 0 carries on
 * online, row 1 starts a local two-player session. Boot creates the object after scene load unless
 * a listed command-line flag rules it out. Update wraps GameFlow.KeysTaken once and, when the
 * panel wants keys, opens the choice instead, reading keyboard, pads and mouse. OnGUI and
 * DrawOnStill paint the same layout. Under -localMenuTour it also answers menu tour checks, and
 * OnDestroy hands back each hook it replaced if that hook is still its own.
 */
using System;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Online;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Local
{
    /// <summary>Offers the fixed two-player game and leaves both addresses unchanged.</summary>
    [DefaultExecutionOrder(215)]
    public sealed class LocalFriendMenu : MonoBehaviour
    {
        /// <summary>
        /// choosing means the choice is on screen. onlineChosen means online was already picked, so
        /// the choice stays shut until keys are released. ready means KeysTaken has been wrapped.
        /// </summary>
        private bool choosing, onlineChosen, ready;
        /// <summary>
        /// focus is the highlighted row, 0 or 1; opened is the frame the choice appeared, on which
        /// no confirm counts.
        /// </summary>
        private int focus, opened;
        private OnlinePanel panel;
        private Func<bool> originalKeys;
        private MenuTour.ExtraCheck originalTour;
        private readonly NavRepeat navigation = new NavRepeat();
        /// <summary>
        /// When set, the next time keys open the choice is skipped as if online had been picked,
        /// and the flag clears itself.
        /// </summary>
        public static bool OnlineStraight;

        private void Start()
        {
            // Tour checks are added only under -localMenuTour, chaining to any check already
            // installed.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-localMenuTour") < 0) return;
            originalTour = MenuTour.Extra;
            MenuTour.Extra = TourCheck;
        }

        /// <summary>
        /// Answers one named tour expectation. actual is turned into text and compared without
        /// case, so a true result matches "True" or "true". localFocus compares the row number
        /// exactly. Unknown names go to the previous check, or fail with false when there is none.
        /// </summary>
        private bool TourCheck(string what, string want, out bool ok, out string said)
        {
            bool actual;
            if (what == "localActive") actual = LocalSession.Current != null;
            else if (what == "localLeftRight") actual = LocalSession.Current != null
                && LocalSession.Current.Cameras[0].rect == new Rect(0, 0, .5f, 1)
                && LocalSession.Current.Cameras[1].rect == new Rect(.5f, 0, .5f, 1);
            else if (what == "localComplete") actual = LocalSession.Current != null
                && LocalSession.Current.Complete;
            else if (what == "localChoosing") actual = choosing;
            else if (what == "localPanelFits") actual = LocalMenuLayout.Fits(
                Layout(LocalMenuLayout.WindowSize), LocalMenuLayout.WindowSize);
            else if (what == "localFocus")
            {
                ok = focus.ToString() == want;
                said = "localFocus is " + focus;
                return true;
            }
            else if (what == "localHudVisible") actual = LocalUiDiagnostics.HudVisible != null
                && LocalUiDiagnostics.HudVisible();
            else if (what == "localWindowLayout") actual = LocalUiDiagnostics.WindowLayout != null
                && LocalUiDiagnostics.WindowLayout();
            else if (originalTour != null) return originalTour(what, want, out ok, out said);
            else { ok = false; said = "no local expectation"; return false; }
            ok = string.Equals(actual.ToString(), want, StringComparison.OrdinalIgnoreCase);
            said = what + " is " + actual;
            return true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Runs once after the first scene loads; it needs a RunManager and quits for any of
            // the listed modes.
            if (RunManager.Instance == null) return;
            foreach (string ordinary in new[] { "-autopilot", "-tape", "-film", "-riglab", "-host", "-join" })
                if (Array.IndexOf(Environment.GetCommandLineArgs(), ordinary) >= 0) return;
            // -menuKeys autopilot-proves the address panel; here there is no panel.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-menuKeys") >= 0
                && Array.IndexOf(Environment.GetCommandLineArgs(), "-localMenuTour") < 0) return;
            new GameObject("Play with a friend choice").AddComponent<LocalFriendMenu>();
        }

        // Paint last, so it sits over the composited rules box.
        private void OnEnable() => OffscreenCapture.OverlayTop += DrawOnStill;
        private void OnDisable() => OffscreenCapture.OverlayTop -= DrawOnStill;
        /// <summary>
        /// Returns false, leaving the still untouched, whenever the choice is shut.
        /// </summary>
        private bool DrawOnStill(Texture2D still)
        {
            // -localMenuTour also renders a live menu frame; only its grabbed copy changes.
            return choosing && PanelPainter.OntoStill(still,
                Layout(new Vector2(still.width, still.height)));
        }

        // Keyboard and mouse navigation share this row arrangement; the test and the window agree.
        public PanelList Layout(Vector2 size)
        {
            return LocalMenuLayout.Build(size, focus,
                LocalRules.Device(0) is Gamepad, PanelFont.Get());
        }

        // Holds the address keys back while either local choice is open.
        private bool TakesKeys()
            => choosing || LocalSession.Current != null
               || (originalKeys != null && originalKeys());

        private void Update()
        {
            var flow = GameFlow.Instance;
            if (flow == null || flow.Model == null) return;
            if (panel == null) panel = OnlinePanel.Instance;
            if (panel == null) return;
            // Wraps KeysTaken only once GameFlow has set one, keeping the old delegate for
            // keysOpen and for OnDestroy.
            if (!ready && GameFlow.KeysTaken != null)
            {
                originalKeys = GameFlow.KeysTaken;
                GameFlow.KeysTaken = TakesKeys;
                ready = true;
            }
            // A local game is running: keep the address book hidden.
            if (LocalSession.Current != null) { panel.enabled = false; return; }
            // The panel is re-enabled every frame unless the choice is covering it.
            if (!choosing) panel.enabled = true;
            // Leaving the main route, or a run that is not held, resets both choice flags and
            // shows the panel.
            if (flow.Model.Route != MenuRoute.Main || !RunManager.Instance.Held)
            {
                choosing = false; onlineChosen = false; panel.enabled = true; return;
            }

            // keysOpen asks the wrapped delegate rather than TakesKeys, so this menu's own claim
            // on the keys does not feed back into it.
            bool keysOpen = originalKeys != null && originalKeys();
            // Once keys are released, an earlier online pick is forgotten so the choice opens
            // again next time.
            if (!keysOpen) onlineChosen = false;
            // The proof switch also lets an autopilot join its known local host.
            if (OnlineStraight && keysOpen) { OnlineStraight = false; onlineChosen = true; }
            if (!choosing && keysOpen && !onlineChosen)
            {
                // Opening resets focus to the online row and the key repeat, and records the frame
                // so the press that opened the choice is not also read as a confirm.
                choosing = true; focus = 0; opened = Time.frameCount; navigation.Reset();
                panel.enabled = false;
            }
            if (!choosing || Time.frameCount == opened) return;
            var keys = Keyboard.current;
            // Escape or B shuts the choice and closes the panel through SendMessage; onlineChosen
            // stays false.
            if ((keys != null && keys.escapeKey.wasPressedThisFrame) || CancelFromPads())
            {
                choosing = false;
                // Hide the panel without losing player one's field or redactions.
                panel.SendMessage("Close");
                panel.enabled = true;
                return;
            }
            float axis = PadVertical();
            // The arrow keys and W/S also switch this menu's two choices.
            if (keys != null && (keys.upArrowKey.isPressed || keys.wKey.isPressed)) axis = 1;
            else if (keys != null && (keys.downArrowKey.isPressed || keys.sKey.isPressed)) axis = -1;
            // Any nonzero repeat step flips focus between 0 and 1, since there are only two rows.
            if (navigation.Step(axis, UiClock.Now) != 0) focus = 1 - focus;
            bool confirm = (keys != null && (keys.enterKey.wasPressedThisFrame
                                          || keys.spaceKey.wasPressedThisFrame))
                       || ConfirmFromPads();
            var mouse = Mouse.current;
            // Only a moving mouse changes focus, so a resting pointer does not undo key or pad
            // navigation. The y is flipped from the Input System's bottom-left origin to the
            // top-left origin of the layout rows.
            if (mouse != null && mouse.delta.ReadValue().sqrMagnitude > 0)
            {
                var point = mouse.position.ReadValue();
                point.y = LocalMenuLayout.WindowSize.y - point.y;
                for (int row = 0; row < 2; row++)
                    if (LocalMenuLayout.Row(LocalMenuLayout.WindowSize, row).Contains(point))
                        focus = row;
            }
            if (confirm) Choose(focus);
        }

        // Either controller confirms the focused choice.
        public static bool ConfirmFromPads()
        {
            // Only pads that LocalRules counts as usable are read; any one pressing south this
            // frame confirms.
            foreach (var pad in Gamepad.all)
                if (LocalRules.Usable(pad) && pad.buttonSouth.wasPressedThisFrame) return true;
            return false;
        }

        // B backs out to the single-player menu, like Escape.
        public static bool CancelFromPads()
        {
            foreach (var pad in Gamepad.all)
                if (LocalRules.Usable(pad) && pad.buttonEast.wasPressedThisFrame) return true;
            return false;
        }

        // The pad reads like the keyboard: up is positive.
        public static float PadVertical()
        {
            // A usable pad's d-pad beyond 0.5 wins at once. Otherwise the stick with the largest
            // magnitude across pads is used, so sticks at 0.3 and -0.7 give -0.7.
            float axis = 0;
            foreach (var pad in Gamepad.all)
            {
                if (!LocalRules.Usable(pad)) continue;
                float dpad = pad.dpad.y.ReadValue();
                if (Mathf.Abs(dpad) > .5f) return dpad;
                float stick = pad.leftStick.y.ReadValue();
                if (Mathf.Abs(stick) > Mathf.Abs(axis)) axis = stick;
            }
            return axis;
        }

        private void Choose(int row)
        {
            // Same frame guard as Update, since OnGUI buttons can call this too.
            if (!choosing || Time.frameCount == opened) return;
            focus = row;
            // Row 0 means online: the panel shows again, and onlineChosen keeps the choice shut.
            if (focus == 0) { choosing = false; onlineChosen = true; panel.enabled = true; return; }
            // A friend needs both halves of the screen and both players' controls.
            if (!(LocalRules.Device(0) is Gamepad))
            {
                // Local play is refused, with the choice left open, until player one's device is a
                // gamepad.
                Debug.Log("[Local] connect a controller: player one uses the pad, player two the keyboard");
                return;
            }
            // The panel closes before the session begins; Update then keeps it disabled while
            // LocalSession.Current is set.
            choosing = false;
            panel.SendMessage("Close");
            LocalSession.Begin(false);
        }

        private void OnGUI()
        {
            if (!choosing) return;
            var window = LocalMenuLayout.WindowSize;
            // Painted on every GUI event. Transparent buttons over each row take clicks, and a
            // mouse move over a row moves focus.
            PanelPainter.PaintGui(Layout(window));
            for (int row = 0; row < 2; row++)
            {
                var rect = LocalMenuLayout.Row(window, row);
                if (Event.current.type == EventType.MouseMove && rect.Contains(Event.current.mousePosition))
                    focus = row;
                if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) Choose(row);
            }
        }

        private void OnDestroy()
        {
            // Each hook is restored only if it still equals this instance's delegate, so a hook
            // installed later elsewhere is left alone.
            if (MenuTour.Extra == new MenuTour.ExtraCheck(TourCheck)) MenuTour.Extra = originalTour;
            if (GameFlow.KeysTaken == new Func<bool>(TakesKeys)) GameFlow.KeysTaken = originalKeys;
            if (panel != null) panel.enabled = true;
        }
    }
}
