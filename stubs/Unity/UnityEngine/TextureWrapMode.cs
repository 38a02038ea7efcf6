// Stand-in for UnityEngine.TextureWrapMode: texture wrapping.
namespace UnityEngine
{
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
}
