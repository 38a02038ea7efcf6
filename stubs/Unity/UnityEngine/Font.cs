// Stand-in for UnityEngine.Font: a font (no glyphs are drawn: its material's texture is a blank 256x256 atlas of
// 16x16 cells, one a character; characters answer a plain advance from the size and UVs in their cell).
namespace UnityEngine
{
    public class Font : Object
    {
        Material m_Material;

        public Font() { }
        public Font(string name) { m_Name = name; }
        // The glyph atlas: a blank texture, as no glyph is rasterised.
        public Material material
        {
            get => m_Material ??= new Material(Shader.Find("GUI/Text Shader")) { mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false) };
            set => m_Material = value;
        }
        public int fontSize { get; set; } = 16;
        public int ascent => (int)(fontSize * 0.8f);
        public static event System.Action<Font> textureRebuilt;

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => CreateDynamicFontFromOSFont(fontnames.Length > 0 ? fontnames[0] : "", size);
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };

        // Resources' loader: a font file (.ttf or .otf, as Unity imports them; no glyph is read) or the engine's own
        // font by name loads as a dynamic font of the plain metrics above.
        internal static Object Load(string file, string builtin)
        {
            string name = file ?? builtin;
            string ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
            return ext == ".ttf" || ext == ".otf" ? CreateDynamicFontFromOSFont(System.IO.Path.GetFileNameWithoutExtension(name), 16) : null;
        }

        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : fontSize;
            int adv = ch == ' ' ? s / 3 : (int)(s * 0.6f);
            int cell = ch & 255;
            float u0 = (cell % 16) / 16f, v0 = (cell / 16) / 16f, d = 1f / 16f;
            info = new CharacterInfo
            {
                index = ch, size = s, style = style, advance = adv, minX = 0, maxX = adv, minY = 0, maxY = (int)(s * 0.72f),
                glyphWidth = adv, glyphHeight = (int)(s * 0.72f),
                uvBottomLeft = new Vector2(u0, v0), uvBottomRight = new Vector2(u0 + d, v0),
                uvTopLeft = new Vector2(u0, v0 + d), uvTopRight = new Vector2(u0 + d, v0 + d),
            };
            return true;
        }
    }
}
