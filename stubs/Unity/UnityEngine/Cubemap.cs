// Stand-in for UnityEngine.Cubemap: six square faces of pixels.
namespace UnityEngine
{
    public sealed class Cubemap : Texture
    {
        readonly Color[][] m_Faces = new Color[6][];
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = m_Height = width;
            for (int i = 0; i < 6; i++) m_Faces[i] = new Color[width * width];
        }
        public void SetPixels(Color[] colors, CubemapFace face) { System.Array.Copy(colors, m_Faces[(int)face], System.Math.Min(colors.Length, m_Faces[(int)face].Length)); }
        public Color[] GetPixels(CubemapFace face) => (Color[])m_Faces[(int)face].Clone();
        /// <summary>
        /// Empty here; in Unity, Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }
}
