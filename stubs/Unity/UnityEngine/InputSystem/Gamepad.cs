// Stand-in for UnityEngine.InputSystem.Gamepad: a gamepad (virtual): its buttons, triggers, sticks and d-pad, set by a queued GamepadState; rumble kept.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class Gamepad : InputDevice
    {
        static readonly List<Gamepad> s_All = new List<Gamepad>();
        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => s_All.ToArray();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public Vector2 motorSpeeds { get; private set; }

        public Gamepad()
        {
            buttonSouth = Control<ButtonControl>("buttonSouth"); buttonEast = Control<ButtonControl>("buttonEast");
            buttonWest = Control<ButtonControl>("buttonWest"); buttonNorth = Control<ButtonControl>("buttonNorth");
            leftShoulder = Control<ButtonControl>("leftShoulder"); rightShoulder = Control<ButtonControl>("rightShoulder");
            leftTrigger = Control<ButtonControl>("leftTrigger"); rightTrigger = Control<ButtonControl>("rightTrigger");
            startButton = Control<ButtonControl>("start"); selectButton = Control<ButtonControl>("select");
            leftStickButton = Control<ButtonControl>("leftStickPress"); rightStickButton = Control<ButtonControl>("rightStickPress");
            leftStick = Control<StickControl>("leftStick"); rightStick = Control<StickControl>("rightStick");
            dpad = Control<DpadControl>("dpad");
        }

        public override void MakeCurrent() => current = this;
        internal static void Added(Gamepad g) => s_All.Add(g);
        /// <summary>
        /// When the current gamepad is removed, current falls back to the last gamepad still
        /// listed, or to null; Unity sets current to null instead.
        /// </summary>
        internal static void Forget(Gamepad g) { s_All.Remove(g); if (current == g) current = s_All.Count > 0 ? s_All[s_All.Count - 1] : null; }

        /// <summary>
        /// This only stores the speeds for motorSpeeds to report, whereas Unity sends them to the
        /// device as a rumble command.
        /// </summary>
        public void SetMotorSpeeds(float lowFrequency, float highFrequency) => motorSpeeds = new Vector2(lowFrequency, highFrequency);
        public void ResetHaptics() => motorSpeeds = Vector2.zero;

        internal override void Apply(object state)
        {
            if (!(state is GamepadState s)) return;
            float B(GamepadButton b) => (int)b < 32 && (s.buttons & (1u << (int)b)) != 0 ? 1f : 0f;
            buttonSouth.m_Value = B(GamepadButton.South); buttonEast.m_Value = B(GamepadButton.East);
            buttonWest.m_Value = B(GamepadButton.West); buttonNorth.m_Value = B(GamepadButton.North);
            leftShoulder.m_Value = B(GamepadButton.LeftShoulder); rightShoulder.m_Value = B(GamepadButton.RightShoulder);
            startButton.m_Value = B(GamepadButton.Start); selectButton.m_Value = B(GamepadButton.Select);
            leftStickButton.m_Value = B(GamepadButton.LeftStick); rightStickButton.m_Value = B(GamepadButton.RightStick);
            leftTrigger.m_Value = s.leftTrigger;
            rightTrigger.m_Value = s.rightTrigger;
            // Stick vectors are stored raw here, whereas Unity's gamepad layout passes them
            // through a stickDeadzone processor.
            leftStick.Set(s.leftStick); rightStick.Set(s.rightStick);
            dpad.Set(new Vector2(B(GamepadButton.DpadRight) - B(GamepadButton.DpadLeft), B(GamepadButton.DpadUp) - B(GamepadButton.DpadDown)));
        }
    }
}
