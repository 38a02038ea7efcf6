// Stand-in for UnityEngine.InputSystem.LowLevel.GamepadButton: gamepad button bits.
namespace UnityEngine.InputSystem.LowLevel
{
    public enum GamepadButton { DpadUp = 0 }
}
