// Stand-in for UnityEngine.Rendering.Blitter: full-screen blits in render passes (draw nothing here).
namespace UnityEngine.Rendering
{
    public static class Blitter
    {
        /// <summary>
        /// Every overload draws nothing here; Unity's Blitter records a full-screen draw into cmd.
        /// </summary>
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, float mipLevel, bool bilinear) { }
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass) { }
        public static void BlitTexture(RasterCommandBuffer cmd, RenderGraphModule.TextureHandle source, Vector4 scaleBias, float mipLevel, bool bilinear) { }
        public static void BlitTexture(RasterCommandBuffer cmd, RenderGraphModule.TextureHandle source, Vector4 scaleBias, Material material, int pass) { }
    }
}
