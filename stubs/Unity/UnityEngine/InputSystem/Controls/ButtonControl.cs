// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl: a button (pressed at 0.5 and over), and whether it went down or up in this input update.
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : AxisControl
    {
        public const float pressPoint = 0.5f;
        public bool isPressed => m_Value >= pressPoint;
        public bool wasPressedThisFrame => m_Value >= pressPoint && m_Previous < pressPoint;
    }
}
