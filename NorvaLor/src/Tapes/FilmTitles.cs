/*
 * Draws film-style title cards straight into raw RGB24 frame buffers, 3 bytes per pixel, whose
 * rows are stored bottom-up; every caller gives y from the top, and the row is flipped only when
 * it is written. Text lettering comes from a dynamic OS font: Read copies Unity's glyph atlas back
 * into the CPU array atlas, and Text samples it per destination pixel and alpha-blends the colour
 * in. The static title lettering is a PNG loaded once and box-filtered by Title. Prepare, the
 * textureRebuilt handler and Read share the sizes set and the dirty flag, so the atlas is read
 * again only after new glyphs or a rebuilt texture. Measure, Wrap, Fill and TapeBand lay out the
 * three card kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.Tapes
{
    public sealed class FilmTitles
    {
        /// <summary>
        /// EndCard runs this along its tape band.
        /// </summary>
        public const string GameName = "WHAT EVEN MATTERS?";
        public const string GameLine = "A GAME FOR SNOWBOARDERS";

        /// <summary>
        /// Read requests these characters again at every size in sizes, so these glyphs are
        /// requested for the atlas before each readback.
        /// </summary>
        const string Charset = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 .,:;'\"-+/()!?&%#@_·’";

        readonly Font font;
        /// <summary>
        /// Every size passed to Prepare, held once however often it is prepared.
        /// </summary>
        readonly HashSet<int> sizes = new HashSet<int>();
        /// <summary>
        /// The atlas pixels as read back, indexed y * aw + x by Coverage; aw and ah are the
        /// texture's width and height at that readback.
        /// </summary>
        Color32[] atlas;
        int aw, ah;
        /// <summary>
        /// Set by Read from sampled pixels: whether glyph coverage is taken from the red channel
        /// instead of alpha.
        /// </summary>
        bool useRed;
        /// <summary>
        /// Starts true, so the first Text call reads the atlas.
        /// </summary>
        bool dirty = true;

        public string FontName { get; private set; }

        public FilmTitles()
        {
            // Helvetica first, then Arial
            font = Font.CreateDynamicFontFromOSFont(new[] { "Helvetica", "Helvetica Neue", "Arial" }, MarkSize);
            // FontName is "none" when no OS font could be created.
            FontName = font != null ? font.name : "none";
            // a texture can be re-issued as the atlas fills or regrows: adopt its pixels
            // then, and never readback a texture that isn't the one being drawn from
            Font.textureRebuilt += (f) => { if (f == font) dirty = true; };
        }

        /// call once per size (the title sizes at boot; a rider's name as it is typed):
        /// the atlas then already holds those glyph rects when the cards are drawn
        public void Prepare(int size, string text = "")
        {
            sizes.Add(size);
            // The uppercased text joins the charset, so a typed name's glyphs exist at this size
            // before it is drawn; dirty makes the next Text read the atlas again.
            font.RequestCharactersInTexture(Charset + Up(text), size, FontStyle.Bold);
            dirty = true;
        }

        /// <summary>
        /// Null becomes "", and ToUpperInvariant keeps the current culture from changing the
        /// letters.
        /// </summary>
        public static string Up(string s) => (s ?? "").ToUpperInvariant();  // Helvetica is uppercase

        // the glyphs are white on a transparent atlas (one texture for every size): read it back once
        void Read()
        {
            if (!dirty) return;
            // Requesting glyphs can rebuild the font texture, so it happens before mainTexture is
            // fetched.
            foreach (int s in sizes) font.RequestCharactersInTexture(Charset, s, FontStyle.Bold);
            var t = font.material.mainTexture as Texture2D;
            aw = t.width; ah = t.height;
            RenderTexture rt = RenderTexture.GetTemporary(aw, ah, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The texture is blitted to a temporary render texture and read from there, so the
            // font texture itself never needs to be CPU-readable.
            Graphics.Blit(t, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            var read = new Texture2D(aw, ah, TextureFormat.RGBA32, false, true);
            read.ReadPixels(new Rect(0, 0, aw, ah), 0, 0, false);
            read.Apply(false);
            // The previous active render texture is put back before the temporary one is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            atlas = read.GetPixels32();
            UnityEngine.Object.Destroy(read);
            // one colour (say red) can replace the alpha: the coverage is whichever channel the ink went in
            int viaA = 0, viaOther = 0;
            // Every 7th pixel is sampled, and values strictly between 0 and 255 are counted as
            // anti-aliased edges; the channel with more of them holds the ink, and a tie keeps
            // alpha.
            for (int i = 0; i < atlas.Length; i += 7)
            {
                if (atlas[i].a > 0 && atlas[i].a < 255) viaA++;
                if (atlas[i].r > 0 && atlas[i].r < 255) viaOther++;
            }
            useRed = viaOther > viaA;
            dirty = false;
        }

        byte Coverage(Vector2 uv)
        {
            // uv is truncated to a texel and clamped, so uv.x = 1.0 with aw = 512 gives column 511
            // instead of 512.
            int x = Mathf.Clamp((int)(uv.x * aw), 0, aw - 1);
            int y = Mathf.Clamp((int)(uv.y * ah), 0, ah - 1);
            Color32 c = atlas[y * aw + x];
            return useRed ? c.r : c.a;
        }

        /// advance width in pixels at this size, with the tracking between letters
        public int Measure(string text, int size, int tracking = 0)
        {
            text = Up(text);
            int w = 0;
            // Characters with no glyph info at this size add nothing.
            foreach (char ch in text)
                if (font.GetCharacterInfo(ch, out CharacterInfo ci, size, FontStyle.Bold)) w += ci.advance + tracking;
            // The tracking after the last letter is taken back off: "AB" with advances 40 and 38
            // and tracking 2 gives 42 + 40 - 2 = 80. An empty string gives 0.
            return Mathf.Max(0, w - tracking);
        }

        // the title's own lettering: one PNG in Resources
        static Color32[] title;
        static int tw, th;
        /// <summary>
        /// This is 0 when the lettering is missing.
        /// </summary>
        public static float TitleAspect { get { LoadTitle(); return th > 0 ? (float)tw / th : 0f; } }

        static void LoadTitle()
        {
            if (title != null) return;
            TextAsset asset = Resources.Load<TextAsset>("WhatEvenMattersTitle");
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            // LoadImage replaces the 2x2 placeholder with the decoded image's own size.
            if (asset != null && tex.LoadImage(asset.bytes, false))
            {
                tw = tex.width; th = tex.height;
                title = tex.GetPixels32();
            }
            else
            {
                // An empty, non-null array stops LoadTitle from trying again, and tw = 0 makes
                // Title draw nothing.
                title = new Color32[0];
                tw = th = 0;
                Debug.LogWarning("[FilmTitles] the title's lettering (Resources/WhatEvenMattersTitle) is missing");
            }
            UnityEngine.Object.Destroy(tex);
        }

        public static readonly Color32 Ink = new Color32(11, 11, 12, 255);
        public static readonly Color32 Paper = new Color32(255, 255, 255, 255);
        public static readonly Color32 Tape = new Color32(255, 229, 0, 255);
        public static readonly Color32 Orange = new Color32(255, 77, 0, 255);

        /// the title into an RGB frame's back, `width` px wide with its natural aspect; returns its height
        public static int Title(byte[] px, int W, int H, int x, int yTop, int width, Color32 c, float alpha = 1f)
        {
            LoadTitle();
            if (tw == 0 || width <= 0) return 0;
            // The height keeps the aspect, and scale is the number of source pixels per frame
            // pixel. With tw 1000, th 250 and width 200, height is 50 and scale 5, so frame column
            // 3 averages source columns 15 to 19.
            int height = Mathf.RoundToInt((float)width * th / tw);
            float scale = (float)tw / width;
            for (int j = 0; j < height; j++)
            {
                int y = yTop + j;
                if (y < 0 || y >= H) continue;
                int sy = (int)(j * scale);
                // At least one source row is taken, even when scaling up makes scale below 1, and
                // the span is capped at th.
                int sy2 = Mathf.Max(sy + 1, Mathf.Min(th, (int)((j + 1) * scale)));
                // The top-down y is turned into the bottom-up buffer row.
                int row = (H - 1 - y) * W * 3;
                for (int i = 0; i < width; i++)
                {
                    int xx = x + i;
                    if (xx < 0 || xx >= W) continue;
                    int sx = (int)(i * scale);
                    int sx2 = Mathf.Max(sx + 1, Mathf.Min(tw, (int)((i + 1) * scale)));
                    int sum = 0, n = 0;
                    for (int ty = sy; ty < sy2; ty++)
                    {
                        // The source is bottom-up too, so source row ty from the top is stored at
                        // th - 1 - ty.
                        int trow = (th - 1 - ty) * tw;
                        for (int tx = sx; tx < sx2; tx++) { sum += title[trow + tx].a; n++; }
                    }
                    // The mean alpha of the box is scaled by alpha to give a coverage of 0 to 255.
                    int cov = Mathf.RoundToInt(sum / (float)Mathf.Max(1, n) * alpha);
                    if (cov <= 0) continue;
                    int p = row + xx * 3;
                    // Integer blend: with cov 128, a black pixel and c.r 255, the result is (0 *
                    // 127 + 255 * 128) / 255 = 128.
                    px[p + 0] = (byte)((px[p + 0] * (255 - cov) + c.r * cov) / 255);
                    px[p + 1] = (byte)((px[p + 1] * (255 - cov) + c.g * cov) / 255);
                    px[p + 2] = (byte)((px[p + 2] * (255 - cov) + c.b * cov) / 255);
                }
            }
            return height;
        }
        public static void Fill(byte[] px, int W, int H, int x, int yTop, int w, int h, Color32 c, float alpha = 1f)
        {
            // The rectangle is clamped to the frame, so off-frame parts are dropped, and a
            // negative w or h gives nothing.
            int x0 = Mathf.Clamp(x, 0, W), x1 = Mathf.Clamp(x + w, 0, W);
            int y0 = Mathf.Clamp(yTop, 0, H), y1 = Mathf.Clamp(yTop + h, 0, H);
            int cov = Mathf.RoundToInt(alpha * 255);
            for (int yy = y0; yy < y1; yy++)
            {
                int row = (H - 1 - yy) * W * 3;
                for (int xx = x0; xx < x1; xx++)
                {
                    int p = row + xx * 3;
                    // A fully opaque fill writes the colour without blending.
                    if (cov >= 255) { px[p] = c.r; px[p + 1] = c.g; px[p + 2] = c.b; continue; }
                    px[p + 0] = (byte)((px[p + 0] * (255 - cov) + c.r * cov) / 255);
                    px[p + 1] = (byte)((px[p + 1] * (255 - cov) + c.g * cov) / 255);
                    px[p + 2] = (byte)((px[p + 2] * (255 - cov) + c.b * cov) / 255);
                }
            }
        }

        /// draw `text` into an RGB frame's back (RGB24, H rows, bottom-up inside Unity), left edge at x, baseline
        /// at y from the top; returns the width drawn
        public int Text(byte[] px, int W, int H, string text, int size, int x, int baseline, Color32 c, int tracking = 0)
        {
            Read();
            text = Up(text);
            int pen = x;
            foreach (char ch in text)
            {
                // A character with no glyph info is skipped and does not move the pen.
                if (!font.GetCharacterInfo(ch, out CharacterInfo ci, size, FontStyle.Bold)) continue;
                int gw = ci.glyphWidth, gh = ci.glyphHeight;
                int left = pen + ci.minX;
                // The glyph's top sits maxY above the baseline, in frame coordinates that grow
                // downward.
                int top = baseline - ci.maxY;  // y down, in the frame
                for (int j = 0; j < gh; j++)
                {
                    int y = top + j;
                    if (y < 0 || y >= H) continue;
                    // v runs from near 1 on the glyph's top row down toward 0, and it is sampled
                    // at pixel centres.
                    float v = 1f - (j + 0.5f) / gh;
                    int row = (H - 1 - y) * W * 3;  // converted at write time: Unity rows are bottom-up
                    for (int i = 0; i < gw; i++)
                    {
                        int xx = left + i;
                        if (xx < 0 || xx >= W) continue;
                        float u = (i + 0.5f) / gw;
                        // The UV is interpolated between the glyph's corner UVs, so the rect is
                        // sampled in whatever orientation the atlas stores it.
                        Vector2 uv = ci.uvBottomLeft + (ci.uvBottomRight - ci.uvBottomLeft) * u + (ci.uvTopLeft - ci.uvBottomLeft) * v;
                        int cov = Coverage(uv);
                        if (cov == 0) continue;
                        int p = row + xx * 3;
                        px[p + 0] = (byte)((px[p + 0] * (255 - cov) + c.r * cov) / 255);
                        px[p + 1] = (byte)((px[p + 1] * (255 - cov) + c.g * cov) / 255);
                        px[p + 2] = (byte)((px[p + 2] * (255 - cov) + c.b * cov) / 255);
                    }
                }
                pen += ci.advance + tracking;
            }
            // The width includes the tracking after the last glyph, so for non-empty text it is
            // tracking more than Measure.
            return pen - x;
        }

        /// a band of yellow tape across the card, its words run repeating along it and crawling leftward with the
        /// frame (scrolling), a strip of ink at each seam
        public void TapeBand(byte[] px, int W, int H, int yTop, int h, string words, int size, int offset = 0)
        {
            Fill(px, W, H, 0, yTop, W, h, Tape);
            // A 4-px ink strip lies along the top and another along the bottom edge of the band.
            Fill(px, W, H, 0, yTop, W, 4, Ink);
            Fill(px, W, H, 0, yTop + h - 4, W, 4, Ink);
            string run = Up(words) + "   ·   ";
            // Measured with tracking 2, the same value Text draws with, so each copy starts where
            // the last one ends.
            int per = Measure(run, size, 2);
            // When the run measures nothing, only the bare band is drawn.
            if (per <= 0) return;
            // For yTop 500, h 78 and size 52, the baseline is 500 + 39 + 19 = 558.
            int baseline = yTop + h / 2 + Mathf.RoundToInt(size * 0.36f);
            // The offset is wrapped into 0 to per-1 even when negative, then negated, so the first
            // copy starts at or left of x = 0. With per 300, offset 610 gives x = -10, and offset
            // -20 gives x = -280.
            int x = -((offset % per) + per) % per;
            for (; x < W; x += per) Text(px, W, H, run, size, x, baseline, Ink, 2);
        }

        // break a title onto lines that fit: a name can be any length a rider can type
        public List<string> Wrap(string text, int size, int maxW, int tracking = 0)
        {
            var lines = new List<string>();
            string cur = "";
            // Only single spaces split words, and the empty pieces from repeated spaces are
            // dropped.
            foreach (string word in Up(text).Split(' '))
            {
                if (word.Length == 0) continue;
                string next = cur.Length == 0 ? word : cur + " " + word;
                // A line breaks only when it already holds a word, so a single word wider than
                // maxW stays on a line of its own.
                if (cur.Length > 0 && Measure(next, size, tracking) > maxW) { lines.Add(cur); cur = word; }
                else cur = next;
            }
            // Empty or all-space text gives an empty list.
            if (cur.Length > 0) lines.Add(cur);
            return lines;
        }

        /// a trick's own card: the name inside a black frame, the points as
        /// the yellow tape band below it
        public void TrickCard(byte[] px, int W, int H, string trick, int points, int frameInCard)
        {
            int margin = 56;
            int blockPad = 30;
            // The width left inside both margins and both paddings, with tracking 1 as the lines
            // are drawn.
            var lines = Wrap(trick, NameSize, W - 2 * margin - 2 * blockPad, 1);
            int face = Mathf.RoundToInt(NameSize * 1.08f);
            // With 2 lines, face is 78 and the trim 9, so blockH is 60 + 156 - 9 = 207.
            int blockH = blockPad * 2 + face * lines.Count - Mathf.RoundToInt(NameSize * 0.12f);
            int bandY = Mathf.RoundToInt(H * 0.735f);
            // The name block ends 18 px above the band, which sits at 73.5% of the frame height.
            int nameTop = bandY - blockH - 18;
            int blockW = 0;
            foreach (string ln in lines) blockW = Mathf.Max(blockW, Measure(ln, NameSize, 1));
            blockW += 2 * blockPad;
            // In the card's first two frames, 0 and 1, the ink block is 10 px larger on every
            // side.
            int grow = frameInCard < 2 ? 10 : 0;
            Fill(px, W, H, margin - grow, nameTop - grow, blockW + 2 * grow, blockH + 2 * grow, Ink);
            Fill(px, W, H, margin + 10, nameTop + 10, blockW - 20, 2, Paper);
            for (int i = 0; i < lines.Count; i++)
                Text(px, W, H, lines[i], NameSize, margin + blockPad, nameTop + blockPad + face * i + Mathf.RoundToInt(NameSize * 0.74f), Paper, 1);
            // The points get invariant thousands separators, so 12345 gives "+12,345 PTS", and the
            // band crawls 6 px per frame.
            TapeBand(px, W, H, bandY, 78, "+" + points.ToString("#,0", CultureInfo.InvariantCulture) + " PTS", PointsSize, frameInCard * 6);
        }

        /// the rider reads their own name: name, ruling, and the place in small caps,
        /// the yellow band carrying the date
        public void TitleCard(byte[] px, int W, int H, string rider, string place, string date, int frameInCard)
        {
            int margin = 56;
            int blockPad = 34;
            var lines = Wrap(rider, TitleSize, W - 2 * margin - 2 * blockPad, 1);
            int face = Mathf.RoundToInt(TitleSize * 1.05f);
            int nameTop = Mathf.RoundToInt(H * 0.16f);
            // The block starts at the place line's width, so it covers the wider of that line and
            // the name lines.
            int lineW = Measure(place, SmallSize, 3);
            foreach (string ln in lines) lineW = Mathf.Max(lineW, Measure(ln, TitleSize, 1));
            int blockH = blockPad * 2 + face * lines.Count + SmallSize + 30;
            int grow = frameInCard < 2 ? 12 : 0;
            Fill(px, W, H, margin - grow, nameTop - grow, lineW + 2 * blockPad + 2 * grow, blockH + 2 * grow, Ink);
            for (int i = 0; i < lines.Count; i++)
                Text(px, W, H, lines[i], TitleSize, margin + blockPad, nameTop + blockPad + face * i + Mathf.RoundToInt(TitleSize * 0.74f), Paper, 1);
            // The ruling sits 6 px under the last name line, and the place's baseline is 14 px
            // below it.
            int subY = nameTop + blockPad + face * lines.Count + 6;
            Fill(px, W, H, margin + blockPad, subY, lineW, 2, Paper);
            Text(px, W, H, place, SmallSize, margin + blockPad, subY + 14 + Mathf.RoundToInt(SmallSize * 0.74f), Paper, 3);
            // The date band sits 26 px under the block and crawls 5 px per frame.
            TapeBand(px, W, H, nameTop + blockH + 26, 70, date, SmallSize, frameInCard * 5);
        }

        public void EndCard(byte[] px, int W, int H, string rider, int score, string time, string date, int frameInCard)
        {
            Fill(px, W, H, 0, 0, W, H, Ink);
            // NameSize doubles as the card's side margin.
            int m = NameSize;
            int yLabel = Mathf.RoundToInt(H * 0.20f);
            Text(px, W, H, rider, MarkSize, m, yLabel, Paper, 1);
            Fill(px, W, H, m, yLabel + 28, W - 2 * m, 2, Paper);
            Text(px, W, H, "SCORE", SmallSize, m, yLabel + 120, Paper, 4);
            string num = score.ToString("#,0", CultureInfo.InvariantCulture);
            int scoreSize = ScoreSize;
            while (Measure(num, scoreSize, 2) > W - 2 * m && scoreSize > 80) scoreSize -= 20;
            // The digits are prepared at the chosen size before being drawn; this marks the atlas
            // dirty, so the Text call after it reads the atlas again.
            Prepare(scoreSize, num);
            Text(px, W, H, num, scoreSize, m - 8, yLabel + 120 + Mathf.RoundToInt(scoreSize * 0.86f), Paper, 2);
            int rulingY = yLabel + 160 + scoreSize;
            Fill(px, W, H, m, rulingY, W - 2 * m, 2, Paper);
            Text(px, W, H, "TIME", SmallSize, m, rulingY + 70, Paper, 4);
            Text(px, W, H, time, NameSize, m, rulingY + 160, Paper, 1);
            Text(px, W, H, date, SmallSize, m, rulingY + 230, Paper, 3);
            TapeBand(px, W, H, Mathf.RoundToInt(H * 0.74f), 96, GameName, PointsSize, frameInCard * 4);
            // The lettering's height is 7.5% of H and its width follows from its aspect; it is 0
            // when the PNG is missing.
            int w = Mathf.RoundToInt(H * 0.075f * TitleAspect);
            // The top is placed so the lettering ends 8 px below the line at 88% of H.
            Title(px, W, H, m, Mathf.RoundToInt(H * 0.88f) - Mathf.RoundToInt(H * 0.075f) + 8, w, Paper);
            Text(px, W, H, "GOUGH ST.  SAN FRANCISCO", SmallSize, m, Mathf.RoundToInt(H * 0.88f) + 58, Paper, 3);
        }

        // type sizes
        public const int NameSize = 72;
        public const int PointsSize = 52;
        public const int TitleSize = 112;
        public const int SmallSize = 40;
        public const int ScoreSize = 220;
        /// <summary>
        /// MarkSize is also the font's creation size and the rider name's size on the end card.
        /// </summary>
        public const int MarkSize = 64;
    }
}
