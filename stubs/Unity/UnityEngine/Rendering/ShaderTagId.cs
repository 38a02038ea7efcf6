// Stand-in for UnityEngine.Rendering.ShaderTagId: a shader pass tag.
namespace UnityEngine.Rendering
{
    public struct ShaderTagId
    {
    }
}
