// Stand-in for UnityEngine.Font: a font (no glyphs are drawn; characters answer a plain advance from the size).
namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { m_Name = name; }
        public Material material { get; set; }
        public int fontSize { get; set; } = 16;
        public int ascent => (int)(fontSize * 0.8f);
        public static event System.Action<Font> textureRebuilt;

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => CreateDynamicFontFromOSFont(fontnames.Length > 0 ? fontnames[0] : "", size);
        // A dynamic font's glyph atlas: a blank texture, as no glyph is rasterised.
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname)
        {
            fontSize = size,
            material = new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false) },
        };

        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : fontSize;
            int adv = ch == ' ' ? s / 3 : (int)(s * 0.6f);
            info = new CharacterInfo { index = ch, size = s, style = style, advance = adv, minX = 0, maxX = adv, minY = 0, maxY = (int)(s * 0.72f), glyphWidth = adv, glyphHeight = (int)(s * 0.72f) };
            return true;
        }
    }
}
