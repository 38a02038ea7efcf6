// Stand-in for UnityEngine.Rendering.Universal.Tonemapping: URP tonemapping settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
    }
}
