using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>What a HUD value binds to, dealt out once per name by Resolve.</summary>
    public readonly struct HudHandle : IEquatable<HudHandle>
    {
        /// <summary>
        /// Id is an index into the sink's name and kind lists; negative means the name was not
        /// accepted.
        /// </summary>
        public readonly int Id;
        public HudHandle(int id) => Id = id;
        public bool IsMissing => Id < 0;
        public bool Equals(HudHandle o) => Id == o.Id;
        public override bool Equals(object obj) => obj is HudHandle h && Equals(h);
        public override int GetHashCode() => Id;
        /// <summary>
        /// Every set and fire on this handle is ignored.
        /// </summary>
        public static readonly HudHandle Missing = new(-1);
    }

    /// <summary>
    /// A recording HUD backend: it records the Resolve/SetX/Fire stream so a test can assert on what the
    /// HUD was sent, and when.
    /// </summary>
    public sealed class HudRecordingSink : IMenuSink, IHudSink
    {
        // handle id == index into names/kinds, exactly what the caller expects back from Resolve
        private readonly List<string> names = new();
        private readonly List<HudKind> kinds = new();
        private readonly Dictionary<string, int> byName = new(StringComparer.Ordinal);

        /// <summary>The frame stamped onto each recorded entry.</summary>
        public int Frame;

        /// <summary>
        /// One element's value as it arrived — the raw-write boundary, for the test's assertions.
        /// A fire is this with name set and no value.
        /// </summary>
        public struct Entry
        {
            /// <summary>
            /// Only the field matching kind carries a value; the rest stay at their defaults.
            /// </summary>
            public float time;
            public int frame;
            public HudKind kind;
            public string name;
            public string text;
            public float number;
            public bool flag;
            public uint color;
            public bool IsFire => kind == HudKind.Trigger;
        }

        public readonly List<Entry> Entries = new(4096);

        /// <summary>Names resolved that the known vocabulary does not hold; their sets are dropped.</summary>
        public readonly List<string> MissingNames = new();

        /// <summary>Every name resolved and the kind it was asked for, in the order asked.</summary>
        public readonly List<(string name, HudKind kind)> Resolved = new();

        // known = the declared vocabulary, when a test knows it. A set to a name outside it is a typo that
        // would otherwise fail nowhere. Null accepts every name.
        private readonly HashSet<string> known;

        /// <summary>
        /// Stamped by the sink's caller as each step runs, so an entry logs the sim second it actually
        /// happened at.
        /// </summary>
        public float Now;

        public HudRecordingSink(IEnumerable<string> knownNames = null)
        {
            if (knownNames != null) known = new HashSet<string>(knownNames, StringComparer.Ordinal);
        }

        public HudHandle Resolve(string name, HudKind kind)
        {
            // Recorded before the known-name check, so rejected names still appear here in call
            // order.
            Resolved.Add((name, kind));
            if (known != null && !known.Contains(name))
            {
                MissingNames.Add(name);
                Debug.Log($"HUD view: no {kind.ToString().ToLowerInvariant()} property " +
                          $"\"{name}\"; the game's sets to it are dropped.");
                return HudHandle.Missing;
            }
            names.Add(name);
            kinds.Add(kind);
            byName[name] = names.Count - 1;
            return new HudHandle(names.Count - 1);
        }

        public void SetString(HudHandle h, string value) => Add(h, HudKind.String, value, 0f, false);
        public void SetNumber(HudHandle h, float value) => Add(h, HudKind.Number, null, value, false);
        public void SetBoolean(HudHandle h, bool value) => Add(h, HudKind.Boolean, null, 0f, value);
        public void Fire(HudHandle h) => Add(h, HudKind.Trigger, null, 0f, false);

        public void SetColor(HudHandle h, uint argb)
        {
            if (h.IsMissing) return;
            // A handle of the wrong kind throws rather than recording a mismatched entry.
            if (kinds[h.Id] != HudKind.Color)
            {
                throw new InvalidOperationException(
                    $"\"{names[h.Id]}\" is a {kinds[h.Id]}, sent as a Color");
            }
            Entries.Add(new Entry { time = Now, frame = Frame, kind = HudKind.Color, name = names[h.Id], color = argb });
        }

        private void Add(HudHandle h, HudKind kind, string text, float number, bool flag)
        {
            if (h.IsMissing) return;
            // A mismatch is not dropped silently: the declaration names the kind, and a set with the wrong
            // one is a bug.
            if (kinds[h.Id] != kind)
            {
                throw new InvalidOperationException(
                    $"\"{names[h.Id]}\" is a {kinds[h.Id]}, sent as a {kind}");
            }
            Entries.Add(new Entry
            {
                time = Now, frame = Frame, kind = kind, name = names[h.Id],
                text = text, number = number, flag = flag
            });
        }

        /// <summary>The last entry for the name at time &lt;= the argument.</summary>
        public bool Last(string name, float time, out Entry e)
        {
            // Scans from the newest entry, so the last one appended wins. If Now ever went
            // backwards, that may not be the one with the latest time.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (Entries[i].time <= time && string.Equals(Entries[i].name, name, StringComparison.Ordinal))
                {
                    e = Entries[i];
                    return true;
                }
            }
            e = default;
            return false;
        }

        /// <summary>
        /// Null when the name has never been set by that time.
        /// </summary>
        public string StringAt(string name, float time) => Last(name, time, out var e) ? e.text : null;

        /// <summary>NaN when nothing was ever set (NaN compares false to everything, so a missing value
        /// fails any &lt; or &gt; assertion rather than passing one by accident).</summary>
        public float NumberAt(string name, float time) =>
            Last(name, time, out var e) ? e.number : float.NaN;

        /// <summary>
        /// Returns false both when unset and when set to false. Use Last to tell them apart.
        /// </summary>
        public bool BoolAt(string name, float time) =>
            Last(name, time, out var e) && e.flag;

        /// <summary>
        /// Returns 0 when unset, the same as a colour set to 0.
        /// </summary>
        public uint ColorAt(string name, float time) =>
            Last(name, time, out var e) ? e.color : 0u;

        /// <summary>Counts trigger fires for the name in a time window, inclusive.</summary>
        public int Fires(string name, float from = float.MinValue, float to = float.MaxValue)
        {
            int n = 0;
            foreach (var e in Entries)
                if (e.IsFire && e.time >= from && e.time <= to &&
                    string.Equals(e.name, name, StringComparison.Ordinal)) n++;
            return n;
        }

        /// <summary>Plain text, one line per Entry, for diffing and eyes.</summary>
        public void WriteTimeline(TextWriter w)
        {
            foreach (var e in Entries)
            {
                // Invariant culture keeps the decimal point fixed across machine locales, so
                // timelines diff cleanly.
                w.Write(e.time.ToString("0.000", CultureInfo.InvariantCulture));
                if (e.IsFire) { w.Write(" fire "); w.Write(e.name); w.Write('\n'); continue; }
                w.Write(" set "); w.Write(e.name); w.Write(' ');
                switch (e.kind)
                {
                    case HudKind.String: w.Write(Quote(e.text)); break;
                    // "R" writes enough digits to parse back to the same float.
                    case HudKind.Number: w.Write(e.number.ToString("R", CultureInfo.InvariantCulture)); break;
                    // Always eight hex digits, with leading zeros, ARGB order as stored.
                    case HudKind.Color: w.Write(e.color.ToString("X8", CultureInfo.InvariantCulture)); break;
                    // Only Boolean reaches here; triggers were written above.
                    default: w.Write(e.flag ? "true" : "false"); break;
                }
                w.Write('\n');
            }
        }

        public string Timeline()
        {
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            WriteTimeline(sw);
            return sw.ToString();
        }

        /// <summary>
        /// Quotes, backslashes and newlines are escaped so each entry stays on one timeline line.
        /// The text must not be null, because s.Length throws.
        /// </summary>
        private static string Quote(string s)
        {
            var b = new StringBuilder(s.Length + 2).Append('"');
            foreach (var c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c == '\n') b.Append("\\n");
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }
}
