/*
 * Routes the game's HUD writes to a Rive view model by name. Resolve checks a name against the
 * file's declared properties and the binding, then hands out an integer handle that the setters
 * use to reach the matching slot. Each handle's kind and slot sit at the same index in parallel
 * lists, so a missing handle, or a set through a handle of another kind, is dropped. Names that
 * can't be resolved collect in MissingNames. Number and boolean properties can also be read back
 * by name for the key-box reader.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Rive;
using NorvaLor.Look;

namespace NorvaLor.RiveUI
{
    public sealed class RiveHudSink : IMenuSink, IHudSink, IKeyBoxReader
    {
        readonly RiveBinding binding;
        readonly List<RiveBinding.Text>   texts   = new List<RiveBinding.Text>();
        readonly List<RiveBinding.Number> numbers = new List<RiveBinding.Number>();
        readonly List<RiveBinding.Switch> switches = new List<RiveBinding.Switch>();
        readonly List<RiveBinding.Trigger> triggers = new List<RiveBinding.Trigger>();
        readonly List<RiveBinding.Paint>  paints  = new List<RiveBinding.Paint>();
        /// <summary>
        /// Gets one entry per failed Resolve, so a name asked for twice appears twice.
        /// </summary>
        public readonly List<string> MissingNames = new List<string>();

        // the properties the file declares, by name, with their kinds (null: the bindings
        // themselves answer)
        readonly Dictionary<string, ViewModelDataType> declared;
        readonly Dictionary<string, RiveBinding.Number> keyNumbers = new Dictionary<string, RiveBinding.Number>(StringComparer.Ordinal);
        public string FileWord { get; }
        /// <summary>
        /// Counts successful resolves. Resolving the same name again adds a new id.
        /// </summary>
        public int Found => kinds.Count;

        public RiveHudSink(RiveBinding binding, IReadOnlyList<ViewModelPropertyData> properties = null,
                           string fileWord = "HUD file")
        {
            this.binding = binding;
            FileWord = fileWord;
            if (properties != null)
            {
                declared = new Dictionary<string, ViewModelDataType>(StringComparer.Ordinal);
                // Names that are null are skipped, and a later property with the same name
                // replaces the earlier one.
                foreach (var p in properties) if (p.Name != null) declared[p.Name] = p.Type;
            }
        }

        public static RiveHudSink For(RiveHudLayer layer)
        {
            // Any exception while reading the default view model leaves props null. Resolve then
            // skips the declared-property check and asks the binding alone.
            IReadOnlyList<ViewModelPropertyData> props = null; try { props = layer.Surface.Artboard?.DefaultViewModel?.Properties; } catch (Exception) { props = null; }
            return new RiveHudSink(layer.Binding, props, "HUD file");
        }
        /// <summary>
        /// Any kind other than number, boolean, color or string maps to Trigger.
        /// </summary>
        public static ViewModelDataType RiveKind(HudKind k)
            => k == HudKind.Number ? ViewModelDataType.Number
             : k == HudKind.Boolean ? ViewModelDataType.Boolean
             : k == HudKind.Color ? ViewModelDataType.Color
             : k == HudKind.String ? ViewModelDataType.String
             : ViewModelDataType.Trigger;

        static string KindWord(HudKind k) => k == HudKind.Number ? "number"
            : k == HudKind.Boolean ? "boolean" : k == HudKind.Color ? "color" : k == HudKind.String ? "string" : "trigger";

        List<HudKind> kinds = new List<HudKind>();     // Id -> the kind it answers to

        public HudHandle Resolve(string name, HudKind kind)
        {
            if (declared != null)
            {
                if (!declared.TryGetValue(name, out var dk)) return Missing(name, kind, "not in its view model");
                // For example, resolving "health" as Number when the file declares it as a string
                // logs "the file has it as string" and returns Missing.
                if (dk != RiveKind(kind)) return Missing(name, kind, $"the file has it as {dk.ToString().ToLowerInvariant()}");
            }
            if (binding == null) return Missing(name, kind, "the file has no view model");
            object slot; bool has;
            switch (kind)
            {
                case HudKind.String: { var s = binding.StringSlot(name);  slot = s;           has = s.Present; break; }
                case HudKind.Number: { var s = binding.NumberSlot(name);  slot = s;           has = s.Present; break; }
                case HudKind.Boolean: { var s = binding.BooleanSlot(name); slot = s;           has = s.Present; break; }
                case HudKind.Color:  { var s = binding.ColorSlot(name);   slot = s;             has = s.Present; break; }
                default:            { var s = binding.TriggerSlot(name); slot = s;             has = s.Present; break; }
            }
            // A slot absent from the binding is recorded but, unlike the checks above, not logged.
            if (!has) { MissingNames.Add(name); return HudHandle.Missing; }
            int id = kinds.Count;
            kinds.Add(kind);
            // At most one of these casts is non-null. Adding to every list keeps all five indexed
            // by the same id.
            texts.Add(slot as RiveBinding.Text);
            numbers.Add(slot as RiveBinding.Number);
            switches.Add(slot as RiveBinding.Switch);
            triggers.Add(slot as RiveBinding.Trigger);
            paints.Add(slot as RiveBinding.Paint);
            return new HudHandle(id);
        }

        HudHandle Missing(string name, HudKind kind, string why)
        {
            MissingNames.Add(name);
            Debug.Log($"[RiveUI] no {KindWord(kind)} \"{name}\" in the {FileWord} ({why}); the game's sets to it are dropped");
            return HudHandle.Missing;
        }

        // the kind fixed on the handle at resolve
        bool Is(HudHandle h, HudKind k) => !h.IsMissing && h.Id < kinds.Count && kinds[h.Id] == k;

        /// <summary>
        /// A name counts as a key only when declared properties exist and the name is typed there
        /// as a number or a boolean.
        /// </summary>
        public bool HasKeyName(string name)
        {
            ViewModelDataType dk;
            return declared != null && declared.TryGetValue(name, out dk)
                && (dk == ViewModelDataType.Number || dk == ViewModelDataType.Boolean);
        }

        public float ReadKeyNumber(string name)
        {
            if (binding == null || !HasKeyName(name)) return 0f;
            // The number slot is created on first read and cached per name. A name that isn't a
            // key returns 0 without creating a slot.
            if (!keyNumbers.TryGetValue(name, out var slot)) keyNumbers[name] = slot = binding.NumberSlot(name);
            return slot.Value;
        }

        /// <summary>
        /// Each setter does nothing unless the handle was resolved for that exact kind.
        /// </summary>
        public void SetString(HudHandle h, string value) { if (Is(h, HudKind.String)) texts[h.Id].Set(value); }
        public void SetNumber(HudHandle h, float value)  { if (Is(h, HudKind.Number)) numbers[h.Id].Set(value); }
        public void SetBoolean(HudHandle h, bool value)  { if (Is(h, HudKind.Boolean)) switches[h.Id].Set(value); }
        public void Fire(HudHandle h)                    { if (Is(h, HudKind.Trigger)) triggers[h.Id].Fire(); }
        public void SetColor(HudHandle h, uint argb)     { if (Is(h, HudKind.Color)) paints[h.Id].Set(argb); }
    }
}
