// Stand-in for UnityEngine.Rendering.RenderGraphModule.IRasterRenderGraphBuilder: building a raster pass (nothing runs).
namespace UnityEngine.Rendering.RenderGraphModule
{
    public interface IRasterRenderGraphBuilder : System.IDisposable
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);
        void SetRenderAttachmentDepth(TextureHandle tex, AccessFlags flags = AccessFlags.Write);
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void UseRendererList(in RendererListHandle input);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
        void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId);
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }
}
