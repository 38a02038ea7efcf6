// Stand-in for UnityEngine.GUILayoutUtility: IMGUI layout rects.
namespace UnityEngine
{
    public static class GUILayoutUtility
    {
        /// <summary>
        /// Each rect sits at 0,0 with the asked size, while Unity places it within the current
        /// layout.
        /// </summary>
        public static Rect GetRect(float width, float height) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, GUIStyle style) => new Rect(0f, 0f, width, height);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
