// Stand-in for UnityEngine.InputSystem.Gamepad: a gamepad device (virtual).
namespace UnityEngine.InputSystem
{
    public class Gamepad : InputDevice
    {
    }
}
