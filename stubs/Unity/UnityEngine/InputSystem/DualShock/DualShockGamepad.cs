// Stand-in for UnityEngine.InputSystem.DualShock.DualShockGamepad: a PlayStation pad (only as a kind of Gamepad).
namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
    }
}
