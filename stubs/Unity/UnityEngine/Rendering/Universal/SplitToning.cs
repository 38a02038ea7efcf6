// Stand-in for UnityEngine.Rendering.Universal.SplitToning: URP split toning settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class SplitToning : VolumeComponent
    {
        public VolumeParameter<Color> shadows = new VolumeParameter<Color>(Color.gray);
        public VolumeParameter<Color> highlights = new VolumeParameter<Color>(Color.gray);
        public VolumeParameter<float> balance = new VolumeParameter<float>(0f);
    }
}
