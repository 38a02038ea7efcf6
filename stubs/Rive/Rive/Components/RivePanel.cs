// Stand-in for Rive.Components.RivePanel: a panel holding Rive widgets (draws nothing).
namespace Rive.Components
{
    public class RivePanel : UnityEngine.MonoBehaviour
    {
    }
}
