// LookPassSoftSnow.cs - the soft-snow layer as one switch. The powder's pile brightens (what you see), the spray puffs
// round off and go gauzy (what it looks like), and the flakes mostly melt into the day.
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look;

/// <summary>Soft snow: shader glints, round powder puffs, additive spray flakes and softened snowfall.</summary>
public sealed class LookPassSoftSnow : LookPass
{
    public override string Key => "softsnow";

    /// <summary>
    /// The two global shader slots this pass writes through Undo; Global packs the first one as
    /// (enable, share, size, lobe).
    /// </summary>
    public static readonly int SoftId = Shader.PropertyToID("_NKSnowSoft");
    public static readonly int GainId = Shader.PropertyToID("_NKSnowSoftGain");
    static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
    static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
    static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");

    /// <summary>
    /// Built once by Puff and shared by every instance; turning the pass off leaves it in place, so
    /// the next switch-on reuses it.
    /// </summary>
    static Texture2D? puff;
    /// <summary>
    /// The live Snowfall material, edited in place rather than copied; cleared on off so
    /// OnLookApplied has nothing left to repaint.
    /// </summary>
    Material? flakeMat;
    /// <summary>Read from the context each time the pass turns on.</summary>
    float flakeAlpha = 0.45f, flakeGlow = 0.14f;
    bool on;

    /// <summary>
    /// Runs before the first scene loads, so the pass is listed with LookPasses before any switch
    /// can name it.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register() => LookPasses.Register(new LookPassSoftSnow());

    /// <summary>(enable, share, size, lobe), each clamped to its range.</summary>
    public static Vector4 Global(float share, float size, float lobe) =>
        new(1f, Mathf.Clamp(share, 0f, 4f), Mathf.Clamp(size, 0.05f, 4f), Mathf.Clamp(lobe, 0.95f, 0.9995f));

    /// <summary>
    /// Turning off unsubscribes before restoring, so the handler cannot repaint the flake colours
    /// once Undo has written the originals back.
    /// </summary>
    public override void Set(bool turnOn, LookPassContext c)
    {
        if (!turnOn)
        {
            StreetLook.Applied -= OnLookApplied;
            on = false;
            Undo.Restore();
            flakeMat = null;
            return;
        }

        on = true;
        // With the defaults, Global(0.65, 0.7, 0.9925) gives (1, 0.65, 0.7, 0.9925); a share of 5
        // would clamp to 4 and a lobe of 1 to 0.9995.
        var glints = Global(c.Number("softsnow.share", 0.65f), c.Number("softsnow.size", 0.7f), c.Number("softsnow.lobe", 0.9925f));
        // String ids keep one recorded original per slot: a second switch-on before off writes the
        // new value but keeps the first original.
        Undo.Set("glints", () => Shader.GetGlobalVector(SoftId),
            v => Shader.SetGlobalVector(SoftId, v),
            glints);
        float gain = Mathf.Clamp(c.Number("softsnow.gain", 3.5f), 0f, 10f);
        // The gain is clamped to 0..10, so 12 from the caller arrives as 10.
        Undo.Set("gain", () => Shader.GetGlobalFloat(GainId), v => Shader.SetGlobalFloat(GainId, (float)v!), gain);

        // Only the first SnowSpray found is touched; without one, both spray material swaps are
        // skipped.
        var spray = UnityEngine.Object.FindAnyObjectByType<NorvaLor.Feedback.SnowSpray>();
        if (spray != null && spray.powder != null)
        {
            var r = spray.powder.GetComponent<ParticleSystemRenderer>();
            if (r != null && r.sharedMaterial != null)
            {
                // The powder renderer gets a copy, so the shared material stays as it was and Undo
                // simply puts the old reference back; the copy is retextured only if its shader
                // has a _BaseMap slot.
                var m = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + " (soft snow)" };
                if (m.HasProperty(BaseMapId)) m.SetTexture(BaseMapId, Puff());
                Undo.Set("puff", () => r.sharedMaterial, x => r.sharedMaterial = x, m);
            }
        }

