using System;
using System.Collections.Generic;

namespace NorvaLor
{
    /// At startup each system registers its tunable object here; the tuner
    /// menu reads the list and never names a system itself.
    public static class TuningRegistry
    {
        static readonly List<TuningSection> sections = new List<TuningSection>();

        /// Bumped on every value change by any section; the UI redraws its
        /// values only when this number moves.
        public static int ChangeSerial { get; internal set; }

        /// Is any value in a live section away from its starting value?
        public static bool AnyChanged
        {
            get
            {
                for (int i = 0; i < sections.Count; i++)
                    if (!sections[i].Dead && sections[i].ChangedCount > 0) return true;
                return false;
            }
        }

        public static IReadOnlyList<TuningSection> Sections
        {
            get
            {
                // Pruned here, so Find and ResetAll, which go through Sections, always skip
                // destroyed owners.
                for (int i = sections.Count - 1; i >= 0; i--)
                    if (sections[i].Dead) sections.RemoveAt(i);
                return sections;
            }
        }

        /// Add an object's fields under a title; an empty title uses the type's
        /// name. `hints` is matched by field name (or "Struct.field") and may
        /// carry its own label, unit and range.
        public static TuningSection Register(
            object target,
            string title,
            IDictionary<string, TuningHint> hints = null,
            bool hintedOnly = false,
            Action<TuningField> changed = null)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (string.IsNullOrEmpty(title)) title = target.GetType().Name;
            Unregister(title);      // a reloaded system must not appear twice
            // The new section reads its starting values now, from the target as it is at this
            // call.
            var section = new TuningSection(target, title, hints, hintedOnly, changed);
            sections.Add(section);
            return section;
        }

        public static void Unregister(string title)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = sections.Count - 1; i >= 0; i--)
                if (sections[i].Title == title) sections.RemoveAt(i);
        }

        public static TuningSection Find(string title)
        {
            foreach (TuningSection s in Sections)
                if (s.Title == title) return s;
            return null;
        }

        /// Look up a field the way a tuning log entry writes it:
        /// "Village.spawnFarFrom". Null when no registered section owns it.
        public static TuningField FindField(string sectionDotPath)
        {
            // The split is at the first dot because a field path may hold one itself:
            // "Village.Wind.speed" looks up path "Wind.speed" in section "Village". No dot, or a
            // leading one, gives null.
            int dot = sectionDotPath.IndexOf('.');
            return dot <= 0 ? null
                : Find(sectionDotPath.Substring(0, dot))?.Find(sectionDotPath.Substring(dot + 1));
        }

        /// Back to starting values for every registered section.
        public static void ResetAll(bool notify = true)
        {
            foreach (TuningSection s in Sections) s.ResetAll(notify);
        }

        /// Start from zero sections.
        public static void Clear() => sections.Clear();
    }
}
