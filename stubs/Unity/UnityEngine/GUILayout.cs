// Stand-in for UnityEngine.GUILayout: automatic IMGUI layout (draws nothing; fields hand back their values).
namespace UnityEngine
{
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { }
        /// <summary>
        /// Button always returns false here, so no click is ever reported, while Unity returns true
        /// on the frame the button is clicked.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options) => false;
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => false;
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        /// <summary>
        /// The text field and slider overloads return their input unchanged, because no typing or
        /// dragging is ever taken in, whereas in Unity they return the value the user edited.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) => text;
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => text;
    public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => text;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
    public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) => value;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
    public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
    }
}
