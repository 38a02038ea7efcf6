// Stand-in for UnityEngine.UI.Text: a UI text (kept, draws nothing).
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
    }
}
