// Stand-in for UnityEngine.GUIStyleState: an IMGUI style state (text color, background).
namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }
}
