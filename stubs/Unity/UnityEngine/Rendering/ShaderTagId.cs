// Stand-in for UnityEngine.Rendering.ShaderTagId: a shader pass tag.
namespace UnityEngine.Rendering
{
    public struct ShaderTagId
    {
        public string name { get; }
        public ShaderTagId(string name) { this.name = name; }
    }
}
