// Stand-in for UnityEngine.Rendering.Universal.ChromaticAberration: URP chromatic aberration settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
    }
}
