// Stand-in for Rive.ViewModelInstanceBooleanProperty: a boolean property of a view-model instance, with its value.
namespace Rive
{
    public sealed class ViewModelInstanceBooleanProperty
    {
        bool m_Value;
        public bool Value { get => m_Value; set { if (!Equals(m_Value, value)) { m_Value = value; OnValueChanged?.Invoke(value); } } }
        public event System.Action<bool> OnValueChanged;
    }
}
