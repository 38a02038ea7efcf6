// Stand-in for UnityEngine.Rendering.Universal.ScriptableRendererData: URP renderer data, kept.
namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRendererData : ScriptableObject
    {
        public System.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures { get; } = new System.Collections.Generic.List<ScriptableRendererFeature>();
    }
}
