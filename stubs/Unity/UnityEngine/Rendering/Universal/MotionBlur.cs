// Stand-in for UnityEngine.Rendering.Universal.MotionBlur: URP motion blur settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class MotionBlur : VolumeComponent
    {
        public VolumeParameter<MotionBlurMode> mode = new VolumeParameter<MotionBlurMode>(MotionBlurMode.CameraOnly);
        public VolumeParameter<MotionBlurQuality> quality = new VolumeParameter<MotionBlurQuality>(MotionBlurQuality.Low);
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> clamp = new VolumeParameter<float>(0.05f);
    }
}
