// Stand-in for UnityEngine.Graphics: GPU copies done on the textures' pixel arrays (a blit's material draws nothing: it copies).
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            if (source == null) dest.Fill(Color.black); else dest.CopyFrom(source);
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, Material mat) { }

        // One face or slice and mip of a texture into another's: the level-0 pixels are copied here.
    public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
    {
        if (srcMip == 0 && dstMip == 0 && !(src is Cubemap) && !(dst is Cubemap)) CopyTexture(src, dst);
    }
    public static void CopyTexture(Texture src, Texture dst)
        {
            if (dst is RenderTexture rt) rt.CopyFrom(src);
            else if (dst is Texture2D t && src is Texture2D s && s.m_Data.Length == t.m_Data.Length) System.Array.Copy(s.m_Data, t.m_Data, s.m_Data.Length);
            else if (dst is Texture2D t2)
                for (int y = 0; y < t2.height; y++)
                    for (int x = 0; x < t2.width; x++)
                        t2.SetPixel(x, y, src is Texture2D s2 ? s2.GetPixel(x, y) : src is RenderTexture r ? r.GetPixel(x, y) : Color.black);
        }
    }
}
