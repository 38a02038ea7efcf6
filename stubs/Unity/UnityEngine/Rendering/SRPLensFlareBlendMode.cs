// Stand-in for UnityEngine.Rendering.SRPLensFlareBlendMode: lens flare blending.
namespace UnityEngine.Rendering
{
    public enum SRPLensFlareBlendMode { Additive = 0, Screen = 1, Premultiply = 2, Lerp = 3 }
}
