/*
 * Wraps a Rive ViewModelInstance so game code can set its fields by name. For takes the instance
 * from a ready RiveSurface. Each slot method resolves one property through Find, which gathers
 * Rive's log output during the lookup and reports a missing or failing field once. The slot
 * objects remember the last value written and skip a write that repeats it. A slot whose property
 * was not found keeps null, so Set returns false and Fire does nothing. Only triggers are cached
 * per name; other slots are built anew on each call, so the caller keeps a slot to keep its
 * memory.
 */
using System;
using System.Collections.Generic;
using Rive;
using UnityEngine;

namespace NorvaLor.RiveUI
{
    /// <summary>
    /// A view model's fields, looked up by name once and written only when they change.
    /// </summary>
    public sealed class RiveBinding
    {
        public ViewModelInstance Instance { get; }
        public string Label { get; }
        /// <summary>
        /// Filled from the surface in For; with the public constructor it stays null, so no text
        /// slot quotes.
        /// </summary>
        private HashSet<string> quoted;

        public RiveBinding(ViewModelInstance instance, string label)
        {
            Instance = instance;
            Label = label;
        }

        /// <summary>The surface's bound view model, or null (logged) if the file has none.</summary>
        public static RiveBinding For(RiveSurface surface)
        {
            // A null or not-yet-Ready surface gives null without touching its StateMachine.
            var vm = surface != null && surface.Ready ? surface.StateMachine.ViewModelInstance : null;
            if (vm == null)
            {
                Debug.Log("[RiveUI] the file has no view model bound: no values can be set from the game");
                return null;
            }
            // The view model's name becomes the Label used in every log line.
            return new RiveBinding(vm, vm.ViewModelName) { quoted = surface.QuotedNames };
        }

        // A slot is a named field looked up once: Rive's own log lines are gathered while it is,
        // and a field the name does not reach is said once and then written as the no-op it is.

        public Number NumberSlot(string name) => new Number(Find(name, Instance.GetNumberProperty, "number"));
        /// <summary>
        /// The slot quotes only when its name is in the surface's quoted set.
        /// </summary>
        public Text StringSlot(string name) => new Text(Find(name, Instance.GetStringProperty, "string"), quoted != null && quoted.Contains(name));
        public Switch BooleanSlot(string name) => new Switch(Find(name, Instance.GetBooleanProperty, "boolean"));
        public Choice EnumSlot(string name) => new Choice(Find(name, Instance.GetEnumProperty, "enum"));
        public Paint ColorSlot(string name) => new Paint(Find(name, Instance.GetColorProperty, "color"));
        public Trigger TriggerSlot(string name)
        {
            // Caching means repeated Fire(name) calls look the trigger up, and log a missing one,
            // only once.
            if (!triggers.TryGetValue(name, out var t)) { t = new Trigger(Find(name, Instance.GetTriggerProperty, "trigger")); triggers[name] = t; }
            return t;
        }

        /// <summary>A trigger, fired by name.</summary>
        public void Fire(string name) => TriggerSlot(name).Fire();

        readonly Dictionary<string, Trigger> triggers = new Dictionary<string, Trigger>();

        /// <summary>
        /// A getter that throws is logged and treated as absent. A null result is logged with
        /// Rive's gathered text appended when there is any.
        /// </summary>
        T Find<T>(string name, Func<string, T> get, string kind) where T : class
        {
            T v;
            using (var gathered = RiveLog.Gather())
            {
                try { v = get(name); }
                catch (Exception e) { Debug.Log($"[RiveUI] {kind} \"{name}\" not read from {Label}: {e.Message}"); return null; }
                if (v == null) Debug.Log($"[RiveUI] no {kind} \"{name}\" in view model {Label}" + (gathered.Text.Length > 0 ? " (Rive: " + gathered.Text + ")" : ""));
            }
            return v;
        }

        /// <summary>
        /// One number slot: a write is compared with the last one written, never read back
        /// from Rive.
        /// </summary>
        public sealed class Number
        {
            private readonly ViewModelInstanceNumberProperty p;
            private float last;
            private bool has;

            internal Number(ViewModelInstanceNumberProperty p) { this.p = p; }
            public bool Present => p != null;
            /// <summary>
            /// Unlike Set, this reads Rive directly, and gives 0 when the property is absent or the
            /// read throws.
            /// </summary>
            public float Value { get { if (p == null) return 0f; try { return p.Value; } catch (Exception) { return 0f; } } }

            public bool Set(float v)
            {
                // The first Set always writes because has is false. Then Set(1) writes, a second
                // Set(1) returns false, and Set(2) writes.
                if (p == null || (has && v == last)) return false;
                p.Value = v;
                last = v;
                has = true;
                return true;
            }
        }

        /// <summary>
        /// One text slot. `quote` is for the slots the surface names as quoted: their text is
        /// handed through RiveOldWords.Quote before it is written.
        /// </summary>
        public sealed class Text
        {
            private readonly ViewModelInstanceStringProperty p;
            private string last;
            private bool has;
            private readonly bool quote;
            internal Text(ViewModelInstanceStringProperty p, bool quote = false) { this.p = p; this.quote = quote; }
            public bool Present => p != null;

            public bool Set(string v)
            {
                if (p == null) return false;
                if (has && string.Equals(v, last, StringComparison.Ordinal)) return false;
                // last keeps the unquoted text, so the comparison above is against what the caller
                // passed, not what Rive got.
                p.Value = quote ? RiveOldWords.Quote(v) : v;
                last = v;
                has = true;
                return true;
            }
        }

        public sealed class Switch
        {
            private readonly ViewModelInstanceBooleanProperty p;
            private bool last;
            private bool has;
            internal Switch(ViewModelInstanceBooleanProperty p) { this.p = p; }
            public bool Present => p != null;

            public bool Set(bool v)
            {
                if (p == null || (has && v == last)) return false;
                p.Value = v;
                last = v;
                has = true;
                return true;
            }
        }

        public sealed class Choice
        {
            private readonly ViewModelInstanceEnumProperty p;
            private string last;
            private bool has;
            internal Choice(ViewModelInstanceEnumProperty p) { this.p = p; }
            public bool Present => p != null;
            /// <summary>
            /// Null when the enum property was not found.
            /// </summary>
            public IReadOnlyList<string> Values => p?.EnumValues;

            public bool Set(string v)
            {
                if (p == null || (has && string.Equals(v, last, StringComparison.Ordinal))) return false;
                p.Value = v;
                last = v;
                has = true;
                return true;
            }
        }

        public sealed class Paint
        {
            private readonly ViewModelInstanceColorProperty p;
            private uint last;
            private bool has;
            internal Paint(ViewModelInstanceColorProperty p) { this.p = p; }
            public bool Present => p != null;

            /// <summary>0xAARRGGBB in, whatever byte order the write wants out.</summary>
            public bool Set(uint argb)
            {
                if (p == null || (has && argb == last)) return false;
                p.Value32 = ToColor32(argb);
                last = argb;
                has = true;
                return true;
            }

            /// <summary>
            /// Moves the top byte to alpha: 0x80FF2010 gives r 0xFF, g 0x20, b 0x10, a 0x80.
            /// </summary>
            public static Color32 ToColor32(uint argb) => new Color32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        }

        public sealed class Trigger
        {
            private readonly ViewModelInstanceTriggerProperty p;
            internal Trigger(ViewModelInstanceTriggerProperty p) { this.p = p; }
            public bool Present => p != null;
            /// <summary>
            /// A trigger has no last value; every Fire on a found property fires.
            /// </summary>
            public void Fire() { if (p != null) p.Trigger(); }
        }
    }
}
