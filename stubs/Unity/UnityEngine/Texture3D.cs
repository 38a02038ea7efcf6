// Stand-in for UnityEngine.Texture3D: a volume texture holding its pixel array.
namespace UnityEngine
{
    public sealed class Texture3D : Texture
    {
        Color[] m_Pixels;
        public int depth { get; }
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width; m_Height = height; this.depth = depth;
            m_Pixels = new Color[width * height * depth];
        }
        public void SetPixels(Color[] colors) { System.Array.Copy(colors, m_Pixels, System.Math.Min(colors.Length, m_Pixels.Length)); }
        /// <summary>
        /// Ignores its data here; Unity copies it into the texture.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct { }
    public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
}
