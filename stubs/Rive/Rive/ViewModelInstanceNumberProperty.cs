// Stand-in for Rive.ViewModelInstanceNumberProperty: a number property of a view-model instance, with its value.
namespace Rive
{
    public sealed class ViewModelInstanceNumberProperty
    {
        float m_Value;
        public float Value { get => m_Value; set { if (!Equals(m_Value, value)) { m_Value = value; OnValueChanged?.Invoke(value); } } }
        public event System.Action<float> OnValueChanged;
    }
}
