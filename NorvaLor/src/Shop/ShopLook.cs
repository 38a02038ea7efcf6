/*
 * Switches the scene between street lighting and a shop interior look, then restores the street on
 * the way out. Bind attaches a ShopRoot and prepares one shared post-processing profile. Enter
 * snapshots the current ambient settings, lights and glow-material properties into a static
 * struct, turns on the interior, loads a ShopLookTuning for the current mood and pushes it out
 * through Apply. SetShot and SetFocus retune the rider lights, window light and depth of field for
 * each camera framing, and Leave puts the snapshot back and asks the street look to reapply. Bind
 * must run before Enter, and Apply does nothing outside the shop.
 */
using NorvaLor.Look;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Shop
{

    public static class ShopLook
    {
        /// <summary>
        /// Set only by Bind; Enter, Apply, SetShot and ShotGains return early while it is null.
        /// </summary>
        static ShopRoot root;
        /// <summary>
        /// Reloaded on every Enter and replaced by each Apply; AimRiderLights, ShotGains and
        /// SetFocus return early while it is null, so before the first Enter they do nothing.
        /// </summary>
        static ShopLookTuning tuning;

        /// <summary>
        /// Created once, on the first Bind with a non-null root, and reused afterwards; dof, colour
        /// and bloom are components of this profile. Colour and bloom are added with no parameters
        /// overridden, so they have no effect until Apply calls Override on them.
        /// </summary>
        static VolumeProfile profile;
        static DepthOfField dof;
        static ColorAdjustments colour;
        static Bloom bloom;

        /// <summary>
        /// Shader property IDs for the glow materials, shared by the snapshot in Enter, the restore
        /// in Leave and ApplyGlow.
        /// </summary>
        static readonly int C0 = Shader.PropertyToID("_C0");
        static readonly int C1 = Shader.PropertyToID("_C1");
        static readonly int C2 = Shader.PropertyToID("_C2");
        static readonly int C3 = Shader.PropertyToID("_C3");
        static readonly int Strength = Shader.PropertyToID("_Strength");
        static readonly int Span = Shader.PropertyToID("_Span");
        static readonly int Period = Shader.PropertyToID("_Period");

        /// <summary>
        /// Street state captured by Enter and written back by Leave. glowC packs four colours per
        /// material in C0..C3 order, so material 2 uses slots 8 to 11.
        /// </summary>
        struct Saved
        {
            public AmbientMode ambientMode;
            public Color sky, equator, ground;
            public float ambientIntensity, reflection;
            public float sunIntensity;
            public Quaternion keyRot, rimRot;
            public Color keyColour, rimColour;
            public float keyIntensity, rimIntensity;
            public bool snowing;
            public Color[] glowC;
            public float[] glowStrength, glowSpan, glowPeriod;
        }
        static Saved saved;

        /// <summary>
        /// Guards Enter against running twice, which would snapshot shop values over the street
        /// ones, and stops Leave from restoring when no snapshot has been taken.
        /// </summary>
        public static bool Inside { get; private set; }
        public static ShopLookTuning Tuning { get { return tuning; } }

        /// <summary>
        /// Resets Inside without restoring anything, so rebinding while in the shop leaves the shop
        /// lighting in place. The volume is made global at priority 10 and full weight, but stays
        /// disabled until Enter.
        /// </summary>
        public static void Bind(ShopRoot r)
        {
            root = r;
            Inside = false;
            if (r == null) return;

            if (profile == null)
            {
                profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "Shop look";
                dof = profile.Add<DepthOfField>(true);
                colour = profile.Add<ColorAdjustments>(false);
                bloom = profile.Add<Bloom>(false);
            }
            if (r.volume != null)
            {
                r.volume.sharedProfile = profile;
                r.volume.isGlobal = true;
                r.volume.priority = 10f;
                r.volume.weight = 1f;
                r.volume.enabled = false;
            }
        }

        /// <summary>
        /// Apertures that SetFocus picks per shot; a larger value gives a deeper focus, so jacket
        /// and goggle close-ups keep more in focus than the menu view.
        /// </summary>
        const float ApertureMenu = 4f;
        const float ApertureClose = 7f;
        const float ApertureJacket = 16f;
        const float ApertureGoggles = 16f;
        const float GogglesFocalCap = 70f;
        const float GogglesFocusIn = 0.08f;

        /// <summary>
        /// Breath swings between 1 - 0.06 = 0.94 and 1.0 over 7 seconds; BreathHeld pins it at 1.
        /// </summary>
        const float NeonBreath = 0.06f;
        const float NeonBreathPeriod = 7f;
        public static bool BreathHeld;

        /// <summary>
        /// Factor applied to the window light in every shot except the two menu framings.
        /// </summary>
        const float CloseWindowGain = 1.3f;

        public static void Enter()
        {
            if (Inside || root == null) return;
            // Uses the street tuning's mood, or the enum value 1 when there is no street tuning.
            var mood = (LookMood)(StreetLookConfig.Tuning != null ? (int)StreetLookConfig.Tuning.mood : 1);
            // Read from disk on every entry, so edited JSON files take effect the next time the
            // shop is entered.
            tuning = ShopLookTuning.ForMood(mood, Application.streamingAssetsPath);

            // The snapshot must be taken before anything below changes these values.
            saved.ambientMode = RenderSettings.ambientMode;
            saved.sky = RenderSettings.ambientSkyColor;
            saved.equator = RenderSettings.ambientEquatorColor;
            saved.ground = RenderSettings.ambientGroundColor;
            saved.ambientIntensity = RenderSettings.ambientIntensity;
            saved.reflection = RenderSettings.reflectionIntensity;
            // Each light's values are saved only when the light exists; otherwise the previous
            // snapshot's values stay in the struct.
            if (root.sun != null) saved.sunIntensity = root.sun.intensity;

            if (root.riderKey != null)
            {
                saved.keyRot = root.riderKey.transform.rotation;
                saved.keyColour = root.riderKey.color;
                saved.keyIntensity = root.riderKey.intensity;
            }
            if (root.riderRim != null)
            {
                saved.rimRot = root.riderRim.transform.rotation;
                saved.rimColour = root.riderRim.color;
                saved.rimIntensity = root.riderRim.intensity;
            }

            // Recorded so Leave knows whether the prewarm started below needs finishing.
            saved.snowing = root.snowfall != null && root.snowfall.isPlaying;
            int n = root.glowMaterials.Length;
            // Sized to the current material count. Null entries keep zeroed slots, and Leave skips
            // the same null entries.
            saved.glowC = new Color[n * 4];
            saved.glowStrength = new float[n]; saved.glowSpan = new float[n]; saved.glowPeriod = new float[n];
            for (int i = 0; i < n; i++)
            {
                var m = root.glowMaterials[i];
                if (m == null) continue;
                saved.glowC[i * 4] = m.GetColor(C0); saved.glowC[i * 4 + 1] = m.GetColor(C1);
                saved.glowC[i * 4 + 2] = m.GetColor(C2); saved.glowC[i * 4 + 3] = m.GetColor(C3);
                saved.glowStrength[i] = m.GetFloat(Strength); saved.glowSpan[i] = m.GetFloat(Span);
                saved.glowPeriod[i] = m.GetFloat(Period);
            }

            if (root.interior != null) root.interior.SetActive(true);
            if (root.windowBacking != null) root.windowBacking.SetActive(false);
            if (root.snowfall != null)
            {
                // Snow that was already falling is handed to SnowPrewarm; otherwise it is stopped
                // and cleared at once.
                if (saved.snowing) SnowPrewarm.Begin(root.snowfall);
                else root.snowfall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            if (root.outsideSnow != null)
            {
                // Clearing and then simulating 6 seconds fills the view outside the window with
                // falling snow at once, instead of starting empty.
                root.outsideSnow.Clear(true);
                root.outsideSnow.Simulate(6f, true, true);
                root.outsideSnow.Play(true);
            }

            // Both must come before Apply, which returns early while Inside is false.
            if (root.volume != null) root.volume.enabled = true;
            Inside = true;
            Apply(tuning);
            Debug.Log("[Shop] look: in the shop (" + mood + ")");
        }

        public static void Leave()
        {
            if (!Inside) return;
            // Inside is cleared before the restore, so a Leave that fails part way cannot run a
            // second restore.
            Inside = false;

            if (root != null)
            {
                if (root.outsideSnow != null) root.outsideSnow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (root.interior != null) root.interior.SetActive(false);
                if (root.windowBacking != null) root.windowBacking.SetActive(true);
                if (root.volume != null) root.volume.enabled = false;
                if (root.sun != null) root.sun.intensity = saved.sunIntensity;

                if (root.riderKey != null)
                {
                    root.riderKey.transform.rotation = saved.keyRot;
                    root.riderKey.color = saved.keyColour;
                    root.riderKey.intensity = saved.keyIntensity;
                }
                if (root.riderRim != null)
                {
                    root.riderRim.transform.rotation = saved.rimRot;
                    root.riderRim.color = saved.rimColour;
                    root.riderRim.intensity = saved.rimIntensity;
                }

                // Bounded by both lengths; materials added since Enter keep their shop values.
                for (int i = 0; saved.glowStrength != null && i < root.glowMaterials.Length && i < saved.glowStrength.Length; i++)
                {
                    var m = root.glowMaterials[i];
                    if (m == null) continue;
                    m.SetColor(C0, saved.glowC[i * 4]); m.SetColor(C1, saved.glowC[i * 4 + 1]);
                    m.SetColor(C2, saved.glowC[i * 4 + 2]); m.SetColor(C3, saved.glowC[i * 4 + 3]);
                    m.SetFloat(Strength, saved.glowStrength[i]); m.SetFloat(Span, saved.glowSpan[i]);
                    m.SetFloat(Period, saved.glowPeriod[i]);
                }

                // Pairs with the SnowPrewarm.Begin call in Enter, which ran only when snow was
                // falling.
                if (root.snowfall != null && saved.snowing) SnowPrewarm.Finish();
            }

            // Ambient settings are restored even when root has since been unbound.
            RenderSettings.ambientMode = saved.ambientMode;
            RenderSettings.ambientSkyColor = saved.sky;
            RenderSettings.ambientEquatorColor = saved.equator;
            RenderSettings.ambientGroundColor = saved.ground;
            RenderSettings.ambientIntensity = saved.ambientIntensity;
            RenderSettings.reflectionIntensity = saved.reflection;

            // Runs last, so the street look's own settings sit on top of the restored snapshot.
            if (root != null && root.streetLook != null) root.streetLook.Apply();
            Debug.Log("[Shop] look: back on the street");
        }

        /// <summary>
        /// Can also be called while inside to retune live. Ambient colours are premultiplied by the
        /// intensity: the default sky 0.16, 0.18, 0.26 at intensity 0.5 becomes 0.08, 0.09, 0.13.
        /// </summary>
        public static void Apply(ShopLookTuning t)
        {
            if (!Inside || root == null || t == null) return;
            tuning = t;

            float a = Mathf.Max(0f, t.shopAmbientIntensity);
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(t.shopAmbientSkyR, t.shopAmbientSkyG, t.shopAmbientSkyB) * a;
            RenderSettings.ambientEquatorColor = new Color(t.shopAmbientEquatorR, t.shopAmbientEquatorG, t.shopAmbientEquatorB) * a;
            RenderSettings.ambientGroundColor = new Color(t.shopAmbientGroundR, t.shopAmbientGroundG, t.shopAmbientGroundB) * a;
            RenderSettings.reflectionIntensity = Mathf.Clamp01(t.shopReflection);

            // Scales the saved street value rather than the current one, so repeated Apply calls
            // do not compound; the default 0.12 keeps 12 percent of the sun.
            if (root.sun != null) root.sun.intensity = saved.sunIntensity * Mathf.Max(0f, t.shopSunKeep);

            if (root.riderKey != null)
            {
                root.riderKey.color = new Color(t.shopKeyR, t.shopKeyG, t.shopKeyB);
                root.riderKey.intensity = Mathf.Max(0f, t.shopKeyIntensity);
            }
            if (root.riderRim != null)
            {
                root.riderRim.color = new Color(t.shopRimR, t.shopRimG, t.shopRimB);
                root.riderRim.intensity = Mathf.Max(0f, t.shopRimIntensity);
            }
            // Aims from the yaw of the last framing, which SetShot keeps updated.
            AimRiderLights();

            // One colour-temperature conversion feeds both the rider lamp and the pendants; ranges
            // are floored at 0.1.
            Color lamp = StreetLookMath.Kelvin(t.shopLampKelvin);
            if (root.riderLamp != null)
            {
                root.riderLamp.color = lamp;
                root.riderLamp.intensity = Mathf.Max(0f, t.shopLampIntensity);
                root.riderLamp.range = Mathf.Max(0.1f, t.shopLampRange);
            }
            foreach (var l in root.pendants)
            {
                if (l == null) continue;
                l.color = lamp;
                l.intensity = Mathf.Max(0f, t.shopPendantIntensity);
                l.range = Mathf.Max(0.1f, t.shopLampRange);
            }
            foreach (var l in root.signLights)
            {
                if (l == null) continue;
                l.intensity = Mathf.Max(0f, t.shopSignLight);
                l.range = Mathf.Max(0.1f, t.shopSignRange);
            }

            if (root.windowLight != null)
            {
                root.windowLight.color = new Color(t.shopWindowLightR, t.shopWindowLightG, t.shopWindowLightB);
                root.windowLight.intensity = Mathf.Max(0f, t.shopWindowLight);
            }

            // Emission is scaled from the root's stored base colours, not the material's current
            // colour, so reapplying does not compound. The sign loop runs over the shorter of the
            // two arrays.
            if (root.bulbMaterial != null) root.bulbMaterial.SetColor("_EmissionColor", root.bulbEmission * Mathf.Max(0f, t.shopBulbGlow));
            for (int i = 0; i < root.signMaterials.Length && i < root.signEmission.Length; i++)
                if (root.signMaterials[i] != null) root.signMaterials[i].SetColor("_EmissionColor", root.signEmission[i] * Mathf.Max(0f, t.shopSignGlow));

            // Materials flagged in glowOutside get the outside strength instead.
            ApplyGlow(t, root.glowMaterials, root.glowOutside);

            if (root.outsideSnow != null)
            {
                var em = root.outsideSnow.emission;
                // The tuning value is the window snow's particles per second, 260 by default.
                em.rateOverTime = Mathf.Max(0f, t.shopWindowSnow);
            }

            if (colour != null)
            {
                colour.active = true;
                colour.postExposure.Override(t.shopExposure);
            }
            if (bloom != null)
            {
                bloom.active = true;
                bloom.intensity.Override(Mathf.Max(0f, t.shopBloomIntensity));
                bloom.threshold.Override(Mathf.Max(0f, t.shopBloomThreshold));
            }
            if (dof != null)
            {
                // Mode 0 turns depth of field off, 1 selects Gaussian and any other value Bokeh.
                // The aperture set here is replaced by SetFocus through the SetShot call below.
                dof.active = t.shopDofMode != 0;
                dof.mode.Override(t.shopDofMode == 1 ? DepthOfFieldMode.Gaussian : DepthOfFieldMode.Bokeh);
                dof.aperture.Override(Mathf.Clamp(t.shopDofAperture, 1f, 32f));
                dof.gaussianMaxRadius.Override(Mathf.Clamp(t.shopDofRadius, 0.5f, 1.5f));
                dof.highQualitySampling.Override(true);
            }

            // Reframes the current shot so focus, aperture, light aim and window gain follow the
            // new tuning.
            SetShot(shot);
        }

        /// <summary>
        /// Does not check Inside, so it can tint any material set. A missing or short outside array
        /// counts those materials as inside.
        /// </summary>
        public static void ApplyGlow(ShopLookTuning t, Material[] mats, bool[] outside)
        {
            if (t == null || mats == null) return;
            for (int i = 0; i < mats.Length; i++)
            {
                var m = mats[i];
                if (m == null) continue;
                m.SetColor(C0, new Color(t.shopGlowPinkR, t.shopGlowPinkG, t.shopGlowPinkB));
                m.SetColor(C1, new Color(t.shopGlowOrangeR, t.shopGlowOrangeG, t.shopGlowOrangeB));
                m.SetColor(C2, new Color(t.shopGlowYellowR, t.shopGlowYellowG, t.shopGlowYellowB));
                m.SetColor(C3, new Color(t.shopGlowCyanR, t.shopGlowCyanG, t.shopGlowCyanB));
                bool o = outside != null && i < outside.Length && outside[i];
                m.SetFloat(Strength, Mathf.Max(0f, o ? t.shopGlowOutside : t.shopGlowStrength));
                m.SetFloat(Span, t.shopGlowSpan);
                m.SetFloat(Period, Mathf.Max(0f, t.shopGlowDrift));
            }
        }

        /// <summary>
        /// t is in seconds: t = 0 gives 0.97, t = 1.75 gives 1.0 and t = 5.25 gives 0.94.
        /// </summary>
        public static float Breath(float t)
        {
            if (BreathHeld) return 1f;
            return 1f - NeonBreath * 0.5f + NeonBreath * 0.5f * Mathf.Sin(t * Mathf.PI * 2f / NeonBreathPeriod);
        }

        /// <summary>
        /// The key light turns with the camera and the rim light sits opposite it. With cameraYaw
        /// 40, the default key yaw is 40 + 35 = 75 and the rim yaw is 40 + 180 - 25 = 195.
        /// </summary>
        static void AimRiderLights()
        {
            if (tuning == null || root == null) return;
            if (root.riderKey != null)
                root.riderKey.transform.rotation = Quaternion.Euler(tuning.shopKeyPitch, cameraYaw + tuning.shopKeyYaw, 0f);
            if (root.riderRim != null)
                root.riderRim.transform.rotation = Quaternion.Euler(tuning.shopRimPitch, cameraYaw + 180f + tuning.shopRimYaw, 0f);
        }

        /// <summary>
        /// Menu framing and a yaw of 40 are used until the first successful SetShot.
        /// </summary>
        static ShopShotKind shot = ShopShotKind.Menu;
        static float cameraYaw = 40f;

        /// <summary>
        /// The shot kind is stored even if framing fails. Yaw changes only when the view has a
        /// horizontal component, so a straight-down framing keeps the previous yaw. Outside the
        /// shop only shot and yaw are updated, so the next Enter still aims correctly.
        /// </summary>
        public static void SetShot(ShopShotKind kind)
        {
            shot = kind;
            if (root == null || !root.Frame(kind, out Vector3 from, out Vector3 to, out float fieldOfView, out float distance)) return;

            Vector3 flat = to - from;
            flat.y = 0f;
            if (flat.sqrMagnitude > 1e-6f) cameraYaw = Quaternion.LookRotation(flat).eulerAngles.y;

            if (!Inside) return;
            AimRiderLights();
            ShotGains(kind);
            SetFocus(distance, fieldOfView);
        }

        static void ShotGains(ShopShotKind kind)
        {
            if (tuning == null || root == null) return;
            // Only the two menu framings count as far; every other shot multiplies the window
            // light, e.g. 2.2 becomes 2.86.
            bool close = kind != ShopShotKind.Menu && kind != ShopShotKind.MenuFar;
            if (root.windowLight != null)
                root.windowLight.intensity = Mathf.Max(0f, tuning.shopWindowLight) * (close ? CloseWindowGain : 1f);
        }

        /// <summary>
        /// Depth of field follows the stored shot, not a parameter. Focus is floored at 0.2, and
        /// goggles pull it 0.08 nearer.
        /// </summary>
        public static void SetFocus(float distance, float fieldOfView)
        {
            if (dof == null || tuning == null) return;
            bool goggles = shot == ShopShotKind.Goggles;
            float focus = Mathf.Max(0.2f, distance - (goggles ? GogglesFocusIn : 0f));
            dof.focusDistance.Override(focus);

            // Treats the tuned focal length as correct for a 40 degree field of view. At 40
            // degrees the factor is 1, so 110 stays 110. At 20 degrees it is sqrt(tan 20 / tan
            // 10), about 1.44, giving about 158. The field of view is clamped to 5..120 first.
            float focal = tuning.shopDofFocal * Mathf.Sqrt(Mathf.Tan(20f * Mathf.Deg2Rad) / Mathf.Tan(Mathf.Clamp(fieldOfView, 5f, 120f) * 0.5f * Mathf.Deg2Rad));
            if (goggles) focal = Mathf.Min(focal, GogglesFocalCap);
            dof.focalLength.Override(Mathf.Clamp(focal, 1f, 300f));

            // Menu framings use 4, goggles and jacket 16 and every other shot 7, overriding the
            // tuning's shopDofAperture.
            float aperture = shot == ShopShotKind.Menu || shot == ShopShotKind.MenuFar ? ApertureMenu
                : goggles ? ApertureGoggles
                : shot == ShopShotKind.Jacket ? ApertureJacket : ApertureClose;
            dof.aperture.Override(Mathf.Clamp(aperture, 1f, 32f));

            // The blur band starts and ends past the focus, and the end is kept at least 0.1 past
            // the start. Focus 2 with the defaults 0.8 and 4 gives 2.8 to 6.
            dof.gaussianStart.Override(focus + Mathf.Max(0f, tuning.shopDofStart));
            dof.gaussianEnd.Override(focus + Mathf.Max(tuning.shopDofStart + 0.1f, tuning.shopDofEnd));
        }
    }

    /// <summary>
    /// Public fields are the JSON keys read by JsonUtility; keys a file omits keep these defaults.
    /// </summary>
    [System.Serializable]
    public sealed class ShopLookTuning
    {
        public float shopAmbientSkyR = 0.16f, shopAmbientSkyG = 0.18f, shopAmbientSkyB = 0.26f;
        public float shopAmbientEquatorR = 0.52f, shopAmbientEquatorG = 0.38f, shopAmbientEquatorB = 0.26f;
        public float shopAmbientGroundR = 0.68f, shopAmbientGroundG = 0.46f, shopAmbientGroundB = 0.30f;
        public float shopAmbientIntensity = 1.0f;
        public float shopReflection = 0.30f;
        public float shopSunKeep = 0.12f;

        public float shopLampKelvin = 2700f;
        public float shopLampIntensity = 12.0f;
        public float shopLampRange = 9.0f;
        public float shopPendantIntensity = 9.0f;
        public float shopBulbGlow = 2.6f;
        public float shopSignGlow = 1.6f;
        public float shopSignLight = 0.4f;
        public float shopSignRange = 1.8f;

        public float shopWindowLightR = 0.55f, shopWindowLightG = 0.66f, shopWindowLightB = 1.0f;
        public float shopWindowLight = 2.2f;

        public float shopGlowPinkR = 1.0f, shopGlowPinkG = 0.176f, shopGlowPinkB = 0.584f;
        /// <summary>
        /// The orange and yellow blue channels have no initializer, so they default to 0.
        /// </summary>
        public float shopGlowOrangeR = 1.0f, shopGlowOrangeG = 0.416f, shopGlowOrangeB;
        public float shopGlowYellowR = 1.0f, shopGlowYellowG = 0.898f, shopGlowYellowB;
        public float shopGlowCyanR = 0.098f, shopGlowCyanG = 0.827f, shopGlowCyanB = 1.0f;
        public float shopGlowStrength = 0.55f;
        public float shopGlowOutside = 0.85f;
        public float shopGlowSpan = 0.8f;
        public float shopGlowDrift = 24f;

        public float shopKeyR = 1.0f, shopKeyG = 0.82f, shopKeyB = 0.62f;
        public float shopKeyIntensity = 2.8f;
        public float shopKeyPitch = 32f;
        public float shopKeyYaw = 35f;
        public float shopRimR = 0.62f, shopRimG = 0.74f, shopRimB = 1.0f;
        public float shopRimIntensity = 1.8f;
        public float shopRimPitch = 18f;
        public float shopRimYaw = -25f;

        public float shopExposure = 0.45f;
        public float shopBloomIntensity = 0.8f;
        public float shopBloomThreshold = 1.1f;
        public int shopDofMode = 2;
        public float shopDofAperture = 1.6f;
        public float shopDofFocal = 110f;
        public float shopDofStart = 0.8f;
        public float shopDofEnd = 4.0f;
        public float shopDofRadius = 1.2f;
        public float shopWindowSnow = 260f;

        /// <summary>
        /// Makes an independent copy through a JSON round trip.
        /// </summary>
        public ShopLookTuning Copy()
        {
            return JsonUtility.FromJson<ShopLookTuning>(JsonUtility.ToJson(this));
        }

        /// <summary>
        /// Loading is layered: built-in defaults, then look.json, then the mood's file. Each later
        /// file overrides only the keys it contains, and a null mood file is skipped.
        /// </summary>
        public static ShopLookTuning ForMood(LookMood mood, string streamingAssets)
        {
            var t = new ShopLookTuning();
            Overwrite(t, System.IO.Path.Combine(streamingAssets, "Look", "look.json"));
            string file = StreetLookConfig.MoodFile(mood);
            if (file != null) Overwrite(t, System.IO.Path.Combine(streamingAssets, "Look", file));
            return t;
        }

        /// <summary>
        /// A missing file only logs a warning, and read or parse exceptions are logged instead of
        /// thrown, so loading carries on with whatever values t already holds.
        /// </summary>
        static void Overwrite(ShopLookTuning t, string path)
        {
            try
            {
                if (System.IO.File.Exists(path)) JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(path), t);
                else Debug.LogWarning("[Shop] " + path + ": no such file, the shop's light keeps its defaults");
            }
            catch (System.Exception e)
            {
                Debug.LogError("[Shop] " + path + " not read: " + e.Message);
            }
        }
    }

}
