// Stand-in for UnityEngine.Rendering.Universal.ColorAdjustments: URP colour adjustment settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(0f);
        public VolumeParameter<float> contrast = new VolumeParameter<float>(0f);
        public VolumeParameter<float> saturation = new VolumeParameter<float>(0f);
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>(Color.white);
    }
}