        if (spray != null && spray.flakes != null)
        {
            var r = spray.flakes.GetComponent<ParticleSystemRenderer>();
            if (r != null && r.sharedMaterial != null)
            {
                var m = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + " (soft snow)" };
                m.SetFloat(SrcBlendId, 5);
                m.SetFloat(DstBlendId, 1);
                Undo.Set("sprayflakes", () => r.sharedMaterial, x => r.sharedMaterial = x, m);
            }
        }

        // These must be set before the flake.base and flake.glow steps below, which read them
        // through FlakeBase and FlakeGlow.
        flakeAlpha = Mathf.Clamp01(c.Number("softsnow.flake", 0.45f));
        flakeGlow = Mathf.Max(0f, c.Number("softsnow.flakeGlow", 0.14f));
        flakeMat = null;
        // Takes the first active particle system named exactly Snowfall; the break ends the scan
        // at that match even if it has no renderer.
        foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude))
        {
            if (ps.name != "Snowfall") continue;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r != null) flakeMat = r.sharedMaterial;
            break;
        }

        // The snowfall material is edited in place, so each property gets its own undo id; the
        // Applied subscription is made only when such a material was found.
        if (flakeMat != null)
        {
            var m = flakeMat;
            Undo.Set("flake.src", () => m.GetFloat(SrcBlendId), v => m.SetFloat(SrcBlendId, (float)v!), 5f);
            Undo.Set("flake.dst", () => m.GetFloat(DstBlendId), v => m.SetFloat(DstBlendId, (float)v!), 1f);
            // Keeps the colour and scales only alpha: a base alpha of 0.8 with flakeAlpha 0.45
            // becomes 0.36.
            Undo.Set("flake.base", () => m.GetColor(BaseColorId), v => m.SetColor(BaseColorId, v), FlakeBase(m.GetColor(BaseColorId)));
            Undo.Set("flake.glow", () => m.GetColor(EmissionId), v => m.SetColor(EmissionId, v), FlakeGlow());
            StreetLook.Applied += OnLookApplied;
        }

        Debug.Log("[LookPass] softsnow: glints " + glints.ToString("0.####") + $" gain {gain:0.##}; "
            + "puffs " + (spray != null && spray.powder != null ? "round" : "none found") + "; "
            + "flakes " + (flakeMat != null ? $"added light x{flakeAlpha:0.##}, glow {flakeGlow:0.##}" : "none found"));
    }

    Color FlakeBase(Color today) => new Color(today.r, today.g, today.b, Mathf.Clamp01(today.a * flakeAlpha));

    /// <summary>
    /// Alpha is scaled too: glow 0.14 gives about (0.129, 0.133, 0.14, 0.14).
    /// </summary>
    Color FlakeGlow() => new Color(0.92f, 0.95f, 1f, 1f) * flakeGlow;

    /// <summary>
    /// On each reapplied look the base rgb becomes the tuning's flakeLight grey while the faded
    /// alpha is kept; these writes bypass Undo, which still holds the colours from before the pass.
    /// </summary>
    void OnLookApplied(StreetLookTuning t)
    {
        if (!on || flakeMat == null) return;
        var today = flakeMat.GetColor(BaseColorId);
        flakeMat.SetColor(BaseColorId, new Color(t.flakeLight, t.flakeLight, t.flakeLight, today.a));
        flakeMat.SetColor(EmissionId, FlakeGlow());
    }

    /// <summary>The round cloud the shader shapes: a soft centre, denser a little below middle, wispy at the rim. Denominated at 128 px.</summary>
    public static Texture2D Puff()
    {
        // Later calls return the cached texture; Apply builds mipmaps and drops the CPU copy, so
        // its pixels can't be read back.
        if (puff != null) return puff;
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, true)
        {
            name = "SoftSnowPuff", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear
        };
        var px = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            // Pixel centres map to -1..1: x = 0 gives about -0.992 and x = 127 about 0.992.
            float u = (x + 0.5f) / 128f * 2f - 1f;
            float v = (y + 0.5f) / 128f * 2f - 1f;
            px[y * 128 + x] = new Color32(255, 255, 255,
                (byte)Mathf.RoundToInt(255f * PuffAlpha(u, v)));
        }
        t.SetPixels32(px);
        t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        puff = t;
        return puff;
    }

    public static float PuffAlpha(float u, float v)
    {
        float r = Mathf.Sqrt(u * u + v * v);
        if (r >= 0.92f) return 0f;                                   // fade to transparent well inside the square's edge
        float cloud = Lobe(u, v, -0.18f, -0.10f, 0.42f) + Lobe(u, v, 0.20f, -0.05f, 0.38f)
                    + 0.9f * Lobe(u, v, 0.02f, 0.22f, 0.36f);        // middle lifted; not a single smear
        // Maps any lobe sum to below 1; a sum of 1 gives about 0.80.
        cloud = 1f - Mathf.Exp(-1.6f * cloud);                       // points merge into one round cloud
        // Scales the cloud by roughly 0.88 to 1, breaking up the rim.
        float wisp = 0.88f + 0.12f * Mathf.PerlinNoise(u * 3.1f + 7.3f, v * 3.1f + 1.9f);
        // Full up to r = 0.47, then easing to 0 at 0.92; at r = 0.695 the ratio is 0.5 and the
        // falloff 0.5.
        float falloff = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((0.92f - r) / 0.45f));
        return Mathf.Clamp01(cloud * wisp * falloff);
    }

    /// <summary>
    /// A Gaussian bump centred at (cx, cy) with width s: 1 at the centre, about 0.61 at distance s.
    /// </summary>
    static float Lobe(float u, float v, float cx, float cy, float s)
    {
        float sq = (u - cx) * (u - cx) + (v - cy) * (v - cy);
        return Mathf.Exp(-sq / (2f * s * s));
    }
}
