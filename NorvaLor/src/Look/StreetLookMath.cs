/*
 * Turns tuning fields into colours and shader vectors, clamping or flooring most fields so
 * out-of-range JSON values are pulled into the range each formula expects. Sky is the main curve:
 * a power blend from horizon to zenith by elevation, plus a warm band peaked at a chosen elevation
 * and facing +z; Haze samples it straight ahead. Palette and glass colours are decoded from sRGB
 * to linear with ToLinear before being packed for the shader. WindowKind reads the curtain and
 * lamp shares that Glass packs, so the roll uses the same clamped shares.
 */
using UnityEngine;

namespace NorvaLor.Look
{
    // The numbers in the scene and the shader.
    public static class StreetLookMath
    {
        /// <summary>
        /// Counts of the wall, trim and roof colours PaletteSrgb returns for kind 0, kind 1 and any
        /// other kind.
        /// </summary>
        public const int WallColours = 12, TrimColours = 3, RoofColours = 2;

        public static Color Rgb(float r, float g, float b)
        {
            return new Color(r, g, b, 1f);
        }

        // The sky by its direction: highest the zenith, lowest the horizon.
        public static Color Sky(Vector3 dir, StreetLookTuning t)
        {
            // A zero vector falls back to forward, since normalizing it would give no direction.
            dir = dir.sqrMagnitude > 1e-12f ? dir.normalized : Vector3.forward;
            var horizon = Rgb(t.skyHorizonR, t.skyHorizonG, t.skyHorizonB);
            var zenith = Rgb(t.skyZenithR, t.skyZenithG, t.skyZenithB);

            // Elevation in degrees; at or below the horizon the result stays the horizon colour.
            float height = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            var result = horizon;
            if (height > 0f)
            {
                // The blend is sin(elevation)^curve: straight up gives 1 (full zenith), while 30°
                // with curve 2 gives 0.25. The curve is floored at 0.05.
                float blend = Mathf.Pow(Mathf.Sin(height * Mathf.Deg2Rad), Mathf.Max(0.05f, t.skyCurve));
                result = Color.Lerp(horizon, zenith, blend);

                // A warm band low in the sky, strongest toward +z.
                float peak = Mathf.Max(0.01f, t.skyWarmHeight);
                // A Gaussian around skyWarmHeight, with skyWarmWidth as its spread (both in
                // degrees), times a smoothstep that fades to zero at the horizon. At height equal
                // to peak both factors are 1.
                float vertical = Mathf.Exp(-Sq((height - peak) / Mathf.Max(0.01f, t.skyWarmWidth))) * Mathf.SmoothStep(0f, 1f, height / peak);

                var flat = new Vector2(dir.x, dir.z);
                // Angle from +z in the ground plane, 0 to 180; a direction with no horizontal part
                // counts as 180, which gives no warmth.
                float offBearing = flat.sqrMagnitude > 1e-8f ? Vector2.Angle(flat, Vector2.up) : 180f;
                // Falls linearly to 0 at skyWarmSpread degrees and is smoothstepped on the next
                // line; spread 90 at bearing 45 gives 0.5, which stays 0.5.
                float t01 = Mathf.Clamp01(1f - offBearing / Mathf.Max(1f, t.skyWarmSpread));
                float horizontal = t01 * t01 * (3f - 2f * t01);

                result = Color.Lerp(result, Rgb(t.skyWarmR, t.skyWarmG, t.skyWarmB), Mathf.Clamp01(t.skyWarm * vertical * horizontal));
            }
            // Brightness scales the finished colour; alpha is reset because the multiply scales it
            // too.
            result *= Mathf.Max(0f, t.skyBrightness);
            result.a = 1f;
            return result;
        }

        // One colour for the haze: the sky straight ahead.
        public static Color Haze(StreetLookTuning t)
        {
            return Sky(Vector3.forward, t);
        }

