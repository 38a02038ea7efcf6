// Stand-in for UnityEngine.TextClipping: IMGUI text clipping.
namespace UnityEngine
{
    public enum TextClipping { Overflow = 0, Clip = 1 }
}
