// Stand-in for UnityEngine.GUI: immediate-mode GUI (draws nothing; OnGUI is never called by the stand-in player; buttons are never pressed).
namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin s_Skin;
        static string s_Focus = "";
        public static GUISkin skin { get => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_Skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static bool Button(Rect position, string text) => false;
        public static bool Button(Rect position, string text, GUIStyle style) => false;
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void SetNextControlName(string name) { }
        /// <summary>
        /// Echoes the last name given to FocusControl, because SetNextControlName records nothing;
        /// in Unity the answer is the name of the control that actually holds keyboard focus.
        /// </summary>
        public static string GetNameOfFocusedControl() => s_Focus;
        public static void FocusControl(string name) => s_Focus = name ?? "";
    }
}
