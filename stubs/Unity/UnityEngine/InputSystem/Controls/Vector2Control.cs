// Stand-in for UnityEngine.InputSystem.Controls.Vector2Control: a two-axis control.
namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; } = new AxisControl { name = "x" };
        public AxisControl y { get; } = new AxisControl { name = "y" };
        public override Vector2 ReadValue() => new Vector2(x.m_Value, y.m_Value);
        public override Vector2 ReadValueFromPreviousFrame() => new Vector2(x.m_Previous, y.m_Previous);
        public override float EvaluateMagnitude() => ReadValue().magnitude;
        internal virtual void Set(Vector2 v) { x.m_Value = v.x; y.m_Value = v.y; }
        internal virtual void Latch() { m_Previous = m_Value; x.m_Previous = x.m_Value; y.m_Previous = y.m_Value; }
    }
}
