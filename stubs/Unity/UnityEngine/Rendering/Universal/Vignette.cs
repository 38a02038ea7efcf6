// Stand-in for UnityEngine.Rendering.Universal.Vignette: URP vignette settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<Color> color = new VolumeParameter<Color>(Color.black);
        public VolumeParameter<Vector2> center = new VolumeParameter<Vector2>(new Vector2(0.5f, 0.5f));
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> smoothness = new VolumeParameter<float>(0.2f);
        public VolumeParameter<bool> rounded = new VolumeParameter<bool>(false);
    }
}
