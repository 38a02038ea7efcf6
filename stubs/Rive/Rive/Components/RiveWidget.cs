// Stand-in for Rive.Components.RiveWidget: a widget showing an artboard (draws nothing).
namespace Rive.Components
{
    public class RiveWidget : UnityEngine.MonoBehaviour
    {
    }
}
