/*
 * Lays out rows of button and key icons for an online lobby panel and rasterises each icon's
 * outline into an anti-aliased coverage mask. Callers size a row with High and Width, then Lay
 * turns each ButtonIcon into PanelItems in a PanelList. Icon items carry shape, sign, direction
 * and line width, and labels are measured and placed through IPanelMeasure. Coverage then draws
 * one icon item per pixel from signed distances, and MaskKey gives the size-and-shape key that
 * identifies such a mask apart from colour. PanelFont implements the measuring over a Unity
 * dynamic font, and PanelState is a cloneable snapshot of everything the panel shows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Online
{
    public static class PanelIcons
    {
        // The multiple of a legend's cap height that a row's button height uses.
        public const float HighOfCap = 2f;
        // Between two adjacent buttons.
        public const float Between = 0.16f;

        /// <summary>
        /// The button height a row will use, from the cap height of its legends,
        /// never below 9 px.
        /// </summary>
        public static float High(float cap)
        {
            // Rounds to whole pixels before applying the floor: a cap of 7.3 gives 14.6, rounded
            // to 15; a cap of 4 gives 8, which the floor lifts to 9.
            return Mathf.Max(9f, Mathf.Round(cap * HighOfCap));
        }

        // Legend size for a control's text: nine tenths of the row's size, at least 6 px.
        private static int LegendPx(IconShape shape, int px)
        {
            // For px 12 the legend is 10.8, rounded to 11; for px 6 it would be 5, so the floor
            // raises it to 6. The shape argument does not change the result.
            return Mathf.Max(6, Mathf.RoundToInt(px * 0.9f));
        }

        // Width of a control's legend at its legend size, 0 when it has none.
        private static float LegendW(ButtonIcon ic, int px, IPanelMeasure m)
        {
            if (string.IsNullOrEmpty(ic.Legend)) return 0f;
            // Uses only the advance width (x) of the measurement; ascent and descent do not affect
            // icon width.
            return m.Measure(ic.Legend, LegendPx(ic.Shape, px)).x;
        }

        /// <summary>Width of one icon at button height h.</summary>
        public static float Width(ButtonIcon ic, float h, int px, IPanelMeasure m)
        {
            // Fixed-glyph shapes take a square h; text-bearing shapes grow to fit their legend
            // plus padding. For example, a Cap at h 20 with a 30 px legend gets max(20, 30 +
            // 12.4), which rounds to 42.
            switch (ic.Shape)
            {
                case IconShape.ArrowCap:
                case IconShape.Face:
                case IconShape.Stick:
                case IconShape.Dpad:
                    return h;
                case IconShape.Cap:
                    return Mathf.Round(Mathf.Max(h, LegendW(ic, px, m) + 0.62f * h));
                case IconShape.Shoulder:
                    return Mathf.Round(Mathf.Max(1.45f * h, LegendW(ic, px, m) + 0.7f * h));
                case IconShape.Trigger:
                    return Mathf.Round(Mathf.Max(1.12f * h, LegendW(ic, px, m) + 0.6f * h));
                case IconShape.Pill:
                    return Mathf.Round(Mathf.Max(1.5f * h, LegendW(ic, px, m) + 0.62f * h));
                case IconShape.Cluster:
                    // Dir 0 means four plain W, A, S, D caps in a line, matching Lay's loop. At h
                    // 20 that is 4*20 + 3*3 = 89. Any other Dir is the arrow cluster three keys
                    // wide: at h 20, the key is 9 and the gap is 1, so the width is 29.
                    return ic.Dir == 0
                        ? 4 * h + 3 * Mathf.Round(Between * h)
                        : 3 * ClusterKey(h) + 2 * ClusterGap(h);
                case IconShape.Slash:                  // a / between two, beside them
                    return m.Measure("/", px).x;
                default:
                    return h;
            }
        }

        // The movement cluster's own arithmetic, shared by the painter and the
        // width that lays it out, so the width the row reserves and the drawing
        // it gets cannot disagree.
        static float ClusterGap(float h) { return Mathf.Max(1f, Mathf.Round(h * 0.06f)); }
        /// <summary>
        /// The key is half of (h minus one gap), floored, so two stacked keys plus the gap fit
        /// inside h: at h 20, two keys of 9 and a gap of 1 make 19.
        /// </summary>
        static float ClusterKey(float h) { return Mathf.Floor((h - ClusterGap(h)) * 0.5f); }

        /// <summary>Width of a row of icons, with the gap between neighbours.</summary>
        public static float Width(ButtonIcon[] icons, float h, int px, IPanelMeasure m)
        {
            float w = 0f;
            float g = Mathf.Round(Between * h);
            // Adds the gap only before the second and later icons, so an empty row is 0 and one
            // icon has no gap. Widths of 20 and 42 at h 20 give 20 + 3 + 42 = 65.
            for (int i = 0; i < icons.Length; i++) w += Width(icons[i], h, px, m) + (i > 0 ? g : 0f);
            return w;
        }

        /// <summary>Lays out a row of icons into the list, on whole pixels,
        /// starting at x and centred on cy. Returns the x after the last icon.</summary>
        public static float Lay(PanelList list, ButtonIcon[] icons, float x, float cy, float h, int px, float hair, IPanelMeasure m, int slot, int on)
        {
            // Lay rounds h before sizing icons, so its spacing matches the row Width only when the
            // caller passes a whole-pixel h.
            h = Mathf.Round(h); float g = Mathf.Round(Between * h);
            x = Mathf.Round(x); float y = Mathf.Round(cy - h * 0.5f);
            for (int i = 0; i < icons.Length; i++)
            {
                if (i > 0) x += g;
                var ic = icons[i]; float w = Width(ic, h, px, m);
                // A Slash adds only a "/" label in Paper colour, with no icon item.
                if (ic.Shape == IconShape.Slash)
                    Legend(list, "/", px, new Rect(x, y, w, h), m, slot, on, PanelBuild.Paper);
                else if (ic.Shape == IconShape.Cluster && ic.Dir == 0)   // bare WASD
                {
                    float gx = x;
                    foreach (char m0 in "WASD")
                    {
                        // Each letter becomes its own Cap item of width h, so the bare cluster
                        // never reaches the painter as a Cluster shape.
                        Item(list, new ButtonIcon { Shape = IconShape.Cap, Legend = m0.ToString() },
                             new Rect(gx, y, h, h), px, hair, m, slot, on);
                        gx += h + g;
                    }
                }
                else if (ic.Shape == IconShape.Cluster)
                {
                    // The movement cluster: one key on top, three keys below it.
                    float key = ClusterKey(h), gap = ClusterGap(h);
                    // Centres the two key rows vertically: at h 20, key 9 and gap 1 span 19 px, so
                    // gy = y + floor(0.5) = y.
                    float gy = y + Mathf.Floor((h - (2 * key + gap)) * 0.5f);
                    // Arrow values 1, 8, 4 and 2 select up, left, down and right in DirVec. The
                    // top key sits in the middle column, one key plus one gap from x.
                    Item(list, Arrow(1), new Rect(x + (key + gap), gy, key, key), px, hair, m, slot, on);           // N
                    Item(list, Arrow(8), new Rect(x, gy + (key + gap), key, key), px, hair, m, slot, on);           // W
                    Item(list, Arrow(4), new Rect(x + (key + gap), gy + (key + gap), key, key), px, hair, m, slot, on); // S
                    Item(list, Arrow(2), new Rect(x + 2 * (key + gap), gy + (key + gap), key, key), px, hair, m, slot, on); // E
                }
                else
                    Item(list, ic, new Rect(x, y, w, h), px, hair, m, slot, on);
                // Advances by the width reported by Width, not by what was drawn, so the bare WASD
                // loop's own gx does not move x.
                x += w;
            }
            return x;
        }

        /// <summary>
        /// A single-direction arrow key used by the movement cluster.
        /// </summary>
        private static ButtonIcon Arrow(int d)
        {
            return new ButtonIcon { Shape = IconShape.ArrowCap, Dir = d };
        }

        /// <summary>
        /// Adds the icon item and, when the icon has a legend, a centred label item after it, so
        /// the label follows its icon in Items.
        /// </summary>
        private static void Item(
            PanelList list,
            ButtonIcon ic,
            Rect square,
            int px,
            float hair,
            IPanelMeasure m,
            int slot,
            int on)
        {
            // Thins the outline on small keys: at height 12 with hair 2, the line is max(1, 1.5) =
            // 1.5. From height 14 up, the line is the full hair.
            float line = square.height < 14f ? Mathf.Max(1f, hair * 0.75f) : hair;
            list.Items.Add(new PanelItem
            {
                Kind = PanelKind.Icon, R = square, Colour = PanelBuild.Paper, Line = line,
                Shape = ic.Shape, Sign = ic.Sign, Dir = ic.Dir, Pressed = ic.Pressed,
                Slot = slot, On = on, Text = ic.Legend ?? ""
            });
            if (string.IsNullOrEmpty(ic.Legend)) return;
            // Triggers and shoulders centre their legend lower than the middle
            // of the slot; every other shape centres it in the slot.
            Rect at = square;
            // A Trigger's legend box starts 12% lower and is 88% tall, moving its centre down by
            // 6% of the height.
            if (ic.Shape == IconShape.Trigger)
                at = new Rect(square.x, square.y + square.height * 0.12f,
                    square.width, square.height * 0.88f);
            // A Shoulder's box moves down 4% with its full height kept, matching the 0.04h offset
            // its outline gets in At.
            if (ic.Shape == IconShape.Shoulder)
                at = new Rect(square.x, square.y + square.height * 0.04f,
                    square.width, square.height);
            // A pressed Stick is drawn with a filled inner disc in At, so its legend switches to
            // Ink to stay readable on the fill.
            Legend(list, ic.Legend, LegendPx(ic.Shape, px), at, m, slot, on,
                ic.Shape == IconShape.Stick && ic.Pressed ? PanelBuild.Ink : PanelBuild.Paper);
        }

        private static void Legend(PanelList list, string text, int px, Rect box, IPanelMeasure m, int slot, int on, Color32 colour)
        {
            // Measure returns advance width in x, ascent in y and descent in z.
            Vector3 me = m.Measure(text, px);
            float cap = m.Cap(px);
            float x = Mathf.Round(box.center.x - me.x * 0.5f);
            // Puts the baseline half a cap height below the box centre, so capital letters sit
            // centred; this assumes y grows downward.
            float baseline = Mathf.Round(box.center.y + cap * 0.5f);
            // Ink is the glyphs' actual extent: it runs from baseline minus ascent down through
            // descent, and is as wide as the advance.
            list.Items.Add(new PanelItem
            {
                Kind = PanelKind.Label, R = box, Text = text, Px = px,
                X = x, Baseline = baseline, Colour = colour, Slot = slot, On = on,
                Ink = new Rect(x, baseline - me.y, me.x, me.y + me.z)
            });
        }

        // ---- raster masks ----------------------------------------------------

        /// <summary>The cache key: shape, sign, direction, state, physical size
        /// and line -- never colour.</summary>
        public static string MaskKey(PanelItem it)
        {
            // State packs Pressed as 1 and Check as 2, so both set gives 3. Width and height are
            // rounded to whole pixels, and Line keeps at most two decimals, so 1.333 and 1.334
            // share a key.
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}/{3}/{4}x{5}/{6:0.##}", it.Shape, it.Sign,
                it.Dir, (it.Pressed ? 1 : 0) + (it.Check ? 2 : 0),
                Mathf.RoundToInt(it.R.width), Mathf.RoundToInt(it.R.height), it.Line);
        }

        /// <summary>Coverage, 0..1, for one item, w x h, row by row starting
        /// with row 0, each pixel sampled at its centre.</summary>
        public static float[] Coverage(PanelItem it, int w, int h)
        {
            // Row-major: with w 3 and h 2 there are six values, and pixel (2, 1) lands at index 5,
            // sampled at (2.5, 1.5).
            float[] c = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    c[y * w + x] = At(it, new Vector2(x + 0.5f, y + 0.5f), w, h);
            return c;
        }

        static float Stroke(float d, float line)
        {
            return Mathf.Clamp01(line * 0.5f + 0.5f - Mathf.Abs(d));
        }

        /// <summary>
        /// Anti-aliased solid for a signed distance that is negative inside: d -0.5 or less gives
        /// 1, d 0 gives 0.5 and d 0.5 or more gives 0.
        /// </summary>
        static float Fill(float d)
        {
            return Mathf.Clamp01(0.5f - d);
        }

        /// <summary>
        /// Distance from p to segment a-b: projects p onto the segment, clamps to its ends, and
        /// guards a zero-length segment with the 1e-6 floor.
        /// </summary>
        static float Seg(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 e = p - a;
            Vector2 q = b - a;
            float h = Mathf.Clamp01(Vector2.Dot(e, q) / Mathf.Max(1e-6f, Vector2.Dot(q, q)));
            return (e - q * h).magnitude;
        }

        /// <summary>
        /// Signed distance to a box of half-extents b centred at the origin: negative inside, zero
        /// on the edge. The top and bottom halves may use different corner radii.
        /// </summary>
        static float RoundBox(Vector2 p, Vector2 b, float rTop, float rBottom)
        {
            // rTop applies where p.y < 0.
            float r = p.y < 0f ? rTop : rBottom;
            // Caps the radius at the smaller half-extent, so a radius as large as the half-height
            // makes a fully rounded end.
            r = Mathf.Min(r, Mathf.Min(b.x, b.y));
            Vector2 q = new Vector2(Mathf.Abs(p.x) - b.x + r, Mathf.Abs(p.y) - b.y + r);
            return Mathf.Min(Mathf.Max(q.x, q.y), 0f)
                + new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude - r;
        }

        /// <summary>
        /// Directions are bit values: 1 up (negative y), 2 right, 4 down, and 8 or any other value
        /// left. Dpad and Position treat Dir as a set of these bits; ArrowCap uses one.
        /// </summary>
        static Vector2 DirVec(int d)
        {
            switch (d)
            {
                case 4: return new Vector2(0, 1);
                case 2: return new Vector2(1, 0);
                case 1: return new Vector2(0, -1);
                default: return new Vector2(-1, 0);            // West
            }
        }

        // Coverage of one pixel centre, px, in the item's own w x h box.
        static float At(PanelItem it, Vector2 px, int w, int h)
        {
            // Forces at least one pixel of line, so a zero or tiny Line still draws.
            float line = Mathf.Max(1f, it.Line);

            // The row's check mark: two strokes.
            if (it.Check)
            {
                Vector2 a = new Vector2(0.14f * w, 0.54f * h);
                Vector2 b = new Vector2(0.4f * w, 0.8f * h);
                Vector2 c = new Vector2(0.88f * w, 0.2f * h);
                return Stroke(Mathf.Min(Seg(px, a, b), Seg(px, b, c)), Mathf.Max(1.5f, line * 1.6f));
            }

            var c0 = new Vector2(w * 0.5f, h * 0.5f);
            Vector2 r = px - c0;
            float r0 = Mathf.Min(w, h) * 0.5f - line * 0.5f - 0.6f;
            float v = 0f;
            // Shapes without a case here, including Cluster and Slash, give 0 coverage; Lay never
            // emits either as an icon item.
            switch (it.Shape)
            {
                case IconShape.Face:
                    {
                        v = Stroke(r.magnitude - r0, line);
                        switch (it.Sign)
                        {
                            case FaceSign.Cross:
                                {
                                    // The cross arms reach 0.36 of r0 each way along both
                                    // diagonals.
                                    float a = r0 * 0.36f;
                                    v = Mathf.Max(v, Stroke(Seg(r, new Vector2(-a, -a), new Vector2(a, a)), line));
                                    v = Mathf.Max(v, Stroke(Seg(r, new Vector2(-a, a), new Vector2(a, -a)), line));
                                    break;
                                }
                            case FaceSign.Circle:
                                v = Mathf.Max(v, Stroke(r.magnitude - r0 * 0.42f, line));
                                break;
                            case FaceSign.Square:
                                {
                                    float a = r0 * 0.36f;
                                    v = Mathf.Max(v, Stroke(RoundBox(r, new Vector2(a, a), 0f, 0f), line));
                                    break;
                                }
                            case FaceSign.Triangle:
                                {
                                    // An equilateral outline pointing up (0.866 is about √3/2),
                                    // nudged down by 0.07 r0 so it looks centred in the ring.
                                    float size = r0 * 0.5f;
                                    var cc = new Vector2(0f, r0 * 0.07f);
                                    var a = cc + new Vector2(0f, -size);
                                    var b = cc + new Vector2(size * 0.866f, size * 0.5f);
                                    var c = cc + new Vector2(-size * 0.866f, size * 0.5f);
                                    float outer = Mathf.Min(Seg(r, a, b), Mathf.Min(Seg(r, b, c), Seg(r, c, a)));
                                    v = Mathf.Max(v, Stroke(outer, line));
                                    break;
                                }
                            case FaceSign.Position:
                                {
                                    // The four-way position indicator: a filled
                                    // dot for each direction set in Dir, a ring
                                    // for each one that is not.
                                    float dr = r0 * 0.19f;
                                    // Each dot's centre is 0.52 r0 out along its direction, with
                                    // radius 0.19 r0. The filled dot grows by half a line so it
                                    // matches the ring's outer edge.
                                    float dist = r0 * 0.52f;
                                    foreach (int d in new[] { 1, 2, 4, 8 })
                                    {
                                        float sd = (r - DirVec(d) * dist).magnitude - dr;
                                        v = Mathf.Max(v, (it.Dir & d) != 0 ? Fill(sd - line * 0.5f) : Stroke(sd, line * 0.8f));
                                    }
                                    break;
                                }
                        }
                        break;
                    }
                case IconShape.Cap:
                case IconShape.ArrowCap:
                    {
                        // Half-extents are inset by half a line plus the 0.6 px margin, so the
                        // rounded outline stays inside the pixel box on every side.
                        var box = new Vector2(w * 0.5f - line * 0.5f - 0.6f, h * 0.5f - line * 0.5f - 0.6f);
                        float r1 = h * 0.2f;
                        v = Stroke(RoundBox(r, box, r1, r1), line);
                        if (it.Shape == IconShape.ArrowCap)
                        {
                            Vector2 along = DirVec(it.Dir);
                            var cross = new Vector2(-along.y, along.x);
                            // The arrow's shaft runs 0.24h either side of the centre, and two
                            // 0.15h spurs slant back from the tip to form the head.
                            float shaft = h * 0.24f;
                            float spur = h * 0.15f;
                            var tip = along * shaft;
                            var tail = -along * shaft;
                            v = Mathf.Max(v, Stroke(Seg(r, tail, tip), line));
                            v = Mathf.Max(v, Stroke(Seg(r, tip, tip - along * spur + cross * spur), line));
                            v = Mathf.Max(v, Stroke(Seg(r, tip, tip - along * spur - cross * spur), line));
                        }
                        break;
                    }
                case IconShape.Shoulder:
                    {
                        float depth = h * 0.4f;
                        var ha = new Vector2(w * 0.5f - line * 0.5f - 0.6f, depth);
                        // The top radius is nearly the full depth, rounding the upper edge, while
                        // the bottom uses 0.1h. The body is shifted down 0.04h, as in Item's
                        // legend box.
                        v = Stroke(RoundBox(r - new Vector2(0f, h * 0.04f), ha, depth * 0.95f, h * 0.1f), line);
                        break;
                    }
                case IconShape.Trigger:
                    {
                        var ha = new Vector2(w * 0.5f - line * 0.5f - 0.6f, h * 0.5f - line * 0.5f - 0.6f);
                        // Same split as Shoulder: a near-maximal top radius and a small 0.1h
                        // bottom radius, using the full height.
                        v = Stroke(RoundBox(r, ha, Mathf.Min(ha.x, ha.y) * 0.95f, h * 0.1f), line);
                        break;
                    }
                case IconShape.Pill:
                    {
                        var ha = new Vector2(w * 0.5f - line * 0.5f - 0.6f, h * 0.4f);
                        // A radius equal to the 0.4h half-height makes both ends semicircles.
                        v = Stroke(RoundBox(r, ha, h * 0.4f, h * 0.4f), line);
                        break;
                    }
                case IconShape.Stick:
                    {
                        float d = r0;
                        v = Stroke(r.magnitude - d, line);
                        float pr = d * 0.8f;
                        // The inner ring sits at 0.8 of the outer radius; when pressed it becomes
                        // a filled disc instead.
                        v = Mathf.Max(v, it.Pressed ? Fill(r.magnitude - pr - line * 0.5f) : Stroke(r.magnitude - pr, line));
                        break;
                    }
                case IconShape.Dpad:
                    {
                        float a = h * 0.19f;
                        float s = h * 0.5f - line * 0.5f - 0.6f;
                        float rounding = h * 0.05f;
                        // The minimum of two bar distances gives the outline of their union, a
                        // plus sign, without the inner crossing lines.
                        v = Stroke(Mathf.Min(RoundBox(r, new Vector2(a, s), rounding, rounding),
                                             RoundBox(r, new Vector2(s, a), rounding, rounding)), line);
                        foreach (int d in new[] { 1, 2, 4, 8 })
                        {
                            if ((it.Dir & d) != 0)
                            {
                                var al = DirVec(d);
                                var al0 = new Vector2(-al.y, al.x);
                                // Each set direction gets a filled triangle pointing outward: its
                                // tip is 0.05h inside the bar end and its base is 0.3h in,
                                // slightly narrower than the bar.
                                var ta = al * (s - h * 0.05f);
                                var tb = al * (s - h * 0.3f) + al0 * a * 0.85f;
                                var tc = al * (s - h * 0.3f) - al0 * a * 0.85f;
                                v = Mathf.Max(v, Fill(Tri(r, ta, tb, tc)));
                            }
                        }
                        break;
                    }
            }
            return v;
        }

        static float Tri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d = Mathf.Min(Seg(p, a, b), Mathf.Min(Seg(p, b, c), Seg(p, c, a)));
            float c1 = Cross(b - a, p - a), c2 = Cross(c - b, p - b), c3 = Cross(a - c, p - c);
            bool pos = c1 >= 0 && c2 >= 0 && c3 >= 0;
            bool neg = c1 <= 0 && c2 <= 0 && c3 <= 0;
            // Signed triangle distance, negative inside. A point is inside when all three edge
            // cross products share a sign, which works for either winding.
            return (pos || neg) ? -d : d;
        }

        static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
    }
    public sealed class PanelList
    {
        public int HeadsDrawn;
        public string State = "";
        /// <summary>
        /// Lay appends in drawing order: an icon item before its own legend label.
        /// </summary>
        public readonly List<PanelItem> Items = new List<PanelItem>();
        public float Shrunk = 1f;
        public string SignHidden = "";
    }
    public sealed class PanelFont : IPanelMeasure
    {
        public const string ResourceName = "OnlinePanelFont";
        static PanelFont shared;
        public readonly Font Font;

        PanelFont(Font f)
        {
            Font = f;
        }

        /// <summary>The panel font, loaded once from Resources. Null if this
        /// build carries no OnlinePanelFont.</summary>
        public static PanelFont Get()
        {
            // Reuses the cached font only while its Font is still alive, so a destroyed font
            // triggers a reload.
            if (shared != null && shared.Font != null) return shared;
            Font f = Resources.Load<Font>(ResourceName);
            // When the resource is missing the cache stays null, so each later call tries
            // Resources.Load again.
            shared = f != null ? new PanelFont(f) : null;
            return shared;
        }

        /// <summary>Asks the dynamic font to put a string's characters into its
        /// texture at this size.</summary>
        public void Request(string text, int px)
        {
            Font.RequestCharactersInTexture(text ?? "", px, FontStyle.Normal);
        }

        /// <summary>Sizes a string: x is its advance width, y its ascent and z
        /// its descent, all from GetCharacterInfo.</summary>
        public Vector3 Measure(string text, int px)
        {
            if (string.IsNullOrEmpty(text)) return Vector3.zero;
            Request(text, px);
            float w = 0f; float asc = 0f; float desc = 0f;
            foreach (char ch in text)
            {
                CharacterInfo info;
                // A glyph missing from the texture is requested alone and looked up once more. If
                // that lookup also fails, info keeps its default values and adds no advance.
                if (!Font.GetCharacterInfo(ch, out info, px, FontStyle.Normal))
                {
                    Request(ch.ToString(), px);
                    Font.GetCharacterInfo(ch, out info, px, FontStyle.Normal);
                }
                w += info.advance;
                // Spaces add advance but are left out of the vertical extents, so a space-only
                // string has zero ascent and descent.
                if (ch != ' ') { asc = Mathf.Max(asc, info.maxY); desc = Mathf.Max(desc, -info.minY); }
            }
            return new Vector3(w, asc, desc);
        }

        /// <summary>Cap height at this size, from the glyph 'H'; 0.72 of the
        /// size when the font has none.</summary>
        public float Cap(int px)
        {
            Request("H", px);
            CharacterInfo info;
            // With the 0.72 fallback, a 20 px size gives a cap of 14.4.
            return Font.GetCharacterInfo('H', out info, px, FontStyle.Normal) ? info.maxY : px * 0.72f;
        }
    }

    /// <summary>
    /// Everything the lobby panel depicts, gathered once.
    /// </summary>
    public sealed class PanelState
    {
        public enum Screen
        {
            None,
            MenuChip,
            MenuChoose,
            MenuJoin,
            Joining,
            Station,
            Countdown,
            Round,
            Table,
            Words,
            Quick,
            /// <summary>
            /// Closed is an alias of None, so both names compare equal.
            /// </summary>
            Closed = None,
        }

        public Screen Show;

        public ControlFamily Family;

        public bool IsHost;
        public bool MyReady;
        public bool OtherReady;
        public bool OtherPresent;
        public bool Poor;
        public bool ViaRelay;
        public bool CanStart;
        public bool Copied;
        public bool Party;
        public bool Invited;
        public bool PartyWaiting;

        public bool ReadyCall;
        public int NotReady;
        public float Hold;
        public bool Sign;
        public Vector2 SignAt;

        public PanelState Clone()
        {
            // MemberwiseClone copies fields shallowly, so a clone shares its arrays with the
            // original; changing an array element in place shows in both.
            return (PanelState)MemberwiseClone();
        }

        public string Name = "";
        public struct Prompt { public string Key; public string Label; public Prompt(string k, string l) { Key = k; Label = l; } }
        public Prompt[] Prompts = new Prompt[0];
        public string KeyboardOnly = "";

        // The JOIN form (Screen.MenuJoin) paints from this. -1 names no control.
        public int Focus = -1;
        public string Field = "";
        public string Words = "";
        public bool Caret = true;
        public string MyName = "";
        public string OtherName = "";

        public string JoinCode = "";
        public string RelayStep = "";
        public string Address = "";
        public string Message = "";

        public string[] HostAddresses = new string[0];

        public struct RiderRow { public string Name; public bool Ready; public bool Host; }
        public RiderRow[] Riders = new RiderRow[0];

        public string ModeWords = "";
        public NorvaLor.Online.Party.PartyRow[] PartyRows = new NorvaLor.Online.Party.PartyRow[0];
        public string InviteLink = "";

        public string FindWords = "";

        public string ReadyKey = "";
        public int LobbyLeftS = -1;  // -1 = none
        public struct Head { public Vector2 At; public bool InFront; public string Name; public bool Ready; }
        public Head[] Heads = new Head[0];
        public string Quick = "QUICK MATCH: FREE FOR ALL";
        public int Dots = 3;

        public string Title = "";
        public string[] Lines = new string[0];

        public bool SignInFront = true;
        public string SignName = "";
        public string MarkerWords = "";
        public string MarkerArrow = "";
        public bool InStation;
        public bool Marker;
        public bool MarkerRight;
        public float MarkerTurn;
    }
}
