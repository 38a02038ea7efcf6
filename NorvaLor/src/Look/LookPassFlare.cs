/*
 * Configures URP ScreenSpaceLensFlare on the context profile from numeric "flare." settings,
 * registering one instance before the first scene loads. Every write goes through Undo, and
 * switching off calls Undo.Restore instead.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look
{
    /// <summary>ScreenSpaceLensFlare: yoğunluk ve parça yoğunlukları. Off'ta tüm poz geri.</summary>
    public sealed class LookPassFlare : LookPass
    {
        public override string Key { get { return "flare"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { LookPasses.Register(new LookPassFlare()); }

        public override void Set(bool on, LookPassContext c)
        {
            // Off is handled before the profile check, so a missing profile never blocks
            // Undo.Restore.
            if (!on) { Undo.Restore(); return; }
            if (c.Profile == null) return;
            float intensity = c.Number("flare.intensity", 0f);
            // An intensity of zero or below, which is the default, leaves the profile untouched
            // and activates no component.
            if (intensity <= 0f) return;
            ScreenSpaceLensFlare f = Undo.Component<ScreenSpaceLensFlare>(c.Profile);
            f.active = true;
            Undo.Override(f.intensity, intensity);
            Undo.Override(f.firstFlareIntensity, c.Number("flare.first", 0.6f));
            Undo.Override(f.secondaryFlareIntensity, c.Number("flare.secondary", 0.4f));
            Undo.Override(f.warpedFlareIntensity, c.Number("flare.warped", 0.3f));
            Undo.Override(f.streaksIntensity, c.Number("flare.streaks", 0.15f));
            Undo.Override(f.chromaticAbberationIntensity, Mathf.Clamp01(c.Number("flare.chroma", 0.3f)));
            // The mip setting is rounded and then clamped to 0..5, so 2.6 becomes 3 and 7 becomes
            // 5.
            Undo.Override(f.bloomMip, Mathf.Clamp(Mathf.RoundToInt(c.Number("flare.mip", 2f)), 0, 5));
            Undo.Override(f.tintColor, new Color(1f, 0.92f, 0.82f));
        }
    }
}
