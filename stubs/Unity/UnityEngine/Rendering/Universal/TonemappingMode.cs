// Stand-in for UnityEngine.Rendering.Universal.TonemappingMode: tonemapping curves.
namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None = 0, Neutral = 1, ACES = 2 }
}
