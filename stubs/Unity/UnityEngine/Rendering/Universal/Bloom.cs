// Stand-in for UnityEngine.Rendering.Universal.Bloom: URP bloom settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> threshold = new VolumeParameter<float>(0.9f);
        public VolumeParameter<float> scatter = new VolumeParameter<float>(0.7f);
        public VolumeParameter<Color> tint = new VolumeParameter<Color>(Color.white);
    }
}
