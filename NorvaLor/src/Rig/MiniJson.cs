/*
 * Reads JSON text into nested Dictionary<string, object> with ordinal keys, List<object>, string,
 * double, bool and null, and also takes a bare NaN token as double.NaN. Parse drives Value, which
 * dispatches on the first non-whitespace character and recurses for members and elements, with Str
 * reading quoted text; all share one cursor passed by ref. Obj, Get, Has, Num and Text then read
 * keys from the parsed tree, returning null or NaN instead of throwing when the node is not an
 * object or the key is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NorvaLor.Rig
{
    public static class MiniJson
    {
        public static object Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            int i = 0;
            object v = Value(text, ref i);
            Skip(text, ref i);
            // Rejects anything after the first value; for "1 2" the cursor stops at 2 and throws.
            if (i < text.Length) throw new FormatException("trailing characters at " + i);
            return v;
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                i++; Skip(s, ref i);
                // An empty object is handled before the loop because the loop always expects a key
                // first.
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(s, ref i);
                    string k = Str(s, ref i);
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("':' expected at " + i);
                    i++;
                    // A repeated key overwrites its earlier value, so the last one wins.
                    o[k] = Value(s, ref i);
                    Skip(s, ref i);
                    // After a trailing comma, as in {"a":1,}, the loop goes round again and Str
                    // throws because no key follows.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == '}') { i++; return o; }
                throw new FormatException("',' or '}' expected at " + i);
            }
            if (c == '[')
            {
                var a = new List<object>();
                i++; Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == ']') { i++; return a; }
                throw new FormatException("',' or ']' expected at " + i);
            }
            if (c == '"') return Str(s, ref i);
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            if (string.CompareOrdinal(s, i, "NaN", 0, 3) == 0) { i += 3; return double.NaN; }
            int st = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == st) throw new FormatException("value expected at " + i);
            return double.Parse(s.Substring(st, i - st), NumberStyles.Float | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }

        private static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("string expected at " + i);
            i++;
            var b = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': b.Append('\n'); break;
                        case 't': b.Append('\t'); break;
                        case 'r': b.Append('\r'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u':
                            // Takes exactly the next four characters as hex digits; if fewer than
                            // four remain, Substring throws.
                            b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        // Escapes like \" \\ and \/ land here and append the escaped character
                        // itself, which keeps an escaped quote from ending the string.
                        default: b.Append(e); break;
                    }
                    continue;
                }
                b.Append(c);
            }
            if (i >= s.Length) throw new FormatException("unterminated string");
            i++;
            return b.ToString();
        }

        public static Dictionary<string, object> Obj(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return null;
            // Returns null when the key exists but holds a non-object value.
            return v as Dictionary<string, object>;
        }
        public static object Get(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            object v;
            return (d != null && d.TryGetValue(key, out v)) ? v : null;
        }
        public static bool Has(object o, string key)
        {
            var d = o as Dictionary<string, object>;
            return d != null && d.ContainsKey(key);
        }
        public static float Num(object o, string key)
        {
            object v = Get(o, key);
            // A missing key, JSON null, a string or a bool all give NaN; only a parsed double is
            // narrowed to float.
            if (!(v is double)) return float.NaN;
            return (float)(double)v;
        }
        public static string Text(object o, string key)
        {
            return Get(o, key) as string;
        }
    }
}
