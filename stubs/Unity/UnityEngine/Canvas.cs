// Stand-in for UnityEngine.Canvas: a UI canvas (kept, draws nothing).
namespace UnityEngine
{
    /// <summary>
    /// ForceUpdateCanvases does nothing here, unlike Unity, which updates all canvases.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public static void ForceUpdateCanvases() { }
    }
}
