// Stand-in for UnityEngine.InputSystem.InputAction: an action bound to device controls by paths (<Keyboard>/space, <Gamepad>/leftStick/x) and composites (2DVector, 1DAxis) with deadzone processors; its value is the most actuated binding's, read while enabled.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();
        public string name { get; }
        /// <summary>
        /// The type is stored but never used here, whereas Unity reads button, value and
        /// pass-through actions differently.
        /// </summary>
        public InputActionType type { get; }
        public InputActionMap actionMap { get; internal set; }
        bool m_Enabled;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type;
            // The interactions and expected control type are ignored, so hold or tap interactions
            // that Unity would apply have no effect here.
            if (binding != null) m_Bindings.Add(new InputBinding { path = binding, processors = processors, action = name });
        }

        /// <summary>
        /// An action counts as enabled if either it or its map is, so Disable on one is overridden
        /// by Enable on the other; in Unity, enabling or disabling a map switches each of its
        /// actions.
        /// </summary>
        public bool enabled => m_Enabled || (actionMap != null && actionMap.enabled);
        public ReadOnlyArray<InputBinding> bindings => m_Bindings.ToArray();
        public void Enable() => m_Enabled = true;
        public void Disable() => m_Enabled = false;

        public ReadOnlyArray<InputControl> controls
        {
            get
            {
                var list = new List<InputControl>();
                foreach (InputBinding b in m_Bindings) if (!b.isComposite) list.AddRange(Resolve(b.path));
                return list.ToArray();
            }
        }

        IEnumerable<InputControl> Resolve(string path)
        {
            // Only paths of the form <Layout>/control resolve here, whereas Unity also accepts
            // device names, usages in braces and wildcards.
            if (string.IsNullOrEmpty(path) || path[0] != '<') yield break;
            int close = path.IndexOf('>');
            if (close < 0) yield break;
            string layout = path.Substring(1, close - 1), rest = path.Substring(Math.Min(path.Length, close + 2));
            IEnumerable<InputDevice> devices = actionMap != null && actionMap.devices.HasValue ? actionMap.devices.Value : InputSystem.devices;
            foreach (InputDevice d in devices)
            {
                if (!d.added || !d.enabled || !IsLayout(d.GetType(), layout)) continue;
                InputControl c = d.TryGetChildControl(rest);
                if (c != null) yield return c;
            }
        }

        static bool IsLayout(Type t, string layout)
        {
            for (; t != null; t = t.BaseType) if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static object Read(InputControl c, bool previous)
        {
            if (c is Controls.Vector2Control v) return previous ? v.ReadValueFromPreviousFrame() : v.ReadValue();
            return previous ? c.m_Previous : c.m_Value;
        }

        static float Magnitude(object v) => v is Vector2 q ? q.magnitude : Math.Abs((float)v);

        // The value of the most actuated binding (composites combine their parts).
        object Evaluate(bool previous)
        {
            object best = null;
            float bestMag = -1f;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                InputBinding b = m_Bindings[i];
                object value = null;
                if (b.isComposite)
                {
                    var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    int j = i + 1;
                    for (; j < m_Bindings.Count && m_Bindings[j].isPartOfComposite; j++)
                        foreach (InputControl c in Resolve(m_Bindings[j].path))
                        {
                            float f = Magnitude(Read(c, previous));
                            parts[m_Bindings[j].name] = Math.Max(parts.TryGetValue(m_Bindings[j].name, out float o) ? o : 0f, f);
                        }
                    float P(string n) => parts.TryGetValue(n, out float f) ? f : 0f;
                    if (string.Equals(b.path, "1DAxis", StringComparison.OrdinalIgnoreCase)) value = P("Positive") - P("Negative");
                    else
                    {
                        var v = new Vector2(P("Right") - P("Left"), P("Up") - P("Down"));
                        value = v.sqrMagnitude > 0f ? v.normalized : v;
                    }
                    value = Process(value, b.processors);
                    i = j - 1;
                }
                else
                    foreach (InputControl c in Resolve(b.path))
                    {
                        object v = Process(Read(c, previous), b.processors);
                        if (Magnitude(v) > bestMag) { bestMag = Magnitude(v); best = v; }
                    }
                if (value != null && Magnitude(value) > bestMag) { bestMag = Magnitude(value); best = value; }
            }
            return best;
        }

        // axisDeadzone(min=, max=) and stickDeadzone(min=, max=); other processors pass the value on.
        static object Process(object value, string processors)
        {
            // Unity also runs processors such as invert, scale, clamp and normalize, which leave
            // the value unchanged here.
            if (string.IsNullOrEmpty(processors) || value == null) return value;
            foreach (string p in processors.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string n = p.Trim();
                int open = n.IndexOf('(');
                string kind = open < 0 ? n : n.Substring(0, open);
                float min = 0.125f, max = 0.925f;
                if (open >= 0)
                    foreach (string arg in n.Substring(open + 1).TrimEnd(')').Split(','))
                    {
                        string[] kv = arg.Split('=');
                        if (kv.Length != 2) continue;
                        float f = float.Parse(kv[1], CultureInfo.InvariantCulture);
                        if (kv[0].Trim() == "min") min = f; else if (kv[0].Trim() == "max") max = f;
                    }
                float Dead(float m) => m < min ? 0f : Math.Min(1f, (m - min) / (max - min));
                if (kind == "axisDeadzone" && value is float a) value = Math.Sign(a) * Dead(Math.Abs(a));
                else if (kind == "stickDeadzone" && value is Vector2 s) value = s.magnitude > 0f ? s.normalized * Dead(s.magnitude) : s;
            }
            return value;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            object v = Evaluate(false);
            if (v is TValue t) return t;
            if (v is float f && typeof(TValue) == typeof(Vector2)) return (TValue)(object)new Vector2(f, 0f);
            if (v is Vector2 q && typeof(TValue) == typeof(float)) return (TValue)(object)q.magnitude;
            return default;
        }

        float Actuation(bool previous) => enabled ? (Evaluate(previous) is object v ? Magnitude(v) : 0f) : 0f;
        public bool IsPressed() => Actuation(false) >= Controls.ButtonControl.pressPoint;
        public bool WasPressedThisFrame() => IsPressed() && Actuation(true) < Controls.ButtonControl.pressPoint;
        public bool WasReleasedThisFrame() => !IsPressed() && Actuation(true) >= Controls.ButtonControl.pressPoint;
    }
}
