// Stand-in for UnityEngine.Rendering.RenderGraphModule.RendererListHandle: a render graph renderer list handle.
namespace UnityEngine.Rendering.RenderGraphModule
{
    public struct RendererListHandle
    {
        public bool IsValid() => false;
    }
}
