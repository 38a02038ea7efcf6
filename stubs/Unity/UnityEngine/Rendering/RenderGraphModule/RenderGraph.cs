// Stand-in for UnityEngine.Rendering.RenderGraphModule.RenderGraph: the render graph (records passes; runs none).
namespace UnityEngine.Rendering.RenderGraphModule
{
    public class RenderGraph
    {
    }
}
