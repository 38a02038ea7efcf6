using UnityEngine;

namespace NorvaLor
{
    /// <summary>A procedural 64x256 deck graphic, made of random strokes from a seed.</summary>
    public static class BoardGraphic
    {
        /// The texture's size at scale 1.
        public const int BaseWidth = 64;
        public const int BaseHeight = 256;

        /// <summary>Deterministic: the same seed draws the same deck.</summary>
        public static Texture2D Make(int seed) { return Make(seed, 1); }

        /// <summary>The deck at an integer scale: the same strokes, drawn larger.</summary>
        public static Texture2D Make(int seed, int scale)
        {
            return Make(seed, scale, null);
        }

        /// <summary>Strokes take their colours from the palette; null or an empty palette uses the
        /// default colours.</summary>
        public static Texture2D Make(int seed, int scale, Color32[] palette)
        {
            // A scale below 1 is treated as 1.
            if (scale < 1) scale = 1;
            int w = BaseWidth * scale;
            int h = BaseHeight * scale;
            // The texture has mipmaps, which Apply(true) rebuilds once the pixels are set.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "BoardGraphic";
            Color32[] px = new Color32[w * h];
            Color32 dark = new Color32(18, 18, 24, 255);
            for (int i = 0; i < px.Length; ++i) px[i] = dark;

            // default palette, applied as stroke colours
            System.Random rng = new System.Random(seed);
            Color32[] cols = palette != null && palette.Length > 0 ? palette : new Color32[]
            {
                new Color32(255, 46, 196, 255), // magenta
                new Color32(170, 255, 40, 255), // lime
                new Color32( 30, 230, 255, 255), // cyan
                new Color32(255, 230, 40, 255), // yellow
                new Color32(255, 120, 30, 255), // orange
                new Color32(140, 80, 255, 255), // violet
            };
            int strokes = 46;
            for (int s = 0; s < strokes; ++s)
            {
                Color32 c = cols[rng.Next(cols.Length)];
                // Positions are drawn in base units then multiplied, so each scale enlarges the
                // same strokes.
                float cx = rng.Next(BaseWidth) * scale;
                float cy = rng.Next(BaseHeight) * scale;
                float ang = (float)(rng.NextDouble() * Mathf.PI * 2.0);
                // 10 to 49 steps and a radius of 2 to 5 base pixels.
                int len = 10 + rng.Next(40);
                int thick = (2 + rng.Next(4)) * scale;
                int inner = thick - scale; // strokes get a dark rim so they read
                for (int i = 0; i < len; ++i)
                {
                    // Each step bends the path by at most ±0.35 radians.
                    ang += (float)(rng.NextDouble() - 0.5) * 0.7f;
                    cx += Mathf.Cos(ang) * 1.6f * scale;
                    cy += Mathf.Sin(ang) * 1.6f * scale;
                    for (int dy = -thick; dy <= thick; ++dy)
                        for (int dx = -thick; dx <= thick; ++dx)
                        {
                            if (dx * dx + dy * dy > thick * thick) continue;
                            int tx = Mathf.RoundToInt(cx) + dx, ty = Mathf.RoundToInt(cy) + dy;
                            // Pixels off the texture are dropped, not wrapped.
                            if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                            // Points beyond the inner radius get the dark rim. The rest take the
                            // stroke colour.
                            bool core = dx * dx + dy * dy > inner * inner;
                            px[ty * w + tx] = core ? new Color32(8, 8, 10, 255) : c;
                        }
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true);
            return tex;
        }
    }
}
