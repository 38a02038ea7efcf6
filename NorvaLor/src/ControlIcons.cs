using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace NorvaLor
{
    // The documented stand-in for the caps line: each row's press is real
    // geometry, one shape or one small group per press, never one generic token for every
    // device. The data lives in camera-free Unity-free classes so the editmode tests can pin
    // device, row, press count, and size class per state; the renderer only draws what the
    // specs say.

    /// <summary>One control on screen. Shape says the geometry; Sign which face mark on a
    /// button; Legend the words still carrying letters or symbols (KEYS, WASD, R3, MENU...);
    /// Dir a direction's bits; Pressed marks a stick click.</summary>
    public struct ButtonIcon
    {
        /// <summary>
        /// Read only when Shape is Face; ToString prints it only then.
        /// </summary>
        public IconShape Shape;
        public FaceSign Sign;
        public string Legend;
        /// <summary>
        /// A set of the Up/Right/Down/Left bits; 0 means no direction.
        /// </summary>
        public int Dir;
        public bool Pressed;

        /// <summary>Test/debug name.</summary>
        public override string ToString()
        {
            // For example, a pressed right stick prints "Stick:R:pressed", and a south face prints
            // "Face:Position:4".
            return Shape.ToString()
                + (Shape == IconShape.Face ? ":" + Sign : "")
                + (string.IsNullOrEmpty(Legend) ? "" : ":" + Legend)
                + (Dir != 0 ? ":" + Dir : "")
                + (Pressed ? ":pressed" : "");
        }
    }

    /// <summary>
    /// The caps set in data: canonical press names to typed icons. Arrow bits match
    /// UnityEngine.Vector2 screen space (y up). "HOLD X" marks a hold of the press X.
    /// </summary>
    public static class ButtonIcons
    {
        /// <summary>
        /// Powers of two so directions combine with |. For example, Up | Down is 5.
        /// </summary>
        public const int Up = 1, Right = 2, Down = 4, Left = 8;
        public const string HoldWord = "HOLD";  // the token put before a hold press

        /// <summary>Decodes a hold token ("HOLD X") into the press's own name.</summary>
        public static bool Hold(string name, out string rest)
        {
            // A null name reads as empty, so rest is never null. Without the prefix, rest is the
            // name unchanged.
            rest = name ?? "";
            // Ordinal and case-sensitive, and the single space is required. "HOLD R2" gives "R2";
            // "hold R2" and "HOLDR2" are not holds.
            if (rest.StartsWith(HoldWord + " ", StringComparison.Ordinal))
            {
                // Skips the word plus its space, five characters in all.
                rest = rest.Substring(HoldWord.Length + 1);
                return true;
            }
            return false;
        }

        static ButtonIcon I(IconShape s, string legend = "", int dir = 0)
        {
            return new ButtonIcon { Shape = s, Legend = legend, Dir = dir };
        }

        static ButtonIcon F(FaceSign s, string legend = "", int dir = 0)
        {
            return new ButtonIcon { Shape = IconShape.Face, Sign = s, Legend = legend, Dir = dir };
        }

        // Bits for one arrow glyph; anything else is 0.
        static int ArrowDir(string t)
        {
            switch (t)
            {
                case "↑": return Up;
                case "→": return Right;
                case "↓": return Down;
                case "←": return Left;
                default: return 0;
            }
        }

        /// <summary>Decodes one caps name into its icons: keyboard caps by family, pads by
        /// family. Combined words ("L TRIGGER") need the space so they do not split; " / "
        /// draws the divider between ALTERNATIVE presses. An empty or blank name decodes to
        /// none: some rows have no gamepad press (Docs/ACCEPTANCE_UI_ACT.md) and the sheet's
        /// row just keeps its words.</summary>
        public static ButtonIcon[] Parse(string name, ControlFamily f)
        {
            string rest;
            // Only the HOLD word is stripped; a hold draws the same icons as the plain press.
            Hold(name, out rest);
            rest = rest.Trim();
            var icons = new List<ButtonIcon>();
            // A blank name gives an empty array, never null.
            if (rest.Length == 0) return icons.ToArray();

            // Whole-name special cases first: "W A S D" and "ARROWS" are one cluster cap each
            // on the keyboard.
            if (f == ControlFamily.Keyboard)
            {
                // Without this, "W A S D" would reach Word as one cap spelled with spaces.
                if (rest == "W A S D" || rest == "WASD") { icons.Add(I(IconShape.Cluster, "WASD")); return icons.ToArray(); }
                if (rest == "ARROWS") { icons.Add(I(IconShape.Cluster, "", Up)); return icons.ToArray(); }
            }

            // The divider needs its surrounding spaces, so a slash inside a word stays part of it.
            // On PlayStation, "SQUARE / R2" gives Face:Square, Slash:/, Trigger:R2.
            var alternatives = rest.Replace(" / ", "\u0001").Split('\u0001');
            for (int i = 0; i < alternatives.Length; i++)
            {
                // Dividers go only between alternatives, never first or last.
                if (i > 0) icons.Add(I(IconShape.Slash, "/"));
                // A double space splits one alternative into several presses with no divider. A
                // single space keeps "L TRIGGER" one word.
                foreach (var word in alternatives[i].Replace("  ", "\u0002").Split('\u0002'))
                    Word(word.Trim(), f, icons);
            }
            return icons.ToArray();
        }

        static void Word(string t, ControlFamily f, List<ButtonIcon> o)
        {
            // Empty pieces, such as those left by extra spaces, draw nothing.
            if (t.Length == 0) return;
            if (f == ControlFamily.Keyboard)
            {
                // A word made only of arrows draws one arrow cap per arrow; anything else is
                // one named cap whole ("L SHIFT").
                var parts = t.Split(' ');
                bool allArrows = true;
                // One non-arrow part makes the whole word a single named cap, so "↑ X" is one cap.
                foreach (var p in parts) if (ArrowDir(p) == 0) { allArrows = false; }
                if (allArrows)
                    foreach (var p in parts) o.Add(I(IconShape.ArrowCap, "", ArrowDir(p)));
                else o.Add(I(IconShape.Cap, t));
                return;
            }

            // A bare "D-PAD" draws up and down; one that names arrows draws only those.
            if (t.StartsWith("D-PAD", StringComparison.Ordinal))
            {
                int dir = 0;
                // Five is the length of "D-PAD". "D-PAD ↑ →" gives Up | Right = 3, and non-arrow
                // tokens add nothing.
                foreach (var p in t.Substring(5).Trim().Split(' '))
                    dir |= ArrowDir(p);
                // A bare "D-PAD" gives 5 (up and down).
                o.Add(I(IconShape.Dpad, "", dir == 0 ? (Up | Down) : dir));
                return;
            }
            // These names mean the same on every pad family and are tried before the family face
            // letters. "SOUTH" is a position on every pad.
            switch (t)
            {
                case "L-STICK": case "L STICK": o.Add(I(IconShape.Stick, "L")); break;
                case "R-STICK": case "R STICK": o.Add(I(IconShape.Stick, "R")); break;
                case "R3": case "RS": case "R-STICK PRESS": { var i = I(IconShape.Stick, "R"); i.Pressed = true; o.Add(i); break; }
                case "L3": case "LS": case "L-STICK PRESS": { var i = I(IconShape.Stick, "L"); i.Pressed = true; o.Add(i); break; }
                case "L1": case "R1": case "LB": case "RB": o.Add(I(IconShape.Shoulder, t)); break;
                case "L SHOULDER": o.Add(I(IconShape.Shoulder, "L")); break;
                case "R SHOULDER": o.Add(I(IconShape.Shoulder, "R")); break;
                case "L2": case "R2": case "LT": case "RT": o.Add(I(IconShape.Trigger, t)); break;
                case "L TRIGGER": o.Add(I(IconShape.Trigger, "L")); break;
                case "R TRIGGER": o.Add(I(IconShape.Trigger, "R")); break;
                case "OPTIONS": case "CREATE": case "SELECT": case "MENU": case "VIEW": case "START":
                    o.Add(I(IconShape.Pill, t)); break;
                // Position faces carry the diamond slot in Dir instead of a mark.
                case "SOUTH": o.Add(F(FaceSign.Position, "", Down)); break;
                case "EAST": o.Add(F(FaceSign.Position, "", Right)); break;
                case "NORTH": o.Add(F(FaceSign.Position, "", Up)); break;
                case "WEST": o.Add(F(FaceSign.Position, "", Left)); break;
                default:
                    // "X" is the cross only on PlayStation. On Xbox it is a letter face, and on a
                    // generic pad it falls through to a plain cap.
                    if (f == ControlFamily.PlayStation)
                    {
                        switch (t)
                        {
                            case "X": case "CROSS": o.Add(F(FaceSign.Cross)); return;
                            case "CIRCLE": o.Add(F(FaceSign.Circle)); return;
                            case "SQUARE": o.Add(F(FaceSign.Square)); return;
                            case "TRIANGLE": o.Add(F(FaceSign.Triangle)); return;
                        }
                    }
                    if (f == ControlFamily.Xbox && (t == "A" || t == "B" || t == "X" || t == "Y"))
                    {
                        o.Add(F(FaceSign.Letter, t));
                        return;
                    }
                    // An unknown name is still drawn, as a plain cap with its own words.
                    o.Add(I(IconShape.Cap, t));
                    break;
            }
        }
    }

    /// <summary>
    /// Picks the caps family from live input (Docs/ACCEPTANCE_UI_ACT.md "Controls screen &
    /// button icons"): pressing the keyboard puts keyboard caps on the sheet and picking up a
    /// controller puts that controller's caps.
    /// </summary>
    public static class ControlFamilyReader
    {
        /// <summary>One poll of every device: offers each one's family to keys, keyboard counted
        /// as pressed only when any key went down this frame (a held key stays set).</summary>
        public static bool Poll(ControlKeys keys)
        {
            // Devices are offered in turn, so the last one to switch wins. A key and a pad button
            // in the same frame leave the pad's family.
            bool changed = false;
            var kb = Keyboard.current;
            // Only a key going down counts, so a held key cannot keep reclaiming the caps from a
            // pad.
            if (kb != null && kb.anyKey.wasPressedThisFrame)
                changed |= keys.Offer(ControlFamily.Keyboard, true, 0f);
            for (int i = 0; i < Gamepad.all.Count; i++)
            {
                var pad = Gamepad.all[i];
                bool pressed = AnyButtonPressed(pad);
                // The stronger of the two sticks decides.
                float stick = Mathf.Max(pad.leftStick.ReadValue().magnitude, pad.rightStick.ReadValue().magnitude);
                // Mirrors Offer's own test, so FamilyOf runs only for pads that did something.
                if (pressed || stick >= ControlKeys.StickSwitch)
                    changed |= keys.Offer(FamilyOf(pad), pressed, stick);
            }
            return changed;
        }

        /// <summary>Which family a device belongs to. Concrete type first (a DualSense always
        /// presents as one), then the host's product and manufacturer strings (a Sony Bluetooth
        /// controller wins on "Sony" even without the DualSense product name).</summary>
        public static ControlFamily FamilyOf(InputDevice d)
        {
            if (d is Keyboard) return ControlFamily.Keyboard;
            // Concrete types come before the name strings, which can be missing or misleading.
            if (d is UnityEngine.InputSystem.DualShock.DualShockGamepad) return ControlFamily.PlayStation;
            if (d is UnityEngine.InputSystem.XInput.XInputController) return ControlFamily.Xbox;
            // A null device gives null strings and so the generic Gamepad family.
            return FamilyOfProduct(d?.description.manufacturer, d?.description.product);
        }

        /// <summary>Decides a host-reported name pair; exercised on plain strings. A Sony
        /// manufacturer wins (a Sony device named "Xbox Special Edition" is still Sony hardware).</summary>
        public static ControlFamily FamilyOfProduct(string manufacturer, string product)
        {
            // Sony is tested before Microsoft/Xbox. A Sony device with "Xbox" in its product name
            // is PlayStation, and so is a "DualSense" product from any manufacturer.
            if (Has(manufacturer, "Sony") || Has(product, "DualSense") || Has(product, "DualShock")
                || Has(product, "PlayStation"))
                return ControlFamily.PlayStation;
            if (Has(manufacturer, "Microsoft") || Has(product, "Xbox")) return ControlFamily.Xbox;
            // Anything unrecognised uses the generic position names (SOUTH, EAST...).
            return ControlFamily.Gamepad;
        }

        /// <summary>
        /// Case-insensitive substring, so "SONY" or "Sony Interactive" match; null never matches.
        /// </summary>
        static bool Has(string s, string part) { return s != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0; }

        static bool AnyButtonPressed(Gamepad g)
        {
            // Triggers and stick clicks count as presses here; stick deflection is handled
            // separately by the caller.
            return Pressed(g.buttonSouth) || Pressed(g.buttonEast) || Pressed(g.buttonWest) || Pressed(g.buttonNorth)
                || Pressed(g.leftShoulder) || Pressed(g.rightShoulder) || Pressed(g.leftTrigger) || Pressed(g.rightTrigger)
                || Pressed(g.startButton) || Pressed(g.selectButton) || Pressed(g.leftStickButton) || Pressed(g.rightStickButton)
                || Pressed(g.dpad.up) || Pressed(g.dpad.down) || Pressed(g.dpad.left) || Pressed(g.dpad.right);
        }

        /// <summary>
        /// A layout lacking a control counts as not pressed, and a held button does not count
        /// again.
        /// </summary>
        static bool Pressed(ButtonControl b) { return b != null && b.wasPressedThisFrame; }
    }
}
