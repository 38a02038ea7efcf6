// Stand-in for UnityEngine.InputSystem.Keyboard: a keyboard (virtual: no physical one is attached): a KeyControl per Key, set by a queued KeyboardState; text input raised by QueueTextEvent.
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        readonly KeyControl[] m_Keys;
        public static Keyboard current { get; private set; }
        public event Action<char> onTextInput;
        /// <summary>
        /// Unity's keyboard also has synthetic shiftKey, ctrlKey and altKey controls, which this
        /// one lacks.
        /// </summary>
        public ButtonControl anyKey { get; }

        public Keyboard()
        {
            Array values = Enum.GetValues(typeof(Key));
            m_Keys = new KeyControl[values.Length];
            foreach (Key k in values)
            {
                if (k == Key.None) continue;
                string n = k.ToString();
                var c = Control<KeyControl>(char.ToLowerInvariant(n[0]) + n.Substring(1));
                c.keyCode = k;
                m_Keys[(int)k] = c;
            }
            anyKey = Control<ButtonControl>("anyKey");
        }

        /// <summary>
        /// Key.None gives null here, whereas Unity throws ArgumentOutOfRangeException for it.
        /// </summary>
        public KeyControl this[Key key] => m_Keys[(int)key];
        /// <summary>
        /// Named accessors exist for only some keys and the rest are reached through the Key
        /// indexer, whereas Unity has an accessor for every key.
        /// </summary>
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl zKey => this[Key.Z];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftCommandKey => this[Key.LeftMeta];
        public KeyControl rightCommandKey => this[Key.RightMeta];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];

        public override void MakeCurrent() => current = this;
        internal static void Forget(Keyboard k) { if (current == k) current = null; }
        internal void RaiseText(char c) => onTextInput?.Invoke(c);

        internal override void Apply(object state)
        {
            if (!(state is KeyboardState s)) return;
            bool any = false;
            foreach (KeyControl k in m_Keys)
            {
                if (k == null) continue;
                bool down = s.Get(k.keyCode);
                k.m_Value = down ? 1f : 0f;
                any |= down;
            }
            anyKey.m_Value = any ? 1f : 0f;
        }
    }
}
