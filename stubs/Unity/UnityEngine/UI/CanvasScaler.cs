// Stand-in for UnityEngine.UI.CanvasScaler: a canvas's scaling settings (kept).
namespace UnityEngine.UI
{
    /// <summary>
    /// These settings are only stored here; unlike Unity, nothing rescales the canvas.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}
