// Stand-in for UnityEngine.PlayerPrefs: keys and values kept in a file under persistentDataPath
// (PlayerPrefs.txt: one "kind<TAB>key<TAB>value" line each, kind i or s, tabs and newlines escaped).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, (char kind, string value)> prefs;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, (char kind, string value)> All()
        {
            if (prefs != null) return prefs;
            prefs = new Dictionary<string, (char kind, string value)>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] p = line.Split('\t');
                    if (p.Length == 3 && p[0].Length == 1) prefs[Unescape(p[1])] = (p[0][0], Unescape(p[2]));
                }
            return prefs;
        }

        public static void SetInt(string key, int value) => All()[key] = ('i', value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) =>
            All().TryGetValue(key, out var v) && v.kind == 'i' && int.TryParse(v.value, out int i) ? i : defaultValue;
        public static void SetString(string key, string value) => All()[key] = ('s', value ?? "");
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) =>
            All().TryGetValue(key, out var v) && v.kind == 's' ? v.value : defaultValue;

        /// <summary>
        /// Values reach the file only when Save runs. Unity also writes them to disk by itself when
        /// the application quits, which this stub never does.
        /// </summary>
        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var pair in All()) sb.Append(pair.Value.kind).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(pair.Value.value)).Append('\n');
            File.WriteAllText(FilePath, sb.ToString());
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}
