using System;

namespace NorvaLor.Career
{
    /// <summary>
    /// Normal form for a block's surface tag and a trick's label.
    /// </summary>
    public static class CareerText
    {
        /// <summary>The tag as a predicate wants it: trimmed, lowercase, and the
        /// generic name for a block whose surface names nothing.</summary>
        public static string Tag(string tag)
        {
            // Only null or empty becomes "rail". A whitespace-only tag trims to an empty string
            // instead.
            return string.IsNullOrEmpty(tag) ? "rail" : tag.Trim().ToLowerInvariant();
        }

        /// <summary>The trick's name — its label without prefix or its colour tag.
        /// "to SHEET WOODS · HEART" becomes "SHEET WOODS"; "360" is a name too.</summary>
        public static string BaseName(string label)
        {
            if (string.IsNullOrEmpty(label)) { return ""; }
            string s = label.Trim();
            // The "to " prefix is matched case-sensitively and only at the start.
            if (s.StartsWith("to ", StringComparison.Ordinal)) { s = s.Substring(3); }
            // The separator is space, middle dot, space: three characters, which is why LabelTag
            // skips dot + 3.
            int dot = s.IndexOf(" \u00b7 ", StringComparison.Ordinal);
            if (dot >= 0) { s = s.Substring(0, dot); }
            return s;
        }

        /// <summary>The source tag carried after " · " — the colour a trick
        /// score shows when it holds a ride on a branded surface (TrickEvent.tag,
        /// the ticker's vocabulary).  No tag reads as no tag.</summary>
        public static string LabelTag(string label)
        {
            if (string.IsNullOrEmpty(label)) { return ""; }
            int dot = label.IndexOf(" \u00b7 ", StringComparison.Ordinal);
            return dot < 0 ? "" : label.Substring(dot + 3).Trim().ToLowerInvariant();
        }

        /// <summary>Is this trick, under its canonical NAME — "X" or "X 270 Out",
        /// never a flavour like "360" (which is a spin but not THE trick).</summary>
        public static bool IsTrick(string label, string name)
        {
            string b = BaseName(label);
            // The trailing space keeps matches whole: "Boardslide 270 Out" counts as "Boardslide",
            // but "Boardslides" does not.
            return b == name || b.StartsWith(name + " ", StringComparison.Ordinal);
        }
    }
}
