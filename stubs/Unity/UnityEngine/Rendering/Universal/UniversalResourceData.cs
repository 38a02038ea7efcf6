// Stand-in for UnityEngine.Rendering.Universal.UniversalResourceData: the frame's URP textures (handles of no texture).
namespace UnityEngine.Rendering.Universal
{
    public class UniversalResourceData : ContextItem
    {
        public RenderGraphModule.TextureHandle activeColorTexture { get; set; }
        public RenderGraphModule.TextureHandle activeDepthTexture { get; set; }
        public RenderGraphModule.TextureHandle cameraDepthTexture { get; set; }
    public RenderGraphModule.TextureHandle internalColorLut { get; set; }
        public override void Reset() { }
    }
}
