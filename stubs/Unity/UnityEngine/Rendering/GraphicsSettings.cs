// Stand-in for UnityEngine.Rendering.GraphicsSettings: the render pipeline in use (a plain URP asset).
namespace UnityEngine.Rendering
{
    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; } = ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }
}
