// Stand-in for UnityEngine.InputSystem.LowLevel.GamepadState: the state of a gamepad as queued in a state event.
namespace UnityEngine.InputSystem.LowLevel
{
    public struct GamepadState
    {
    }
}
