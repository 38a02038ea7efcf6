// Stand-in for UnityEngine.GUIContent: IMGUI content (text and image).
namespace UnityEngine
{
    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        /// <summary>
        /// A new instance per read here; Unity shares one.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }
}
