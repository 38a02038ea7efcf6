// Stand-in for UnityEngine.InputSystem.LowLevel.MouseState: a mouse's position, motion and buttons, as queued in a state event.
namespace UnityEngine.InputSystem.LowLevel
{
    public struct MouseState
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;
    }
}
