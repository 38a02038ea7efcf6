using System;
using System.Globalization;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// One occurrence in a run, stamped with its tick. kind TRICK | BANKED | LOST | BAIL | FINISH | END;
    /// points the trick's points or the banked value; detail carries machine data
    /// the text can't (trick: family + link flag + spot flag); text the entry's label (the trick, the reason).
    /// </summary>
    public struct TapeEvent : IEquatable<TapeEvent>
    {
        public int tick;
        public string kind;
        public int points;
        public string text;
        public string detail;

        public bool Equals(TapeEvent o)
        {
            // A null and an empty text or detail compare equal, but kind is compared exactly.
            return tick == o.tick && kind == o.kind && points == o.points
                && (text ?? "") == (o.text ?? "") && (detail ?? "") == (o.detail ?? "");
        }
        public override bool Equals(object o) { return o is TapeEvent && Equals((TapeEvent)o); }
        /// <summary>
        /// Text and detail are left out of the hash, so events that are equal always hash equal.
        /// </summary>
        public override int GetHashCode() { return tick ^ (points << 8) ^ (kind != null ? kind.GetHashCode() : 0); }

        public override string ToString()
        {
            // The line format is "tick kind points[ detail] | text", for example "120 TRICK 500 f
            // 1 0 | X". An empty detail is omitted.
            return tick.ToString(CultureInfo.InvariantCulture) + " " + kind + " " + points.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(detail) ? "" : " " + detail) + " | " + text;
        }

        public static TapeEvent Parse(string line)
        {
            // The first " | " splits the line, so the text may itself contain " | ". kind and
            // points must not contain spaces.
            int bar = line.IndexOf(" | ", StringComparison.Ordinal);
            if (bar < 0) throw new FormatException("story line without ' | ': " + line);
            string[] head = line.Substring(0, bar).Split(' ');
            // Fewer than three fields, or non-integer tick or points, throw FormatException.
            if (head.Length < 3) throw new FormatException("short story line: " + line);
            return new TapeEvent
            {
                tick = int.Parse(head[0], CultureInfo.InvariantCulture),
                kind = head[1],
                points = int.Parse(head[2], CultureInfo.InvariantCulture),
                detail = head.Length > 3 ? string.Join(" ", head, 3, head.Length - 3) : "",
                text = line.Substring(bar + 3)
            };
        }
    }
}
