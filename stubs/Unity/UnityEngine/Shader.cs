// Stand-in for UnityEngine.Shader: a shader by name (Find answers a plain shader for the engine's own names, null for any other, as for a shader not in the build), property ids, keywords, and global properties kept as values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly string[] engine = { "Universal Render Pipeline/", "Hidden/", "Standard", "Unlit/", "Sprites/", "UI/", "Skybox/", "Particles/", "Legacy Shaders/" };
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> idNames = new List<string>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        static readonly HashSet<string> keywords = new HashSet<string>();

        internal Shader(string name) { m_Name = name; }
    /// <summary>
    /// Fixed at true for every shader here; Unity reports false when the shader cannot run on the
    /// device.
    /// </summary>
    public bool isSupported => true;

        public static Shader Find(string name)
        {
            // Builds a new Shader on each call, so two finds of one name give different objects,
            // unlike Unity, which hands back the loaded shader.
            foreach (string prefix in engine) if (name.StartsWith(prefix, StringComparison.Ordinal)) return new Shader(name);
            return null;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) { id = idNames.Count + 1; ids[name] = id; idNames.Add(name); }
                return id;
            }
        }
        internal static string NameOf(int id) { lock (ids) return id > 0 && id <= idNames.Count ? idNames[id - 1] : ""; }

        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => globals.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => globals.TryGetValue(nameID, out object v) && v is Vector4 f ? f : Vector4.zero;
        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = (Vector4)value;
        public static void SetGlobalColor(int nameID, Color value) => globals[nameID] = (Vector4)value;
        public static void SetGlobalVectorArray(string name, Vector4[] values) => globals[PropertyToID(name)] = (Vector4[])values.Clone();
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => globals[nameID] = (Vector4[])values.Clone();
        public static void SetGlobalVectorArray(int nameID, List<Vector4> values) => globals[nameID] = values.ToArray();
        public static void SetGlobalTexture(string name, Texture value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => globals[nameID] = value;
        public static void EnableKeyword(string keyword) => keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
}
