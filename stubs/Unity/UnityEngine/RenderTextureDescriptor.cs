// Stand-in for UnityEngine.RenderTextureDescriptor: how a render texture is made.
namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public RenderTextureDescriptor(int width, int height) { this.width = width; this.height = height; depthBufferBits = 0; msaaSamples = 1; colorFormat = RenderTextureFormat.Default; }
    }
}
