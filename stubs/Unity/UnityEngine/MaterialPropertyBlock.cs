// Stand-in for UnityEngine.MaterialPropertyBlock: per-renderer property overrides kept as values.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        public void Clear() => props.Clear();
        internal void CopyFrom(MaterialPropertyBlock other) { props.Clear(); if (other != null) foreach (var p in other.props) props[p.Key] = p.Value; }
        public void SetFloat(string name, float value) => props[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => props[nameID] = value;
        public void SetColor(string name, Color value) => props[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => props[nameID] = value;
        public void SetVector(string name, Vector4 value) => props[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => props[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => props[Shader.PropertyToID(name)] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => props[nameID] = value;
        public void SetTexture(string name, Texture value) => props[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => props[nameID] = value;
        public void SetTexture(int nameID, UnityEngine.Rendering.RTHandle value) => props[nameID] = value?.rt;
        public float GetFloat(int nameID) => props.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
    }
}
