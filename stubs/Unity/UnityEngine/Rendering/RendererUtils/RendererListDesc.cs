// Stand-in for UnityEngine.Rendering.RendererUtils.RendererListDesc: what a renderer list draws.
namespace UnityEngine.Rendering.RendererUtils
{
    public struct RendererListDesc
    {
        public RendererListDesc(ShaderTagId passName, CullingResults cullingResults, Camera camera) { }
        public RenderQueueRange renderQueueRange { get; set; }
        public int layerMask { get; set; }
    }
}
