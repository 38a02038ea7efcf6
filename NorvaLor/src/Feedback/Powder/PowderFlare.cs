using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>
    /// The cold smoke’s scattering flare: a <see cref="LensFlareComponentSRP"/> for the sun, placed
    /// each frame between the game camera and the sun. The cloud's optical depth toward the sun
    /// dims the core and the ghosts (Beer-Lambert) and swells the wide haze, so a thin column of
    /// powder adds a glow and a thick one cuts the flare. Everything here is
    /// <see cref="LensFlareDataSRP"/> parameters, render-time only.
    /// </summary>
    public sealed class PowderFlare : MonoBehaviour
    {
        public PowderCloud cloud;
        public Light sun;
        public float intensity = 1f;   // the whole flare's intensity
        public float veil = 1f;        // scales the wide haze
        public float ghosts = 1f;      // scales the ghosts

        /// <summary>
        /// Whether the flare carries the starburst element. Off by default.
        /// </summary>
        public static bool Starburst = false;

        // One star texture for every flare in a session: it depends on nothing, so it is cached
        // and never freed.
        private static Texture2D star;
        public static Texture2D StarTexture()
        {
            if (star != null) return star;
            // Built with mipmaps. Apply(true, true) builds them and then drops the CPU copy, so
            // the texture cannot be written again.
            star = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "Cheap lens starburst", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // u and v run from −1 to 1 at pixel centres, so rr is 1 at the edge midpoints.
                    float u = (x + 0.5f) / 256f * 2f - 1f, v = (y + 0.5f) / 256f * 2f - 1f;
                    // |cos(3θ)| peaks six times per turn, giving six rays, and the 11θ fringe
                    // peaks 22 times; the higher powers make thinner rays.
                    float rr = Mathf.Sqrt(u * u + v * v), th = Mathf.Atan2(v, u);
                    // sharp rays, fainter offset ones and a fine fringe, tapered toward the rim,
                    // over a small core glow
                    float rays = Mathf.Pow(Mathf.Abs(Mathf.Cos(3f * th)), 60f)
                               + 0.35f * Mathf.Pow(Mathf.Abs(Mathf.Cos(3f * th + 0.52f)), 140f)
                               + 0.12f * Mathf.Pow(Mathf.Abs(Mathf.Cos(11f * th + 0.3f)), 200f);
                    // The taper reaches zero at rr = 1, so the corners carry only the core glow:
                    // 0.5 at the centre and ≈0.27 at rr = 0.1.
                    float a = Mathf.Clamp01(rays * Mathf.Pow(Mathf.Clamp01(1f - rr), 2.2f)
                                            + 0.5f * Mathf.Exp(-rr * rr * 60f));
                    byte g = (byte)Mathf.RoundToInt(255f * a);
                    // The same value goes in every channel, alpha included.
                    px[y * 256 + x] = new Color32(g, g, g, g);
                }
            }
            star.SetPixels32(px);
            star.Apply(true, true);
            return star;
        }

        /// <summary>The optical depth toward the sun at the last game camera's render.</summary>
        public float LastTau { get; private set; }

        public static PowderFlare Create(PowderCloud cloud, Light sun, UnityEngine.Transform parent)
        {
            var go = new GameObject("Powder flare");
            if (parent != null) go.transform.SetParent(parent, false);
            // Inactive until cloud and sun are set, because Awake hands sun to the flare
            // component.
            go.SetActive(false);
            var f = go.AddComponent<PowderFlare>();
            f.cloud = cloud;
            f.sun = sun;
            go.SetActive(true);
            return f;
        }

        private static LensFlareDataElementSRP Element(SRPLensFlareType type, float position,
            float scale, float strength, Color tint, float fallOff)
        {
            return new LensFlareDataElementSRP
            {
                flareType = type, position = position,
                uniformScale = scale, sizeXY = Vector2.one, localIntensity = strength,
                tint = tint, blendMode = SRPLensFlareBlendMode.Additive,
                modulateByLightColor = true, fallOff = fallOff,
                preserveAspectRatio = true, edgeOffset = 1f,
            };
        }

        private void Awake()
        {
            data = ScriptableObject.CreateInstance<LensFlareDataSRP>();
            data.name = "Powder flare";
            var warm = new Color(1f, 0.9f, 0.76f);
            Color cool = new Color(0.82f, 0.9f, 1f), mint = new Color(0.7f, 1f, 0.92f), rose = new Color(1f, 0.82f, 0.86f);
            // the ghosts: three rounded hexagons along the axis through the screen centre and a
            // small warm disc past them
            var ghostElements = new[]
            {
                Element(SRPLensFlareType.Polygon, 0.45f, 0.55f, 0.07f, cool, fallOff: 0.9f),
                Element(SRPLensFlareType.Polygon, 0.78f, 0.28f, 0.10f, mint, fallOff: 0.9f),
                Element(SRPLensFlareType.Polygon, 1.15f, 0.9f, 0.045f, rose, fallOff: 0.9f),
                Element(SRPLensFlareType.Circle, 1.5f, 0.38f, 0.06f, warm, fallOff: 0.9f),
            };
            foreach (var e in ghostElements)
            {
                e.sideCount = 6;       // hexagonal aperture blades
                e.sdfRoundness = 0.35f; // the blades’ rounded corners, not a flat hexagon
            }
            var elements = new List<LensFlareDataElementSRP>
            {
                Element(SRPLensFlareType.Circle, 0f, 1.6f, 0.5f, warm, fallOff: 0.55f),   // the core glow
                Element(SRPLensFlareType.Circle, 0f, 4f, 0.05f, warm, fallOff: 0.75f),    // the wide haze
            };
            // These indices must match the list order, since Start and Before use them. The ghosts
            // run from firstGhost to the end of the array, so a starburst beam, added last, is
            // dimmed and scaled along with them.
            coreIndex = 0; wideIndex = 1; firstGhost = 2;
            elements.AddRange(ghostElements);
            // Read only here, so setting Starburst affects only flares created afterwards.
            if (Starburst)
            {
                var beam = Element(SRPLensFlareType.Image, 0f, 2.6f, 0.22f, warm, fallOff: 1f);
                beam.lensFlareTexture = StarTexture();   // None would sample Unity's zero default: a black square
                elements.Add(beam);
            }
            data.elements = elements.ToArray();
            // Each element points back at the data that holds it.
            foreach (var e in data.elements) e.lensFlareDataSRP = data;

            flare = gameObject.AddComponent<LensFlareComponentSRP>();
            flare.lensFlareData = data;
            flare.lightOverride = sun;
            flare.attenuationByLightShape = false;
            flare.maxAttenuationDistance = 1e5f;
            flare.maxAttenuationScale = 1e5f;
            // Constant curves: neither brightness nor size changes with distance, so where Before
            // places the flare affects neither.
            flare.distanceAttenuationCurve = AnimationCurve.Constant(0f, 1f, 1f);
            flare.scaleByDistanceCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // Full strength at the screen centre, 0.8 three quarters of the way out, none at the
            // edge.
            flare.radialScreenAttenuationCurve = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.75f, 0.8f), new Keyframe(1f, 0f));
            flare.useOcclusion = true;
            flare.occlusionRadius = 0.015f;    // a touch of area sampling
            flare.sampleCount = 24;
            flare.occlusionOffset = 0.05f;
            // The flare is not drawn while the sun is off screen.
            flare.allowOffScreen = false;
            // Removed only in OnDestroy, so disabling the component leaves Before running.
            RenderPipelineManager.beginCameraRendering += Before;
        }

        private void Start()
        {
            // the authored intensities, which Before scales each frame
            baseCore = data.elements[coreIndex].localIntensity;
            baseWide = data.elements[wideIndex].localIntensity;
            baseGhost = new float[data.elements.Length - firstGhost];
            for (int i = 0; i < baseGhost.Length; i++)
                baseGhost[i] = data.elements[firstGhost + i].localIntensity;
        }

        private void Before(ScriptableRenderContext ctx, Camera cam)
        {
            if (flare == null || sun == null || baseGhost == null) return;
            // Scene view and preview cameras are skipped, so LastTau always comes from a game
            // camera.
            if (cam.cameraType != CameraType.Game) return;
            // A directional light shines along its forward axis, so the sun lies the other way.
            var toSun = -sun.transform.forward;
            // Between the camera and the sun, inside the clip planes so the flare isn’t clipped away.
            float dist = Mathf.Min(cam.farClipPlane * 0.9f, 9e2f);
            transform.position = cam.transform.position + toSun * dist;

            float tau = cloud != null ? cloud.OpticalDepth(cam.transform.position, toSun) : 0f;
            LastTau = tau;
            // the component-level dial: the whole flare
            flare.intensity = intensity;
            // the same depth, two ways: it cuts the core and the ghosts (Beer-Lambert), and it feeds
            // a saturating term that only the wide haze borrows — a thin column adds glow, a deep
            // one cuts it again
            float depth = Mathf.Exp(-tau);
            // Depth and cloudy: τ = 0 gives 1 and 0; τ = 0.5 gives 0.61 and 0.33; τ = 1 gives 0.37
            // and 0.45; τ = 6 gives 0.0025 and 0.135. The haze factor 1 + 2.5 × cloudy therefore
            // peaks near 2.1 around τ = 1.
            float cloudy = (1f - depth) * Mathf.Exp(-tau / 3f);   // what the wide haze feeds from
            data.elements[coreIndex].localIntensity = baseCore * depth;
            data.elements[wideIndex].localIntensity = baseWide * (1f + 2.5f * cloudy) * veil;
            // the ghosts, which are light passing the same cloud
            for (int i = 0; i < baseGhost.Length; i++)
                data.elements[firstGhost + i].localIntensity = baseGhost[i] * depth * ghosts;
        }

        private void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= Before;
            if (data != null) Destroy(data);
        }

        private LensFlareComponentSRP flare;
        private LensFlareDataSRP data;
        private int coreIndex, wideIndex, firstGhost;
        private float baseCore, baseWide;
        private float[] baseGhost;
    }
}
