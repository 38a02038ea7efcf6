using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// A JSON value: RFC 8259, integers only.
    ///
    /// Integers only, because the hashes are computed over a bit stream,
    /// and a floating point number does not have one that is the same on every machine. A
    /// record that needs a fraction stores it in a unit it sends whole: meters, parts per
    /// million, times ten and such.
    /// </summary>
    public sealed class JsonValue
    {
        public readonly JsonKind Kind;
        public readonly bool Bool;
        public readonly long Int;
        public readonly string Str;

        /// <summary>The items of an <see cref="JsonKind.Array"/>. Never null there.</summary>
        public readonly List<JsonValue> Items;

        /// <summary>The members of an <see cref="JsonKind.Object"/>. Never null there.</summary>
        public readonly Dictionary<string, JsonValue> Members;

        /// <summary>
        /// One shared instance; test for null by Kind.
        /// </summary>
        public static readonly JsonValue Null = new JsonValue(JsonKind.Null);

        private JsonValue(JsonKind k, bool b = false, long i = 0, string s = null,
            List<JsonValue> items = null, Dictionary<string, JsonValue> members = null)
        {
            Kind = k;
            Bool = b;
            Int = i;
            Str = s;
            Items = items;
            Members = members;
        }

        public static JsonValue FromBool(bool b)
        {
            return new JsonValue(JsonKind.Boolean, b: b);
        }

        public static JsonValue FromInt(long i)
        {
            return new JsonValue(JsonKind.Integer, i: i);
        }

        public static JsonValue FromString(string s)
        {
            // A null string is refused rather than silently becoming JSON null, so Set(key,
            // (string)null) throws.
            return new JsonValue(JsonKind.String, s: s ?? throw new ArgumentNullException(nameof(s)));
        }

        public static JsonValue NewArray()
        {
            return new JsonValue(JsonKind.Array, items: new List<JsonValue>());
        }

        public static JsonValue NewObject()
        {
            // Ordinal, so two keys that differ only in case stay two keys: JSON is case
            // sensitive.
            return new JsonValue(JsonKind.Object, members: new Dictionary<string, JsonValue>(StringComparer.Ordinal));
        }

        public JsonValue Add(JsonValue v)
        {
            if (Kind != JsonKind.Array)
            {
                throw new InvalidOperationException("Add is for arrays");
            }

            // A null reference is stored as JSON null, so Items never holds null.
            Items.Add(v ?? Null);
            return this;
        }

        /// <summary>Sets a member. A key set twice is an error: it is a bug, not a choice.</summary>
        public JsonValue Set(string key, JsonValue v)
        {
            if (Kind != JsonKind.Object)
            {
                throw new InvalidOperationException("Set is for objects");
            }

            if (Members.ContainsKey(key))
            {
                throw new InvalidOperationException("key set twice: " + key);
            }

            Members[key] = v ?? Null;
            return this;
        }

        public JsonValue Set(string key, string s)
        {
            return Set(key, FromString(s));
        }

        public JsonValue Set(string key, long i)
        {
            return Set(key, FromInt(i));
        }

        public JsonValue Set(string key, bool b)
        {
            return Set(key, FromBool(b));
        }

        public bool Has(string key)
        {
            // False for a value that is not an object, rather than an exception.
            return Kind == JsonKind.Object && Members.ContainsKey(key);
        }

        /// <summary>The canonical form: the only form ever written down.</summary>
        public override string ToString() => JsonWriter.Canonical(this);

        /// <summary>
        /// Whether two values say the same thing. Not reference equality: a document and
        /// its round trip are different objects and must still count as equal.
        /// </summary>
        public bool CanonicallyEquals(JsonValue o)
        {
            // Writes both values out in full on every call. A value holding a lone surrogate
            // cannot be written, so this throws a ContractException for it.
            return o != null && string.Equals(JsonWriter.Canonical(this), JsonWriter.Canonical(o), StringComparison.Ordinal);
        }
    }

    /// <summary>A refusal of the parser, with where it happened.</summary>
    public sealed class JsonParseException : Exception
    {
        public readonly int Offset;
        public readonly int Line;
        public readonly int Column;
        public readonly string Reason;

        public JsonParseException(int offset, int line, int column, string reason)
            : base("line " + line + " column " + column + " (offset " + offset + "): " + reason)
        {
            Offset = offset;
            Line = line;
            Column = column;
            Reason = reason;
        }
    }

    /// <summary>
    /// Parses JSON text into a <see cref="JsonValue"/>, and reports, with where it happened,
    /// everything it refuses.
    ///
    /// What it refuses, because a permissive reader turns one document into several answers:
    /// comments and trailing commas; a second top-level value; a repeated
    /// key; a leading zero; "-0"; a fraction or an exponent; a lone surrogate; an unescaped
    /// control character; nesting past <see cref="MaxDepth"/>. Internal
    /// whitespace is allowed.
    /// </summary>
    public static class JsonParser
    {
        /// <summary>
        /// How deep a document may nest. The load is bounded so a stray report cannot ask
        /// for unbounded recursion.
        /// </summary>
        public const int MaxDepth = 32;

        /// <summary>
        /// One document is exactly one value with optional whitespace around it.
        /// </summary>
        public static JsonValue Parse(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            State st = new State(text);
            st.SkipSpace();
            JsonValue v = st.Value(0);
            st.SkipSpace();
            // Refuses a second top-level value, as in "1 2".
            if (st.Pos < text.Length)
            {
                throw st.Fail("unexpected text after the value");
            }

            return v;
        }

        private sealed class State
        {
            private readonly string s;
            public int Pos;

            public State(string text)
            {
                s = text;
            }

            public JsonParseException Fail(string why)
            {
                return Fail(Pos, why);
            }

            public JsonParseException Fail(int at, string why)
            {
                int line = 1, col = 1;
                // Only '\n' starts a line; a '\r' counts as a column, so "\r\n" is one line break.
                // Columns count UTF-16 units, not code points.
                for (int k = 0; k < at && k < s.Length; k++)
                {
                    if (s[k] == '\n')
                    {
                        line++;
                        col = 1;
                    }
                    else
                    {
                        col++;
                    }
                }

                return new JsonParseException(at, line, col, why);
            }

            public void SkipSpace()
            {
                // Only the four JSON whitespace characters; any other space character is an error.
                while (Pos < s.Length && (s[Pos] == ' ' || s[Pos] == '\t' || s[Pos] == '\n' || s[Pos] == '\r'))
                {
                    Pos++;
                }
            }

            public JsonValue Value(int depth)
            {
                // The top value is depth 0 and each container's children are one deeper, so a
                // value at depth 33 is refused.
                if (depth > MaxDepth)
                {
                    throw Fail("nested deeper than " + MaxDepth);
                }

                if (Pos >= s.Length)
                {
                    throw Fail("the text ends where a value was expected");
                }

                char c = s[Pos];
                switch (c)
                {
                    case '{':
                        return Obj(depth);
                    case '[':
                        return Arr(depth);
                    case '"':
                        return JsonValue.FromString(Str());
                    case 't':
                        Word("true");
                        return JsonValue.FromBool(true);
                    case 'f':
                        Word("false");
                        return JsonValue.FromBool(false);
                    case 'n':
                        Word("null");
                        return JsonValue.Null;
                    default:
                        // A number may start only with '-' or a digit; "+1" and ".5" are refused
                        // here.
                        if (c == '-' || (c >= '0' && c <= '9'))
                        {
                            return Num();
                        }

                        throw Fail("unexpected character '" + Printable(c) + "'");
                }
            }

            private static string Printable(char c)
            {
                if (c >= 0x20 && c != 0x7F)
                {
                    return c.ToString();
                }

                // A control character or DEL is named by its code in the message rather than
                // printed.
                return "U+" + ((int)c).ToString("X4", CultureInfo.InvariantCulture);
            }

            private void Word(string w)
            {
                if (string.CompareOrdinal(s, Pos, w, 0, w.Length) != 0)
                {
                    throw Fail("expected '" + w + "'");
                }

                Pos += w.Length;

                // A keyword followed by a letter ("truex") is not it.
                if (Pos < s.Length && char.IsLetterOrDigit(s[Pos]))
                {
                    throw Fail("unexpected character after '" + w + "'");
                }
            }

            private JsonValue Num()
            {
                int start = Pos;
                bool neg = false;

                if (s[Pos] == '-')
                {
                    neg = true;
                    Pos++;
                }

                // Refuses a lone "-" or a "-" followed by something that is not a digit.
                if (Pos >= s.Length || s[Pos] < '0' || s[Pos] > '9')
                {
                    throw Fail("a digit was expected");
                }

                int digits = Pos;
                if (s[Pos] == '0')
                {
                    Pos++;
                    // "0" on its own is fine; "01" and "-01" are refused, with the position of the
                    // second digit.
                    if (Pos < s.Length && s[Pos] >= '0' && s[Pos] <= '9')
                    {
                        throw Fail(Pos, "a number may not have a leading zero");
                    }
                }
                else
                {
                    while (Pos < s.Length && s[Pos] >= '0' && s[Pos] <= '9')
                    {
                        Pos++;
                    }
                }

                if (Pos < s.Length && (s[Pos] == '.' || s[Pos] == 'e' || s[Pos] == 'E'))
                {
                    throw Fail("numbers must be integers (no fraction, no exponent): " +
                               "write a quantity in its unit as a whole number");
                }

                string digitsText = s.Substring(digits, Pos - digits);
                // Only "-0" is refused; "0" and every other negative are kept.
                if (neg && digitsText == "0")
                {
                    throw Fail(start, "'-0' is not allowed: write 0");
                }

                // The digit count is bounded before the conversion, so an oversized number is a
                // readable refusal rather than a parser surprise.
                if (digitsText.Length > 19)
                {
                    throw Fail(start, "the integer does not fit 64 bits");
                }

                long v;
                // Nineteen digits can still overflow: "9223372036854775808" is refused, while
                // "-9223372036854775808", the smallest long, is accepted.
                if (!long.TryParse(s.Substring(start, Pos - start),
                    NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v))
                {
                    throw Fail(start, "the integer does not fit 64 bits");
                }

                return JsonValue.FromInt(v);
            }

            private string Str()
            {
                int start = Pos;
                Pos++;
                StringBuilder b = new StringBuilder();
                while (true)
                {
                    if (Pos >= s.Length)
                    {
                        throw Fail(start, "the string is not closed");
                    }

                    char c = s[Pos];
                    if (c == '"')
                    {
                        Pos++;
                        return b.ToString();
                    }

                    // Only U+0000 to U+001F must be escaped; DEL (U+007F) is accepted raw.
                    if (c < 0x20)
                    {
                        throw Fail("a control character (U+" +
                                   ((int)c).ToString("X4", CultureInfo.InvariantCulture) +
                                   ") must be escaped inside a string");
                    }

                    if (c == '\\')
                    {
                        Pos++;
                        if (Pos >= s.Length)
                        {
                            throw Fail(start, "the string is not closed");
                        }

                        char e = s[Pos];
                        switch (e)
                        {
                            case '"':
                                b.Append('"');
                                Pos++;
                                break;
                            case '\\':
                                b.Append('\\');
                                Pos++;
                                break;
                            // "\/" is accepted, but the writer spells '/' plainly, so both
                            // spellings give the same canonical text.
                            case '/':
                                b.Append('/');
                                Pos++;
                                break;
                            case 'b':
                                b.Append('\b');
                                Pos++;
                                break;
                            case 'f':
                                b.Append('\f');
                                Pos++;
                                break;
                            case 'n':
                                b.Append('\n');
                                Pos++;
                                break;
                            case 'r':
                                b.Append('\r');
                                Pos++;
                                break;
                            case 't':
                                b.Append('\t');
                                Pos++;
                                break;
                            case 'u':
                            {
                                // Errors about this escape point at its backslash, not at the 'u'.
                                int at = Pos - 1;
                                char hi = Hex4(Pos + 1);
                                // Five steps: the 'u' and its four hex digits.
                                Pos += 5;
                                if (char.IsHighSurrogate(hi))
                                {
                                    // A high surrogate is only half a character: it must be
                                    // followed at once by its pair, and the pair is one escape.
                                    if (Pos + 1 < s.Length && s[Pos] == '\\' && s[Pos + 1] == 'u')
                                    {
                                        // The pair's second escape must also be well formed; a bad
                                        // digit there is reported at that digit.
                                        char lo = Hex4(Pos + 2);
                                        if (!char.IsLowSurrogate(lo))
                                        {
                                            throw Fail(at, "a high surrogate must be followed by a low surrogate");
                                        }

                                        Pos += 6;
                                        b.Append(hi).Append(lo);
                                    }
                                    else
                                    {
                                        throw Fail(at, "a lone surrogate escape");
                                    }
                                }
                                else if (char.IsLowSurrogate(hi))
                                {
                                    throw Fail(at, "a lone surrogate escape");
                                }
                                else
                                {
                                    b.Append(hi);
                                }

                                break;
                            }
                            default:
                                throw Fail("unknown escape '\\" + Printable(e) + "'");
                        }

                        continue;
                    }

                    if (char.IsSurrogate(c))
                    {
                        // An unescaped lone surrogate in the text: only a complete pair is a character.
                        if (char.IsHighSurrogate(c) && Pos + 1 < s.Length && char.IsLowSurrogate(s[Pos + 1]))
                        {
                            // A raw pair and an escaped pair give the same string, so their
                            // canonical forms match.
                            b.Append(c).Append(s[Pos + 1]);
                            Pos += 2;
                            continue;
                        }

                        throw Fail("a lone surrogate in a string");
                    }

                    b.Append(c);
                    Pos++;
                }
            }

            private char Hex4(int at)
            {
                // Refuses a text that ends before four hex digits.
                if (at + 4 > s.Length)
                {
                    throw Fail(at, "\\u needs four hex digits");
                }

                int v = 0;
                for (int k = 0; k < 4; k++)
                {
                    char c = s[at + k];
                    int d = c >= '0' && c <= '9' ? c - '0'
                          : c >= 'a' && c <= 'f' ? c - 'a' + 10
                          : c >= 'A' && c <= 'F' ? c - 'A' + 10
                          : -1;
                    if (d < 0)
                    {
                        throw Fail(at + k, "\\u needs four hex digits");
                    }

                    v = v * 16 + d;
                }

                return (char)v;
            }

            private JsonValue Arr(int depth)
            {
                Pos++;
                JsonValue a = JsonValue.NewArray();
                SkipSpace();
                // "[]" and "[ ]" are the empty array; no value is parsed for them.
                if (Pos < s.Length && s[Pos] == ']')
                {
                    Pos++;
                    return a;
                }

                while (true)
                {
                    SkipSpace();
                    a.Add(Value(depth + 1));
                    SkipSpace();
                    if (Pos >= s.Length)
                    {
                        throw Fail("the array is not closed");
                    }

                    if (s[Pos] == ',')
                    {
                        Pos++;
                        SkipSpace();
                        // Refuses "[1,]".
                        if (Pos < s.Length && s[Pos] == ']')
                        {
                            throw Fail("a trailing comma");
                        }

                        continue;
                    }

                    if (s[Pos] == ']')
                    {
                        Pos++;
                        return a;
                    }

                    throw Fail("',' or ']' was expected");
                }
            }

            private JsonValue Obj(int depth)
            {
                Pos++;
                JsonValue o = JsonValue.NewObject();
                SkipSpace();
                if (Pos < s.Length && s[Pos] == '}')
                {
                    Pos++;
                    return o;
                }

                while (true)
                {
                    SkipSpace();
                    if (Pos >= s.Length)
                    {
                        throw Fail("the object is not closed");
                    }

                    if (s[Pos] != '"')
                    {
                        // A '}' here can only follow a comma, as in {"a":1,}, because an empty
                        // object was handled above.
                        throw Fail(s[Pos] == '}' ? "a trailing comma" : "a key (a string) was expected");
                    }

                    int at = Pos;
                    string key = Str();
                    SkipSpace();
                    if (Pos >= s.Length || s[Pos] != ':')
                    {
                        throw Fail("':' was expected after the key \"" + key + "\"");
                    }

                    Pos++;
                    SkipSpace();
                    // The value is parsed before the repeat check, so a broken value is reported
                    // before a repeated key.
                    JsonValue v = Value(depth + 1);

                    // The spec leaves a repeated key to the reader; here it is an error, because
                    // "which wins" is a different answer to every reader.
                    if (o.Members.ContainsKey(key))
                    {
                        throw Fail(at, "the key \"" + key + "\" is repeated");
                    }

                    o.Members[key] = v;
                    SkipSpace();
                    if (Pos >= s.Length)
                    {
                        throw Fail("the object is not closed");
                    }

                    if (s[Pos] == ',')
                    {
                        Pos++;
                        continue;
                    }

                    if (s[Pos] == '}')
                    {
                        Pos++;
                        return o;
                    }

                    throw Fail("',' or '}' was expected");
                }
            }
        }
    }

    /// <summary>
    /// The canonical form — and the only place that decides how text is spelled.
    ///
    /// Strings are escaped one way: the two-character escapes, \u00XX for the other
    /// control characters, everything else taken as-is in UTF-8.
    ///
    /// Every hash comes out of <see cref="Bytes"/> and nowhere else.
    /// </summary>
    public static partial class JsonWriter
    {
        public static string Canonical(JsonValue v)
        {
            StringBuilder b = new StringBuilder();
            Write(b, v);
            return b.ToString();
        }

        /// <summary>The canonical form as UTF-8 — what is hashed.</summary>
        public static byte[] Bytes(JsonValue v)
        {
            // This encoding writes no byte-order mark and throws on invalid input rather than
            // substituting.
            return Utf8.GetBytes(Canonical(v));
        }

        /// <summary>The lowercase SHA-256 of <see cref="Bytes"/>.</summary>
        public static string Hash(JsonValue v)
        {
            // 64 lowercase hex characters, the form IsHash accepts.
            return Sha256Hex(Bytes(v));
        }

        /// <summary>The SHA-256 of raw bytes, lowercase hex.</summary>
        public static string Sha256Hex(byte[] bytes)
        {
            // The UTF-8 encoding a canonical JSON text is made of has no byte-order mark, so
            // what is hashed here is exactly what was written down and read back.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] d = sha.ComputeHash(bytes);
                StringBuilder b = new StringBuilder(64);
                foreach (byte x in d)
                {
                    // Lowercase hex digits, so the same digest always gives the same string.
                    b.Append(x.ToString("x2", CultureInfo.InvariantCulture));
                }

                return b.ToString();
            }
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u00").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                        }
                        else if (char.IsHighSurrogate(c) && k + 1 < s.Length && char.IsLowSurrogate(s[k + 1]))
                        {
                            // A surrogate pair is one code point and is left as its two UTF-16
                            // units.
                            sb.Append(c).Append(s[k + 1]);
                            k++;
                        }
                        else if (char.IsSurrogate(c))
                        {
                            // A lone surrogate has no UTF-8 encoding, and silently substituting
                            // one would turn two different strings into the same bytes.
                            throw new ContractException("", "a string holds a lone surrogate and cannot be written");
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            sb.Append('"');
        }

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }
}
