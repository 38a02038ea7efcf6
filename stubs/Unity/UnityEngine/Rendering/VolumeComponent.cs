// Stand-in for UnityEngine.Rendering.VolumeComponent: the base of volume settings, kept.
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        public virtual bool IsActive() => active;

        /// <summary>Sets every parameter's override flag (what VolumeProfile.Add's argument does).</summary>
        internal void SetAllOverrides(bool state)
        {
            foreach (FieldInfo f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(VolumeParameter<>))
                    f.FieldType.GetField("overrideState").SetValue(f.GetValue(this), state);
        }
    }
}
