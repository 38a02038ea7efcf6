// Stand-in for UnityEngine.RenderTexture: a render target; nothing renders into it, so it holds the pixels it was cleared to or blitted with.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        internal Color[] m_Pixels;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool sRGB { get; }
    public UnityEngine.Rendering.TextureDimension dimension { get; set; } = UnityEngine.Rendering.TextureDimension.Tex2D;
    public UnityEngine.Experimental.Rendering.GraphicsFormat graphicsFormat { get; set; }
    public int volumeDepth { get; set; } = 1;
    /// <summary>
    /// Does nothing here; Unity builds the texture's mip chain.
    /// </summary>
    public void GenerateMips() { }
        public override int width { get => m_Width; set { m_Width = value; m_Pixels = null; } }
        public override int height { get => m_Height; set { m_Height = value; m_Pixels = null; } }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB;
        }

        internal Color[] Pixels => m_Pixels ??= new Color[m_Width * m_Height];
        public bool IsCreated() => m_Pixels != null;
        public bool Create() { _ = Pixels; return true; }
        public void Release() { m_Pixels = null; }

        internal Color GetPixel(int x, int y) =>
            x < 0 || y < 0 || x >= m_Width || y >= m_Height ? Color.black : Pixels[y * m_Width + x];
        internal void Fill(Color c) => System.Array.Fill(Pixels, c);
        internal void CopyFrom(Texture source)
        {
            Color[] p = Pixels;
            // The same size: a plain copy.
            if (source is RenderTexture same && same.m_Width == m_Width && same.m_Height == m_Height) { System.Array.Copy(same.Pixels, p, p.Length); return; }
            if (source is Texture2D tex && tex.width == m_Width && tex.height == m_Height) { tex.ReadRow(0, p, 0, p.Length); return; }
            for (int y = 0; y < m_Height; y++)
                for (int x = 0; x < m_Width; x++)
                {
                    float u = (x + 0.5f) / m_Width, v = (y + 0.5f) / m_Height;
                    p[y * m_Width + x] = source is Texture2D t2 ? t2.GetPixelBilinear(u, v)
                        : source is RenderTexture rt && rt.m_Width > 0 ? rt.GetPixel((int)(u * rt.m_Width), (int)(v * rt.m_Height)) : Color.black;
                }
        }

        static readonly System.Collections.Generic.List<RenderTexture> pool = new System.Collections.Generic.List<RenderTexture>();
        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            // A pooled texture is matched on size and format only, so its depth buffer can differ
            // from depthBuffer; Unity also matches depth and other settings.
            for (int i = 0; i < pool.Count; i++)
                if (pool[i].m_Width == width && pool[i].m_Height == height && pool[i].format == format)
                {
                    RenderTexture rt = pool[i];
                    pool.RemoveAt(i);
                    return rt;
                }
            return new RenderTexture(width, height, depthBuffer, format);
        }
        /// <summary>
        /// The readWrite argument is ignored here; Unity's GetTemporary uses it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            GetTemporary(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
    }
}
