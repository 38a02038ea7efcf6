using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NorvaLor.Contracts
{
    // ---- failures -----------------------------------------------------------

    /// <summary>
    /// What validation found, one line per breach, each naming a field path.
    /// Empty means the value is fit to use.  Nothing is fixed silently: repair
    /// is an explicit act, not a side effect of loading.
    /// </summary>
    public sealed class Problems : List<string>
    {
        /// <summary>
        /// Each line reads "field: message", e.g. "sections[2].name: is missing".
        /// </summary>
        public void Add(string field, string message) => base.Add(field + ": " + message);

        public override string ToString() => string.Join("; ", this);
    }

    /// <summary>
    /// A closed list: the values it allows, in the order their numbers are
    /// given, and their lower-case names.
    /// </summary>
    public sealed class ClosedList<T> where T : struct, Enum
    {
        private readonly string[] words;

        /// <summary>
        /// The word at index i names the enum value numbered i. The enum's values must therefore
        /// run 0, 1, 2... in the order the words are given. A value without a word counts as
        /// undefined.
        /// </summary>
        public ClosedList(params string[] words) => this.words = words;

        public IReadOnlyList<string> Words => words;

        public bool IsDefined(T v) { var i = Convert.ToInt32(v); return i >= 0 && i < words.Length; }

        public string Text(T v)
        {
            var i = Convert.ToInt32(v);
            if (i < 0 || i >= words.Length)
                throw new ContractException("", "a value outside its closed list (" + typeof(T).Name + " " + i + ")");
            return words[i];
        }

        /// <summary>
        /// Exact, case-sensitive match: "Accepted" does not match "accepted". On failure v is the
        /// enum's default.
        /// </summary>
        public bool TryParse(string s, out T v)
        {
            for (var i = 0; i < words.Length; i++)
                if (string.Equals(words[i], s, StringComparison.Ordinal))
                {
                    v = (T)Enum.ToObject(typeof(T), i);
                    return true;
                }
            v = default;
            return false;
        }

        public string Allowed => string.Join(", ", words);
    }

    // ---- field readers ------------------------------------------------------

    /// <summary>
    /// Reads an object one member at a time and refuses what the schema does
    /// not say.
    ///
    /// Every missing field, wrong type, unknown member and out of shape value
    /// is a <see cref="ContractException"/> that names the path.
    ///
    /// It is strict on purpose.  An unknown member fails rather than being
    /// dropped, because the normative schemas are closed objects: a writer
    /// that means a newer schema says so by bumping the version and declaring
    /// what changed, and a reader that silently interprets one older would let
    /// a receipt prove a state it cannot describe.  Dropping unknown members
    /// would also make a round trip lossy, and a lossy round trip cannot be
    /// the witness for a canonical form.
    /// </summary>
    public sealed class FieldReader
    {
        private readonly JsonValue obj;
        /// <summary>
        /// Names this reader has asked for, whether present or not. Finish treats every other
        /// member as unknown.
        /// </summary>
        private readonly HashSet<string> used = new HashSet<string>(StringComparer.Ordinal);
        private readonly string path;

        public FieldReader(JsonValue v, string path = "")
        {
            // A null path means the root object.
            this.path = path ?? "";
            if (v == null || v.Kind != JsonKind.Object)
                throw new ContractException(this.path, "must be an object");
            obj = v;
        }

        public string Path(string name) => path.Length == 0 ? name : path + "." + name;

        JsonValue Get(string name, bool required)
        {
            used.Add(name);
            JsonValue v;
            if (obj.Members.TryGetValue(name, out v))
            {
                // An explicit null is refused, so an optional field has only one way to be absent:
                // leaving it out.
                if (v.Kind == JsonKind.Null)
                    throw new ContractException(Path(name), "must not be null (leave the field out)");
                return v;
            }
            if (required) throw new ContractException(Path(name), "required field is missing");
            return null;
        }

        /// <summary>
        /// Has does not mark the member as read. Read it afterwards, or Finish reports it as
        /// unknown.
        /// </summary>
        public bool Has(string name) { return obj.Members.ContainsKey(name); }

        public string Str(string name) { var v = Get(name, true); return AsString(name, v); }

        /// <summary>
        /// An absent field and an empty string both come back as "".
        /// </summary>
        public string OptStr(string name) { var v = Get(name, false); return v != null ? AsString(name, v) : ""; }

        string AsString(string name, JsonValue v)
        {
            if (v.Kind != JsonKind.String) throw new ContractException(Path(name), "must be a string");
            return v.Str;
        }

        public long Long(string name) { var v = Get(name, true); return AsLong(name, v); }

        public long OptLong(string name, long dflt = 0)
        { var v = Get(name, false); return v != null ? AsLong(name, v) : dflt; }

        long AsLong(string name, JsonValue v)
        {
            if (v.Kind != JsonKind.Integer) throw new ContractException(Path(name), "must be an integer (no fraction, no exponent)");
            return v.Int;
        }

        public int Int(string name) { var v = Get(name, true); return AsInt(name, v); }

        public int OptInt(string name, int dflt = 0)
        { var v = Get(name, false); return v != null ? AsInt(name, v) : dflt; }

        int AsInt(string name, JsonValue v)
        {
            var x = AsLong(name, v);
            // The range check comes before the cast, which would otherwise wrap: 2147483648 would
            // become int.MinValue.
            if (x < int.MinValue || x > int.MaxValue)
                throw new ContractException(Path(name), "is outside the 32-bit range");
            return (int)x;
        }

        public bool Bool(string name) { var v = Get(name, true); if (v.Kind != JsonKind.Boolean) throw new ContractException(Path(name), "must be true or false"); return v.Bool; }

        public bool OptBool(string name, bool dflt = false)
        { var v = Get(name, false); if (v == null) return dflt; if (v.Kind != JsonKind.Boolean) throw new ContractException(Path(name), "must be true or false"); return v.Bool; }

        public T Enum<T>(string name, ClosedList<T> list) where T : struct, Enum
        {
            var s = Str(name);
            T v;
            if (!list.TryParse(s, out v))
                throw new ContractException(Path(name), "unknown value \"" + s + "\" (allowed: " + list.Allowed + ")");
            return v;
        }

        /// <summary>
        /// Get with required set never returns null here, and the new reader refuses anything that
        /// is not an object. The nested reader needs its own Finish.
        /// </summary>
        public FieldReader Obj(string name) => new FieldReader(Get(name, true), Path(name));
        public FieldReader OptObj(string name) { var v = Get(name, false); return v != null ? new FieldReader(v, Path(name)) : null; }
        public JsonValue RawObject(string name)
        {
            var v = Get(name, true);
            if (v.Kind != JsonKind.Object) throw new ContractException(Path(name), "must be an object");
            return v;
        }

        /// <summary>
        /// When the array is not required, an absent array and an empty one both give an empty
        /// list.
        /// </summary>
        public List<FieldReader> ObjArray(string name, bool required = true)
        {
            var v = Get(name, required);
            var result = new List<FieldReader>();
            if (v == null) return result;
            if (v.Kind != JsonKind.Array) throw new ContractException(Path(name), "must be an array");
            for (var i = 0; i < v.Items.Count; i++)
                result.Add(new FieldReader(v.Items[i], Path(name) + "[" + i + "]"));
            return result;
        }

        public List<string> StrArray(string name, bool required = true)
        {
            var v = Get(name, required);
            var result = new List<string>();
            if (v == null) return result;
            if (v.Kind != JsonKind.Array) throw new ContractException(Path(name), "must be an array");
            for (var i = 0; i < v.Items.Count; i++)
            {
                if (v.Items[i].Kind != JsonKind.String)
                    throw new ContractException(Path(name) + "[" + i + "]", "must be a string");
                result.Add(v.Items[i].Str);
            }
            return result;
        }

        /// <summary>A list of 32-bit integers.</summary>
        public List<int> IntArray(string name, bool required = true)
        {
            var v = Get(name, required);
            var result = new List<int>();
            if (v == null) return result;
            if (v.Kind != JsonKind.Array) throw new ContractException(Path(name), "must be an array");
            for (var i = 0; i < v.Items.Count; i++)
            {
                if (v.Items[i].Kind != JsonKind.Integer)
                    throw new ContractException(Path(name) + "[" + i + "]", "must be an integer");
                var x = v.Items[i].Int;
                if (x < int.MinValue || x > int.MaxValue)
                    throw new ContractException(Path(name) + "[" + i + "]", "is outside the 32-bit range");
                result.Add((int)x);
            }
            return result;
        }

        /// <summary>A list of names drawn from one closed list.</summary>
        public List<T> EnumArray<T>(string name, ClosedList<T> list, bool required = true)
            where T : struct, Enum
        {
            var strings = StrArray(name, required);
            var result = new List<T>();
            for (var i = 0; i < strings.Count; i++)
            {
                T v;
                if (!list.TryParse(strings[i], out v))
                    throw new ContractException(Path(name) + "[" + i + "]",
                        "unknown value \"" + strings[i] + "\" (allowed: " + list.Allowed + ")");
                result.Add(v);
            }
            return result;
        }

        /// <summary>
        /// Only the exact version is read. An older or newer one fails rather than being read as
        /// this one.
        /// </summary>
        public void Version(string name, int supported)
        {
            var v = Int(name);
            if (v != supported)
                throw new ContractException(Path(name),
                    "unknown version " + v + " (this code reads " + supported + ")");
        }

        /// <summary>A closed object accepts what it reads and nothing else.</summary>
        public void Finish()
        {
            var extra = new List<string>();
            foreach (var key in obj.Members.Keys)
                if (!used.Contains(key)) extra.Add(key);
            if (extra.Count == 0) return;
            // The ordinal sort makes the named field the same however the members were ordered in
            // the input.
            extra.Sort(string.CompareOrdinal);
            throw new ContractException(Path(extra[0]), "unknown field" + (extra.Count > 1 ? " (and " + (extra.Count - 1) + " more)" : ""));
        }
    }

    // ---- shared checks ------------------------------------------------------

    /// <summary>
    /// Small checks that keep a receiver from over-reading: every string has a
    /// limit, every collection has a count, every number has a range.  The
    /// checks report one problem each and carry on, so one pass names
    /// everything wrong with a file rather than stopping at the first.
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// A string the way they all must pass: bounded length, no control
        /// characters, and, when asked, no path.
        /// </summary>
        public static void Text(Problems p, string field, string v, int min, int max, bool noPath = false)
        {
            if (v == null) { p.Add(field, "is missing"); return; }
            // Length counts UTF-16 units, so a character outside the Basic Multilingual Plane
            // counts as 2.
            if (v.Length < min || v.Length > max)
            { p.Add(field, "must be " + min + " to " + max + " characters (it is " + v.Length + ")"); return; }
            for (var i = 0; i < v.Length; i++)
            {
                var c = v[i];
                // Everything below 0x20, tab and line breaks included, is refused, and so is DEL.
                if (c < 0x20 || c == 0x7f) { p.Add(field, "must not hold control characters"); return; }
                // A lone surrogate is not text anyone can read; rejecting it
                // keeps every accepted string the same string after a round trip.
                if (char.IsHighSurrogate(c))
                {
                    if (!char.IsHighSurrogate(c) || i + 1 >= v.Length || !char.IsLowSurrogate(v[i + 1]))
                    { p.Add(field, "holds a lone surrogate"); return; }
                }
                if (char.IsLowSurrogate(c))
                {
                    if (i == 0 || !char.IsHighSurrogate(v[i - 1]))
                    { p.Add(field, "holds a lone surrogate"); return; }
                }
            }
            // Both separators are refused on every platform, not just the one the code runs on.
            if (noPath && (v.IndexOf('/') >= 0 || v.IndexOf('\\') >= 0))
                p.Add(field, "must not hold a file path (no '/' or '\\')");
        }

        /// <summary>
        /// The range is inclusive at both ends. Taking long lets int fields be checked against
        /// bounds such as int.MaxValue without overflow.
        /// </summary>
        public static void Range(Problems p, string field, long v, long min, long max, string unit = "")
        {
            if (v < min || v > max)
                p.Add(field, "must be " + min + " to " + max + (unit.Length > 0 ? " " + unit : "") + " (it is " + v + ")");
        }

        public static void Id(Problems p, string field, string v, Func<string, bool> form, string formWords)
        {
            // A missing id reads as such; one that is present but not well formed
            // is shown, clipped, so a long one cannot flood the line.
            if (string.IsNullOrEmpty(v)) { p.Add(field, "is missing (form: " + formWords + ")"); return; }
            if (!form(v)) p.Add(field, "\"" + Clip(v) + "\" is not a well-formed id (form: " + formWords + ")");
        }

        public static void Hex(Problems p, string field, string v, params int[] lengths)
        {
            // A null value fails the same way as a malformed one.
            if (v == null || !ContractIds.IsHex(v, lengths))
            {
                var words = new List<string>();
                foreach (var l in lengths) words.Add(l.ToString(CultureInfo.InvariantCulture));
                p.Add(field, "must be lower-case hex of " + string.Join(" or ", words) + " characters");
            }
        }

        /// <summary>
        /// Each repeat after the first is reported at its own index: ["a","b","a"] reports
        /// field[2]. Nulls are skipped. The comparison is ordinal, so "A" and "a" are distinct.
        /// </summary>
        public static void Distinct(Problems p, string field, IList<string> ids)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < ids.Count; i++)
                if (ids[i] != null && !seen.Add(ids[i]))
                    p.Add(field + "[" + i + "]", "\"" + Clip(ids[i]) + "\" is listed twice");
        }

        public static void Defined<T>(Problems p, string field, T v, ClosedList<T> list) where T : struct, Enum
        {
            if (!list.IsDefined(v))
                p.Add(field, "is not one of: " + list.Allowed);
        }

        /// <summary>
        /// Keeps the first 40 characters, then "...".
        /// </summary>
        static string Clip(string s) => s.Length <= 40 ? s : s.Substring(0, 40) + "...";
    }
}
