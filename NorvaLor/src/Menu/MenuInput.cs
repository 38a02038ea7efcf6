/*
 * Builds one frame of menu presses each time Read is called. The keyboard and gamepad presses are
 * ORed into a fresh MenuPresses, the summed directions pass through two NavRepeat counters, and
 * characters typed since the last Read are handed over. Read rehooks the text callback whenever
 * Keyboard.current changes. Release unhooks it, and Clear drops the buffered text and resets both
 * repeat counters.
 */
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace NorvaLor.Menu
{
    /// <summary>
    /// Reads one frame of menu presses: the raw keyboard and gamepad states for
    /// the buttons, Keyboard.onTextInput for what the player typed, and
    /// NavRepeat for the repeat beat of the directions on every device.
    /// </summary>
    public sealed class MenuInput
    {
        readonly NavRepeat vertical = new NavRepeat();
        readonly NavRepeat horizontal = new NavRepeat();
        readonly StringBuilder typed = new StringBuilder(16);
        Keyboard hooked;

        /// <summary>
        /// Moves the handler from the old keyboard to the current one, so a swapped keyboard never
        /// delivers text twice.
        /// </summary>
        void Hook()
        {
            Keyboard now = Keyboard.current;
            if (now == hooked)
            {
                return;
            }
            if (hooked != null)
            {
                hooked.onTextInput -= OnText;
            }
            hooked = now;
            if (hooked != null)
            {
                hooked.onTextInput += OnText;
            }
        }

        void OnText(char c)
        {
            // At most 32 characters are buffered between reads; any further ones are dropped.
            if (typed.Length < 32)
            {
                typed.Append(c);
            }
        }

        /// <summary>
        /// The keyboard's event holds a delegate to this instance, so this must run before the
        /// instance is discarded.
        /// </summary>
        public void Release()
        {
            if (hooked != null)
            {
                hooked.onTextInput -= OnText;
            }
            hooked = null;
        }

        public void Clear()
        {
            typed.Clear();
            vertical.Reset();
            horizontal.Reset();
        }

        public MenuPresses Read(bool pad, float now)
        {
            Hook();
            MenuPresses p = new MenuPresses();
            p.pad = pad;
            Keyboard kb = Keyboard.current;
            Gamepad pa = Gamepad.current;
            float rawV = 0f;
            float rawH = 0f;
            if (kb != null)
            {
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed)
                {
                    rawV += 1f;
                }
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed)
                {
                    rawV -= 1f;
                }
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed)
                {
                    rawH += 1f;
                }
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed)
                {
                    rawH -= 1f;
                }
                // Space counts as confirm but not as enter, so enter is true only for the two
                // Enter keys.
                p.confirm |= kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame;
                p.enter = kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame;
                p.back |= kb.escapeKey.wasPressedThisFrame;
                p.tabLeft |= kb.qKey.wasPressedThisFrame;
                p.tabRight |= kb.eKey.wasPressedThisFrame;
                p.confirmRider |= kb.fKey.wasPressedThisFrame;
                p.erase = kb.backspaceKey.wasPressedThisFrame;
            }
            if (pa != null)
            {
                Vector2 d = pa.dpad.ReadValue();
                Vector2 s = pa.leftStick.ReadValue();
                // On each axis, whichever of the d-pad and stick is larger wins. A d-pad y of 0
                // with a stick y of 0.6 gives 0.6, and a held keyboard key can add to it for a sum
                // of up to 2.
                rawV += Mathf.Abs(d.y) > Mathf.Abs(s.y) ? d.y : s.y;
                rawH += Mathf.Abs(d.x) > Mathf.Abs(s.x) ? d.x : s.x;
                p.confirm |= pa.buttonSouth.wasPressedThisFrame;
                p.back |= pa.buttonEast.wasPressedThisFrame;
                p.tabLeft |= pa.leftShoulder.wasPressedThisFrame;
                p.tabRight |= pa.rightShoulder.wasPressedThisFrame;
                p.confirmRider |= pa.buttonNorth.wasPressedThisFrame;
                p.padOut = pa.buttonWest.wasPressedThisFrame;
            }
            // The clamp brings a keyboard and a gamepad pushing together back into -1..1 before
            // NavRepeat sees it.
            p.vertical = vertical.Step(Mathf.Clamp(rawV, -1f, 1f), now);
            // NavRepeat steps opposite to the stick; turned back, right is positive
            p.horizontal = -horizontal.Step(Mathf.Clamp(rawH, -1f, 1f), now);
            // With nothing typed, p.typed keeps its default value, and the buffer is emptied only
            // when it is handed over.
            if (typed.Length > 0)
            {
                p.typed = typed.ToString();
                typed.Clear();
            }
            return p;
        }
    }
}
