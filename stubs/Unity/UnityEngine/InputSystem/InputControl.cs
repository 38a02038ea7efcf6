// Stand-in for UnityEngine.InputSystem.InputControl: a control of a device: its value now and at the previous input update.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal float m_Value, m_Previous;
        public string name { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => "/" + device?.name + "/" + name;
        public string displayName => name;
        // How far the control is actuated (0 none, 1 full).
        public virtual float EvaluateMagnitude() => System.Math.Abs(m_Value);
        public abstract object ReadValueAsObject();
    public bool IsPressed(float buttonPressPoint = 0f) => EvaluateMagnitude() >= (buttonPressPoint > 0f ? buttonPressPoint : 0.5f);
        public override string ToString() => path;
    }
}
