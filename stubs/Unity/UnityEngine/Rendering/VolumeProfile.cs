// Stand-in for UnityEngine.Rendering.VolumeProfile: a set of volume components, kept.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            c.SetAllOverrides(overrides);
            components.Add(c);
            return c;
        }

        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);

        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }
}
