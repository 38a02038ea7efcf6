// Stand-in for UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset: URP's pipeline settings, kept (nothing is rendered).
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
    }
}
