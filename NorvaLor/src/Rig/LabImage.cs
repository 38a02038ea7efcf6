using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// The harness's drawing surface and image writer.
    /// <para>
    /// Two drawing modes. <see cref="Blit"/> copies an already-rasterised
    /// cell 1:1 with NO scaling. <see cref="DrawText"/> uses the 5x7 bitmap
    /// font so a caption can sit above or below each cell.
    /// </para>
    /// <para>
    /// Encoding goes through <c>ImageConversion</c> (<see cref="Save"/> for PNG,
    /// <see cref="SaveJpg"/> for JPEG).
    /// </para>
    /// </summary>
    public sealed class LabImage
    {
        public readonly int Width;
        public readonly int Height;
        /// <summary>Unity row order: bottom row first.</summary>
        public readonly Color32[] Pixels;

        public LabImage(int width, int height, Color32 clear)
        {
            Width = width;
            Height = height;
            Pixels = new Color32[width * height];
            for (int i = 0; i < Pixels.Length; i++) Pixels[i] = clear;
        }

        /// <summary>
        /// 1:1 copy of a rasterised cell at (<paramref name="x"/>, <paramref name="yTop"/>),
        /// counted in image space: <paramref name="yTop"/> is measured from the
        /// TOP of the image, because <see cref="Pixels"/> itself is Unity row
        /// order (bottom-up). Out-of-range rows are skipped, columns past the
        /// right edge are clipped, never wrapped.
        /// <para>
        /// Deliberately NO scaling.
        /// </para>
        /// </summary>
        public void Blit(Color32[] cell, int cellW, int cellH, int x, int yTop)
        {
            // Both the cell and Pixels are bottom-up, so the cell's row 0 lands on yBottom. With
            // Height 100, yTop 10 and cellH 20, rows 70..89 are written, and 89 is the image's
            // 11th row from the top.
            int yBottom = Height - yTop - cellH; // TOP coord -> Unity row
            for (int row = 0; row < cellH; row++)
            {
                int dstRow = yBottom + row;
                if (dstRow < 0 || dstRow >= Height) continue;
                // Only the part left of the right edge is copied. With Width 64, x 60 and cellW 8,
                // 4 pixels per row are copied.
                int copy = Mathf.Min(cellW, Width - x);
                if (copy <= 0 || x < 0) continue;
                // The source offset assumes cell holds at least cellW*cellH pixels, row-major.
                System.Array.Copy(cell, row * cellW, Pixels, dstRow * Width + x, copy);
            }
        }

        /// <summary>Fill a rectangle (TOP coords), optionally alpha-blended.</summary>
        public void FillRect(int x, int yTop, int w, int h, Color32 c, float alpha = 1f)
        {
            // Clamping to the image clips off-image parts, and a zero or negative w or h draws
            // nothing.
            int x0 = Mathf.Max(0, x), x1 = Mathf.Min(Width, x + w);
            int t0 = Mathf.Max(0, yTop), t1 = Mathf.Min(Height, yTop + h);
            for (int t = t0; t < t1; t++)
            {
                // Top-based row t maps to Unity row Height-1-t.
                int dstRow = (Height - 1 - t) * Width;
                for (int col = x0; col < x1; col++)
                {
                    // A full-alpha fill stores c unchanged, including its own alpha. The blended
                    // path below always writes alpha 255.
                    if (alpha >= 0.999f) { Pixels[dstRow + col] = c; continue; }
                    Color32 old = Pixels[dstRow + col];
                    // Linear blend, truncated by the cast. With old 200, new 10 and alpha 0.72,
                    // this gives 200-136.8 = 63.2, stored as 63.
                    byte r = (byte)(old.r + (c.r - old.r) * alpha);
                    byte g = (byte)(old.g + (c.g - old.g) * alpha);
                    byte b = (byte)(old.b + (c.b - old.b) * alpha);
                    Pixels[dstRow + col] = new Color32(r, g, b, 255);
                }
            }
        }

        /// <summary>Pixel width of <paramref name="text"/> at <paramref name="scale"/> (used to centre captions).</summary>
        public static int TextWidth(string text, int scale) =>
            string.IsNullOrEmpty(text) ? 0 : text.Length * 6 * scale - scale;

        /// <summary>
        /// Draw <paramref name="text"/> in the 5x7 bitmap font. (<paramref name="x"/>,
        /// <paramref name="yTop"/>) is the TOP-left corner in image space.
        /// <paramref name="backdrop"/> lays a dark slab under the glyphs so
        /// labels stay legible over artwork.
        /// </summary>
        public void DrawText(string text, int x, int yTop, int scale, Color32 fg, bool backdrop)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Scale is at least 1, so the backdrop and the glyphs always use the same positive
            // size.
            scale = Mathf.Max(1, scale);
            if (backdrop)
            {
                int pad = scale * 2;
                // The slab is drawn first so the glyphs paint over it. It extends 2*scale beyond
                // the text on every side.
                FillRect(x - pad, yTop - pad, TextWidth(text, scale) + pad * 2, 7 * scale + pad * 2,
                    new Color32(10, 12, 16, 255), 0.72f);
            }
            for (int i = 0; i < text.Length; i++)
            {
                byte[] g = Glyph(text[i]);
                int gx = x + i * 6 * scale;
                for (int row = 0; row < 7; row++)
                {
                    int bits = g[row];
                    for (int colBit = 0; colBit < 5; colBit++)
                    {
                        // Bit 4 (0x10) is the leftmost column.
                        if ((bits & (1 << (4 - colBit))) == 0) continue;
                        FillRect(gx + colBit * scale, yTop + row * scale, scale, scale, fg);
                    }
                }
            }
        }

        /// <summary>
        /// Write a JPEG. <c>ImageConversion.EncodeToJPG</c> is batchmode-safe;
        /// quality is the standard 0-100 scale.
        /// </summary>
        public bool SaveJpg(string path, int quality, out string error)
        {
            // On success error stays null. Every failure, including file IO exceptions, returns
            // false with a message instead of throwing.
            error = null;
            Texture2D tex = null;
            try
            {
                tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false, false);
                // SetPixels32 takes bottom-up rows, the same order as Pixels, so no flip is
                // needed.
                tex.SetPixels32(Pixels);
                tex.Apply(false);
                byte[] jp = ImageConversion.EncodeToJPG(tex, quality);
                if (jp == null || jp.Length == 0) { error = "EncodeToJPG returned no data"; return false; }
                System.IO.File.WriteAllBytes(path, jp);
                return true;
            }
            catch (System.Exception e) { error = e.Message; return false; }
            finally { if (tex != null) Object.Destroy(tex); }
        }

        /// <summary>
        /// Write a PNG via <c>ImageConversion.EncodeToPNG</c>.
        /// </summary>
        public bool Save(string path, out string error)
        {
            // Same return and error contract as SaveJpg.
            error = null;
            Texture2D tex = null;
            try
            {
                tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false, false);
                tex.SetPixels32(Pixels);
                tex.Apply(false);
                byte[] png = ImageConversion.EncodeToPNG(tex);
                if (png == null || png.Length == 0)
                {
                    error = "EncodeToPNG returned no data";
                    return false;
                }
                System.IO.File.WriteAllBytes(path, png);
                return true;
            }
            catch (System.Exception e)
            {
                error = e.Message;
                return false;
            }
            finally
            {
                if (tex != null) Object.Destroy(tex);
            }
        }

        private static byte[] Glyph(char c)
        {
            if (font == null)
            {
                font = new System.Collections.Generic.Dictionary<char, byte[]>();
                for (int hi = 0; hi < FontSpec.Length; hi++)
                {
                    // Each entry is the key character, a space, then seven hex rows, so
                    // Substring(2) leaves only the rows. The first entry's key is a space, which
                    // gives a blank glyph.
                    string[] f = FontSpec[hi].Substring(2).Split(' ');
                    var rows = new byte[7];
                    // Rows missing from a short entry stay zero (blank). Each row uses only the
                    // low 5 bits.
                    for (int r = 0; r < 7 && r < f.Length; r++) rows[r] = System.Convert.ToByte(f[r], 16);
                    font[FontSpec[hi][0]] = rows;
                }
            }
            c = char.ToUpperInvariant(c);
            if (font.TryGetValue(c, out byte[] g)) return g;
            // Any character not in the table, after upper-casing, is drawn as '?'.
            return font['?'];
        }

        /// <summary>
        /// Built on the first Glyph call and kept for the process.
        /// </summary>
        static System.Collections.Generic.Dictionary<char, byte[]> font;

        // Hex nibble rows (5 bits per row, MSB left).
        private static readonly string[] FontSpec = new string[]
        {
            "  00 00 00 00 00 00 00",
            "A 0E 11 11 1F 11 11 11", "B 1E 11 11 1E 11 11 1E", "C 0E 11 10 10 10 11 0E",
            "D 1E 11 11 11 11 11 1E", "E 1F 10 10 1E 10 10 1F", "F 1F 10 10 1E 10 10 10",
            "G 0E 11 10 17 11 11 0F", "H 11 11 11 1F 11 11 11", "I 0E 04 04 04 04 04 0E",
            "J 07 02 02 02 02 12 0C", "K 11 12 14 18 14 12 11", "L 10 10 10 10 10 10 1F",
            "M 11 1B 15 15 11 11 11", "N 11 19 15 13 11 11 11", "O 0E 11 11 11 11 11 0E",
            "P 1E 11 11 1E 10 10 10", "Q 0E 11 11 11 15 12 0D", "R 1E 11 11 1E 14 12 11",
            "S 0F 10 10 0E 01 01 1E", "T 1F 04 04 04 04 04 04", "U 11 11 11 11 11 11 0E",
            "V 11 11 11 11 11 0A 04", "W 11 11 11 15 15 1B 11", "X 11 11 0A 04 0A 11 11",
            "Y 11 11 0A 04 04 04 04", "Z 1F 01 02 04 08 10 1F", "0 0E 11 13 15 19 11 0E",
            "1 04 0C 04 04 04 04 0E", "2 0E 11 01 02 04 08 1F", "3 1E 01 01 0E 01 01 1E",
            "4 02 06 0A 12 1F 02 02", "5 1F 10 1E 01 01 11 0E", "6 06 08 10 1E 11 11 0E",
            "7 1F 01 02 04 08 08 08", "8 0E 11 11 0E 11 11 0E", "9 0E 11 11 0F 01 02 0C",
            "_ 00 00 00 00 00 00 1F", "- 00 00 00 1F 00 00 00", ". 00 00 00 00 00 0C 0C",
            ": 00 0C 0C 00 0C 0C 00", "/ 01 01 02 04 08 10 10", "( 02 04 08 08 08 04 02",
            ") 08 04 02 02 02 04 08", "+ 00 04 04 1F 04 04 00", "= 00 00 1F 00 1F 00 00",
            ", 00 00 00 00 0C 04 08", "% 18 19 02 04 08 13 03", "< 02 04 08 10 08 04 02",
            "> 08 04 02 01 02 04 08", "| 04 04 04 04 04 04 04", "? 0E 11 01 02 04 00 04",
            "* 00 11 0A 1F 0A 11 00"
        };
    }
}
