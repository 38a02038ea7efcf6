// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormat: graphics pixel formats.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, R16G16B16A16_SFloat = 48, B10G11R11_UFloatPack32 = 74 }
}
