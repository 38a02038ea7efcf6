// Stand-in for UnityEngine.Rendering.VolumeStack: the blended volume settings (defaults here).
namespace UnityEngine.Rendering
{
    public sealed class VolumeStack
    {
        readonly System.Collections.Generic.Dictionary<System.Type, VolumeComponent> m_Components = new System.Collections.Generic.Dictionary<System.Type, VolumeComponent>();
        public T GetComponent<T>() where T : VolumeComponent
        {
            if (!m_Components.TryGetValue(typeof(T), out VolumeComponent c)) m_Components[typeof(T)] = c = ScriptableObject.CreateInstance<T>();
            return (T)c;
        }
    }
}
