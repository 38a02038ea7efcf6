using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace NorvaLor
{
    /// A live handle on one serialized number, bool, colour or enum inside a
    /// tunable object. Values come straight off the object through a FieldInfo,
    /// so a public field on a registered object is all that is needed for it
    /// to appear in the menu.
    public sealed class TuningField
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly FieldInfo outer;       // non-null for one level of nesting
        readonly FieldInfo field;
        readonly Array enumValues;      // the Enum type's values, in order

        public TuningSection Section { get; }
        /// Dotted path, unique within its section: "Group.Field" or "Field".
        public string Path { get; }
        public string Label { get; }    // what the menu shows
        public string Unit { get; }
        public string Group { get; }    // preceding [Header](…), "" if none
        public TuningKind Kind { get; }
        /// Suggested slider range; widened so the value is never outside it.
        public float Min { get; }
        public float Max { get; }
        public object Default { get; }  // boxed value when the field was noticed
        /// Enum member names; null for other kinds.
        public string[] Names { get; }
        /// Enum names for display ("OakTree" -> "Oak tree"); null otherwise.
        public string[] DisplayNames { get; }

        internal TuningField(TuningSection section, FieldInfo outer, FieldInfo field,
                             string group, TuningHint hint)
        {
            Section = section;
            this.outer = outer;
            this.field = field;
            // Nested paths are the struct field's name, then the inner name; Find, hints and
            // presets all match on this exact text.
            Path = outer != null ? outer.Name + "." + field.Name : field.Name;
            Group = group ?? "";

            Type t = field.FieldType;
            // Any type not matched here is taken as an enum; the section only builds fields for
            // float, int, bool, Color32 and enum types.
            Kind = t == typeof(float)   ? TuningKind.Float
                 : t == typeof(int)     ? TuningKind.Int
                 : t == typeof(bool)    ? TuningKind.Bool
                 : t == typeof(Color32) ? TuningKind.Colour
                 : TuningKind.Enum;
            if (Kind == TuningKind.Enum)
            {
                enumValues = Enum.GetValues(t);
                Names = Enum.GetNames(t);
                DisplayNames = Array.ConvertAll(Names, Nicify);
            }

            Label = string.IsNullOrEmpty(hint.label) ? Nicify(field.Name) : hint.label;
            Unit = hint.unit ?? "";
            // Read before any Set, so Default is the value at registration; Changed and Reset both
            // compare against it.
            Default = Raw;

            // Slider range: hint, then [Range], then a range around the current
            // value, then the fixed limits of the kind, and always wide enough
            // to contain the current value.
            float v = (float)Value;
            float lo = hint.min, hi = hint.max;
            var r = field.GetCustomAttribute<RangeAttribute>();
            if (float.IsNaN(lo) && r != null) lo = r.min;
            if (float.IsNaN(hi) && r != null) hi = r.max;
            // With no hint and no [Range]: a value of 3 gets 0..6, -2 gets -4..0, and 0 gets 0..1.
            if (float.IsNaN(lo))
                lo = v < 0f ? 2f * v : 0f;
            if (float.IsNaN(hi))
                hi = v > 0f ? 2f * v : (v < 0f ? 0f : 1f);
            // These kinds ignore hint and [Range]; their limits follow from the type.
            if (Kind == TuningKind.Bool) { lo = 0f; hi = 1f; }
            if (Kind == TuningKind.Enum) { lo = 0f; hi = Mathf.Max(0, Names.Length - 1); }
            if (Kind == TuningKind.Colour) { lo = 0f; hi = 4294967295f; }   // whole ARGB word
            // Widened after the kind limits, so a hint narrower than the current value still holds
            // it: hint 0..1 with value 5 gives 0..5.
            Min = Mathf.Min(lo, v);
            Max = Mathf.Max(hi, v);
            // A one-member enum gives 0..0 here, which becomes 0..1.
            if (Max <= Min) Max = Min + 1f;     // keep the slider non-degenerate
        }

        /// <summary>
        /// A nested field lives in a struct copy, so every access re-reads the outer field's
        /// current boxed value.
        /// </summary>
        object Holder => outer != null ? outer.GetValue(Section.Target)
                                       : Section.Target;

        /// The value as the field itself holds it (float, int, bool, colour or enum).
        public object Raw => this.field.GetValue(Holder);

        /// The value as the slider sees it: floats as-is, ints and enums as
        /// their number, bools as 0/1, colours as their packed word.
        public double Value => Kind switch
        {
            TuningKind.Float => (double)(float)Raw,
            TuningKind.Int => (int)Raw,
            TuningKind.Bool => (bool)Raw ? 1 : 0,
            TuningKind.Colour => Pack((Color32)Raw),
            _ => Array.IndexOf(enumValues, Raw),   // enum ordinal
        };

        /// True when the value differs from the one read at registration.
        public bool Changed => !SameValue(Raw, Default);

        // Floats compare by bit pattern, so -0 and 0 count as different values.
        static bool SameValue(object a, object b)
        {
            if (a is float fa && b is float fb)
                return BitConverter.SingleToInt32Bits(fa) == BitConverter.SingleToInt32Bits(fb);
            // Colours compare by their packed word.
            if (a is Color32 ca && b is Color32 cb)
                return Pack(ca) == Pack(cb);
            // Object.Equals compares boxed ints, bools and enums by value; == on the boxes would
            // compare references.
            return Equals(a, b);
        }

        /// Write a number back, rounded and clamped to what the kind can hold.
        public void Set(double v, bool notify = true)
        {
            switch (Kind)
            {
                case TuningKind.Float: SetRaw((float)v, notify); break;
                // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
                case TuningKind.Int: SetRaw((int)Math.Round(v), notify); break;
                case TuningKind.Bool: SetRaw(v > 0.5, notify); break;
                case TuningKind.Colour:
                    // Clamped to the 32-bit range before the cast, so a negative or oversized
                    // double cannot wrap.
                    SetRaw(Unpack((uint)Math.Max(0, Math.Min(4294967295.0, Math.Round(v)))), notify);
                    break;
                default:
                    // This is the member's position in declaration order, not its underlying
                    // number: for A = 0, B = 5, a slider value of 1 selects B.
                    int i = Mathf.Clamp((int)Math.Round(v), 0, enumValues.Length - 1);
                    SetRaw(enumValues.GetValue(i), notify);
                    break;
            }
        }

        /// Type "0.25", "140", "true", "OakTree" or "3A5C2E" to set the value.
        public bool SetText(string s, bool notify = true)
        {
            // Nothing is written when parsing fails.
            if (!TryParse(s, out object v)) return false;
            SetRaw(v, notify);
            return true;
        }

        /// Parse the way the field box does; false when it is not a value of
        /// this kind. Parsed but not applied, for tools that judge a whole
        /// set of values before committing any of them.
        public bool TryParse(string s, out object v)
        {
            v = null;
            if (s == null) return false;
            s = s.Trim();
            switch (Kind)
            {
                case TuningKind.Float:
                    // Invariant culture, so "0.25" parses the same on machines that use a comma
                    // decimal; NaN and infinity are refused.
                    if (!float.TryParse(s, NumberStyles.Float, Inv, out float f)
                        || float.IsNaN(f) || float.IsInfinity(f)) return false;
                    v = f; return true;
                case TuningKind.Int:
                    if (int.TryParse(s, NumberStyles.Integer, Inv, out int n)) { v = n; return true; }
                    // An int also accepts "2.6" or "1e3", giving 3 and 1000; the 1e9 bound keeps
                    // the rounded result inside int range.
                    if (float.TryParse(s, NumberStyles.Float, Inv, out float g)
                        && !float.IsNaN(g) && Mathf.Abs(g) < 1e9f) { v = Mathf.RoundToInt(g); return true; }
                    return false;
                case TuningKind.Bool:
                    if (s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s, "on", StringComparison.OrdinalIgnoreCase)) { v = true; return true; }
                    if (s == "0" || string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s, "off", StringComparison.OrdinalIgnoreCase)) { v = false; return true; }
                    return false;
                case TuningKind.Colour:
                    if (!TryParseColour(s, out uint c)) return false;
                    v = Unpack(c); return true;
                default:
                    // Names match ignoring case; when two names differ only by case, the first
                    // declared wins.
                    for (int i = 0; i < Names.Length; i++)
                        if (string.Equals(Names[i], s, StringComparison.OrdinalIgnoreCase))
                        { v = enumValues.GetValue(i); return true; }
                    return false;           // not a member, not even by number
            }
        }

        /// Back to the value it had when the tuner noticed the field.
        public void Reset(bool notify = true) => SetRaw(Default, notify);

        void SetRaw(object v, bool notify)
        {
            if (outer != null)
            {
                // Setting a field on a boxed struct changes only that box, so the box must be
                // stored back into the target or the edit is lost.
                object o = outer.GetValue(Section.Target);
                field.SetValue(o, v);
                outer.SetValue(Section.Target, o);      // struct copy-out
            }
            else
            {
                field.SetValue(Section.Target, v);
            }

            // Batch callers pass false, change many fields, then raise one notification
            // themselves.
            if (notify) Section.NotifyChanged(this);
        }

        /// Exact text of the value, enough to type back in and get it again.
        public string Text => Format(Raw, true);
        /// Short text for the menu.
        public string Display => Format(Raw, false);
        /// The value the field started with.
        public string DefaultDisplay => Format(Default, false);

        /// <summary>
        /// Every form here is accepted back by TryParse. "R" round-trips a float; "0.####" keeps
        /// four decimals, so 0.123456 shows as 0.1235.
        /// </summary>
        string Format(object v, bool exact) => Kind switch
        {
            TuningKind.Float => ((float)v).ToString(exact ? "R" : "0.####", Inv),
            TuningKind.Int => ((int)v).ToString(Inv),
            TuningKind.Bool => (bool)v ? "on" : "off",
            TuningKind.Colour => ColourText(Pack((Color32)v)),
            _ => v.ToString(),
        };

        /// A colour as one number without losing the transparency byte that
        /// the slider needs; 0xAARRGGBB is the usual graphics convention.
        public static uint Pack(Color32 c) =>
            ((uint)c.a << 24) | ((uint)c.r << 16) | ((uint)c.g << 8) | c.b;

        /// <summary>
        /// Reverses Pack: the word is ordered A, R, G, B, but Color32 takes r, g, b, a, so
        /// 0x80FF0000 is red at alpha 128.
        /// </summary>
        public static Color32 Unpack(uint argb) =>
            new Color32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));

        /// "3A5C2E", or with alpha when it is not fully opaque.
        public static string ColourText(uint argb) =>
            (argb >> 24) == 255 ? (argb & 0xFFFFFFu).ToString("X6", Inv) : argb.ToString("X8", Inv);

        public static bool TryParseColour(string s, out uint argb)
        {
            argb = 0;
            if (s == null) return false;
            s = s.Trim();
            if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1);
            else if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            // The hex style accepts any length that fits, so only six or eight digits get this
            // far.
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.AllowHexSpecifier, Inv, out uint v)) return false;
            // Six digits mean opaque: "3A5C2E" becomes FF3A5C2E.
            argb = s.Length == 6 ? 0xFF000000u | v : v;
            return true;
        }

        /// "CookCritical" -> "Cook critical"; acronyms stay together.
        public static string Nicify(string name)
        {
            // Only an upper-case letter after a non-upper one starts a new word, so "HTTPPort"
            // stays "HTTPPort" and an empty name gives "".
            var b = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i == 0) b.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) && !char.IsUpper(name[i - 1]))
                    b.Append(' ').Append(char.ToLowerInvariant(c));
                else b.Append(c);
            }
            return b.ToString();
        }
    }
}
