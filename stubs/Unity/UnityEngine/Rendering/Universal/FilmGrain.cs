// Stand-in for UnityEngine.Rendering.Universal.FilmGrain: URP film grain settings on a volume (kept, applied by no one).
namespace UnityEngine.Rendering.Universal
{
    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new VolumeParameter<FilmGrainLookup>(FilmGrainLookup.Thin1);
        public VolumeParameter<float> intensity = new VolumeParameter<float>(0f);
        public VolumeParameter<float> response = new VolumeParameter<float>(0.8f);
        public VolumeParameter<Texture> texture = new VolumeParameter<Texture>(null);
    }
}
