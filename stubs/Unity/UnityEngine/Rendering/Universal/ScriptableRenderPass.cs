// Stand-in for UnityEngine.Rendering.Universal.ScriptableRenderPass: a URP render pass (recorded by no one).
namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRenderPass
    {
        public virtual void RecordRenderGraph(RenderGraphModule.RenderGraph renderGraph, ContextContainer frameData) { }
    }
}
