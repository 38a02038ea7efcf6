// Stand-in for UnityEngine.Rendering.RenderGraphModule.DepthBits: depth buffer sizes.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }
}
