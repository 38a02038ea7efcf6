// Stand-in for UnityEngine.Rendering.Universal.ScriptableRendererFeature: a URP renderer feature (kept).
namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
        public abstract void Create();
    }
}
