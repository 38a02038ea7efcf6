// Stand-in for UnityEngine.Rendering.DrawingSettings: how renderers are drawn (kept).
namespace UnityEngine.Rendering
{
    public struct DrawingSettings
    {
    }
}
