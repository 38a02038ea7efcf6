// Stand-in for UnityEngine.InputSystem.Keyboard: a keyboard device (virtual: no physical keyboard is attached).
namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
    }
}
