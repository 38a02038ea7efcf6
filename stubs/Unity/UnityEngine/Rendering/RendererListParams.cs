// Stand-in for UnityEngine.Rendering.RendererListParams: what a renderer list draws.
namespace UnityEngine.Rendering
{
    public struct RendererListParams
    {
        public CullingResults cullingResults;
        public DrawingSettings drawSettings;
        public FilteringSettings filteringSettings;
        public RendererListParams(CullingResults cullingResults, DrawingSettings drawSettings, FilteringSettings filteringSettings)
        { this.cullingResults = cullingResults; this.drawSettings = drawSettings; this.filteringSettings = filteringSettings; }
    }
}
