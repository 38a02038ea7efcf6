// Stand-in for UnityEngine.Rendering.SRPLensFlareType: lens flare element kinds.
namespace UnityEngine.Rendering
{
    public enum SRPLensFlareType { Image = 0, Circle = 1, Polygon = 2, Ring = 3 }
}
