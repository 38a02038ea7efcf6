// Stand-in for UnityEngine.InputSystem.Controls.KeyControl: a key of a keyboard.
namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }
}
