// Stand-in for UnityEngine.Rendering.Universal.ScriptableRenderPass: a URP render pass (enqueued, recorded by no one).
namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public ProfilingSampler profilingSampler { get; set; } = new ProfilingSampler("pass");
        public void ConfigureInput(ScriptableRenderPassInput passInput) { }
        public virtual void RecordRenderGraph(RenderGraphModule.RenderGraph renderGraph, ContextContainer frameData) { }
    }
}
