// Stand-in for UnityEngine.Rendering.RenderGraphModule.MSAASamples: MSAA sample counts.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public enum MSAASamples { None = 1, MSAA2x = 2, MSAA4x = 4, MSAA8x = 8 }
}
