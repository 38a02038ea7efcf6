// Stand-in for UnityEngine.Rendering.Universal.LensDistortion: URP lens distortion settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<Vector2> center = new VolumeParameter<Vector2>(new Vector2(0.5f, 0.5f));
        public VolumeParameter<float> scale = new VolumeParameter<float>(1f);
    }
}
