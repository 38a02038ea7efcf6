/*
 * Renders short strings from a small set of capital letters and digits as anti-aliased strokes
 * into a flat Color array. Each glyph is a list of polylines built from point lists and
 * tessellated arcs, stored once in a lazily built table that both public methods fill through
 * Init. Width estimates a string's pixel extent. Draw first measures the string, then lays glyphs
 * out left to right as line segments in pixel space, then blends each segment's coverage into the
 * buffer.
 */
using UnityEngine;
using System.Collections.Generic;

namespace NorvaLor.FilmCamera
{
    /// <summary>
    /// Tiny hand-specified stroke font for in-viewfinder REC / timecode. Glyph coords: x 0..w,
    /// y 0(bottom)..1(top). Each glyph is a list of polylines; Arc() pre-tessellates round parts.
    /// Rasterized as round-capped strokes in a given colour onto an RGBA buffer.
    /// </summary>
    public static class StrokeFont
    {
        /// <summary>
        /// Returns n+1 points running from angle a0 to a1 in degrees, so a1 below a0 traces
        /// clockwise; with the default n of 18, a 90 to -90 arc gives 19 points, 10 degrees apart.
        /// </summary>
        static List<Vector2> Arc(float cx, float cy, float rx, float ry, float a0, float a1, int n = 18)
        {
            var r = new List<Vector2>();
            for (int i = 0; i <= n; i++)
            {
                float a = Mathf.Lerp(a0, a1, i / (float)n) * Mathf.Deg2Rad;
                r.Add(new Vector2(cx + rx * Mathf.Cos(a), cy + ry * Mathf.Sin(a)));
            }
            return r;
        }
        /// <summary>
        /// Pairs the values into points; an odd trailing value is dropped, and a single pair gives
        /// a one-point polyline that Draw renders as a dot.
        /// </summary>
        static Vector2[] P(params float[] xy)
        {
            var r = new Vector2[xy.Length / 2];
            for (int i = 0; i < r.Length; i++) r[i] = new Vector2(xy[2*i], xy[2*i+1]);
            return r;
        }
        static Vector2[] J(params IEnumerable<Vector2>[] parts)
        {
            var l = new List<Vector2>(); foreach (var p in parts) l.AddRange(p); return l.ToArray();
        }

        /// <summary>
        /// Maps each character to its advance width, in glyph heights, and its polylines; it stays
        /// null until the first Init call.
        /// </summary>
        static Dictionary<char, (float w, List<Vector2[]> s)> g;
        static void Init()
        {
            // Once the table exists, later calls return here without rebuilding it.
            if (g != null) return;
            g = new Dictionary<char, (float, List<Vector2[]>)>();
            // Uses the indexer, so adding a character twice keeps the later definition.
            void Add(char c, float w, Vector2[][] s) => g[c] = (w, new List<Vector2[]>(s));

            Add('A', .64f, new[]{ P(0,0,.32f,1,.64f,0), P(.11f,.33f,.53f,.33f) });
            Add('B', .56f, new[]{ J(P(0,.52f,0,1,.30f,1), Arc(.30f,.76f,.24f,.24f,90,-90), P(0,.52f)), J(P(.30f,.52f), Arc(.31f,.26f,.26f,.26f,90,-90), P(0,0,0,.52f)) });
            Add('C', .60f, new[]{ Arc(.31f,.50f,.31f,.50f,42,318).ToArray() });
            Add('D', .60f, new[]{ J(P(0,0,0,1,.22f,1), Arc(.22f,.50f,.38f,.50f,90,-90), P(0,0)) });
            Add('E', .52f, new[]{ P(.52f,1,0,1,0,0,.52f,0), P(0,.52f,.42f,.52f) });
            Add('F', .50f, new[]{ P(.50f,1,0,1,0,0), P(0,.52f,.40f,.52f) });
            Add('G', .62f, new[]{ J(Arc(.31f,.50f,.31f,.50f, 42,360), P(.62f,.50f, .62f,.12f)), P(.62f,.45f, .36f,.45f) });
            Add('H', .58f, new[]{ P(0,0,0,1), P(.58f,0,.58f,1), P(0,.52f,.58f,.52f) });
            // A zero advance width leaves only the stroke itself, so the following glyph moves on
            // by just the spacing.
            Add('I', .00f, new[]{ P(0,0,0,1) });
            Add('L', .48f, new[]{ P(0,1,0,0,.48f,0) });
            Add('M', .72f, new[]{ P(0,0,0,1,.36f,.28f,.72f,1,.72f,0) });
            Add('N', .58f, new[]{ P(0,0,0,1,.58f,0,.58f,1) });
            Add('O', .64f, new[]{ Arc(.32f,.50f,.32f,.50f,0,360,36).ToArray() });
            Add('P', .54f, new[]{ J(P(0,0,0,1,.28f,1), Arc(.28f,.74f,.26f,.26f,90,-90), P(0,.48f)) });
            // The tail drops to y -0.04, so it lands slightly below the rect's lower stroke
            // margin.
            Add('Q', .64f, new[]{ Arc(.32f,.50f,.32f,.50f,0,360,36).ToArray(), P(.38f,.24f,.66f,-.04f) });
            Add('R', .56f, new[]{ J(P(0,0,0,1,.30f,1), Arc(.30f,.74f,.26f,.26f,90,-90), P(0,.48f)), P(.26f,.48f,.56f,0) });
            Add('S', .56f, new[]{ J(Arc(.28f,.75f,.27f,.25f,20,270), Arc(.28f,.25f,.28f,.25f,90,-160)) });
            Add('T', .56f, new[]{ P(0,1,.56f,1), P(.28f,1,.28f,0) });
            Add('U', .58f, new[]{ J(P(0,1), Arc(.29f,.30f,.29f,.30f,180,360), P(.58f,1)) });
            Add('V', .62f, new[]{ P(0,1,.31f,0,.62f,1) });
            Add('W', .86f, new[]{ P(0,1,.20f,0,.43f,.72f,.66f,0,.86f,1) });
            Add('Y', .60f, new[]{ P(0,1,.30f,.48f,.60f,1), P(.30f,.48f,.30f,0) });
            Add('K', .56f, new[]{ P(0,0,0,1), P(.56f,1,0,.38f), P(.18f,.55f,.56f,0) });
            Add('0', .56f, new[]{ Arc(.28f,.50f,.28f,.50f,0,360,36).ToArray() });
            Add('1', .30f, new[]{ P(0,.80f,.22f,1,.22f,0) });
            Add('5', .54f, new[]{ J(P(.50f,1,.05f,1,.02f,.56f), Arc(.27f,.32f,.27f,.32f,130,-150)) });
            Add('6', .56f, new[]{ J(Arc(.30f,.50f,.28f,.50f,70,180), Arc(.28f,.30f,.28f,.30f,180,540)) });
            Add('8', .56f, new[]{ Arc(.28f,.76f,.23f,.24f,270,630).ToArray(), Arc(.28f,.27f,.28f,.27f,90,450).ToArray() });
        }

