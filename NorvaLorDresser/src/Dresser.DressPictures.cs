using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace NorvaLor.Dresser
{
    // The pictures the street can be dressed with: whatever is in the folder, read
    // again whenever a scan finds the folder's listing changed.
    public sealed class DressPictures
    {
        // Any picture under Resources/Dresser/Pictures joins the picture list too,
        // named after its asset with ".png" appended.
        public const string ResourcesFolder = "Dresser/Pictures";

        public event Action Changed;
        readonly string folder;
        /// <summary>
        /// Names compare ignoring case, so "A.PNG" and "a.png" are the same picture.
        /// </summary>
        readonly Dictionary<string, (Texture2D tex, DateTime stamp)> files = new Dictionary<string, (Texture2D, DateTime)>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Texture2D> shipped = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Names = new List<string>();

        public DressPictures(string folder)
        {
            this.folder = folder;
            // Keyed by asset name plus ".png" whatever the asset's source format.
            foreach (var t in Resources.LoadAll<Texture2D>(ResourcesFolder)) shipped[t.name + ".png"] = t;
            Scan();
        }

        public static bool IsPicture(string path)
        {
            string x = Path.GetExtension(path).ToLowerInvariant();
            return x == ".png" || x == ".jpg" || x == ".jpeg";
        }

        // True when the set changed; the dresser uses that to rebuild the choice list
        // without disturbing the picture that is already up.
        public bool Scan()
        {
            bool changed = false;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                foreach (var path in Directory.GetFiles(folder))
                {
                    if (!IsPicture(path) || Path.GetFileName(path).StartsWith(".", StringComparison.Ordinal)) continue; // dotfiles are not pictures
                    string name = Path.GetFileName(path);
                    seen.Add(name);
                    var stamp = File.GetLastWriteTimeUtc(path);
                    // An unchanged write time means the texture already held is current.
                    if (files.TryGetValue(name, out var got) && got.stamp == stamp) continue;
                    var t = Read(path);
                    // No stamp is stored, so the next scan tries this file again while any older
                    // texture stays in use.
                    if (t == null) continue; // kept until it reads
                    // The old texture is freed only once its replacement has read.
                    if (got.tex != null) UnityEngine.Object.Destroy(got.tex);
                    files[name] = (t, stamp);
                    changed = true;
                    Debug.Log("[Dresser] picture " + name + " " + t.width + "x" + t.height);
                }
            // gone from the folder: out of the dressing next time, bits freed now
            foreach (var name in new List<string>(files.Keys))
                if (!seen.Contains(name))
                {
                    // Freed at once; a quad still showing it loses its picture before the dressing
                    // is shown again.
                    UnityEngine.Object.Destroy(files[name].tex);
                    files.Remove(name);
                    changed = true;
                }
            // The list is also built when empty, so the first scan lists the shipped pictures even
            // with no folder.
            if (changed || Names.Count == 0)
            {
                Names.Clear();
                // A sorted set also merges a folder file and a shipped picture of the same name
                // into one entry.
                var all = new SortedSet<string>(Comparer<string>.Create((x, y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase)));
                foreach (var n in files.Keys) all.Add(n);
                foreach (var n in shipped.Keys) all.Add(n);
                Names.AddRange(all);
                if (changed) Changed?.Invoke();
            }
            return changed;
        }

        static Texture2D Read(string path)
        {
            try
            {
                // The 2×2 size is a placeholder; LoadImage resizes to the file's own size.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileNameWithoutExtension(path) };
                if (!t.LoadImage(File.ReadAllBytes(path)))
                {
                    UnityEngine.Object.Destroy(t);
                    return null;
                }
                t.wrapMode = TextureWrapMode.Clamp; // an alpha outline draws nothing past the edge
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 8;
                // Rebuilds the mipmaps and keeps the pixels readable.
                t.Apply(true, false);
                return t;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Dresser] could not read " + path + ": " + ex.Message);
                return null;
            }
        }

        // The picture a placement hangs with, null if it is not there any more.
        public Texture2D Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A folder file wins over a shipped picture of the same name.
            if (files.TryGetValue(name, out var t)) return t.tex;
            return shipped.TryGetValue(name, out var s) ? s : null;
        }
    }
}
