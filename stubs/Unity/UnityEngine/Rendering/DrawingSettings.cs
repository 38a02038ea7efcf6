// Stand-in for UnityEngine.Rendering.DrawingSettings: how renderers are drawn (kept).
namespace UnityEngine.Rendering
{
    public struct DrawingSettings
    {
        public Material overrideMaterial { get; set; }
        public int overrideMaterialPassIndex { get; set; }
    }
}
