// Stand-in for UnityEngine.Rendering.FilteringSettings: which renderers are drawn (kept).
namespace UnityEngine.Rendering
{
    public struct FilteringSettings
    {
        public RenderQueueRange renderQueueRange { get; set; }
        public int layerMask { get; set; }
        /// <summary>
        /// renderingLayerMask and excludeMotionVectorObjects are dropped here; Unity keeps them.
        /// </summary>
        public FilteringSettings(RenderQueueRange? renderQueueRange = null, int layerMask = -1, uint renderingLayerMask = uint.MaxValue, int excludeMotionVectorObjects = 0)
        {
            this.renderQueueRange = renderQueueRange ?? RenderQueueRange.all; this.layerMask = layerMask;
        }
    }
}
