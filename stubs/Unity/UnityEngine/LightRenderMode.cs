// Stand-in for UnityEngine.LightRenderMode: how a light is rendered.
namespace UnityEngine
{
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
}
