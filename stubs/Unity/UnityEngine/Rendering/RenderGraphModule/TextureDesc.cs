// Stand-in for UnityEngine.Rendering.RenderGraphModule.TextureDesc: how a render graph texture is made.
namespace UnityEngine.Rendering.RenderGraphModule
{
    /// <summary>
    /// Unlike Unity, the descriptor constructor keeps only width and height, and the two flags are
    /// ignored.
    /// </summary>
    public struct TextureDesc
    {
        public int width;
        public int height;
        public string name;
        public Experimental.Rendering.GraphicsFormat colorFormat;
        public DepthBits depthBufferBits;
        public MSAASamples msaaSamples;
        public bool clearBuffer;
        public bool bindTextureMS;
        public Experimental.Rendering.GraphicsFormat format;
        public Color clearColor;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public TextureDesc(int width, int height) : this() { this.width = width; this.height = height; }
        public TextureDesc(int width, int height, bool dynamicResolution, bool xrReady) : this(width, height) { }
        public TextureDesc(RenderTextureDescriptor input) : this() { width = input.width; height = input.height; }
    }
}
