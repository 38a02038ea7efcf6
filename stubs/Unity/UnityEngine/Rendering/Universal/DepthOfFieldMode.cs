// Stand-in for UnityEngine.Rendering.Universal.DepthOfFieldMode: depth of field modes.
namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off = 0, Gaussian = 1, Bokeh = 2 }
}
