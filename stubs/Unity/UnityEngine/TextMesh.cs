// Stand-in for UnityEngine.TextMesh: 3D text (kept, drawn by no one).
namespace UnityEngine
{
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
