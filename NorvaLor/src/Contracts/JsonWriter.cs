using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NorvaLor.Contracts
{
    /// <summary>The rest of the canonical writer: how each kind of value is spelled.</summary>
    public static partial class JsonWriter
    {
        /// <summary>
        /// No whitespace; object keys in ordinal order, so a document and its round trip give the
        /// same bytes however their members were set; integers in invariant digits.
        /// </summary>
        private static void Write(StringBuilder b, JsonValue v)
        {
            switch (v.Kind)
            {
                case JsonKind.Null:
                    b.Append("null");
                    break;
                case JsonKind.Boolean:
                    b.Append(v.Bool ? "true" : "false");
                    break;
                case JsonKind.Integer:
                    b.Append(v.Int.ToString(CultureInfo.InvariantCulture));
                    break;
                case JsonKind.String:
                    WriteString(b, v.Str);
                    break;
                case JsonKind.Array:
                    b.Append('[');
                    for (int k = 0; k < v.Items.Count; k++)
                    {
                        if (k > 0) b.Append(',');
                        Write(b, v.Items[k]);
                    }

                    b.Append(']');
                    break;
                case JsonKind.Object:
                    var keys = new List<string>(v.Members.Keys);
                    keys.Sort(string.CompareOrdinal);
                    b.Append('{');
                    for (int k = 0; k < keys.Count; k++)
                    {
                        if (k > 0) b.Append(',');
                        WriteString(b, keys[k]);
                        b.Append(':');
                        Write(b, v.Members[keys[k]]);
                    }

                    b.Append('}');
                    break;
            }
        }
    }
}
