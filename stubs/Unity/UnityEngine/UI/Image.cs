// Stand-in for UnityEngine.UI.Image: a UI image (kept, draws nothing).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
    }
}
