// Stand-in for UnityEngine.TextureFormat: texture pixel formats.
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9, RGBAHalf = 17, RGBAFloat = 20, RG16 = 62, R8 = 63 }
}
