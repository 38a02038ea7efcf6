// Stand-in for UnityEngine.Rendering.Universal.ColorGradingMode: URP's colour grading modes.
namespace UnityEngine.Rendering.Universal
{
    public enum ColorGradingMode { LowDynamicRange, HighDynamicRange }
}
