// Stand-in for UnityEngine.InputSystem.Controls.ButtonControl: a button control (pressed state from its device).
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
    }
}
