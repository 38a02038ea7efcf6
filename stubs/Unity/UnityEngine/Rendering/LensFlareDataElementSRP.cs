// Stand-in for UnityEngine.Rendering.LensFlareDataElementSRP: one lens flare element, kept.
namespace UnityEngine.Rendering
{
    public class LensFlareDataElementSRP
    {
    }
}
