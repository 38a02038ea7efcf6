// Stand-in for UnityEngine.Resources: loads assets from the Resources folder beside the start's output
// (copied from Assets/Resources). A path names a file without its extension. What each type reads:
// TextAsset any file (text or bytes); a ScriptableObject type a JSON file of its serialized fields (read with
// JsonUtility rules); a GameObject a prefab (StandIn/World.cs); other asset types through the loader their
// stand-in registers. A path that names no file answers null. Each asset is loaded once and handed out again.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<Type, Func<string, string, Object>> loaders = new Dictionary<Type, Func<string, string, Object>> { [typeof(Font)] = Font.Load, [typeof(Material)] = Material.Load, [typeof(GameObject)] = StandIn.World.Prefab };
        static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (loaded.TryGetValue((path, systemTypeInstance), out Object cached) && cached != null) return cached;
            Object asset = null;
            foreach (string file in Files(path))
            {
                asset = Read(file, systemTypeInstance);
                if (asset != null) break;
            }
            if (asset != null)
            {
                asset.name = Path.GetFileNameWithoutExtension(path);
                loaded[(path, systemTypeInstance)] = asset;
            }
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return list.ToArray();
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(Root, file);
                rel = Path.Combine(Path.GetDirectoryName(rel) ?? "", Path.GetFileNameWithoutExtension(rel)).Replace('\\', '/');
                if (Load(rel, typeof(T)) is T t && !list.Contains(t)) list.Add(t);
            }
            return list.ToArray();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            foreach (var pair in new List<KeyValuePair<(string, Type), Object>>(loaded))
                if (ReferenceEquals(pair.Value, assetToUnload)) loaded.Remove(pair.Key);
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (loaders.TryGetValue(typeof(T), out var load)) return (T)load(null, path);
            return null;
        }

        static IEnumerable<string> Files(string path)
        {
            string full = Path.Combine(Root, path);
            string dir = Path.GetDirectoryName(full);
            if (dir == null || !Directory.Exists(dir)) yield break;
            string stem = Path.GetFileName(full);
            foreach (string f in Directory.GetFiles(dir))
                if (Path.GetFileNameWithoutExtension(f) == stem && !f.EndsWith(".meta", StringComparison.Ordinal)) yield return f;
        }

        static Object Read(string file, Type type)
        {
            if (type == typeof(TextAsset) || type == typeof(Object))
                return new TextAsset(File.ReadAllBytes(file), Path.GetFileNameWithoutExtension(file));
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                return so;
            }
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                if (loaders.TryGetValue(t, out var load)) return load(file, null);
            return null;
        }
    }
}
