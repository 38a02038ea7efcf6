// Stand-in for UnityEngine.Rendering.Universal.FilmGrainLookup: film grain patterns.
namespace UnityEngine.Rendering.Universal
{
    public enum FilmGrainLookup { Thin1 = 0, Thin2, Medium1, Medium2, Medium3, Medium4, Medium5, Medium6, Large01, Large02, Custom }
}
