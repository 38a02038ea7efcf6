// Stand-in for UnityEngine.InputSystem.InputControl<TValue>: a control with a typed value.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public abstract TValue ReadValueFromPreviousFrame();
        public override object ReadValueAsObject() => ReadValue();
    }
}
