// Stand-in for UnityEngine.Rendering.Universal.UniversalPostProcessingData: the frame's post-processing settings.
namespace UnityEngine.Rendering.Universal
{
    public class UniversalPostProcessingData : ContextItem
    {
        public bool isEnabled { get; set; }
        public override void Reset() { }
    }
}
