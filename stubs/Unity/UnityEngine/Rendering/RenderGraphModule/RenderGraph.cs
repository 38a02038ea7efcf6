// Stand-in for UnityEngine.Rendering.RenderGraphModule.RenderGraph: the render graph (records passes; runs none).
namespace UnityEngine.Rendering.RenderGraphModule
{
    /// <summary>
    /// Unlike Unity, nothing is recorded: textures get only fresh nonzero ids, renderer lists are
    /// default handles, and the builder drops every call, so no render function ever runs.
    /// </summary>
    public class RenderGraph
    {
        int m_Next = 1;
        public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle { m_Id = m_Next++ };
        public RendererListHandle CreateRendererList(in RendererUtils.RendererListDesc desc) => new RendererListHandle();
        public RendererListHandle CreateRendererList(in RendererListParams desc) => new RendererListHandle();
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
        }
        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData, ProfilingSampler sampler) where PassData : class, new() =>
            AddRasterRenderPass(passName, out passData);

        sealed class Builder : IRasterRenderGraphBuilder
        {
            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write) { }
            public void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write) { }
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void UseRendererList(in RendererListHandle input) { }
            public void AllowPassCulling(bool value) { }
            public void AllowGlobalStateModification(bool value) { }
            public void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId) { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }
    }
}
