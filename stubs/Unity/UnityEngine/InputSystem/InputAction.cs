// Stand-in for UnityEngine.InputSystem.InputAction: an input action with bindings to device controls.
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
    }
}
