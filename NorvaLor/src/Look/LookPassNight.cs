using NorvaLor.Feedback.Powder;
using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>
    /// The street at night (unity.md 56.4): the sky turned down to a dark blue with stars,
    /// the sun turned off, the buildings' lit windows stronger (HouseWindows's fallback,
    /// unity.md 56.23 — a GLB window layout's trim-in-transparency has no field to bring),
    /// warm cone lamps BY the work lamps the player set (WorkLamps, unity.md 56.31 — the
    /// numbers are theirs, the picker's night.* no longer draws a second set), the river
    /// dark and the exposure raised, the snow glinting softer while the odds are in the range
    /// (SnowGlintRead, unity.md 52.5). Scenery, so it joins a simulation (unity.md 19.1).
    /// OFF restores what the pass changed, glints included.
    /// </summary>
    public sealed class LookPassNight : LookPass
    {
        /// <summary>
        /// LookSwitches.Keys never yields "night", so the Looks panel never switches this pass on
        /// itself.
        /// </summary>
        public override string Key { get { return "night"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() { LookPasses.Register(new LookPassNight()); }

        private GameObject root;
        private string snapshot;
        private StreetLook look;
        private Vector4 softWas;
        private float gainWas;
        private bool glintsSet;

        public override void Set(bool on, LookPassContext c)
        {
            // The root is dropped on every call, on or off, so a repeated ON does not stack a
            // second NightBreath and NightCars.
            if (root != null) { Object.Destroy(root); root = null; }
            if (!on)
            {
                // Everything goes back: the tunables, the glints, and the players
                // (unity.md 56.23: HouseWindows's PropertyBlock).
                if (look != null && snapshot != null)
                {
                    // This restores every serialized Tuning field to its value at ON. Tuning
                    // changes made by anything else while night was on are undone as well.
                    JsonUtility.FromJsonOverwrite(snapshot, look.Tuning);
                    look.Apply();
                }
                // With the snapshot cleared, a second OFF leaves the tuning alone.
                snapshot = null;
                // Only values this pass captured itself are written back.
                if (glintsSet)
                {
                    Shader.SetGlobalVector(LookPassSoftSnow.SoftId, softWas);
                    Shader.SetGlobalFloat(LookPassSoftSnow.GainId, gainWas);
                    glintsSet = false;
                }
                WorkLamps.Night = false; // the lamps stay; the night vocabulary leaves them (56.31)
                // The lamps read the Night flag only on a refresh.
                WorkLamps.Refresh();
                return;
            }
            if (look != null && snapshot != null)
            {
                // A repeated ON starts again from the street's own values, not the night's.
                JsonUtility.FromJsonOverwrite(snapshot, look.Tuning);
                look.Apply();
                snapshot = null;
            }
            // And from its own glints, so OFF writes back the ones from before the first ON.
            if (glintsSet)
            {
                Shader.SetGlobalVector(LookPassSoftSnow.SoftId, softWas);
                Shader.SetGlobalFloat(LookPassSoftSnow.GainId, gainWas);
                glintsSet = false;
            }
            // The street is kept from this context so OFF can restore it even when a later context
            // has none.
            look = c.Look;
            // No street means no change at all: no root, and WorkLamps.Night is left as it was.
            if (look == null || look.Tuning == null)
            {
                Debug.LogWarning("[Night] no street; nothing changed");
                return;
            }
            var t = look.Tuning;
            // Taken before the first edit below, so OFF returns the street's own values.
            snapshot = JsonUtility.ToJson(t);
            // Not clamped here, but Mathf.Lerp clamps its t, so depth acts within 0..1. With depth
            // 0 the sky keeps its own brightness, warmth and haze.
            float depth = c.Number("night.dark", 1f); // 0 the street's own sky; 1 dark night
            float lift = Mathf.Clamp01(c.Number("night.lift", 0.5f));
            // e.g. skyBrightness 1.0 at depth 0.5 gives 0.61; at depth 1 it gives 0.22.
            t.skyBrightness = Mathf.Lerp(t.skyBrightness, 0.22f, depth);
            t.skyZenithR = 0.03f; t.skyZenithG = 0.05f; t.skyZenithB = 0.13f;
            t.skyHorizonR = 0.14f; t.skyHorizonG = 0.13f; t.skyHorizonB = 0.17f;
            t.skyWarm = Mathf.Lerp(t.skyWarm, 0.12f, depth);
            // The lift rides beside the day's key sun, which never shines here (unity.md 56.23:
            // no third light, no multiple-lights warning).
            t.ambientIntensity = Mathf.Lerp(t.ambientIntensity, Mathf.Lerp(0.36f, 0.50f, lift), depth);
            t.ambientSkyR = 0.24f; t.ambientSkyG = 0.30f; t.ambientSkyB = 0.52f;
            t.keyIntensity = Mathf.Lerp(t.keyIntensity, Mathf.Lerp(0.14f, 0.22f, lift), depth);
            t.keyR = 0.6f; t.keyG = 0.7f; t.keyB = 1f; t.keyPitch = 38f; t.keyShadowStrength = 0.55f;
            // unity.md 56.6: the PLAYER's numbers, not two the look chose — night.lamps used to
            // OVERWRITE lampIntensity (the same two-numbers trap as the light's exposure,
            // unity.md 56.3), so the lamps standing this evening did not get the picker's 60.
            t.lampIntensity = c.Number("night.streetlamps", 7f);
            t.lampHeadGlow = 0.6f;
            t.glowStrength = 0.12f;
            t.windowGlow = c.Number("night.windows", 1.1f);
            t.houseLitShare = 0.75f;
            t.skylineWindows = 0.5f; // the hills across the river lit, so the night has depth
            t.hazeDensity = Mathf.Lerp(t.hazeDensity, 0.014f, depth); // air that reads dark, not grey
            // Exposure RISES at night (unity.md 56.22: WAS -0.2, which broke DARK): the street
            // scenes submerge in the dark blue, the bloom holds their lit windows (HouseWindows'
            // fallback, unity.md 56.23: the trim in the glb's transparency has no field), so
            // the picture gets light back, exposure UP.
            t.exposure += 0.25f + 0.15f * lift;
            t.flakeGlow = 0.06f;
            t.glintSize = c.Number("night.glintsize", 1f);
            t.glintDensity = c.Number("night.glintdensity", 0.35f);
            look.Apply();
            // Soft glints are opt-in, default 0; the number acts as a switch at 0.5.
            if (c.Number("night.softglints", 0f) > 0.5f)
            {
                // The flake's own predicate (SnowGlints, C#-shadowed in SnowGlintRead): the
                // odds off the snow's own surface, one moment together (unity.md 52.5).
                softWas = Shader.GetGlobalVector(LookPassSoftSnow.SoftId);
                gainWas = Shader.GetGlobalFloat(LookPassSoftSnow.GainId);
                glintsSet = true;
                Shader.SetGlobalVector(LookPassSoftSnow.SoftId, LookPassSoftSnow.Global(
                    c.Number("softsnow.share", 0.65f), c.Number("softsnow.size", 0.7f),
                    c.Number("softsnow.lobe", 0.9925f)));
                // The gain is held to 0..10 whatever the number says.
                Shader.SetGlobalFloat(LookPassSoftSnow.GainId, Mathf.Clamp(c.Number("softsnow.gain", 3.5f), 0f, 10f));
            }
            root = new GameObject("Night (look pass night)");
            // The cone lamps are the WORK LAMPS, not their own set (unity.md 56.31 — the reading
            // of 56.27's explicit-mode-only slot): the shared lamps stand HERE too, warm and in
            // the arm's place, so a lamp that is ON through work sessions stands at night as well;
            // OFF is fixtures-only, no cones at all (the park's setting). The night's own numbers
            // are WorkLamps', the players' (the intensity is a PAIR, seen and unseen, unity.md
            // 56.31) — so the picker window-preview.sh drives reaches nothing of this; it is what
            // DROVE the two sets out of phase.
            WorkLamps.Night = true;
            // Only the intensity is a player number here; the other two are fixed by this pass.
            WorkLamps.NightNumbers = new Vector3(
                c.Number("night.lamps", 60f), 34f, 64f);
            // A count, so the number is rounded, e.g. 2.6 gives 3.
            WorkLamps.Shadowed = Mathf.RoundToInt(c.Number("night.shadowed", 3f));
            WorkLamps.Refresh();
            root.AddComponent<NightBreath>();
            root.AddComponent<NightCars>();
            Debug.Log("[Night] on: the street dark (lift " + lift + "), windows lit, street lamps " + t.lampIntensity
                + ", glints " + (glintsSet ? "soft" : "crisp, " + t.glintSize + " px, share " + t.glintDensity) + ", work lamps " + WorkLamps.Lights.Count / 2 + ", breath");
        }
    }
}
