// Stand-in for UnityEngine.InputSystem.Controls.DpadControl: a d-pad: four buttons read as a Vector2.
namespace UnityEngine.InputSystem.Controls
{
    public class DpadControl : StickControl
    {
    }
}
