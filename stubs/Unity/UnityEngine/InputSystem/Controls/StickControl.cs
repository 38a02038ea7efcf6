// Stand-in for UnityEngine.InputSystem.Controls.StickControl: a thumbstick (with its four directions as buttons).
namespace UnityEngine.InputSystem.Controls
{
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl { name = "up" };
        public ButtonControl down { get; } = new ButtonControl { name = "down" };
        public ButtonControl left { get; } = new ButtonControl { name = "left" };
        public ButtonControl right { get; } = new ButtonControl { name = "right" };
        internal override void Set(Vector2 v)
        {
            base.Set(v);
            // Each direction takes the stick's full positive component here, values above 1
            // included, while Unity clamps each direction button to the range 0 to 1.
            up.m_Value = System.Math.Max(0f, v.y); down.m_Value = System.Math.Max(0f, -v.y);
            right.m_Value = System.Math.Max(0f, v.x); left.m_Value = System.Math.Max(0f, -v.x);
        }
        internal override void Latch()
        {
            base.Latch();
            up.m_Previous = up.m_Value; down.m_Previous = down.m_Value; left.m_Previous = left.m_Value; right.m_Previous = right.m_Value;
        }
    }
}
