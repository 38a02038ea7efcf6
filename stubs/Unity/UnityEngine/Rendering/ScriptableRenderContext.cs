// Stand-in for UnityEngine.Rendering.ScriptableRenderContext: the render context (records nothing).
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }
}
