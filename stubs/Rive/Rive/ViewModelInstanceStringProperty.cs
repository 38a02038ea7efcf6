// Stand-in for Rive.ViewModelInstanceStringProperty: a string property of a view-model instance, with its value.
namespace Rive
{
    public sealed class ViewModelInstanceStringProperty
    {
        string m_Value;
        public string Value { get => m_Value; set { if (!Equals(m_Value, value)) { m_Value = value; OnValueChanged?.Invoke(value); } } }
        public event System.Action<string> OnValueChanged;
    }
}
