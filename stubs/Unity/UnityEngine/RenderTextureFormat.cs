// Stand-in for UnityEngine.RenderTextureFormat: render texture pixel formats.
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RGB111110Float = 22 }
}
