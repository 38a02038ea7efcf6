// Stand-in for UnityEngine.KeyCode: legacy key codes.
namespace UnityEngine
{
    public enum KeyCode { None = 0, Return = 13, KeypadEnter = 271 }
}
