// Stand-in for UnityEngine.Rendering.Universal.DepthOfFieldMode: URP's depth of field modes.
namespace UnityEngine.Rendering.Universal
{
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
}
