// Stand-in for UnityEngine.Rendering.RenderGraphModule.RasterGraphContext: what a raster pass draws with (never run here).
namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct RasterGraphContext
    {
        public RasterCommandBuffer cmd;
        public TextureUVOrigin GetTextureUVOrigin(ref TextureHandle textureHandle) => TextureUVOrigin.BottomLeft;
    }
}
