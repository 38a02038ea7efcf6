// Stand-in for UnityEngine.Rendering.VolumeProfile: a set of volume components, kept.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides flag is ignored here; in Unity it sets every parameter's override state.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new System.InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
        public bool Has<T>() where T : VolumeComponent => components.Exists(c => c is T);
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component != null;
        }
        public void Remove<T>() where T : VolumeComponent => components.RemoveAll(c => c is T);
    }
}
