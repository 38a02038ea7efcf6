// Stand-in for UnityEngine.Rendering.Universal.UniversalPostProcessingData: the frame's post-processing settings.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalPostProcessingData : ContextItem
    {
        public ColorGradingMode gradingMode { get; set; }
        public int lutSize { get; set; } = 32;
        public override void Reset() { }
    }
}
