// Stand-in for UnityEngine.Rendering.Universal.LensDistortion: URP lens distortion settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> scale = new VolumeParameter<float>(1f);
    }
}
