// Stand-in for UnityEngine.Rendering.Universal.LiftGammaGain: URP lift, gamma and gain settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class LiftGammaGain : VolumeComponent
    {
        public VolumeParameter<Vector4> lift = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
        public VolumeParameter<Vector4> gamma = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
        public VolumeParameter<Vector4> gain = new VolumeParameter<Vector4>(new Vector4(1f, 1f, 1f, 0f));
    }
}
