using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor
{
    /// Whole-game slider values as small JSON files. A preset holds only what
    /// the player has changed from the starting values, so switching to a
    /// bare one puts everything back to those.
    public static class TuningPresets
    {
        /// One changed field: which section (its title), the field's dotted
        /// path and its value as typed text (floats keep full precision).
        [Serializable]
        public class Entry
        {
            public string section = "";
            public string field = "";
            public string value = "";
        }

        /// One saved set of values: a short header, then one entry per field
        /// that differs from its value at registration.
        [Serializable]
        public class Preset
        {
            public string name = "";
            public string saved = "";
            public List<Entry> values = new List<Entry>();
        }

        /// Players' presets live where Unity keeps a game's own documents
        /// (macOS: ~/Library/Application Support/<company>/<product>/Tuning),
        /// outlasting the build and never touching the shipped app folder.
        public static string DefaultDirectory =>
            System.IO.Path.Combine(Application.persistentDataPath, "Tuning");

        /// A name as a file name and a menu row: letters, digits, space, '-' and
        /// '_' only, at most forty; anything else in the name is silently
        /// dropped, and an empty result becomes "preset".
        public static string SafeName(string name)
        {
            var b = new StringBuilder();
            if (name != null)
            {
                string s = name.Trim();
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_') b.Append(c);
                }
            }
            // Trimmed again because dropping characters can leave spaces at the ends: "!? Fast"
            // gives "Fast". Non-ASCII letters and digits are kept.
            string r = b.ToString().Trim();
            if (r.Length == 0) return "preset";
            return r.Length <= 40 ? r : r.Substring(0, 40);
        }

        /// The preset for the sections' current values: every field that
        /// differs from its starting value.
        public static Preset Capture(string name, IReadOnlyList<TuningSection> sections)
        {
            // The name goes through SafeName, so it matches the file name that Save writes.
            var p = new Preset
            {
                name = SafeName(name),
                saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            };
            // Only changed fields are stored, each as exact round-trip text.
            foreach (TuningSection s in sections)
                foreach (TuningField f in s.Fields)
                    if (f.Changed)
                        p.values.Add(new Entry { section = s.Title, field = f.Path, value = f.Text });
            return p;
        }

        /// Put a preset under the sections: every changed field back to its
        /// starting value first, then the preset's on top; entries for
        /// vanished sections, vanished fields or unparseable values are
        /// returned as "section.field=value".
        public static List<string> Apply(Preset p, IReadOnlyList<TuningSection> sections)
        {
            var missed = new List<string>();
            var touched = new HashSet<TuningSection>();

            // Reset first, so fields the preset does not mention go back to their starting values
            // instead of keeping earlier edits.
            foreach (TuningSection s in sections)
                if (s.ChangedCount > 0) { s.ResetAll(false); touched.Add(s); }

            if (p != null && p.values != null)
                foreach (Entry e in p.values)
                {
                    // Sections match by title, the same key Capture wrote.
                    TuningSection sec = null;
                    foreach (TuningSection s in sections)
                        if (s.Title == e.section) { sec = s; break; }
                    TuningField fld = sec?.Find(e.field);
                    // A failed parse writes nothing, so a bad entry leaves that field at its
                    // starting value.
                    if (fld == null || !fld.SetText(e.value, false))
                        missed.Add(e.section + "." + e.field + "=" + e.value);
                    else
                        touched.Add(sec);
                }

            // Notified only after every write, once per section touched, so listeners never see a
            // half-applied preset.
            foreach (TuningSection s in sections)
                if (touched.Contains(s)) s.NotifyChanged(null);

            return missed;
        }

        /// Write the sections' current values under a name; directory created
        /// on demand. Returns the file written.
        public static string Save(string dir, string name, IReadOnlyList<TuningSection> sections)
        {
            System.IO.Directory.CreateDirectory(dir);
            Preset p = Capture(name, sections);
            // A preset with the same safe name is overwritten; names that differ only in dropped
            // characters share one file.
            string path = System.IO.Path.Combine(dir, p.name + ".json");
            File.WriteAllText(path, JsonUtility.ToJson(p, true));
            return path;
        }

        public static Preset Read(string dir, string name)
        {
            // SafeName again, so the name given to Save finds the same file.
            string path = System.IO.Path.Combine(dir, SafeName(name) + ".json");
            var p = JsonUtility.FromJson<Preset>(File.ReadAllText(path));
            // A null here would reach Apply as an empty preset and reset every field, so it is
            // raised as a format error instead.
            return p ?? throw new FormatException(path + ": not a tuning preset");
        }

        public static List<string> Load(string dir, string name, IReadOnlyList<TuningSection> sections)
            => Apply(Read(dir, name), sections);

        /// Saved names, sorted, without extensions; empty when the folder is.
        public static List<string> List(string dir)
        {
            var names = new List<string>();
            if (!System.IO.Directory.Exists(dir)) return names;
            foreach (string f in System.IO.Directory.GetFiles(dir, "*.json"))
                names.Add(System.IO.Path.GetFileNameWithoutExtension(f));
            // Sorted ignoring case, so "beta" and "Beta" sit together.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// The whole experiment as shareable text: every changed field with
        /// section, label, unit, path and default-to-new, for pasting into a
        /// development log or chat. Empty reports say nothing was changed.
        public static string ChangesText(IReadOnlyList<TuningSection> sections, string presetName = null)
        {
            int n = 0;
            var body = new StringBuilder();
            foreach (TuningSection s in sections)
                foreach (TuningField f in s.Fields)
                    if (f.Changed)
                    {
                        n++;
                        string from = f.DefaultDisplay, to = f.Display;
                        // float control widths can show both ends the same; show the extra digits then
                        if (from == to)
                        {
                            // When both ends look the same at menu precision, as 0.50001 and
                            // 0.50002 both do as 0.5, the exact texts are shown instead.
                            from = f.Kind == TuningKind.Float
                                ? ((float)f.Default).ToString("R", CultureInfo.InvariantCulture) : from;
                            to = f.Text;
                        }
                        body.Append(s.Title);
                        if (!string.IsNullOrEmpty(f.Group)) body.Append(" · ").Append(f.Group);
                        body.Append(" · ").Append(f.Label).Append(": ").Append(from)
                            .Append(" → ").Append(to);
                        if (!string.IsNullOrEmpty(f.Unit)) body.Append(' ').Append(f.Unit);
                        body.Append(" (").Append(f.Path).Append(")\n");
                    }

            var b = new StringBuilder("Nature's Keeper tuning");
            if (!string.IsNullOrEmpty(presetName)) b.Append(", preset \"").Append(presetName).Append('"');
            // With no changes, the header line alone is the report.
            b.Append(": ").Append(n).Append(n == 1 ? " change" : " changes")
             .Append(n == 0 ? "\n" : " (old → new)\n");
            b.Append(body);
            return b.ToString();
        }
    }
}
