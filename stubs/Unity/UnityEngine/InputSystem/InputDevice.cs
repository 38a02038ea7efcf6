// Stand-in for UnityEngine.InputSystem.InputDevice: a device with named controls whose state QueueStateEvent sets at the next input update. Devices here are virtual (native false).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        internal readonly List<InputControl> m_Controls = new List<InputControl>();
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        public bool native => false;
        public int deviceId { get; internal set; }
        public InputDeviceDescription description { get; internal set; }
        public double lastUpdateTime { get; internal set; }

        protected T Control<T>(string controlName) where T : InputControl, new()
        {
            var c = new T { name = controlName, device = this };
            m_Controls.Add(c);
            return c;
        }

        public InputControl this[string path] => TryGetChildControl(path) ?? throw new KeyNotFoundException(path);
        public InputControl TryGetChildControl(string path)
        {
            string[] parts = path.Split('/');
            InputControl c = m_Controls.Find(x => string.Equals(x.name, parts[0], StringComparison.OrdinalIgnoreCase));
            if (c == null) return null;
            // Below the first level only x, y and a stick's up, down, left and right resolve here,
            // whereas Unity resolves any child path and wildcards.
            for (int i = 1; i < parts.Length; i++)
            {
                c = parts[i].ToLowerInvariant() switch
                {
                    "x" => (c as Controls.Vector2Control)?.x,
                    "y" => (c as Controls.Vector2Control)?.y,
                    "up" => (c as Controls.StickControl)?.up,
                    "down" => (c as Controls.StickControl)?.down,
                    "left" => (c as Controls.StickControl)?.left,
                    "right" => (c as Controls.StickControl)?.right,
                    _ => null,
                };
                if (c == null) return null;
            }
            return c;
        }

        public virtual void MakeCurrent() { }
        public override object ReadValueAsObject() => null;

        // Stand-in: the input update keeps the previous values, then applies a queued state.
        internal virtual void Latch()
        {
            foreach (InputControl c in m_Controls)
                if (c is Controls.Vector2Control v) v.Latch(); else c.m_Previous = c.m_Value;
        }
        internal virtual void Apply(object state) { }
        internal void Reset()
        {
            foreach (InputControl c in m_Controls)
                if (c is Controls.Vector2Control v) v.Set(Vector2.zero); else c.m_Value = 0f;
        }
    }
}
