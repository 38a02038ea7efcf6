// Stand-in for UnityEngine.Rendering.Universal.UniversalRenderingData: the frame's culling results.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderingData : ContextItem
    {
        public CullingResults cullResults { get; set; }
        public override void Reset() { }
    }
}
