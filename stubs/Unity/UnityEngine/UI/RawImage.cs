// Stand-in for UnityEngine.UI.RawImage: a UI raw texture image (kept, draws nothing).
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
    }
}
