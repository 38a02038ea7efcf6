// Stand-in for UnityEngine.Rendering.Universal.FilmGrainLookup: URP's film grain textures.
namespace UnityEngine.Rendering.Universal
{
    public enum FilmGrainLookup { Thin1, Medium, Medium2 }
}
