// Stand-in for UnityEngine.InputSystem.LowLevel.GamepadState: a gamepad's buttons, sticks and triggers, as queued in a state event.
namespace UnityEngine.InputSystem.LowLevel
{
    public struct GamepadState
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;

        public GamepadState(params GamepadButton[] buttons)
        {
            this.buttons = 0; leftStick = rightStick = Vector2.zero; leftTrigger = rightTrigger = 0f;
            foreach (GamepadButton b in buttons) this.buttons |= 1u << (int)b;
        }

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (value) buttons |= 1u << (int)button; else buttons &= ~(1u << (int)button);
            return this;
        }
    }
}
