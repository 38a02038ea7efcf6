// Stand-in for UnityEngine.InputSystem.XInput.XInputController: an Xbox pad (only as a kind of Gamepad).
namespace UnityEngine.InputSystem.XInput
{
    public class XInputController : Gamepad
    {
    }
}
