using System;
using System.Collections.Generic;
using System.Text;

namespace NorvaLor.RiveUI
{
    /// <summary>
    /// Finds which probed wordings a Rive file's bytes carry as quoted
    /// literals, without Rive reading any property back.
    /// </summary>
    public static class RiveOldWords
    {
        // The probed contract names and the quoted literal each is looked for.
        static readonly (string Name, string Literal)[] Probes =
        {
            ("headline", "\"MADE THE TRAIN\""),
            ("cardName", "\"SUNSET MIRROR\""),
        };

        /// <summary>
        /// The wordings the bytes carry, by contract name; empty for no bytes.
        /// </summary>
        public static HashSet<string> Names(byte[] bytes)
        {
            // Ordinal, so contract names match byte for byte.
            var found = new HashSet<string>(StringComparer.Ordinal);
            if (bytes == null)
                return found;
            foreach (var (name, literal) in Probes)
            {
                // Each literal keeps its quotes, so only a quoted occurrence counts and the bare
                // words alone do not.
                if (Contains(bytes, Encoding.UTF8.GetBytes(literal)))
                    found.Add(name);
            }
            return found;
        }

        /// <summary>
        /// A wording in double quotes; null or empty stays as it is.
        /// </summary>
        public static string Quote(string v) =>
            string.IsNullOrEmpty(v) ? v : "\"" + v + "\"";

        static bool Contains(byte[] hay, byte[] needle)
        {
            // When the needle is longer than the bytes, last is negative and nothing is found.
            for (int i = 0, last = hay.Length - needle.Length; i <= last; i++)
            {
                if (hay[i] != needle[0])
                    continue;
                int j = 1;
                while (j < needle.Length && hay[i + j] == needle[j])
                    ++j;
                if (j == needle.Length)
                    return true;
            }
            return false;
        }
    }
}
