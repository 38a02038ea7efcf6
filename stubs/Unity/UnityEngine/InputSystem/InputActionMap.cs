// Stand-in for UnityEngine.InputSystem.InputActionMap: a named set of input actions.
namespace UnityEngine.InputSystem
{
    public class InputActionMap
    {
    }
}
