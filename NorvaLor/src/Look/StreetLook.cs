/*
 * Sets up the street scene's lighting from one shared tuning object and keeps it current. On wake
 * it clones the bulb, window and flake materials and the post profile, so run-time edits stay off
 * the assets. It also records a glow point above each lamp, may build the far city, then calls
 * Apply. On start it registers four tuning windows, whose edits all lead back to Apply, and reads
 * the command-line knobs. Apply pushes the tuning, in a fixed order, onto a generated sky cubemap,
 * the render settings, the lights, the material copies, the post volume and the shader globals,
 * then raises Applied; LateUpdate rebuilds one glow particle per lamp each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look
{
    /// <summary>
    /// The street's light scene at run time. It draws the sky from one model ( <see cref="StreetLookMath.Sky"/> over
    /// each direction, into a cubemap the reflection also reads ), sets the ambient and the fog, applies the key (its
    /// direction from <c>keyYaw/keyPitch</c>), the lamps and the glow round them, and the post stack (bloom,
    /// tonemapping, colour grade, split toning and a vignette). Change a number in the Tuning window or pass
    /// <c>-tuningSet</c>.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed class StreetLook : MonoBehaviour
    {
        /// <summary>
        /// The four titles name the tuning windows. The same strings followed by a dot are the only
        /// path prefixes -tuningSet accepts, and -tuningShow matches them ignoring case.
        /// </summary>
        public const string Title = "Light";
        public const string SnowTitle = "Snow surface";
        public const string HouseTitle = "Houses";
        public const string CityTitle = "City";

        /// <summary>
        /// Shorthand for the hint tables below. A NaN min and max marks a row with no range to
        /// slide through, as for mood and skyline.
        /// </summary>
        private static TuningHint H(string label, string unit, float min, float max) => new TuningHint(label, unit, min, max);

        /// <summary>Hints the name can't give (the label, the unit and the slider's range).</summary>
        public static readonly Dictionary<string, TuningHint> Hints = new Dictionary<string, TuningHint>
        {
            ["mood"] = H("Mood", "", float.NaN, float.NaN),            // no range to slide through
            ["skyBrightness"] = H("Sky brightness", "×", 0f, 2f),
            ["ambientIntensity"] = H("Shade brightness (ambient)", "×", 0f, 2f),
            ["shadeBlue"] = H("Shade colour strength", "×", 0f, 2f),
            ["keyIntensity"] = H("Sun (last light) / sky light from the side (blue hour)", "", 0f, 4f),
            ["lampIntensity"] = H("Lamp brightness", "", 0f, 150f),
            ["lampKelvin"] = H("Lamp warmth (lower = warmer)", "K", 1800f, 5500f),
            ["lampConeAngle"] = H("Lamp pool width", "deg", 60f, 170f),
            ["glowStrength"] = H("Glow round the lamps", "", 0f, 1f),
            ["flakeLight"] = H("Snowflakes in the lamplight", "×", 0f, 5f),
            ["windowGlow"] = H("Window glow", "×", 0f, 3f),
            ["hazeDensity"] = H("Haze", "", 0f, 0.04f),
            ["exposure"] = H("Exposure", "EV", -2f, 2f),
            ["bloomIntensity"] = H("Bloom (lamps and windows)", "", 0f, 3f),
            ["splitStrength"] = H("Blue shadows, warm highlights", "", 0f, 1f),
        };

        /// <summary>The Snow surface window's hints; the rest slide from the name.</summary>
        public static readonly Dictionary<string, TuningHint> SnowHints = new Dictionary<string, TuningHint>
        {
            ["snowShadeBlue"] = H("Shade blueness", "", 0f, 1f),
            ["snowOcclusionBlue"] = H("Corners and undersides: deeper blue", "", 0f, 1f),
            ["snowWrap"] = H("Soft cool edge", "", 0f, 1f),
            ["snowForward"] = H("Glow toward a light", "", 0f, 1.5f),
            ["glintAmount"] = H("Glint brightness", "", 0f, 30f),
            ["glintSize"] = H("Glint size", "px", 0.5f, 6f),
            ["glintDensity"] = H("How many glints", "", 0f, 1f),
            ["rutDepth"] = H("Rut depth", "m", 0f, 0.1f),
            ["rutSheen"] = H("Sheen on the ruts", "", 0f, 2f),
            ["undulation"] = H("Undulation (0.5 to 3 m)", "", 0f, 0.4f),
            ["grain"] = H("Grain", "", 0f, 0.5f),
        };

        /// <summary>The Houses window's hints; colours and ranks slide from the names.</summary>
        public static readonly Dictionary<string, TuningHint> HouseHints = new Dictionary<string, TuningHint>
        {
            ["housePastel"] = H("Pastel strength", "", 0f, 1f),
            ["houseLitShare"] = H("Houses with lights on", "", 0f, 1f),
            ["houseFloorShare"] = H("Floors lit in those", "", 0f, 1f),
            ["houseSnow"] = H("Snow dusting on sills and ledges", "", 0f, 2f),
            ["glassReflection"] = H("Window glass: reflection", "×", 0f, 2f),
            ["roomBrightness"] = H("Window rooms: brightness", "", 0f, 5f),
            ["roomCurtainShare"] = H("Windows with curtains", "", 0f, 1f),
            ["roomLampShare"] = H("Windows with a lamp far inside", "", 0f, 1f),
        };

        /// <summary>The City window's hints.</summary>
        public static readonly Dictionary<string, TuningHint> CityHints = new Dictionary<string, TuningHint>
        {
            ["skyline"] = H("City across the valley", "", float.NaN, float.NaN),
            ["skylineStrength"] = H("Strength against the sky", "×", 0f, 2f),
            ["skylineWindows"] = H("Windows lit", "", 0f, 1f),
            ["skylineHeight"] = H("How high it stands", "×", 0f, 2f),
        };

        /// <summary>
        /// Shader property ids are looked up once. These name globals set by ApplyHouses, so any
        /// shader reading those names picks up the values, whichever material draws it.
        /// </summary>
        private static readonly int WallsId = Shader.PropertyToID("_NKWalls");
        private static readonly int TrimsId = Shader.PropertyToID("_NKTrims");
        private static readonly int RoofsId = Shader.PropertyToID("_NKRoofs");
        private static readonly int HouseId = Shader.PropertyToID("_NKHouse");
        private static readonly int HouseSnowId = Shader.PropertyToID("_NKHouseSnow");
        private static readonly int GlassId = Shader.PropertyToID("_NKGlass");
        private static readonly int Glass2Id = Shader.PropertyToID("_NKGlass2");
        private static readonly int Glass3Id = Shader.PropertyToID("_NKGlass3");
        /// <summary>
        /// Handles from registering the Snow surface, Houses and City windows in Start.
        /// ApplyScriptedArgs unfolds them, and OnDestroy unregisters only the ones that are set.
        /// </summary>
        private TuningSection snowSection;
        private TuningSection houseSection;
        private TuningSection citySection;
        /// <summary>
        /// Globals set by ApplySnow, one vector each.
        /// </summary>
        private static readonly int SnowShadeId = Shader.PropertyToID("_NKSnowShade");
        private static readonly int SnowLightId = Shader.PropertyToID("_NKSnowLight");
        private static readonly int SnowGlintId = Shader.PropertyToID("_NKSnowGlint");
        private static readonly int SnowFormId = Shader.PropertyToID("_NKSnowForm");
        private static readonly int SnowRutId = Shader.PropertyToID("_NKSnowRut");
        /// <summary>
        /// Created on the first ApplySky that has a sky material, redrawn on every later one, and
        /// destroyed in OnDestroy.
        /// </summary>
        private Cubemap sky;
        /// <summary>The faces' edge, in texels.</summary>
        public const int SkyFace = 32;

        /// <summary>
        /// Only the largest channel of this colour is used: it scales the lamp colour, so the bulbs
        /// take their hue from lampKelvin, not from here.
        /// </summary>
        [Tooltip("The bulbs' and lit windows' emission as built (the multipliers act on these).")]
        public Color bulbEmission = new Color(6.0f, 4.4f, 2.4f);
        /// <summary>
        /// Unlike the bulbs, the windows keep this hue and are only scaled by windowGlow.
        /// </summary>
        [Tooltip("The bulbs' and lit windows' emission as built (the multipliers act on these).")]
        public Color windowEmission = new Color(2.4f, 1.6f, 0.75f);

        /// <summary>
        /// Handed to CitySkyline.Create once in Awake, so changing it afterwards doesn't move the
        /// city.
        /// </summary>
        [Tooltip("The street's centre at its end, at its lowest height: the city stands beyond it.")]
        public Vector3 skylineStreetEnd = new Vector3(0f, -33f, 276f);

        /// <summary>
        /// Read once in Awake when the glow heads are placed, so later changes don't move the glow.
        /// </summary>
        [Tooltip("m above each lamp's light where the glow sits (the bulb's centre).")]
        public float glowLift = 0.1f;
        [Header("Set by the scene builder")]
        public Light key;
        public Light riderRim;
        public Light riderFill;
        /// <summary>
        /// Apply forces each non-null lamp to a spot light. Null slots are skipped there but still
        /// get a glow particle, at the world origin.
        /// </summary>
        public Light[] lamps;
        public Volume volume;
        public Material skyMaterial;
        public Material bulbMaterial;
        public Material windowMaterial;
        public Material flakeMaterial;
        public ParticleSystem glow;
        [Tooltip("The far city's cards (NorvaLor/Skyline); none: no city.")]
        public Material skylineMaterial;
        /// <summary>
        /// Run-time clones of the three shared materials, made in Awake by CopyOnto. Each is null
        /// when its shared material is unset, and Apply then skips it.
        /// </summary>
        private Material bulbCopy;
        private Material windowCopy;
        private Material flakeCopy;
        private CitySkyline skyline;
        /// <summary>
        /// Empty until Awake finds lamps, which lets LateUpdate return early when there are none.
        /// Once set, both arrays have one slot per lamp.
        /// </summary>
        private Vector3[] heads = Array.Empty<Vector3>();
        private ParticleSystem.Particle[] glowParticles = Array.Empty<ParticleSystem.Particle>();
        /// <summary>
        /// The clone of the volume's profile made in Awake; ApplyPost does nothing while it is
        /// null.
        /// </summary>
        private VolumeProfile profile;
        private TuningSection section;
        /// <summary>
        /// Cached from Camera.main the first time LateUpdate finds one.
        /// </summary>
        private Camera cam;

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int SkyTexId = Shader.PropertyToID("_Tex");

        /// <summary>Fires after <see cref="Apply"/> with the values it applied.</summary>
        public static event Action<StreetLookTuning> Applied;

        /// <summary>
        /// The shared tuning object from StreetLookConfig. The tuning windows edit its fields in
        /// place, so Apply always reads the current values.
        /// </summary>
        public StreetLookTuning Tuning { get; private set; }
        public VolumeProfile Profile => profile;

        private void Awake()
        {
            // The tuning must be taken first, because Apply at the end of Awake reads it.
            Tuning = StreetLookConfig.Tuning;
            // Cloning must come before Apply, so the emission and colour writes land on the copies
            // the renderers now use.
            bulbCopy = CopyOnto(bulbMaterial);
            windowCopy = CopyOnto(windowMaterial);
            flakeCopy = CopyOnto(flakeMaterial);
            // Edit a copy of the profile, not the Project asset (it would keep the last values beyond the session).
            if (volume != null && volume.sharedProfile != null)
            {
                // Assigning the clone back to sharedProfile makes the volume render it, and
                // ApplyPost writes onto it from then on.
                profile = Instantiate(volume.sharedProfile);
                profile.name = volume.sharedProfile.name + " (look)";
                volume.sharedProfile = profile;
            }

            if (lamps != null)
            {
                heads = new Vector3[lamps.Length];
                for (int i = 0; i < lamps.Length; i++)
                {
                    // Each glow sits glowLift metres above its lamp's position at this moment. A
                    // lamp at (2, 5, 10) with the default 0.1 puts its glow at (2, 5.1, 10); a
                    // missing lamp leaves its glow at the origin.
                    heads[i] = lamps[i] != null ? lamps[i].transform.position + Vector3.up * glowLift : Vector3.zero;
                }

                glowParticles = new ParticleSystem.Particle[lamps.Length];
            }

            if (glow != null)
            {
                // The particles are written by hand in LateUpdate; the system is played so that it
                // renders them.
                glow.Play();
            }

            // The city is built only when a skyline material is set; Apply then updates it after
            // every change.
            if (skylineMaterial != null)
            {
                // The city across the valley, beyond the street's end.
                skyline = CitySkyline.Create(transform, skylineMaterial, skylineStreetEnd);
            }

            // Applies once before the first frame, so the scene starts from the tuning's values;
            // the tuning windows are not registered yet at this point.
            Apply();
        }

        /// <summary>
        /// A copy of the shared material, put onto every renderer in the scene that uses it, so its colours can change
        /// here without Play mode writing them back to the asset.
        /// </summary>
        private static Material CopyOnto(Material shared)
        {
            // With no shared material there is nothing to swap, and the caller keeps null.
            if (shared == null)
            {
                return null;
            }

            var copy = new Material(shared) { name = shared.name + " (look)" };
            // Scans every renderer, inactive ones included, so objects switched on later also show
            // the copy.
            foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Include))
            {
                // sharedMaterials hands back an array copy. The swapped slots only take effect
                // when it is assigned back, and renderers with no match are left untouched.
                var materials = renderer.sharedMaterials;
                var replaced = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == shared)
                    {
                        materials[i] = copy;
                        replaced = true;
                    }
                }

                if (replaced)
                {
                    renderer.sharedMaterials = materials;
                }
            }

            return copy;
        }

        private void Start()
        {
            // The Light window's callback also handles mood; the other three just re-run Apply.
            // Registration must come before ApplyScriptedArgs, which unfolds these sections and
            // looks up their fields by path.
            section = TuningRegistry.Register(Tuning, Title, Hints, true, OnLightChanged);
            // The Snow surface window's rows move the surface globals.
            snowSection = TuningRegistry.Register(Tuning, SnowTitle, SnowHints, true, _ => Apply());
            // The Houses window's rows move the house globals.
            houseSection = TuningRegistry.Register(Tuning, HouseTitle, HouseHints, true, _ => Apply());
            // The City window's rows move the far city.
            citySection = TuningRegistry.Register(Tuning, CityTitle, CityHints, true, _ => Apply());
            // The log counts the rows of the Light, Snow surface and Houses sections. It reports
            // the city as on only when a skyline exists and Tuning.skyline is set.
            Debug.Log($"[Look] Light section {section.Fields.Count} rows, Snow surface "
                + $"{snowSection.Fields.Count} rows, Houses {houseSection.Fields.Count} rows; mood {Tuning.mood}; lamps "
                + $"{(lamps != null ? lamps.Length : 0)}; sky {(skyMaterial != null ? "on" : "off")}; city "
                + $"{(skyline != null && Tuning.skyline ? "on" : "off")}; profile "
                + (profile != null ? $"{profile.components.Count} effects" : "none"));
            // Runs last, once every section exists.
            ApplyScriptedArgs();
        }

        /// <summary>
        /// Called by the Light window after a field changes. When f is null it only re-applies.
        /// </summary>
        private void OnLightChanged(TuningField f)
        {
            // Picking a mood copies its curated values.
            if (f != null && f.Path == "mood")
            {
                // The mood's values are copied before Apply, so they, not the values they replace,
                // are pushed out.
                StreetLookConfig.CopyMood(Tuning.mood, Tuning);
            }

            Apply();
        }

        /// <summary>
        /// Writes the parameters onto the sky, the ambient, the fog, the lights, the materials and the post: once on
        /// start and after every change.
        /// </summary>
        public void Apply()
        {
            // The sky is redrawn first. Applied is raised last, so listeners see every target
            // already holding the new values.
            StreetLookTuning t = Tuning;
            ApplySky(t);

            // Ambient: three colours, each scaled by StreetLookMath.Ambient; the reflection comes from the sky's cubemap.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            // Trilight mode reads these three colours for sky, horizon and ground. Each is passed
            // through StreetLookMath.Ambient along with the whole tuning.
            RenderSettings.ambientSkyColor = StreetLookMath.Ambient(StreetLookMath.Rgb(t.ambientSkyR, t.ambientSkyG, t.ambientSkyB), t);
            RenderSettings.ambientEquatorColor = StreetLookMath.Ambient(StreetLookMath.Rgb(t.ambientEquatorR, t.ambientEquatorG, t.ambientEquatorB), t);
            RenderSettings.ambientGroundColor = StreetLookMath.Ambient(StreetLookMath.Rgb(t.ambientGroundR, t.ambientGroundG, t.ambientGroundB), t);

            // Fog is switched off entirely at zero haze. A negative density also leaves it off and
            // is clamped to 0.
            RenderSettings.fog = t.hazeDensity > 0f;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = Mathf.Max(0f, t.hazeDensity);
            RenderSettings.fogColor = StreetLookMath.Haze(t);

            if (key != null)
            {
                key.color = StreetLookMath.Rgb(t.keyR, t.keyG, t.keyB);
                key.intensity = Mathf.Max(0f, t.keyIntensity);
                // Pitch turns about x and yaw about y, with no roll; a pitch of 90 points the
                // light straight down.
                key.transform.rotation = Quaternion.Euler(t.keyPitch, t.keyYaw, 0f);
                key.shadowStrength = Mathf.Clamp01(t.keyShadowStrength);
            }

            // The lamps: spots, one colour, one strength; the glow follows in LateUpdate.
            Color warm = StreetLookMath.Kelvin(t.lampKelvin);
            // One colour from lampKelvin serves the lamps, the bulbs and, in LateUpdate, the glow.
            if (lamps != null)
            {
                foreach (var l in lamps)
                {
                    if (l == null)
                    {
                        continue;
                    }

                    l.type = LightType.Spot;
                    l.color = warm;
                    l.intensity = Mathf.Max(0f, t.lampIntensity);
                    // The 0.1 m range floor and the 1 to 179 degree cone clamp keep the spot valid
                    // whatever the slider holds; the inner cone comes from
                    // StreetLookMath.InnerCone.
                    l.range = Mathf.Max(0.1f, t.lampRange);
                    l.spotAngle = Mathf.Clamp(t.lampConeAngle, 1f, 179f);
                    l.innerSpotAngle = StreetLookMath.InnerCone(t);
                }
            }

            // The bulbs and the lit windows: their emission as built times their strengths.
            float bulbPeak = Mathf.Max(bulbEmission.r, Mathf.Max(bulbEmission.g, bulbEmission.b));
            // With the default bulbEmission (6.0, 4.4, 2.4) the peak is 6.0, so at lampHeadGlow 1
            // the bulb emits the lamp colour times 6.
            if (bulbCopy != null)
            {
                bulbCopy.SetColor(EmissionId, warm * bulbPeak * Mathf.Max(0f, t.lampHeadGlow));
            }
            if (windowCopy != null)
            {
                windowCopy.SetColor(EmissionId, windowEmission * Mathf.Max(0f, t.windowGlow));
            }

            // The flakes: their base colour carries the lamplight strength (alpha kept), their emission the glow.
            if (flakeCopy != null)
            {
                // The alpha is read back from the copy, so transparency set on the material
                // survives; a material without _BaseColor gets 1.
                float alpha = flakeCopy.HasProperty(BaseColorId) ? flakeCopy.GetColor(BaseColorId).a : 1f;
                // flakeLight goes in unclamped, as a grey level on all three channels.
                flakeCopy.SetColor(BaseColorId, new Color(t.flakeLight, t.flakeLight, t.flakeLight, alpha));
                flakeCopy.SetColor(EmissionId, Color.white * Mathf.Max(0f, t.flakeGlow));
            }

            if (riderRim != null)
            {
                riderRim.intensity = Mathf.Max(0f, t.riderRim);
                // The rider lights build their colour from the raw components with new Color, not
                // through StreetLookMath.Rgb as the key does.
                riderRim.color = new Color(t.riderRimR, t.riderRimG, t.riderRimB);
            }
            if (riderFill != null)
            {
                riderFill.intensity = Mathf.Max(0f, t.riderFill);
                riderFill.color = new Color(t.riderFillR, t.riderFillG, t.riderFillB);
            }

            // Post, the surface globals and the city follow; ApplySnow also sets the house
            // globals.
            ApplyPost(t);
            ApplySnow(t);
            if (skyline != null)
            {
                skyline.Apply(t);
            }

            Applied?.Invoke(t);
        }

        /// <summary>
        /// The snow surface's shader globals (shade, light, glint, form and ruts), then the houses'.
        /// </summary>
        public static void ApplySnow(StreetLookTuning t)
        {
            // Static and global: the values reach every shader that reads these names, whichever
            // object draws it, and no instance is needed to call it.
            Shader.SetGlobalVector(SnowShadeId, StreetLookMath.SnowShade(t));
            Shader.SetGlobalVector(SnowLightId, StreetLookMath.SnowLight(t));
            Shader.SetGlobalVector(SnowGlintId, StreetLookMath.SnowGlint(t));
            Shader.SetGlobalVector(SnowFormId, StreetLookMath.SnowForm(t));
            Shader.SetGlobalVector(SnowRutId, StreetLookMath.SnowRut(t));
            ApplyHouses(t);
        }

        /// <summary>
        /// The wall, trim and roof palettes, the façade shading, the dusting and the window glass as shader globals.
        /// </summary>
        public static void ApplyHouses(StreetLookTuning t)
        {
            // Palette indices 0, 1 and 2 are read with 12, 4 and 4 entries, for walls, trims and
            // roofs.
            Shader.SetGlobalVectorArray(WallsId, StreetLookMath.PaletteLinear(t, 0, 12));
            Shader.SetGlobalVectorArray(TrimsId, StreetLookMath.PaletteLinear(t, 1, 4));
            Shader.SetGlobalVectorArray(RoofsId, StreetLookMath.PaletteLinear(t, 2, 4));
            Shader.SetGlobalVector(HouseId, StreetLookMath.House(t));
            Shader.SetGlobalVector(HouseSnowId, StreetLookMath.HouseSnow(t));
            // Glass yields three vectors, one for each glass global.
            var glass = StreetLookMath.Glass(t);
            Shader.SetGlobalVector(GlassId, glass[0]);
            Shader.SetGlobalVector(Glass2Id, glass[1]);
            Shader.SetGlobalVector(Glass3Id, glass[2]);
        }

        private void ApplySky(StreetLookTuning t)
        {
            // Without a sky material, the skybox and the default reflection stay as the scene had
            // them.
            if (skyMaterial == null)
            {
                return;
            }

            // On the first run only, this makes a cubemap of 32-texel faces in half floats, with
            // mips and trilinear filtering. It also makes a copy of the sky material, and the
            // field then holds that copy, so later runs edit it and leave the project's material
            // as it was.
            if (sky == null)
            {
                // A low-res cubemap draws the gradient; the sky and the reflection both read it.
                // The material a copy: Play mode writes it back.
                sky = new Cubemap(SkyFace, TextureFormat.RGBAHalf, mipChain: true) { name = "Street sky", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                skyMaterial = new Material(skyMaterial) { name = skyMaterial.name + " (look)" };
                RenderSettings.skybox = skyMaterial;
            }

            // One buffer is reused for all six faces: each face fills all 1024 texels before
            // SetPixels copies them in, so every Apply makes 6144 sky evaluations.
            var pixels = new Color[SkyFace * SkyFace];
            for (int f = 0; f < 6; f++)
            {
                var face = (CubemapFace)f;
                for (int y = 0; y < SkyFace; y++)
                {
                    for (int x = 0; x < SkyFace; x++)
                    {
                        // .linear turns the colour from gamma into linear space before it lands in
                        // the half-float texture.
                        pixels[y * SkyFace + x] = StreetLookMath.Sky(FaceDirection(face, x, y, SkyFace), t).linear;
                    }
                }

                sky.SetPixels(pixels, face);
            }

            // Mips are rebuilt from the new faces; without this, the lower levels would keep the
            // previous sky.
            sky.Apply(updateMipmaps: true);
            skyMaterial.SetTexture(SkyTexId, sky);
            // The custom reflection points at the same cubemap, so reflections follow the sky on
            // every Apply.
            RenderSettings.defaultReflectionMode = DefaultReflectionMode.Custom;
            RenderSettings.customReflectionTexture = sky;
        }

        /// <summary>The unit direction through one texel of a cubemap face (the usual convention).</summary>
        public static Vector3 FaceDirection(CubemapFace face, int x, int y, int n)
        {
            // u and v run over texel centres in -1 to 1. With n = 32, x = 0 gives -0.96875 and x =
            // 31 gives 0.96875, never the edge itself.
            float u = ((x + 0.5f) / n) * 2f - 1f;
            float v = ((y + 0.5f) / n) * 2f - 1f;
            switch (face)
            {
                // Each case puts the face's own axis at plus or minus 1 and spreads u and v over
                // the other two axes; PositiveZ with u and v near 0 gives about (0, 0, 1).
                case CubemapFace.PositiveX: return new Vector3(1f, -v, -u).normalized;
                case CubemapFace.NegativeX: return new Vector3(-1f, -v, u).normalized;
                case CubemapFace.PositiveY: return new Vector3(u, 1f, v).normalized;
                case CubemapFace.NegativeY: return new Vector3(u, -1f, -v).normalized;
                case CubemapFace.PositiveZ: return new Vector3(u, -v, 1f).normalized;
                // Of the six faces, only NegativeZ reaches this branch.
                default: return new Vector3(-u, -v, -1f).normalized;
            }
        }

        private void ApplyPost(StreetLookTuning t)
        {
            if (profile == null)
            {
                return;
            }

            // Each effect is fetched or, if the profile lacks it, added with its parameters
            // overridden. The same pattern repeats for all five effects, so the result doesn't
            // depend on what the profile held before.
            if (!profile.TryGet<Bloom>(out var bloom))
            {
                bloom = profile.Add<Bloom>(true);
            }

            bloom.active = true;
            bloom.intensity.Override(Mathf.Max(0f, t.bloomIntensity));
            bloom.threshold.Override(Mathf.Max(0f, t.bloomThreshold));
            bloom.scatter.Override(Mathf.Clamp01(t.bloomScatter));

            if (!profile.TryGet<Tonemapping>(out var tonemap))
            {
                tonemap = profile.Add<Tonemapping>(true);
            }

            tonemap.active = true;
            // The tonemapper is fixed to ACES; no tuning field changes it.
            tonemap.mode.Override(TonemappingMode.ACES);

            if (!profile.TryGet<ColorAdjustments>(out var grade))
            {
                grade = profile.Add<ColorAdjustments>(true);
            }

            grade.active = true;
            grade.postExposure.Override(t.exposure);
            // Contrast, saturation and, below, split balance are clamped to -100 to 100.
            grade.contrast.Override(Mathf.Clamp(t.contrast, -100f, 100f));
            grade.saturation.Override(Mathf.Clamp(t.saturation, -100f, 100f));

            // Blue shadows, warm highlights: neutral at 0, the palette's two colours at 1.
            if (!profile.TryGet<SplitToning>(out var split))
            {
                split = profile.Add<SplitToning>(true);
            }

            // At zero or below the effect is switched off, though its colours are still written.
            split.active = t.splitStrength > 0f;
            var neutral = new Color(0.5f, 0.5f, 0.5f, 1f);
            // Colours blend from neutral grey at s = 0 to the palette colour at 1. If Rgb gives a
            // shadow colour of (0.2, 0.3, 0.7), s = 0.5 yields (0.35, 0.4, 0.6).
            float s = Mathf.Clamp01(t.splitStrength);
            split.shadows.Override(Color.Lerp(neutral, StreetLookMath.Rgb(t.splitShadowR, t.splitShadowG, t.splitShadowB), s));
            split.highlights.Override(Color.Lerp(neutral, StreetLookMath.Rgb(t.splitHighlightR, t.splitHighlightG, t.splitHighlightB), s));
            split.balance.Override(Mathf.Clamp(t.splitBalance, -100f, 100f));

            if (!profile.TryGet<Vignette>(out var vig))
            {
                vig = profile.Add<Vignette>(true);
            }

            vig.active = true;
            vig.intensity.Override(Mathf.Clamp01(t.vignette));
        }

        /// <summary>
        /// Rebuilds one glow particle per lamp head every frame, sized by its distance from the
        /// main camera. It runs after every Update, so camera moves made there are already seen.
        /// </summary>
        private void LateUpdate()
        {
            if (glow == null || heads.Length == 0)
            {
                return;
            }

            if (cam == null)
            {
                // The camera is looked up each frame until one exists, then kept.
                cam = Camera.main;
            }

            if (cam == null)
            {
                return;
            }

            StreetLookTuning t = Tuning;
            Color warm = StreetLookMath.Kelvin(t.lampKelvin);
            // The glow's colour and alpha live on the particle, so the sprite itself stays white.
            var color32 = (Color32)new Color(warm.r, warm.g, warm.b, Mathf.Clamp01(t.glowStrength));
            Vector3 eye = cam.transform.position;

            for (int i = 0; i < heads.Length; i++)
            {
                glowParticles[i].position = heads[i];
                // The size depends on the eye's distance to each head and is worked out in
                // StreetLookMath.GlowDiameter.
                glowParticles[i].startSize = StreetLookMath.GlowDiameter(Vector3.Distance(eye, heads[i]), t);
                glowParticles[i].startColor = color32;
                // A very long lifetime keeps each particle alive until the next frame overwrites
                // it.
                glowParticles[i].startLifetime = 100000f;
                glowParticles[i].remainingLifetime = 100000f;
                glowParticles[i].velocity = Vector3.zero;
            }

            // SetParticles replaces the system's particles with these, one per head.
            glow.SetParticles(glowParticles, heads.Length);
        }

        /// <summary>
        /// Scripted knobs: <c>-tuningShow</c> opens the sections (matching names, comma separated, <c>all</c> or none
        /// given opens every one), <c>-tuningSet</c> sets fields (<c>path=value,...</c>; with <c>-tuningPutBack</c>
        /// each is reset after its new value is logged).
        /// </summary>
        private void ApplyScriptedArgs()
        {
            // Each flag is found only by an exact, case-sensitive match on the whole argument.
            var args = System.Environment.GetCommandLineArgs();
            int show = Array.IndexOf(args, "-tuningShow");
            if (show >= 0)
            {
                // A following argument that doesn't start with '-' lists the sections; otherwise
                // every section opens. The word all must be lower case, but titles match in any
                // case, so houses,city opens those two.
                var who = show + 1 < args.Length && !args[show + 1].StartsWith("-", StringComparison.Ordinal)
                    ? args[show + 1].Split(',') : new[] { "all" };
                foreach (string w in who)
                {
                    if (w == "all" || string.Equals(w, Title, StringComparison.OrdinalIgnoreCase))
                    {
                        section.Folded = false;
                    }

                    if (w == "all" || string.Equals(w, SnowTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        snowSection.Folded = false;
                    }

                    if (w == "all" || string.Equals(w, HouseTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        houseSection.Folded = false;
                    }

                    if (w == "all" || string.Equals(w, CityTitle, StringComparison.OrdinalIgnoreCase))
                    {
                        citySection.Folded = false;
                    }
                }
            }

            int set = Array.IndexOf(args, "-tuningSet");
            // With no -tuningSet, or nothing after it, there is nothing to set.
            if (set < 0 || set + 1 >= args.Length)
            {
                return;
            }

            bool putBack = Array.IndexOf(args, "-tuningPutBack") >= 0;
            // The list splits on every comma, so a value can't contain one.
            // Light.exposure=0.5,Houses.houseSnow=1 sets two fields.
            foreach (string kv in args[set + 1].Split(','))
            {
                int eq = kv.IndexOf('=');
                // Entries with no '=' or that start with one are skipped without a log.
                if (eq <= 0)
                {
                    continue;
                }

                string path = kv.Substring(0, eq).Trim();
                // The prefix check is case-sensitive and needs the dot, so light.exposure or a
                // bare Light is skipped without a log.
                if (!path.StartsWith("Light.", StringComparison.Ordinal) && !path.StartsWith("Snow surface.", StringComparison.Ordinal)
                    && !path.StartsWith("Houses.", StringComparison.Ordinal) && !path.StartsWith("City.", StringComparison.Ordinal))
                {
                    continue;
                }

                // FindField looks up the full path among the registered sections; a miss is logged
                // and skipped.
                var f = TuningRegistry.FindField(path);
                if (f == null)
                {
                    Debug.Log($"[Tuning] -tuningSet: no field {path}");
                    continue;
                }

                string before = f.Text;
                // Everything after the first '=' is handed to the field as written; text the field
                // can't read is logged.
                if (!f.SetText(kv.Substring(eq + 1), true))
                {
                    Debug.Log($"[Tuning] -tuningSet: unreadable {kv}");
                    continue;
                }

                Debug.Log($"[Tuning] -tuningSet {path} {before} -> {f.Text}");
                if (putBack)
                {
                    // With -tuningPutBack each field is reset right after its new value is logged,
                    // and the second log shows whether it still reads as changed.
                    f.Reset(true);
                    Debug.Log($"[Tuning] put back {path}={f.Text}{(f.Changed ? " (CHANGED)" : "")}");
                }
            }
        }

        private void OnDestroy()
        {
            // Only sections registered in Start are unregistered, which covers an object destroyed
            // before its Start ran; the cubemap made at run time is destroyed too.
            if (section != null)
            {
                TuningRegistry.Unregister(Title);
            }

            if (snowSection != null)
            {
                TuningRegistry.Unregister(SnowTitle);
            }

            if (houseSection != null)
            {
                TuningRegistry.Unregister(HouseTitle);
            }

            if (citySection != null)
            {
                TuningRegistry.Unregister(CityTitle);
            }

            if (sky != null)
            {
                Destroy(sky);
            }
        }
    }
}
