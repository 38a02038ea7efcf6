// Stand-in for UnityEngine.Texture: the base of textures (size, wrap and filter settings kept; drawn by no one).
namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount => 1;
    }
}
