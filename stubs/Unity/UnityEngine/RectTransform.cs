// Stand-in for UnityEngine.RectTransform: a UI transform: anchors, offsets, pivot and its rect (size from offsets and the parent rect, 1920x1080 at the root; a canvas's rect is the screen).
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; } = new Vector2(-50f, -50f);
        public Vector2 offsetMax { get; set; } = new Vector2(50f, 50f);

        public Vector2 sizeDelta
        {
            get => offsetMax - offsetMin;
            set { Vector2 c = anchoredPosition; offsetMin = c - Vector2.Scale(value, pivot); offsetMax = c + Vector2.Scale(value, Vector2.one - pivot); }
        }
        public Vector2 anchoredPosition
        {
            get => offsetMin + Vector2.Scale(offsetMax - offsetMin, pivot);
            set { Vector2 d = value - anchoredPosition; offsetMin += d; offsetMax += d; }
        }
        Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                Vector2 size = GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : Vector2.Scale(anchorMax - anchorMin, ps) + sizeDelta;
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }
    }
}
