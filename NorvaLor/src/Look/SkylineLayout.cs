/*
 * Draws the far skyline as five bands, each a 2048×512 texture of interleaved coverage and
 * window-light bytes, built from a fixed table of layers. For each layer, Span sets the world
 * heights the rows cover and HalfWidth sets the horizontal extent. Draw fills the ground from
 * Hillside, lays buildings with windows from left to right, adds any spires and packs the result.
 * All randomness is seeded from Seed and the layer index, so the same inputs always give the same
 * picture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Look
{
    // The skyline card: the ranges and the band, drawn.
    public static class SkylineLayout
    {
        public readonly struct Layer
        {
            public readonly float Distance, Rise, Swell, HeightMin, HeightMax, WidthMin, WidthMax, TowerShare;
            public readonly int Spires;

            public Layer(float distance, float rise, float swell, float hMin, float hMax, float wMin, float wMax, float towers, int spires)
            {
                Distance = distance; Rise = rise; Swell = swell;
                HeightMin = hMin; HeightMax = hMax; WidthMin = wMin; WidthMax = wMax;
                TowerShare = towers; Spires = spires;
            }
        }

        /// <summary>
        /// Ordered near to far by Distance, and only the last two layers have a spire.
        /// </summary>
        public static readonly Layer[] Layers =
        {
            new Layer(260, -30,  9,  6,  20,  8, 26, 0.03f, 0),
            new Layer(520,  15, 14,  8,  28, 10, 32, 0.05f, 0),
            new Layer(900,  70, 16, 10,  42, 16, 44, 0.06f, 0),
            new Layer(1450, 140, 22, 12, 60, 20, 52, 0.08f, 1),
            new Layer(2250, 260, 26, 10,  36, 24, 60, 0.04f, 1),
        };

        public const int TexWidth = 2048, TexHeight = 512, Seed = 4127;
        public const float LensDeg = 65f, FramePixels = 1080f, MinPixels = 2.2f,
                           StreetLength = 290f;
        /// <summary>
        /// World size of one frame pixel per unit of distance for a 65° lens over 1080 pixels:
        /// 2·tan(32.5°)/1080 ≈ 0.00118.
        /// </summary>
        public static float PixelAngle { get { return 2f * Mathf.Tan(LensDeg * Mathf.Deg2Rad / 2f) / FramePixels; } }

        public static float HalfWidth(int i)
        {
            // Horizontal half extent in world units, which grows with distance: layer 0 gives
            // 1.3·300+30 = 420.
            return 1.3f * (Layers[i].Distance + 40f) + 30f;
        }

        public static Vector2 Span(int i, float height)
        {
            var layer = Layers[i];
            var level = layer.Rise * height;
            // The bottom reaches below the lowest hill and the top clears the tallest possible
            // tower plus a spire. For layer 0 at height 1 the level is −30, the bottom is
            // −30−9−60−31.2 = −130.2 and the top is −30+9+46 = 25.
            var bottom = level - layer.Swell - 60f - 0.12f * layer.Distance;
            var top = level + layer.Swell + layer.HeightMax * 2.3f + (layer.Spires > 0 ? 95f : 0f);
            return new Vector2(bottom, top);
        }

        // The ground line under a range: three sine waves with seeded phases.
        public static float Hillside(int i, float x, float height)
        {
            var layer = Layers[i];
            // The generator is rebuilt from the same seed on every call, so the phases are fixed
            // per layer. The amplitudes sum to 1, which keeps the line within Rise·height ± Swell.
            var rng = new System.Random(Seed + 97 * i);
            var p0 = (float)rng.NextDouble() * 6.283f;
            var p1 = (float)rng.NextDouble() * 6.283f;
            var p2 = (float)rng.NextDouble() * 6.283f;
            var w = HalfWidth(i);
            var wave = 0.5f * Mathf.Sin(x / (0.231f * w) + p0)
                     + 0.3f * Mathf.Sin(x / (0.0973f * w) + p1)
                     + 0.2f * Mathf.Sin(x / (0.0417f * w) + p2);
            return layer.Rise * height + layer.Swell * wave;
        }

        public static float MinFeature(int i)
        {
            // Smallest world size that still covers 2.2 frame pixels at the layer's distance past
            // the street, and never below 1.5. Layer 0 gives 2.2·0.00118·550 ≈ 1.43, so 1.5 is
            // used, and layer 4 gives about 6.6.
            return Mathf.Max(1.5f, MinPixels * PixelAngle * (Layers[i].Distance + StreetLength));
        }

        public sealed class Picture
        {
            /// <summary>
            /// Two bytes per texel, with row 0 at the bottom of the span: coverage first, then
            /// window light.
            /// </summary>
            public byte[] Data;
            public int LitWindows, Windows, Buildings;
            public float NarrowestBuilding = float.MaxValue, NarrowestGap = float.MaxValue;
        }

        public static Picture Draw(int i, float litShare, float height)
        {
            var layer = Layers[i];
            var half = HalfWidth(i);
            var span = Span(i, height);
            // World units per texel. Layer 0 at height 1 gives 840/2048 ≈ 0.41 across and
            // 155.2/512 ≈ 0.30 up.
            var du = 2f * half / TexWidth;
            var dv = (span.y - span.x) / TexHeight;

            var heightMap = new float[TexWidth * TexHeight];
            var lights = new float[TexWidth * TexHeight];
            var pic = new Picture();
            // This stream is separate from Hillside's, and every draw below is taken in a fixed
            // order, so adding or moving a draw changes every building after it.
            var rng = new System.Random(Seed + 31 * i + 7);
            var stepMin = MinFeature(i);

            // The ground under the buildings.
            for (int c = 0; c < TexWidth; c++)
            {
                var gx = -half + (c + 0.5f) * du;
                FillColumn(heightMap, c, (Hillside(i, gx, height) - span.x) / dv);
            }

            float x = -half;
            var spires = new List<float>();
            for (int s = 0; s < layer.Spires; s++)
                spires.Add((i == Layers.Length - 1 ? -0.055f : 0.07f) * (layer.Distance + StreetLength));

            while (x < half)
            {
                var w = Mathf.Max(stepMin * 3f, Mathf.Lerp(layer.WidthMin, layer.WidthMax, (float)rng.NextDouble()));
                var roll = (float)rng.NextDouble();
                var h = Mathf.Lerp(layer.HeightMin, layer.HeightMax, Mathf.Pow(roll, 1.8f));
                var tower = rng.NextDouble() < layer.TowerShare;
                if (tower)
                {
                    h *= 1.6f + 0.6f * (float)rng.NextDouble();
                    w = Mathf.Max(stepMin * 3f, w * 0.7f);
                }
                if (!tower && rng.NextDouble() < 0.18)
                    h = Mathf.Max(stepMin * 1.5f, h * 0.35f);

                var x0 = x;
                var x1 = x + w;
                x = x1;
                var mid = 0.5f * (x0 + x1);
                foreach (var spire in spires)
                    if (Mathf.Abs(mid - spire) < w) h = Mathf.Max(h, layer.HeightMax * 0.9f);

                // The base sits 3 units into the hill, and the box is filled from row 0, so no gap
                // shows under it.
                var ground = Hillside(i, mid, height) - 3f;
                var roof = ground + h;
                FillBox(heightMap, (x0 + half) / du, (x1 + half) / du, 0f, (roof - span.x) / dv, 1f);
                pic.Buildings++;
                pic.NarrowestBuilding = Mathf.Min(pic.NarrowestBuilding, w);

                // A set-back top on some of the taller buildings.
                if (h > 0.55f * layer.HeightMax && rng.NextDouble() < 0.4 && w > stepMin * 5f)
                {
                    var inset = Mathf.Max(stepMin, w * (0.15f + 0.15f * (float)rng.NextDouble()));
                    var top = roof + h * (0.15f + 0.2f * (float)rng.NextDouble());
                    FillBox(heightMap, (x0 + inset + half) / du, (x1 - inset + half) / du, (roof - span.x) / dv - 1f, (top - span.x) / dv, 1f);
                }

                // The windows.
                var winW = stepMin;
                var winH = stepMin * 1.3f;
                var pitchX = winW * (2f + 1.4f * (float)rng.NextDouble());
                var pitchY = winH * (1.8f + 1f * (float)rng.NextDouble());
                // One building in five has no lit windows. Otherwise a window is lit when its draw
                // is below litShare·litness, capped at 0.7.
                var litness = rng.NextDouble() < 0.2 ? 0f : 0.3f + 1.4f * (float)rng.NextDouble();
                var margin = Mathf.Max(stepMin, 0.08f * w);
                for (var wy = ground - 0.4f * h + pitchY * (float)rng.NextDouble(); wy + winH < roof - margin; wy += pitchY)
                {
                    for (var wx = x0 + margin + (float)rng.NextDouble() * (pitchX - winW) * 0.5f; wx + winW < x1 - margin; wx += pitchX)
                    {
                        // These values are drawn before the below-span skip, so a skipped window
                        // uses up the same draws as a shown one.
                        var lit = (float)rng.NextDouble();
                        var glow = 0.45f + 0.55f * (float)rng.NextDouble();
                        if (wy < span.x) continue;
                        pic.Windows++;
                        var jx = (float)(rng.NextDouble() - 0.5) * 0.3f * (pitchX - winW);
                        var jy = (float)(rng.NextDouble() - 0.5) * 0.2f * (pitchY - winH);
                        if (lit >= Mathf.Min(0.7f, litShare * litness)) continue;
                        pic.LitWindows++;
                        FillBox(lights, (wx + jx + half) / du, (wx + jx + winW + half) / du,
                                (wy + jy - span.x) / dv, (wy + jy + winH - span.x) / dv, glow);
                    }
                }
            }

            // The spires: a tapering mast over the tower, with one light on it.
            foreach (var spire in spires)
            {
                var foot = Hillside(i, spire, height) - 3f + layer.HeightMax * 0.9f;
                var tall = 85f;
                // The mast runs 85 units up from its foot and narrows from 4 to 1.2 minimum
                // features; Sqrt puts most of the taper near the bottom.
                for (int row = 0; row < TexHeight; row++)
                {
                    var wy = span.x + (row + 0.5f) * dv;
                    if (wy < foot || wy > foot + tall) continue;
                    var t = (wy - foot) / tall;
                    var halfW = 0.5f * Mathf.Lerp(stepMin * 4f, stepMin * 1.2f, Mathf.Sqrt(t));
                    FillRow(heightMap, row, (spire - halfW + half) / du, (spire + halfW + half) / du);
                }
                FillBox(lights, (spire - 0.5f * stepMin + half) / du, (spire + 0.5f * stepMin + half) / du,
                        (foot + tall * 0.55f - span.x) / dv, (foot + tall * 0.55f + stepMin * 1.3f - span.x) / dv, 0.8f);
            }

            pic.NarrowestGap = pic.NarrowestBuilding;
            pic.Data = new byte[2 * heightMap.Length];
            for (int a = 0; a < heightMap.Length; a++)
            {
                float h = Mathf.Clamp01(heightMap[a]);
                pic.Data[2 * a] = (byte)Mathf.RoundToInt(h * 255f);
                // Light is capped at coverage, so window light only shows where there is mass.
                pic.Data[2 * a + 1] = (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.Min(lights[a], h)) * 255f);
            }

            return pic;
        }

        static void FillColumn(float[] h, int c, float top)
        {
            for (int r = 0; r < TexHeight; r++)
            {
                // Partial coverage at the top row gives a soft edge: a top of 3.4 fills rows 0–2
                // with 1 and row 3 with 0.4, then stops at row 4.
                var over = Mathf.Clamp01(top - r);
                if (over <= 0f) break;
                int texel = r * TexWidth + c;
                h[texel] = Mathf.Max(h[texel], over);
            }
        }

        static void FillRow(float[] h, int r, float x0, float x1)
        {
            int first = Mathf.Max(0, Mathf.FloorToInt(x0)), last = Mathf.Min(TexWidth - 1, Mathf.FloorToInt(x1));
            for (int c = first; c <= last; c++)
            {
                var cover = Mathf.Clamp01(Mathf.Min(c + 1, x1) - Mathf.Max(c, x0));
                int texel = r * TexWidth + c;
                h[texel] = Mathf.Max(h[texel], cover);
            }
        }

        static void FillBox(float[] h, float u0, float u1, float v0, float v1, float val)
        {
            int i0 = Mathf.Max(0, Mathf.FloorToInt(u0)), i1 = Mathf.Min(TexWidth - 1, Mathf.FloorToInt(u1));
            int j0 = Mathf.Max(0, Mathf.FloorToInt(v0)), j1 = Mathf.Min(TexHeight - 1, Mathf.FloorToInt(v1));
            for (int j = j0; j <= j1; j++)
            {
                var cv = Mathf.Clamp01(Mathf.Min(j + 1, v1) - Mathf.Max(j, v0));
                if (cv <= 0f) continue;
                for (int i = i0; i <= i1; i++)
                {
                    var cu = Mathf.Clamp01(Mathf.Min(i + 1, u1) - Mathf.Max(i, u0));
                    int texel = j * TexWidth + i;
                    // Writes take the maximum, so overlapping shapes never lower a texel. A partly
                    // covered texel gets the product of its row and column fractions.
                    h[texel] = Mathf.Max(h[texel], cu * cv * val);
                }
            }
        }

        public static Color MassColour(int i, StreetLookTuning t)
        {
            // Blends the sky colour 1.5° above the horizon with a day tint, by
            // LayerShare·skylineStrength held to 0.95. Layer 0 at strength 1 moves 46% toward the
            // tint.
            var zenith = new Vector3(0f, Mathf.Sin(Mathf.Deg2Rad * 1.5f), Mathf.Cos(Mathf.Deg2Rad * 1.5f));
            var sky = StreetLookMath.Sky(zenith, t);
            var day = StreetLookMath.Rgb(t.skyZenithR, t.skyZenithG, t.skyZenithB) * 0.55f
                    + StreetLookMath.Rgb(t.skyHorizonR, t.skyHorizonG, t.skyHorizonB) * 0.2f;
            day *= Mathf.Max(0f, t.skyBrightness);
            var amount = Mathf.Clamp(LayerShare(i) * Mathf.Max(0f, t.skylineStrength), 0f, 0.95f);
            var c = Color.Lerp(sky, day, amount);
            c.a = 1f;
            return c;
        }
        public static Color WindowColour(int i, StreetLookTuning t)
        {
            // Warm 2700 K window light, dimmed by 12% per layer, so layer 4 gets 0.52 of
            // skylineWindowGlow.
            var c = StreetLookMath.Kelvin(2700f) * (Mathf.Max(0f, t.skylineWindowGlow) * (1f - 0.12f * i));
            c.a = 1f;
            return c;
        }

        // The mist ramp's two ends, as fractions of the range's span.
        public static Vector2 Mist(int i, float height)
        {
            var s = Span(i, height);
            var rise = Layers[i].Rise * height;
            // For layer 0 at height 1 the span is −130.2..25, so the ramp runs from −75 to −15,
            // about 0.36 to 0.74 of the span.
            return new Vector2((rise - 45f - s.x) / (s.y - s.x), (rise + 15f - s.x) / (s.y - s.x));
        }

        public static float LayerShare(int i)
        {
            return 0.46f - 0.065f * i;
        }
    }
}