        /// <summary>Pixel width of a string at `height` px.</summary>
        public static float Width(string s, float height, float weight)
        {
            Init();
            float w = 0;
            // Spacing is fixed at 0.22 glyph heights plus the weight, so this matches Draw only
            // when Draw's tracking is 0.22.
            float adv = 0.22f + weight;
            foreach (char c in s) w += ((g.TryGetValue(c, out var gl) ? gl.w : .5f) + adv) * height;
            // Removes the spacing after the last glyph and adds one stroke width. For "1" at
            // height 10 and weight 0.1: (0.30+0.32)*10 = 6.2, then 6.2 - 3.2 + 1 = 4.0.
            return w - adv * height + weight * height;
        }

        /// <summary>Rasterize `s` into buffer rect r (in output pixels), round-capped anti-aliased
        /// strokes in `ink` colour blended over existing content.</summary>
        public static void Draw(Color[] p, int W, int H, string s, Rect r, Color ink, float weight, float tracking)
        {
            Init();
            float h = r.height;                       // glyph height
            float th = weight * h * 0.5f;             // stroke half-width
            // measure
            float tot = 0;
            // Characters missing from the table count as half a height wide, the same amount the
            // layout loop below skips for them.
            foreach (char c in s) tot += ((g.TryGetValue(c, out var gl) ? gl.w : .5f) + tracking + weight) * h;
            tot -= (tracking + weight) * h;
            // Only shrinks the text, never enlarges it, and only horizontally; vertical size
            // always follows r.height.
            float scale = tot > r.width ? r.width / tot : 1f;   // scale to fit width
            float x = r.x + th;
            // round-cap segments in output pixel space
            var segs = new List<(Vector2 a, Vector2 b)>();
            foreach (char c in s)
            {
                if (!g.TryGetValue(c, out var gl)) { x += (.5f + tracking + weight) * h * scale; continue; }
                foreach (var poly in gl.s)
                    for (int i = 0; i + 1 < poly.Length || (poly.Length == 1 && i == 0); i++)
                    {
                        Vector2 a = poly[i]; Vector2 b = poly.Length == 1 ? poly[0] : poly[i + 1];
                        // Y maps into h - 2*th, so round caps at y 0 and 1 stay within the rect's
                        // height.
                        var A = new Vector2(x + a.x * h * scale, r.y + th + a.y * (h - 2 * th));
                        var B = new Vector2(x + b.x * h * scale, r.y + th + b.y * (h - 2 * th));
                        segs.Add((A, B));
                        // A one-point polyline yields one zero-length segment and then stops, so
                        // it is not read past its end.
                        if (poly.Length == 1) break;
                    }
                x += (gl.w + tracking + weight) * h * scale;
            }
            // rasterize (bounding-box limited)
            foreach (var (A, B) in segs)
            {
                // Pads the box by the half-width plus 2 pixels to cover the caps and the
                // anti-aliasing ramp, and clamps it to the buffer.
                int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(A.x, B.x) - th - 2));
                int maxX = Mathf.Min(W - 1, Mathf.CeilToInt(Mathf.Max(A.x, B.x) + th + 2));
                int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(A.y, B.y) - th - 2));
                int maxY = Mathf.Min(H - 1, Mathf.CeilToInt(Mathf.Max(A.y, B.y) + th + 2));
                // The floor keeps the division finite for zero-length dot segments.
                Vector2 d = B - A; float ll = Mathf.Max(1e-6f, d.sqrMagnitude);
                for (int py = minY; py <= maxY; py++)
                for (int px = minX; px <= maxX; px++)
                {
                    Vector2 pt = new Vector2(px + 0.5f, py + 0.5f);
                    float t = Mathf.Clamp01(Vector2.Dot(pt - A, d) / ll); float dist = Vector2.Distance(pt, A + d * t);
                    // Coverage ramps linearly across one pixel: with th = 2, a distance of 1.5
                    // gives 1, 2 gives 0.5 and 2.5 gives 0.
                    float a = Mathf.Clamp01(th - dist + 0.5f);
                    if (a <= 0) continue;
                    // The buffer is row-major and must hold W*H entries; segments are blended one
                    // after another, so where they overlap the colour moves further toward ink.
                    int i = py * W + px;
                    p[i] = Color.Lerp(p[i], ink, a);
                }
            }
        }
    }
}
