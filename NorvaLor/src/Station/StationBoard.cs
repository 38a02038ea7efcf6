/*
 * Turns up to ten lines of text into a Width x Height block of Color32 and writes it into a
 * texture. Draw builds the lines from record rows: a title, column headings, then up to eight
 * runs. Text cuts or pads each line to 32 characters in one colour. Pixels lights each cell dot by
 * dot through GlyphDot, which reads the Glyphs table. Pixels also flips the line order, because
 * lines count down from the top and texture rows count up from the bottom. Nothing is kept between
 * calls beyond the read-only tables.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.Station
{
    /// <summary>
    /// The station's departure board: 32 columns by 10 lines of 5x7 dot glyphs, one colour a column,
    /// drawn on the CPU into the board's texture (a dot a pixel, each cell 6 x 8 with its gap).
    /// Lines go down from the top of the texture; texture rows count up from the bottom.
    /// </summary>
    public static class StationBoard
    {
        /// <summary>
        /// Each 5x7 glyph leaves one spare column and one spare row in its 6 x 8 cell, which is the
        /// gap; the board is 192 x 80 pixels.
        /// </summary>
        public const int Columns = 32, Lines = 10, CellW = 6, CellH = 8;
        public const int Width = Columns * CellW, Height = Lines * CellH;

        public static readonly Color32 PaperC = new Color32(235, 232, 220, 255);
        public static readonly Color32 Pink = new Color32(255, 80, 160, 255);
        public static readonly Color32 Yellow = new Color32(255, 220, 60, 255);
        public static readonly Color32 Dim = new Color32(110, 110, 110, 255);
        public static readonly Color32 Cyan = new Color32(70, 220, 255, 255);
        public static readonly Color32 Amber = new Color32(255, 176, 40, 255);
        /// <summary>
        /// Dark fills the gaps between cells, and Unlit colours the dots that are off, so the dot
        /// grid stays faintly visible.
        /// </summary>
        static readonly Color32 Dark = new Color32(0, 0, 0, 255), Unlit = new Color32(18, 18, 18, 255);

        /// <summary>One line of the board: 32 characters and a colour for each.</summary>
        public struct Line
        {
            /// <summary>
            /// Pixels prints a missing or short text as spaces.
            /// </summary>
            public string text;
            /// <summary>
            /// Missing colours fall back to Amber.
            /// </summary>
            public Color32[] colours;
        }

        // Seven rows of five dots a glyph, top row first; bit 4 is the left column.
        static readonly Dictionary<char, byte[]> Glyphs = new Dictionary<char, byte[]>
        {
            [' '] = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 },
            ['0'] = new byte[] { 0x0E, 0x11, 0x13, 0x15, 0x19, 0x11, 0x0E },
            ['1'] = new byte[] { 0x04, 0x0C, 0x04, 0x04, 0x04, 0x04, 0x0E },
            ['2'] = new byte[] { 0x0E, 0x11, 0x01, 0x02, 0x04, 0x08, 0x1F },
            ['3'] = new byte[] { 0x1F, 0x02, 0x04, 0x02, 0x01, 0x11, 0x0E },
            ['4'] = new byte[] { 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02 },
            ['5'] = new byte[] { 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E },
            ['6'] = new byte[] { 0x06, 0x08, 0x10, 0x1E, 0x11, 0x11, 0x0E },
            ['7'] = new byte[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08 },
            ['8'] = new byte[] { 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E },
            ['9'] = new byte[] { 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x02, 0x0C },
            ['A'] = new byte[] { 0x0E, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x11 },
            ['B'] = new byte[] { 0x1E, 0x11, 0x11, 0x1E, 0x11, 0x11, 0x1E },
            ['C'] = new byte[] { 0x0E, 0x11, 0x10, 0x10, 0x10, 0x11, 0x0E },
            ['D'] = new byte[] { 0x1C, 0x12, 0x11, 0x11, 0x11, 0x12, 0x1C },
            ['E'] = new byte[] { 0x1F, 0x10, 0x10, 0x1E, 0x10, 0x10, 0x1F },
            ['F'] = new byte[] { 0x1F, 0x10, 0x10, 0x1E, 0x10, 0x10, 0x10 },
            ['G'] = new byte[] { 0x0E, 0x11, 0x10, 0x17, 0x11, 0x11, 0x0F },
            ['H'] = new byte[] { 0x11, 0x11, 0x11, 0x1F, 0x11, 0x11, 0x11 },
            ['I'] = new byte[] { 0x0E, 0x04, 0x04, 0x04, 0x04, 0x04, 0x0E },
            ['J'] = new byte[] { 0x07, 0x02, 0x02, 0x02, 0x02, 0x12, 0x0C },
            ['K'] = new byte[] { 0x11, 0x12, 0x14, 0x18, 0x14, 0x12, 0x11 },
            ['L'] = new byte[] { 0x10, 0x10, 0x10, 0x10, 0x10, 0x10, 0x1F },
            ['M'] = new byte[] { 0x11, 0x1B, 0x15, 0x15, 0x11, 0x11, 0x11 },
            ['N'] = new byte[] { 0x11, 0x11, 0x19, 0x15, 0x13, 0x11, 0x11 },
            ['O'] = new byte[] { 0x0E, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E },
            ['P'] = new byte[] { 0x1E, 0x11, 0x11, 0x1E, 0x10, 0x10, 0x10 },
            ['Q'] = new byte[] { 0x0E, 0x11, 0x11, 0x11, 0x15, 0x12, 0x0D },
            ['R'] = new byte[] { 0x1E, 0x11, 0x11, 0x1E, 0x14, 0x12, 0x11 },
            ['S'] = new byte[] { 0x0F, 0x10, 0x10, 0x0E, 0x01, 0x01, 0x1E },
            ['T'] = new byte[] { 0x1F, 0x04, 0x04, 0x04, 0x04, 0x04, 0x04 },
            ['U'] = new byte[] { 0x11, 0x11, 0x11, 0x11, 0x11, 0x11, 0x0E },
            ['V'] = new byte[] { 0x11, 0x11, 0x11, 0x11, 0x11, 0x0A, 0x04 },
            ['W'] = new byte[] { 0x11, 0x11, 0x11, 0x15, 0x15, 0x15, 0x0A },
            ['X'] = new byte[] { 0x11, 0x11, 0x0A, 0x04, 0x0A, 0x11, 0x11 },
            ['Y'] = new byte[] { 0x11, 0x11, 0x11, 0x0A, 0x04, 0x04, 0x04 },
            ['Z'] = new byte[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x10, 0x1F },
            ['.'] = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x0C, 0x0C },
            [','] = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x0C, 0x04, 0x08 },
            [':'] = new byte[] { 0x00, 0x0C, 0x0C, 0x00, 0x0C, 0x0C, 0x00 },
            ['-'] = new byte[] { 0x00, 0x00, 0x00, 0x1F, 0x00, 0x00, 0x00 },
            ['\''] = new byte[] { 0x0C, 0x04, 0x08, 0x00, 0x00, 0x00, 0x00 },
            ['#'] = new byte[] { 0x0A, 0x0A, 0x1F, 0x0A, 0x1F, 0x0A, 0x0A },
            ['>'] = new byte[] { 0x08, 0x04, 0x02, 0x01, 0x02, 0x04, 0x08 },
            ['!'] = new byte[] { 0x04, 0x04, 0x04, 0x04, 0x04, 0x00, 0x04 },
            ['?'] = new byte[] { 0x0E, 0x11, 0x01, 0x02, 0x04, 0x00, 0x04 },
            ['/'] = new byte[] { 0x00, 0x01, 0x02, 0x04, 0x08, 0x10, 0x00 },
            ['&'] = new byte[] { 0x0C, 0x12, 0x14, 0x08, 0x15, 0x12, 0x0D },
            ['+'] = new byte[] { 0x00, 0x04, 0x04, 0x1F, 0x04, 0x04, 0x00 },
        };

        /// <summary>Whether the board can print <paramref name="c"/>.</summary>
        public static bool HasGlyph(char c) => Glyphs.ContainsKey(c);

        /// <summary>Whether the dot at <paramref name="col"/> (0-4, from the left) and
        /// <paramref name="row"/> (0-6, from the top) of <paramref name="c"/>'s glyph is lit; a
        /// character without a glyph lights none.</summary>
        public static bool GlyphDot(char c, int col, int row)
        {
            // The range check comes before the lookup, so g[row] is only read for rows 0 to 6.
            if (col < 0 || col > 4 || row < 0 || row > 6 || !Glyphs.TryGetValue(c, out byte[] g)) return false;
            // The mask moves from bit 4 for the left column to bit 0 for the right; for example
            // col 2 tests 0x04.
            return (g[row] & (0x10 >> col)) != 0;
        }

        /// <summary>A run's time as the board prints it: minutes, seconds and tenths, "0:51.8".</summary>
        public static string Time(float seconds)
        {
            // Rounding happens once, before the split, so 59.96 s becomes 600 tenths and prints
            // "1:00.0", never "0:60.0". For 51.84 s: 518 tenths gives 0 minutes, 518/10%60 = 51
            // and 518%10 = 8, printing "0:51.8". Negative times clamp to "0:00.0".
            int tenths = Mathf.Max(0, Mathf.RoundToInt(seconds * 10f));
            return (tenths / 600).ToString(CultureInfo.InvariantCulture) + ":"
                + (tenths / 10 % 60).ToString("00", CultureInfo.InvariantCulture) + "."
                + (tenths % 10).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The board's pixels, Width x Height, bottom row first, for up to ten lines.</summary>
        public static Color32[] Pixels(Line[] lines)
        {
            var px = new Color32[Width * Height];
            // Only the 5x7 dots are written below, so the spare column and row of every cell keep
            // this Dark.
            for (int i = 0; i < px.Length; i++) px[i] = Dark;
            for (int line = 0; line < Lines; line++)
            {
                // When the array is null or holds fewer than ten lines, the default Line (null
                // text and colours) prints the rest as blank lines.
                Line l = lines != null && line < lines.Length ? lines[line] : default;
                for (int column = 0; column < Columns; column++)
                {
                    // The table holds only upper case, so letters are raised first; any other
                    // character without a glyph shows all dots Unlit.
                    char c = l.text != null && column < l.text.Length ? char.ToUpperInvariant(l.text[column]) : ' ';
                    Color32 on = l.colours != null && column < l.colours.Length ? l.colours[column] : Amber;
                    for (int r = 0; r < 7; r++)
                        for (int d = 0; d < 5; d++)
                        {
                            int x = column * CellW + d, y = Height - 1 - (line * CellH + r);
                            px[y * Width + x] = GlyphDot(c, d, r) ? on : Unlit;
                        }
                }
            }
            return px;
        }

        /// <summary>
        /// Prints the record book's rows (with the place each holds, <paramref name="ranks"/>) into
        /// <paramref name="into"/>, or into a new board-sized texture where that one can't take it,
        /// and hands back the texture drawn.
        /// </summary>
        public static Texture2D Draw(List<RunRecord> rows, Texture2D into, int[] ranks)
        {
            var lines = new Line[Lines];
            // The title is made all PaperC, then its last four columns are recoloured. This works
            // because Text gives every Line its own colours array.
            lines[0] = Text("BEST RUNS".PadRight(28) + "####", PaperC);
            for (int i = 28; i < 32; i++) lines[0].colours[i] = Pink;
            lines[0].colours[30] = Yellow;
            // The headings line up with the row layout below: marker and two-digit rank (3), a
            // space, name (12), a space, score (7), a space, time (6). That is 31 columns.
            lines[1] = Text("  # " + "NAME".PadRight(12) + " " + "SCORE".PadLeft(7) + " " + "TIME".PadLeft(6), Dim);
            // Only Lines - 2 = 8 rows fit. Rows past the eighth are not shown, and missing rows
            // print blank.
            for (int i = 0; i < Lines - 2; i++)
            {
                if (rows == null || i >= rows.Count) { lines[2 + i] = Text("", Amber); continue; }
                RunRecord r = rows[i];
                // A rank beyond the ranks array, or with no array, falls back to the row's place
                // in the list, counting from 1.
                int rank = ranks != null && i < ranks.Length ? ranks[i] : i + 1;
                // Ranks are capped at 99 to keep two digits. A score or name wider than its field
                // pushes later fields right, and Text then cuts the line at 32 columns.
                string text = (r.latest ? ">" : " ") + Mathf.Min(rank, 99).ToString(CultureInfo.InvariantCulture).PadLeft(2)
                    + " " + StationRecords.Clean(r.name).PadRight(12) + " "
                    + r.score.ToString("N0", CultureInfo.InvariantCulture).PadLeft(7) + " " + Time(r.time).PadLeft(6);
                lines[2 + i] = Text(text, r.latest ? Cyan : Amber);
            }
            // The given texture is reused only when it is board-sized and readable, which
            // SetPixels32 needs. Otherwise a new RGBA32 texture with mipmaps takes its place.
            if (into == null || into.width != Width || into.height != Height || !into.isReadable)
                into = new Texture2D(Width, Height, TextureFormat.RGBA32, true) { name = "StationBoard" };
            into.SetPixels32(Pixels(lines));
            // Apply(true) rebuilds the mipmaps from the new pixels before upload.
            into.Apply(true);
            return into;
        }

        static Line Text(string s, Color32 c)
        {
            // Cutting before padding makes every Line exactly 32 characters with 32 colours, which
            // is what Draw's column indices rely on.
            if (s.Length > Columns) s = s.Substring(0, Columns);
            var l = new Line { text = s.PadRight(Columns), colours = new Color32[Columns] };
            for (int i = 0; i < Columns; i++) l.colours[i] = c;
            return l;
        }
    }
}
