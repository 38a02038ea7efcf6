// Stand-in for UnityEngine.Rendering.VolumeComponent: the base of volume settings, kept.
namespace UnityEngine.Rendering
{
    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    public virtual bool IsActive() => active;
    }
}
