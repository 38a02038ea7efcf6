// Stand-in for UnityEngine.Rendering.LensFlareComponentSRP: a lens flare (kept, drawn by no one).
namespace UnityEngine.Rendering
{
    public class LensFlareComponentSRP : MonoBehaviour
    {
        public LensFlareDataSRP lensFlareData { get; set; }
        public float intensity { get; set; } = 1f;
        public float maxAttenuationDistance { get; set; } = 100f;
        public float maxAttenuationScale { get; set; } = 100f;
        public AnimationCurve distanceAttenuationCurve { get; set; } = new AnimationCurve();
        public AnimationCurve scaleByDistanceCurve { get; set; } = new AnimationCurve();
        public AnimationCurve radialScreenAttenuationCurve { get; set; } = new AnimationCurve();
        public bool attenuationByLightShape { get; set; } = true;
        public bool useOcclusion { get; set; }
        public float occlusionRadius { get; set; } = 0.1f;
        public uint sampleCount { get; set; } = 32;
        public float occlusionOffset { get; set; } = 0.05f;
        public bool allowOffScreen { get; set; }
        public Light lightOverride { get; set; }
    }
}