        // An approximation of black-body colour, scaled to its brightest channel.
        public static Color Kelvin(float kelvin)
        {
            // Clamped to 1000–40000 K and divided by 100, so t runs 10 to 400.
            float t = Mathf.Clamp(kelvin, 1000f, 40000f) / 100f;
            float r = t <= 66f ? 255f : 329.698727f * Mathf.Pow(t - 60f, -0.1332047592f);
            float g = t <= 66f ? 99.4708025f * Mathf.Log(t) - 161.1195697f : 288.1221695f * Mathf.Pow(t - 60f, -0.0755148492f);
            // Blue is zero at or below 1900 K.
            float b = t >= 66f ? 255f : t <= 19f ? 0f : 138.5177312f * Mathf.Log(t - 10f) - 305.0447928f;
            var c = new Color(Mathf.Clamp01(r / 255f), Mathf.Clamp01(g / 255f), Mathf.Clamp01(b / 255f), 1f);
            float peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // Divided by the largest channel, so the brightest channel is 1 and only the hue is
            // kept.
            return peak > 0f ? new Color(c.r / peak, c.g / peak, c.b / peak, 1f) : Color.white;
        }

        public static Color Saturate(Color c, float amount)
        {
            // Rec. 709 luma weights: amount 1 leaves the colour unchanged, 0 gives grey, and above
            // 1 pushes channels apart; negative channels are clipped to 0.
            float luma = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            return new Color(Mathf.Max(0f, luma + (c.r - luma) * amount), Mathf.Max(0f, luma + (c.g - luma) * amount),
                Mathf.Max(0f, luma + (c.b - luma) * amount), c.a);
        }

        // The cool sky-light set against the hot sun in the shadow.
        public static Color Ambient(Color c, StreetLookTuning t)
        {
            // shadeBlue acts as the saturation amount for the shadow light.
            var a = Saturate(c, t.shadeBlue) * Mathf.Max(0f, t.ambientIntensity);
            a.a = 1f;
            return a;
        }

        // The base size growing with distance, capped at the max size.
        public static float GlowDiameter(float distance, StreetLookTuning t)
        {
            float want = t.glowSize + Mathf.Max(0f, t.glowGrowth) * Mathf.Max(0f, distance);
            // Example: size 1, growth 0.1, distance 50 gives 6, capped at glowMaxSize 4 to give 4;
            // a max below glowSize makes glowSize the cap.
            return Mathf.Min(Mathf.Max(t.glowSize, t.glowMaxSize), want);
        }

        // The beam holds to its inner ring, then falls to nothing by the outer.
        public static float InnerCone(StreetLookTuning t)
        {
            // Example: cone 60 with soft edge 0.25 gives 45, kept between 1 and the cone angle.
            return Mathf.Clamp(t.lampConeAngle * (1f - Mathf.Clamp01(t.lampSoftEdge)), 1f, t.lampConeAngle);
        }

