// Stand-in for UnityEngine.Rendering.RenderGraphModule.TextureHandle: a render graph texture handle.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct TextureHandle
    {
    }
}
