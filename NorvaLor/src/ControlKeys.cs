using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor
{
    /// <summary>
    /// The player-visible names of the bound controls, per family (Docs/ACCEPTANCE_UI_ACT.md
    /// "Controls screen & button icons": keyboard shows what keyboard players see, PlayStation
    /// the PlayStation cap set, Xbox the Xbox cap set).
    ///
    /// Read these from one place - the title's play-key row, the board's key-fall labels, and
    /// the controls sheet - so the words always match the bindings: PAUSE is the Pause action's
    /// key/button pair, Back is the UI Cancel's, CONTROLS the UI Controls's.
    /// </summary>
    public sealed class ControlKeys
    {
        // Which device the player is actually holding: owns the caps line and the
        // pop-on-keyboard / toggle-on-controller title chips (Docs/ACCEPTANCE_UI_ACT.md).
        public ControlFamily Family { get; private set; } = ControlFamily.Keyboard;
        /// <summary>
        /// FamilyValue and every name text register into this group in the constructor.
        /// </summary>
        public HudValueGroup Values { get; } = new HudValueGroup();

        // The family as a number, for callers sequencing a rebuild after a change, and the
        // per-action name texts (one per Sheet/Rows entry, rebuilt on a family change).
        public HudNumber FamilyValue { get; }
        /// <summary>
        /// Indexed by (int)ControlAction, the same index as Rows.
        /// </summary>
        private readonly HudText[] names;

        // A stick past this pushes the caps over to the controller set (holding one past
        // Unity's 0.5 deadzone is what a half-asleep controller does on its own).
        public const float StickSwitch = 0.7f;

        // Keeps the row table readable.
        private static string[] B(params string[] b) { return b; }

        /// <summary>
        /// Relies on Rows[i].action being (ControlAction)i. A row out of enum order returns the
        /// wrong row, and a missing row throws IndexOutOfRange.
        /// </summary>
        public static Row RowOf(ControlAction a) { return Rows[(int)a]; }

        public ControlKeys()
        {
            // Names start on the keyboard column, which matches the default Family. A first
            // SetFamily(Keyboard) therefore returns false without rebuilding anything.
            FamilyValue = new HudNumber(Values);
            names = new HudText[Rows.Length];
            for (int i = 0; i < Rows.Length; i++)
                names[i] = new HudText(Values, Rows[i].keyboard);
        }

        public HudText Name(ControlAction a) { return names[(int)a]; }

        /// <summary>One device's probe. True when the caps family just changed. Keyboard is the
        /// default (native/editor runs have no connected controller but the player is there),
        /// so the first keypress says as much generically; a controller needs a pressed button
        /// or a deliberately deflected stick, whichever family it is.</summary>
        public bool Offer(ControlFamily family, bool pressed, float stick)
        {
            // Written as !(stick >= StickSwitch) so that a NaN stick reading counts as not
            // deflected and never switches the family.
            if (!pressed && !(stick >= StickSwitch)) return false;
            // A press of any strength switches the family; the stick value matters only without a
            // press.
            return SetFamily(family);
        }

        /// <summary>Switch families now; true when it actually changed. Used for the initial
        /// probe and for picking up a controller that was already in somebody's hand.</summary>
        public bool SetFamily(ControlFamily family)
        {
            // Re-offering the current family is a no-op. Only a real change reports true and
            // rebuilds the texts.
            if (family == Family) return false;
            Family = family;
            FamilyValue.Set((int)family);
            for (int i = 0; i < Rows.Length; i++)
                names[i].Set(Rows[i].NameFor(family));
            return true;
        }

        /// <summary>
        /// The known bindings, family by family: each control, each family, and every
        /// input-action binding path behind that control.
        /// </summary>
        public static IEnumerable<(ControlAction action, ControlFamily family, string bindingPath)> AllBindings()
        {
            // PlayStation, Xbox and Gamepad all read gamepadBindings. Each pad path is therefore
            // yielded three times, once per family, and keyboard paths once.
            foreach (var r in Rows)
                foreach (var f in new[] { ControlFamily.Keyboard, ControlFamily.PlayStation, ControlFamily.Xbox, ControlFamily.Gamepad })
                    foreach (var path in r.BindingsFor(f))
                        yield return (r.action, f, path);
        }

        // A row with no gamepad binding.
        private static readonly string[] None = new string[0];

        // Per family, the row's key or button name. Always short (the rows switch
        // wholesale on a device flip: nothing sits half translated). The keyboard column is
        // what every family shows until the player picks up a controller.
        public sealed class Row
        {
            public readonly ControlAction action;
            public readonly string label;
            public readonly string keyboard, playStation, xbox, gamepad;
            public readonly string[] keyboardBindings, gamepadBindings;

            public Row(ControlAction action, string label,
                string keyboard, string[] keyboardBindings,
                string playStation, string xbox, string gamepad, string[] gamepadBindings)
            {
                this.action = action; this.label = label;
                this.keyboard = keyboard; this.keyboardBindings = keyboardBindings;
                this.playStation = playStation; this.xbox = xbox; this.gamepad = gamepad;
                this.gamepadBindings = gamepadBindings;
            }

            /// <summary>
            /// Any family not listed, Keyboard included, falls to the keyboard name.
            /// </summary>
            public string NameFor(ControlFamily f)
            {
                switch (f)
                {
                    case ControlFamily.PlayStation: return playStation;
                    case ControlFamily.Xbox: return xbox;
                    case ControlFamily.Gamepad: return gamepad;
                    default: return keyboard;
                }
            }

            public string[] BindingsFor(ControlFamily f)
            {
                // One pad binding list serves all three controller families; only the shown names
                // differ.
                return f == ControlFamily.Keyboard ? keyboardBindings : gamepadBindings;
            }
        }

        /// <summary>
        /// Order must follow ControlAction, as RowOf and Name index by it. Several rows share a key
        /// or button across maps: SPACE for Confirm and Pop, EAST for Back and Butter, NORTH for
        /// Rail and Station. Confirm binds enter as well, but its name shows only SPACE.
        /// </summary>
        public static readonly Row[] Rows =
        {
            new Row(ControlAction.Pause, "PAUSE", "ESC", B("UI/Pause <Keyboard>/escape"),
                "OPTIONS", "MENU", "START", B("UI/Pause <Gamepad>/start")),
            new Row(ControlAction.Restart, "RESTART", "R", B("UI/Restart <Keyboard>/r"),
                "CREATE", "VIEW", "SELECT", B("UI/Restart <Gamepad>/select")),
            new Row(ControlAction.Confirm, "CONFIRM", "SPACE", B("UI/Confirm <Keyboard>/space", "UI/Confirm <Keyboard>/enter"),
                "X", "A", "SOUTH", B("UI/Confirm <Gamepad>/buttonSouth")),
            new Row(ControlAction.Cancel, "BACK", "ESC", B("UI/Pause <Keyboard>/escape"),
                "CIRCLE", "B", "EAST", B("UI/Cancel <Gamepad>/buttonEast")),
            new Row(ControlAction.Controls, "CONTROLS", "TAB", B("UI/Controls <Keyboard>/tab"),
                "", "", "", None),
            new Row(ControlAction.HideHud, "HIDE HUD", "H", B("UI/HideHud <Keyboard>/h"),
                "", "", "", None),
            new Row(ControlAction.Steer, "STEER", "A / D", B("Ride/Steer <Keyboard>/a", "Ride/Steer <Keyboard>/d"),
                "L-STICK", "L-STICK", "L-STICK", B("Ride/Steer <Gamepad>/leftStick/x")),
            new Row(ControlAction.Brake, "BRAKE", "S", B("Ride/Brake <Keyboard>/s"),
                "L2", "LT", "L TRIGGER", B("Ride/Brake <Gamepad>/leftTrigger")),
            new Row(ControlAction.Pop, "POP", "SPACE", B("Ride/Pop <Keyboard>/space"),
                "X", "A", "SOUTH", B("Ride/Pop <Gamepad>/buttonSouth")),
            new Row(ControlAction.Grab, "GRAB", "J", B("Ride/Grab <Keyboard>/j"),
                "SQUARE / R2", "X / RT", "WEST / R TRIGGER", B("Ride/Grab <Gamepad>/buttonWest", "Ride/Grab <Gamepad>/rightTrigger")),
            new Row(ControlAction.Rail, "RAIL", "K", B("Ride/Rail <Keyboard>/k"),
                "TRIANGLE", "Y", "NORTH", B("Ride/Rail <Gamepad>/buttonNorth")),
            new Row(ControlAction.Butter, "BUTTER", "L", B("Ride/Butter <Keyboard>/l"),
                "CIRCLE", "B", "EAST", B("Ride/Butter <Gamepad>/buttonEast")),
            new Row(ControlAction.Push, "PUSH", "E", B("Ride/Push <Keyboard>/e"),
                "R1", "RB", "R SHOULDER", B("Ride/Push <Gamepad>/rightShoulder")),
            new Row(ControlAction.Trick, "TRICK / LOOK", "ARROWS",
                B("Ride/Trick <Keyboard>/upArrow", "Ride/Trick <Keyboard>/downArrow",
                  "Ride/Trick <Keyboard>/leftArrow", "Ride/Trick <Keyboard>/rightArrow",
                  "Ride/Look <Keyboard>/upArrow", "Ride/Look <Keyboard>/downArrow",
                  "Ride/Look <Keyboard>/leftArrow", "Ride/Look <Keyboard>/rightArrow"),
                "R-STICK", "R-STICK", "R-STICK",
                B("Ride/Trick <Gamepad>/rightStick", "Ride/Look <Gamepad>/rightStick")),
            new Row(ControlAction.Recenter, "RECENTER", "C", B("Ride/Recenter <Keyboard>/c"),
                "R3", "RS", "R-STICK PRESS", B("Ride/Recenter <Gamepad>/rightStickPress")),
            new Row(ControlAction.Navigate, "UP / DOWN", "W / S",
                B("UI/Navigate <Keyboard>/w", "UI/Navigate <Keyboard>/s",
                  "UI/Navigate <Keyboard>/upArrow", "UI/Navigate <Keyboard>/downArrow"),
                "D-PAD", "D-PAD", "D-PAD", B("UI/Navigate <Gamepad>/dpad", "UI/Navigate <Gamepad>/leftStick")),
            // The title's start (Docs/OPEN_ROAD.md "Start of the trip").
            new Row(ControlAction.Station, "DOWNSTAIRS", "D", B("UI/Station <Keyboard>/d"),
                "TRIANGLE", "Y", "NORTH", B("UI/Station <Gamepad>/buttonNorth")),
        };

        // The controls sheet (Docs/ACCEPTANCE_UI_ACT.md: "at least ... they can find every
        // setting") - every control a rider can actually press, most used first; Pause and
        // Restart close the list.
        public static readonly ControlAction[] Sheet =
        {
            ControlAction.Steer, ControlAction.Pop, ControlAction.Grab, ControlAction.Rail,
            ControlAction.Butter, ControlAction.Push, ControlAction.Trick, ControlAction.Brake,
            ControlAction.Recenter,
            ControlAction.Pause, ControlAction.Restart,
        };
    }
}
