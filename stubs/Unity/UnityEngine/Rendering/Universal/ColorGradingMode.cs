// Stand-in for UnityEngine.Rendering.Universal.ColorGradingMode: color grading range.
namespace UnityEngine.Rendering.Universal
{
    public enum ColorGradingMode { LowDynamicRange = 0, HighDynamicRange = 1 }
}
