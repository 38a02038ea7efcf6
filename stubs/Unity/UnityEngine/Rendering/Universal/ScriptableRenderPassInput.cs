// Stand-in for UnityEngine.Rendering.Universal.ScriptableRenderPassInput: textures a pass asks for.
namespace UnityEngine.Rendering.Universal
{
    [System.Flags]
    public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }
}
