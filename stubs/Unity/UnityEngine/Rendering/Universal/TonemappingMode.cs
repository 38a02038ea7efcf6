// Stand-in for UnityEngine.Rendering.Universal.TonemappingMode: URP's tonemapping modes.
namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }
}
