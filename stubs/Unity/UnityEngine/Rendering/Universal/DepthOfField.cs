// Stand-in for UnityEngine.Rendering.Universal.DepthOfField: URP depth of field settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    /// <summary>
    /// Values are stored as given, while URP clamps these, such as aperture to 1–32 and bladeCount
    /// to 3–9.
    /// </summary>
    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>(DepthOfFieldMode.Off);
        public VolumeParameter<float> gaussianStart = new VolumeParameter<float>(10f);
        public VolumeParameter<float> gaussianEnd = new VolumeParameter<float>(30f);
        public VolumeParameter<float> gaussianMaxRadius = new VolumeParameter<float>(1f);
        public VolumeParameter<bool> highQualitySampling = new VolumeParameter<bool>(false);
        public VolumeParameter<float> focusDistance = new VolumeParameter<float>(10f);
        public VolumeParameter<float> aperture = new VolumeParameter<float>(5.6f);
        public VolumeParameter<float> focalLength = new VolumeParameter<float>(50f);
        public VolumeParameter<int> bladeCount = new VolumeParameter<int>(5);
        public VolumeParameter<float> bladeCurvature = new VolumeParameter<float>(1f);
    }
}
