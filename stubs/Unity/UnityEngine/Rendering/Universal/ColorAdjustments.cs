// Stand-in for UnityEngine.Rendering.Universal.ColorAdjustments: URP color adjustments settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
        public VolumeParameter<float> contrast = new VolumeParameter<float>(0f);
        public VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
    }
}
