// Stand-in for UnityEngine.Material: a material: a shader and named properties kept as values, keywords kept; drawn by no one.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        internal bool m_Instance;

        public Shader shader { get; set; }
        /// <summary>
        /// This stays 2000 until set, whatever the shader, while in Unity it follows the shader's
        /// queue unless overridden.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Material(Shader shader) { this.shader = shader; m_Name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; m_Name = source.name;
            foreach (var p in source.props) props[p.Key] = p.Value;
            foreach (string k in source.keywords) keywords.Add(k);
        }

        // Resources' loader: a material file (.mat, as Unity keeps them) loads as a plain material on the engine's lit
        // shader; no field of it is read, as nothing draws.
        internal static Object Load(string file, string builtin) =>
            file != null && System.IO.Path.GetExtension(file).ToLowerInvariant() == ".mat" ? new Material(Shader.Find("Universal Render Pipeline/Lit")) : null;

        /// <summary>
        /// These always use _Color and _MainTex here, while Unity uses the properties a shader
        /// marks [MainColor] and [MainTexture] when it has them.
        /// </summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }

        // Any property name is held (the shaders are not here to list theirs).
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;

        public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => props[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => props.TryGetValue(nameID, out object v) ? v is Color c ? c : v is Vector4 q ? (Color)q : Color.white : Color.white;
        public void SetVector(string name, Vector4 value) => props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
        public void SetVectorArray(string name, Vector4[] values) => props[Shader.PropertyToID(name)] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, Vector4[] values) => props[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(int nameID, List<Vector4> values) => props[nameID] = values.ToArray();
        public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => props.TryGetValue(nameID, out object v) ? v as Texture : null;
        public void SetTextureOffset(string name, Vector2 value) => props[Shader.PropertyToID(name + "_ST_offset")] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => SetTextureOffset(Shader.NameOf(nameID), value);
        public Vector2 GetTextureOffset(string name) => props.TryGetValue(Shader.PropertyToID(name + "_ST_offset"), out object v) && v is Vector2 o ? o : Vector2.zero;
        public Vector2 GetTextureOffset(int nameID) => GetTextureOffset(Shader.NameOf(nameID));
        public void SetTextureScale(string name, Vector2 value) => props[Shader.PropertyToID(name + "_ST_scale")] = value;
        public void SetTextureScale(int nameID, Vector2 value) => SetTextureScale(Shader.NameOf(nameID), value);
        public Vector2 GetTextureScale(string name) => props.TryGetValue(Shader.PropertyToID(name + "_ST_scale"), out object v) && v is Vector2 o ? o : Vector2.one;
        public Vector2 GetTextureScale(int nameID) => GetTextureScale(Shader.NameOf(nameID));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    public string[] shaderKeywords { get => new List<string>(keywords).ToArray(); set { keywords.Clear(); foreach (string k in value) keywords.Add(k); } }
        // Readies a pass for GL drawing, which draws nothing here.
        public bool SetPass(int pass) => true;
    }
}
