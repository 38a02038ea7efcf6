// Stand-in for UnityEngine.InputSystem.InputDevice: an input device: controls whose state QueueStateEvent sets.
namespace UnityEngine.InputSystem
{
    public class InputDevice
    {
    }
}
