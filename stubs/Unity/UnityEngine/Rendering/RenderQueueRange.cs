// Stand-in for UnityEngine.Rendering.RenderQueueRange: a range of render queues.
namespace UnityEngine.Rendering
{
    public struct RenderQueueRange
    {
        public static RenderQueueRange all => new RenderQueueRange();
        public static RenderQueueRange opaque => new RenderQueueRange();
        public static RenderQueueRange transparent => new RenderQueueRange();
    }
}
