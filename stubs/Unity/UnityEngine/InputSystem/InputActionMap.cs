// Stand-in for UnityEngine.InputSystem.InputActionMap: a named set of actions, enabled together, optionally limited to some devices.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap : IDisposable
    {
        internal readonly List<InputAction> m_Actions = new List<InputAction>();
        public string name { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputDevice>? devices { get; set; }
        public ReadOnlyArray<InputAction> actions => m_Actions.ToArray();
        public ReadOnlyArray<InputBinding> bindings
        {
            get { var all = new List<InputBinding>(); foreach (InputAction a in m_Actions) all.AddRange(a.m_Bindings); return all.ToArray(); }
        }

        public InputActionMap(string name = null) { this.name = name; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        /// <summary>
        /// Dispose only disables the map here, whereas Unity also frees the map's internal state.
        /// </summary>
        public void Dispose() => enabled = false;

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            string n = actionNameOrId;
            int slash = n.IndexOf('/');
            if (slash >= 0) n = n.Substring(slash + 1);
            // This matches names only, whereas Unity also finds actions by ID.
            InputAction a = m_Actions.Find(x => string.Equals(x.name, n, StringComparison.OrdinalIgnoreCase));
            if (a == null && throwIfNotFound) throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            return a;
        }
    }
}
