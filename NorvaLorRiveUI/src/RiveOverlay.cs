using Unity.Collections;
using UnityEngine;

namespace NorvaLor.RiveUI
{
    /// <summary>
    /// Lays a Rive panel over the game's own picture on the CPU: the panel
    /// is drawn source-over onto the still, blended in linear light through
    /// sRGB lookup tables.
    /// </summary>
    public static class RiveOverlay
    {
        /// <summary>
        /// Linear light is encoded in 4096 steps rather than 256, because the sRGB curve is steep
        /// near black.
        /// </summary>
        const int EncodeSteps = 4096;
        static readonly float[] ToLinear = BuildToLinear();
        static readonly byte[] ToSrgb = BuildToSrgb();

        static float[] BuildToLinear()
        {
            var table = new float[256];
            for (int v = 0; v < 256; ++v)
                table[v] = SrgbToLinear(v / 255f);
            return table;
        }

        static byte[] BuildToSrgb()
        {
            // The table has EncodeSteps + 1 entries, so linear 1.0 lands on the last one.
            var table = new byte[EncodeSteps + 1];
            for (int i = 0; i <= EncodeSteps; ++i)
            {
                var l = i / (float)EncodeSteps;
                table[i] = (byte)Mathf.Clamp(
                    Mathf.RoundToInt(LinearToSrgb(l) * 255f), 0, 255);
            }
            return table;
        }

        public static float SrgbToLinear(float c) =>
            c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

        public static float LinearToSrgb(float c) =>
            c <= 0.0031308f ? c * 12.92f : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f;

        static byte Encode(float linear)
        {
            // The + 0.5 rounds to the nearest step, and the clamp catches sums outside 0..1.
            int index = (int)(linear * EncodeSteps + 0.5f);
            return ToSrgb[Mathf.Clamp(index, 0, EncodeSteps)];
        }

        /// <summary>
        /// Source-over of an alpha-premultiplied panel pixel onto a ground
        /// pixel, in linear light: out = panel + ground × (1 − panel α).
        /// A clear panel pixel leaves the ground, an opaque one replaces
        /// it; channels above the alpha are clamped to full.
        /// </summary>
        public static void Blend(ref byte r, ref byte g, ref byte b,
                                 byte sr, byte sg, byte sb, byte sa)
        {
            // Clear and opaque pixels skip the tables, so they come out exact.
            if (sa == 0)
                return;
            if (sa == 255)
            {
                r = sr;
                g = sg;
                b = sb;
                return;
            }
            var alpha = sa / 255f;
            var darken = 1f - alpha;
            // This undoes the premultiply. Example: sa 128 and sr 64 give 64 × 255 / 128 / 255 =
            // 0.5.
            var normalise = 255f / sa;
            var mr = Mathf.Min(1f, sr * normalise / 255f);
            var mg = Mathf.Min(1f, sg * normalise / 255f);
            var mb = Mathf.Min(1f, sb * normalise / 255f);
            r = Encode(SrgbToLinear(mr) * alpha + ToLinear[r] * darken);
            g = Encode(SrgbToLinear(mg) * alpha + ToLinear[g] * darken);
            b = Encode(SrgbToLinear(mb) * alpha + ToLinear[b] * darken);
        }

        /// <summary>
        /// Draws the panel (RGBA32) over the still (RGB8) in place, the
        /// panel's rows flipped when asked. Returns the pixels drawn.
        /// </summary>
        public static int Composite(NativeArray<byte> still, NativeArray<byte> panel,
                                    int width, int height, bool flipPanel)
        {
            // It throws before any write; arrays larger than the size are accepted.
            if (still.Length < width * height * 3 || panel.Length < width * height * 4)
                throw new System.ArgumentException("picture and panel sizes differ");
            int drawn = 0;
            for (int y = 0; y < height; ++y)
            {
                // With flipPanel, panel row py feeds still row y from the opposite end.
                int py = flipPanel ? height - 1 - y : y;
                // The still is 3 bytes per pixel and the panel 4; both offsets advance together
                // per column.
                int s = y * width * 3;
                int p = py * width * 4;
                for (int x = 0; x < width; ++x)
                {
                    byte a = panel[p + 3];
                    if (a != 0)
                    {
                        // Every pixel with nonzero alpha counts as drawn, including partly clear
                        // ones.
                        ++drawn;
                        byte r = still[s], g = still[s + 1], b = still[s + 2];
                        Blend(ref r, ref g, ref b, panel[p], panel[p + 1], panel[p + 2], a);
                        still[s] = r;
                        still[s + 1] = g;
                        still[s + 2] = b;
                    }
                    s += 3;
                    p += 4;
                }
            }
            return drawn;
        }
    }
}
