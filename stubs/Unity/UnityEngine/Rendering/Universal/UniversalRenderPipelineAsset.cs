// Stand-in for UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset: the URP settings (kept).
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public float shadowDistance { get; set; } = 50f;
    }
}
