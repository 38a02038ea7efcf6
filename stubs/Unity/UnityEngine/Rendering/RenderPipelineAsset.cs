// Stand-in for UnityEngine.Rendering.RenderPipelineAsset: a render pipeline asset (its default material a plain lit one).
namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject
    {
        Material m_Default;
        public virtual Material defaultMaterial => m_Default ??= new Material(Shader.Find("Universal Render Pipeline/Lit"));
    }
}
