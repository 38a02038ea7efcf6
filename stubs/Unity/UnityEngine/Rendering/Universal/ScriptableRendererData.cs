// Stand-in for UnityEngine.Rendering.Universal.ScriptableRendererData: URP renderer data, kept.
namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRendererData : ScriptableObject
    {
    }
}
