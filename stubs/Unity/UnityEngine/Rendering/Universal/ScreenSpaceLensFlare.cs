// Stand-in for UnityEngine.Rendering.Universal.ScreenSpaceLensFlare: URP screen-space lens flare settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class ScreenSpaceLensFlare : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<Color> tintColor = new VolumeParameter<Color>(Color.white);
        public VolumeParameter<float> firstFlareIntensity = new VolumeParameter<float>(1f);
        public VolumeParameter<float> secondaryFlareIntensity = new VolumeParameter<float>(1f);
        public VolumeParameter<float> warpedFlareIntensity = new VolumeParameter<float>(1f);
        public VolumeParameter<float> streaksIntensity = new VolumeParameter<float>(1f);
        public VolumeParameter<int> bloomMip = new VolumeParameter<int>(1);
        public VolumeParameter<float> chromaticAbberationIntensity = new VolumeParameter<float>(0.5f);
    }
}