        public static float ToLinear(float c)
        {
            // sRGB decode: a linear segment near black, then the 2.4 power curve.
            return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        public static Vector4 SnowShade(StreetLookTuning t)
        {
            float r = ToLinear(Mathf.Clamp01(t.snowShadeR)), g = ToLinear(Mathf.Clamp01(t.snowShadeG)), b = ToLinear(Mathf.Clamp01(t.snowShadeB));
            float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            // Dividing by luma leaves the hue at unit luma in xyz; black falls back to white so
            // there is no divide by zero.
            if (luma < 0.0001f) { r = g = b = 1f; luma = 1f; }
            return new Vector4(r / luma, g / luma, b / luma, Mathf.Clamp01(t.snowShadeBlue));
        }

        public static Vector4 SnowLight(StreetLookTuning t)
        {
            return new Vector4(Mathf.Clamp01(t.snowWrap), Mathf.Clamp01(t.snowOcclusionBlue), Mathf.Max(0f, t.snowForward), Mathf.Clamp01(t.snowShadowEdge));
        }

        public static Vector4 SnowGlint(StreetLookTuning t)
        {
            return new Vector4(Mathf.Max(0f, t.glintAmount), Mathf.Max(0.5f, t.glintSize), Mathf.Clamp01(t.glintDensity), Mathf.Max(0f, t.glintDistance));
        }

        public static Vector4 SnowForm(StreetLookTuning t)
        {
            return new Vector4(Mathf.Max(0f, t.undulation), Mathf.Max(0f, t.grain), Mathf.Max(0.01f, t.undulationTile), Mathf.Max(0.01f, t.grainTile));
        }

        public static Vector4 SnowRut(StreetLookTuning t)
        {
            return new Vector4(Mathf.Max(0f, t.rutDepth), Mathf.Max(0f, t.rutSheen), Mathf.Max(1f, t.rutStretch), Mathf.Clamp01(t.packedSmoothness));
        }

        // The set's colours, in sRGB.
        public static Color[] PaletteSrgb(StreetLookTuning t, int kind)
        {
            switch (kind)
            {
                case 0: return new[] { Rgb(t.wall1R, t.wall1G, t.wall1B), Rgb(t.wall2R, t.wall2G, t.wall2B), Rgb(t.wall3R, t.wall3G, t.wall3B), Rgb(t.wall4R, t.wall4G, t.wall4B), Rgb(t.wall5R, t.wall5G, t.wall5B), Rgb(t.wall6R, t.wall6G, t.wall6B), Rgb(t.wall7R, t.wall7G, t.wall7B), Rgb(t.wall8R, t.wall8G, t.wall8B), Rgb(t.wall9R, t.wall9G, t.wall9B), Rgb(t.wall10R, t.wall10G, t.wall10B), Rgb(t.wall11R, t.wall11G, t.wall11B), Rgb(t.wall12R, t.wall12G, t.wall12B) };
                case 1: return new[] { Rgb(t.trim1R, t.trim1G, t.trim1B), Rgb(t.trim2R, t.trim2G, t.trim2B), Rgb(t.trim3R, t.trim3G, t.trim3B) };
                default: return new[] { Rgb(t.roof1R, t.roof1G, t.roof1B), Rgb(t.roof2R, t.roof2G, t.roof2B) };
            }
        }

        // The same colours in linear, the last one repeated to fill a fixed-size palette.
        public static Vector4[] PaletteLinear(StreetLookTuning t, int kind, int size)
        {
            var srgb = PaletteSrgb(t, kind);
            var palette = new Vector4[size];
            for (int i = 0; i < size; i++)
            {
                // A size larger than the source repeats the last colour: trims at size 5 give
                // 0,1,2,2,2. A smaller size truncates.
                var c = srgb[Mathf.Min(i, srgb.Length - 1)];
                palette[i] = new Vector4(ToLinear(Mathf.Clamp01(c.r)), ToLinear(Mathf.Clamp01(c.g)), ToLinear(Mathf.Clamp01(c.b)), 1f);
            }
            return palette;
        }

        public static Vector4 House(StreetLookTuning t)
        {
            // w folds the global windowGlow into the house window brightness.
            return new Vector4(Mathf.Clamp01(t.housePastel), Mathf.Clamp01(t.houseLitShare), Mathf.Clamp01(t.houseFloorShare), Mathf.Max(0f, t.houseWindowBright * t.windowGlow));
        }

        public static Vector4[] Glass(StreetLookTuning t)
        {
            float curtain = Mathf.Clamp01(t.roomCurtainShare);
            // Lamp is capped so curtain plus lamp is at most 1, and the rest is plain: curtain 0.7
            // with lamp 0.5 gives lamp 0.3.
            float lamp = Mathf.Clamp(t.roomLampShare, 0f, 1f - curtain);
            return new[]
            {
                new Vector4(ToLinear(Mathf.Clamp01(t.glassTintR)), ToLinear(Mathf.Clamp01(t.glassTintG)), ToLinear(Mathf.Clamp01(t.glassTintB)), Mathf.Max(0f, t.glassReflection)),
                new Vector4(Mathf.Max(0f, t.glassSunCatch), Mathf.Max(0f, t.roomBrightness), curtain, lamp),
                new Vector4(Mathf.Max(0f, t.roomLampBright), 1f, 0f, 0f)
            };
        }

        // Curtained, lamp-lit or plain, by one roll.
        public static int WindowKind(float rand, StreetLookTuning t)
        {
            var proportions = Glass(t)[1];
            // Example: curtain 0.3 and lamp 0.2 give 0.1 → 0, 0.4 → 1, 0.6 → 2. Each call rebuilds
            // all three Glass vectors.
            if (rand < proportions.z) return 0;            // curtained
            return rand < proportions.z + proportions.w ? 1 : 2;
        }

        public static Vector4 HouseSnow(StreetLookTuning t)
        {
            return new Vector4(Mathf.Max(0f, t.houseSnow), 1f, 0f, 0f);
        }

        private static float Sq(float x)
        {
            return x * x;
        }
    }
}
