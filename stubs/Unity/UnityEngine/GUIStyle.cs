// Stand-in for UnityEngine.GUIStyle: an IMGUI style (kept; draws nothing; CalcSize measures text plainly: 0.6 em a character, 1.2 em a line).
namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            font = other.font;
        }

        public static GUIStyle none => new GUIStyle();

        float Em => fontSize > 0 ? fontSize : 13f;
        /// <summary>
        /// No font is measured here, unlike Unity, which measures the glyphs. For example "Hello"
        /// with fontSize 0 and no padding gives a width of 5 × 13 × 0.6 = 39 and a height of 1 × 13
        /// × 1.2 = 15.6.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = System.Math.Max(longest, l.Length);
            float w = fixedWidth > 0f ? fixedWidth : longest * Em * 0.6f + padding.horizontal;
            float h = fixedHeight > 0f ? fixedHeight : lines.Length * Em * 1.2f + padding.vertical;
            return new Vector2(w, h);
        }
    }
}
