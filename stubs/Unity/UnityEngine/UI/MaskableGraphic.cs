// Stand-in for UnityEngine.UI.MaskableGraphic: a UI graphic that masks can clip.
namespace UnityEngine.UI
{
    public class MaskableGraphic : Graphic
    {
    }
}
