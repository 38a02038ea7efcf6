// Stand-in for UnityEngine.Rendering.VolumeStack: the settings in force, here those of the enabled global volume of the highest priority that has the component.
namespace UnityEngine.Rendering
{
    public class VolumeStack
    {
        public T GetComponent<T>() where T : VolumeComponent
        {
            T best = null;
            float at = float.NegativeInfinity;
            foreach (Volume v in Volume.All)
            {
                if (!v.isActiveAndEnabled || !v.isGlobal || v.weight <= 0f || v.priority < at || v.profileRef == null) continue;
                if (v.profileRef.TryGet(out T c)) { best = c; at = v.priority; }
            }
            return best;
        }
    }
}
