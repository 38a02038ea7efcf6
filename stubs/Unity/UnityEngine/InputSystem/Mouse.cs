// Stand-in for UnityEngine.InputSystem.Mouse: a mouse (virtual): position, delta, scroll and buttons, set by a queued MouseState.
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public class Mouse : InputDevice
    {
        public static Mouse current { get; private set; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            position = Control<Vector2Control>("position"); delta = Control<Vector2Control>("delta"); scroll = Control<Vector2Control>("scroll");
            leftButton = Control<ButtonControl>("leftButton"); rightButton = Control<ButtonControl>("rightButton"); middleButton = Control<ButtonControl>("middleButton");
        }

        public override void MakeCurrent() => current = this;
        internal static void Forget(Mouse m) { if (current == m) current = null; }

        internal override void Latch()
        {
            base.Latch();
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
        }

        internal override void Apply(object state)
        {
            if (!(state is MouseState s)) return;
            // Each queued state replaces delta and scroll outright, while Unity's Mouse adds up
            // the deltas and scrolls of all state events in a frame.
            position.Set(s.position); delta.Set(s.delta); scroll.Set(s.scroll);
            leftButton.m_Value = (s.buttons & 1) != 0 ? 1f : 0f;
            rightButton.m_Value = (s.buttons & 2) != 0 ? 1f : 0f;
            middleButton.m_Value = (s.buttons & 4) != 0 ? 1f : 0f;
        }
    }
}
