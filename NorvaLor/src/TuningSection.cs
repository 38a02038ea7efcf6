/*
 * Turns one target object into a list of TuningField handles, one per public instance field it can
 * tune. The constructor scans the target once, and the list never changes after that. Find,
 * ChangedCount and ResetAll all work over that list. Every change funnels through NotifyChanged,
 * which moves the registry-wide change serial and then raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NorvaLor
{
    /// One object to tune and the fields that belong to it.
    public sealed class TuningSection
    {
        public string Title { get; }
        public object Target { get; }
        public IReadOnlyList<TuningField> Fields => fields;
        /// <summary>
        /// Public field rather than property; the menu flips it directly to fold or open the
        /// section.
        /// </summary>
        public bool Folded = true;          // UI state, not serialized

        /// Raised after any value in this section changes; the field is null
        /// when several were changed at once.
        public Action<TuningField> Changed;

        readonly List<TuningField> fields = new List<TuningField>();

        internal TuningSection(object target, string title,
                               IDictionary<string, TuningHint> hints,
                               bool hintedOnly, Action<TuningField> changed)
        {
            Target = target;
            Title = title;
            Changed = changed;

            // Carried across loop iterations: a [Header] labels its own field and every later one
            // until the next [Header]. Because it is read before the skip checks, a header on a
            // skipped field still applies to the fields after it.
            string header = "";
            foreach (FieldInfo f in target.GetType().GetFields(
                         BindingFlags.Public | BindingFlags.Instance))
            {
                var h = f.GetCustomAttribute<HeaderAttribute>();
                if (h != null) header = h.header;

                // readonly fields and anything Unity will not serialize or
                // show are not tuning knobs
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))
                    || f.IsDefined(typeof(HideInInspector)))
                    continue;

                // hintedOnly keeps only fields that have an entry in hints. Unhinted fields get
                // NaN limits, so TuningField works out the slider range from [Range] or from the
                // current value.
                if (Supported(f.FieldType))
                {
                    TuningHint hint = default;
                    bool has = hints != null && hints.TryGetValue(f.Name, out hint);
                    if (!has) hint = new TuningHint(null, "", float.NaN, float.NaN);
                    if (has || !hintedOnly)
                        fields.Add(new TuningField(this, null, f, header, hint));
                }
                else if (f.FieldType.IsValueType && !f.FieldType.IsPrimitive && !f.FieldType.IsEnum
                         && f.FieldType.IsDefined(typeof(SerializableAttribute))
                         && f.FieldType.Namespace != typeof(Vector3).Namespace)
                {
                    // A serializable struct one level deep: its fields are
                    // grouped under its own name, which a hint label may override.
                    TuningHint hint = default;
                    bool has = hints != null && hints.TryGetValue(f.Name, out hint);
                    string grp = has && !string.IsNullOrEmpty(hint.label)
                                 ? hint.label : TuningField.Nicify(f.Name);
                    // The struct's own fields are taken one level only, with no header,
                    // NonSerialized or HideInInspector checks. Hints for them are keyed
                    // "Struct.field", the same form as the field's Path.
                    foreach (FieldInfo sf in f.FieldType.GetFields(
                                 BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (sf.IsInitOnly || !Supported(sf.FieldType)) continue;
                        string path = f.Name + "." + sf.Name;
                        TuningHint sh = default;
                        bool hinted = hints != null && hints.TryGetValue(path, out sh);
                        if (!hinted) sh = new TuningHint(null, "", float.NaN, float.NaN);
                        if (hinted || !hintedOnly)
                            fields.Add(new TuningField(this, f, sf, grp, sh));
                    }
                }
            }
        }

        static bool Supported(Type t) =>
            t == typeof(float) || t == typeof(int) || t == typeof(bool) || t.IsEnum
            || t == typeof(Color32);

        /// True once the Unity object that owns the fields has been destroyed.
        public bool Dead => Target is UnityEngine.Object o && o == null;

        /// <summary>
        /// Linear scan that returns the first field whose dotted path matches, or null.
        /// </summary>
        public TuningField Find(string path)
        {
            for (int i = 0; i < fields.Count; i++)
                if (fields[i].Path == path) return fields[i];
            return null;
        }

        public int ChangedCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < fields.Count; i++) if (fields[i].Changed) n++;
                return n;
            }
        }

        /// <summary>
        /// Resets each field silently, then sends one notification with a null field, so a listener
        /// sees a single batch change.
        /// </summary>
        public void ResetAll(bool notify = true)
        {
            bool any = false;
            for (int i = 0; i < fields.Count; i++)
                if (fields[i].Changed) { fields[i].Reset(false); any = true; }
            if (any && notify) NotifyChanged(null);
        }

        internal void NotifyChanged(TuningField f)
        {
            // The serial is bumped before listeners run, so anything they redraw already sees the
            // new count.
            TuningRegistry.ChangeSerial++;
            Changed?.Invoke(f);
        }
    }
}
