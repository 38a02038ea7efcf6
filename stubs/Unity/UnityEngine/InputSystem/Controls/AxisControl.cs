// Stand-in for UnityEngine.InputSystem.Controls.AxisControl: a float control.
namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public override float ReadValue() => m_Value;
        public override float ReadValueFromPreviousFrame() => m_Previous;
    }
}
