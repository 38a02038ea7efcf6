// Stand-in for UnityEngine.TextureUVOrigin: where texture coordinates start.
namespace UnityEngine
{
    public enum TextureUVOrigin { BottomLeft = 0, TopLeft = 1 }
}
