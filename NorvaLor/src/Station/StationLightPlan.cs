using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Station {
    /// <summary>
    /// THE STATION'S LIGHT PLAN (flag -stationLight). Two hues only, apricot and sky: the tube
    /// lights are thinned, the warm and booth fixtures switched off or dimmed, apricot washes run
    /// along the side wall, sky washes light the end wall and a glowing field is laid over it.
    /// -stationLight half runs the plan at half strength; -stationLight old (or off) keeps the
    /// station lit as built.
    /// </summary>
    public sealed class StationLightPlan : MonoBehaviour {
        public const string Flag = "-stationLight";
        private const float TubeScale = 2.3f;
        private const float AmbientScale = 3.2f;
        private const float CoveWash = 24f;
        private const float SkyWash = 23f;
        private const float StairLight = 29f;
        private const float FieldGlow = 1.6f;    // sky-hue emission on the field material
        private const float WashRange = 12f;
        private static System.Collections.Generic.Dictionary<string, float> ks;

        public static readonly Color Apricot = new Color(1f, 0.62f, 0.36f);
        public static readonly Color Sky = new Color(0.36f, 0.52f, 1f);
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private static float strength = -1f;
        /// <summary>
        /// The flag is read once and cached; -1 marks "not read yet". No flag, a flag with no word
        /// after it, or an unknown word all give full strength (1). The word is case-insensitive.
        /// </summary>
        public static float Strength {
            get { if (strength < 0f) { string[] a = System.Environment.GetCommandLineArgs(); int ix = System.Array.IndexOf(a, Flag); string w = ix >= 0 && ix + 1 < a.Length ? a[ix + 1].ToLowerInvariant() : "full"; strength = (w == "old" || w == "off") ? 0f : w == "half" ? 0.5f : 1f; } return strength; }
        }
        /// <summary>
        /// Per-name multipliers from "-stationLightK name=value,name=value", parsed once with
        /// invariant culture so the decimal point is always ".". Malformed pairs are skipped, a
        /// repeated name keeps its last value, and any name not given returns 1.
        /// </summary>
        private static float K(string name) { if (ks == null) { ks = new System.Collections.Generic.Dictionary<string, float>(); string[] a = System.Environment.GetCommandLineArgs(); int ix = System.Array.IndexOf(a, "-stationLightK"); if (ix >= 0 && ix + 1 < a.Length) foreach (string kv in a[ix + 1].Split(',')) { string[] p = kv.Split('='); float f; if (p.Length == 2 && float.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f)) ks[p[0]] = f; } } float v; return ks.TryGetValue(name, out v) ? v : 1f; }

        /// <summary>
        /// With -stationLight old (or off) nothing changes and the station is lit as built; otherwise
        /// one hidden object that survives scene loads runs the plan.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install() {
            if (Strength <= 0f) { Debug.Log("[Station] light plan: off (-stationLight old); the station is lit as built"); return; }
            GameObject go = new GameObject("Station Light Plan");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<StationLightPlan>();
        }

        private StationRoot on;
        private StationRoot built;
        private Color[] glowWas;
        private readonly List<Light> boothKept = new List<Light>();
        private Light riderLamp;

        private void LateUpdate() {
            StationRoot bound = StationLook.Inside ? StationLook.Bound : null;
            // Only the "civic" layout is relit; any other station counts as not inside.
            if (bound != null && bound.layoutId != "civic") bound = null;
            if (bound != on) {
                // Off must run before On, so that On's clone captures the look's own colours and
                // not the apricot and sky of the station just left.
                if (on != null || glowWas != null) Off();
                on = bound;
                if (on != null) On(on);
            }
            if (on != null) Hold(on);
        }

        /// <summary>Two hues only: while the station is in, the look's glow colours become apricot and sky; Off restores them.</summary>
        private void On(StationRoot r) {
            // Building is done once per station, so re-entering the same station does not add a
            // second set of washes or field.
            if (built != r) { Build(r); built = r; }
            // On assumes Glow has at least four entries.
            glowWas = (Color[])StationLook.Glow.Clone();
            StationLook.Glow[0] = Apricot; StationLook.Glow[1] = Apricot; StationLook.Glow[2] = Sky; StationLook.Glow[3] = Sky;
            StationLook.Apply(StationLook.Tuning);
        }

        private void Off() {
            // Only the overlap of the two arrays is restored, in case Glow's length has changed.
            if (glowWas != null) for (int i = 0; i < glowWas.Length && i < StationLook.Glow.Length; i++) StationLook.Glow[i] = glowWas[i];
            glowWas = null;
        }

        /// <summary>StationLook rewrites these from its settings every frame; the plan holds them.</summary>
        private void Hold(StationRoot r) {
            StationLookTuning t = StationLook.Tuning; if (t == null) return;
            float s = Strength;
            // This multiplies rather than assigns, so it must act on the value rewritten this
            // frame; otherwise the dimming would compound. Full strength gives 0.5625 and half
            // gives 0.78125.
            foreach (Light l in boothKept) if (l != null) l.intensity *= Mathf.Lerp(1f, 0.5625f, s);
            if (riderLamp != null) riderLamp.intensity = Mathf.Max(0f, t.stationRiderLamp) * 0.75f;
            if (r.volume != null && r.volume.sharedProfile != null) {
                VolumeProfile vp = r.volume.sharedProfile;
                // At full strength bloom intensity is scaled by 0.545 and the threshold rises by
                // 0.1; at half strength, by about 0.77 and 0.05.
                if (vp.TryGet<Bloom>(out Bloom bl)) { bl.intensity.Override(Mathf.Max(0f, t.stationBloomIntensity) * Mathf.Lerp(1f, 0.54545456f, s)); bl.threshold.Override(Mathf.Max(0f, t.stationBloomThreshold) + 0.1f * s); }
                if (vp.TryGet<ColorAdjustments>(out ColorAdjustments ca)) ca.postExposure.Override(t.stationExposure - 0.1f * s);
            }
        }

        /// <summary>
        /// Relights a station once: thins the tubes, retunes the layout's light, switches off the
        /// warm and coloured fixtures, recolours the rest and adds the washes and the end wall's field.
        /// </summary>
        private void Build(StationRoot r) {
            float s = Strength;
            Transform inside = r.interior != null ? r.interior.transform : r.transform;
            // the station as built: count the lights that are on
            Light[] before = inside.GetComponentsInChildren<Light>(true);
            // This is counted before anything is switched, for the before/after log.
            int onBefore = 0; foreach (Light l in before) if (l.enabled) onBefore++;

            // tube lights inside -5 < x < 9 are kept on alternating rows (offset between the two sides
            // of x 1.5); all others are switched off
            var tubes = new List<Light>();
            foreach (Light tl in r.tubeLights) { if (tl == null) continue; Vector3 lp = tl.transform.localPosition;
                // Rows are 3 m apart, counted from z -28.5. The sides are split at x 1.5, and each
                // side keeps the opposite parity. For example, z -28.5 is row 0 and stays lit only
                // where x < 1.5; z -25.5 is row 1 and stays lit only where x >= 1.5.
                if (lp.x > -5f && lp.x < 9f && Mathf.RoundToInt((lp.z + 28.5f) / 3f) % 2 == ((lp.x < 1.5f) ? 0 : 1)) tubes.Add(tl);
                else tl.enabled = false; }
            r.tubeLights = tubes.ToArray();

            // the layout's own light: warm tubes and a brighter ambient
            if (r.layout != null && r.layout.light != null) { var L = r.layout.light; L.tubeKelvin = 3000f; L.tubeScale = TubeScale * K("tube"); L.tubeRange = 8f; L.tubeVary = 0.25f; L.innerRow = 1f; L.wallRow = 1f; L.poolScale = 1f; L.ambientScale = Mathf.Lerp(3.4f, AmbientScale, s) * K("amb"); L.ambientGrey = Mathf.Lerp(0.07f, 0.07f, s) * K("amb"); L.hazeScale = 0.55f; }
            // These fixtures are switched off here, and the stair light is retuned, so they are
            // taken off the sign list.
            var sg = new List<Light>(r.signLights);
            boothKept.Clear();
            foreach (Light l in before) {
                string nm = l.name;
                if (nm == "Warm Gear Bench" || nm == "Warm Machines" || nm == "Warm Map" || nm == "Booth Wall Pink" || nm == "Booth Wall Cyan" || nm == "Name Pink" || nm == "Name Cyan" || nm == "Tube Pink" || nm == "Tube Cyan") { l.enabled = false; sg.Remove(l); continue; }
                if (nm.StartsWith("Pit Bounce", StringComparison.Ordinal)) { l.color = Apricot; continue; }
                if (nm == "Portal Light") { l.color = Sky; continue; }
                if (nm == "Stair Light") { sg.Remove(l); l.color = Sky; l.intensity = StairLight * K("stair") * Mathf.Lerp(0.6f, 1f, s); l.range = 10f; continue; }
            }
            r.signLights = sg.ToArray();
            // Odd-numbered booth lamps go dark. The even ones stay on and are dimmed every frame
            // in Hold.
            for (int i = 0; i < r.boothLamps.Length; i++) { Light l = r.boothLamps[i]; if (l == null) continue; if (i % 2 == 1) l.enabled = false; else boothKept.Add(l); }
            // The array is sized to cover every lamp even when there were fewer colours than
            // lamps.
            var bc = new Color[Mathf.Max(r.boothColours.Length, r.boothLamps.Length)];
            for (int i = 0; i < bc.Length; i++) bc[i] = Apricot;
            r.boothColours = bc;
            riderLamp = r.riderLamp;

            // apricot washes along the side wall
            foreach (float z in new float[] { -24f, -12f, 0f, WashRange, CoveWash }) Point(inside, "Cove Wash " + z.ToString("0"), new Vector3(12.55f, 3f, z), Apricot, CoveWash * K("wash") * s, WashRange);
            // sky washes high on the end wall
            foreach (float sx in new float[] { 1f, 4.5f, 8f }) Point(inside, "Sky Wash " + sx.ToString("0.0"), new Vector3(sx, 3.6f, 28.2f), Sky, SkyWash * K("sky") * s, WashRange);

            // the end wall's StairGlow becomes a sky-hued field; pink and cyan tubes and the first and
            // third booth lenses go dark, the other lenses turn apricot, the diffusers dim
            Material stairGlow = null;
            var tubeMats = new HashSet<Material>();
            foreach (Renderer rn in inside.GetComponentsInChildren<Renderer>(true)) {
                foreach (Material m in rn.sharedMaterials) {
                    // Each shared material is handled once, so the diffuser dimming is not applied
                    // again for every renderer that shares it. These are shared materials, so
                    // every renderer using them changes.
                    if (m == null || !tubeMats.Add(m)) continue;
                    if (m.name.StartsWith("StairGlow", StringComparison.Ordinal)) stairGlow = m;
                    else if (m.name.StartsWith("TubePink", StringComparison.Ordinal) || m.name.StartsWith("TubeCyan", StringComparison.Ordinal) || m.name.StartsWith("BoothLens1", StringComparison.Ordinal) || m.name.StartsWith("BoothLens3", StringComparison.Ordinal)) { m.SetColor(BaseColorId, new Color(0.03f, 0.03f, 0.035f)); m.SetColor(EmissionId, Color.black); }
                    else if (m.name.StartsWith("BoothLens", StringComparison.Ordinal)) { m.SetColor(BaseColorId, Apricot); m.SetColor(EmissionId, Apricot * (2.5f * 1.2f)); }
                    else if (m.name.Contains("fitting_diffuser") && m.HasProperty(EmissionId)) m.SetColor(EmissionId, m.GetColor(EmissionId) * Mathf.Lerp(1f, 0.25f, s));
                }
            }
            if (stairGlow != null) {
                // Field copies the material before it is recoloured.
                Field(inside, stairGlow, s);
                stairGlow.SetColor(EmissionId, Sky * (FieldGlow * K("field") * Mathf.Lerp(0.6f, 1f, s)));
            }
            int onAfter = 0; foreach (Light l in inside.GetComponentsInChildren<Light>(true)) if (l.enabled) onAfter++;
            Debug.Log("[Station] light plan: strength " + s.ToString("0.0") + "; lights switched on in the station " + onBefore + " -> " + onAfter + " (tubes " + tubes.Count + "); two hues, apricot and sky; the end wall's field " + (stairGlow != null ? "built" : "NOT built (no StairGlow material)"));
        }

        private static Light Point(Transform inside, string name, Vector3 local, Color c, float intensity, float range) {
            Light l = new GameObject(name).AddComponent<Light>();
            l.transform.SetParent(inside, false); l.transform.localPosition = local;
            l.type = LightType.Point; l.color = c; l.range = range; l.intensity = intensity; l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>
        /// The end wall's field: an emissive quad in the sky hue, brightest at the bottom and fading
        /// upward. The quad lies on the inside of the end wall (z 29.96, x -0.7 to 9, 3.9m up, facing -z).
        /// </summary>
        private static void Field(Transform inside, Material like, float s) {
            var tex = new Texture2D(8, 512, TextureFormat.RGBA32, false) { name = "Sky Field" };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[8 * 512];
            // A fixed seed gives the same dither every run. Adding up to one level of noise before
            // flooring breaks up banding in the gradient.
            var rng = new System.Random(7);
            for (int row = 0; row < 512; row++) {
                float v = row / 511f;
                // The bottom row gets 1 (byte 255) and the top row 0.42 (about byte 107).
                float f = Mathf.Lerp(1f, 0.42f, Mathf.SmoothStep(0f, 1f, v)); // brightest at the bottom, fading upward
                for (int col = 0; col < 8; col++) { byte b = (byte)Mathf.Clamp(Mathf.FloorToInt(f * 255f + (float)rng.NextDouble()), 0, 255); px[row * 8 + col] = new Color32(b, b, b, 255); }
            }
            // No mipmaps are generated, and the pixel copy is released, so the texture cannot be
            // read back afterwards.
            tex.SetPixels32(px); tex.Apply(false, true);
            Material m = new Material(like) { name = "Sky Field" };
            // With a black base and no smoothness, only the emission map shows.
            m.SetColor(BaseColorId, Color.black);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
            m.SetTexture("_EmissionMap", tex);
            m.SetColor(EmissionId, Sky * (FieldGlow * K("field") * Mathf.Lerp(0.6f, 1f, s)));
            m.EnableKeyword("_EMISSION"); m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            float x0 = -0.7f, x1 = 9f, y0 = 0f, y1 = 3.9f, z = 29.96f;
            var mesh = new Mesh { name = "Sky Field" };
            mesh.vertices = new[] { new Vector3(x0, y0, z), new Vector3(x1, y0, z), new Vector3(x1, y1, z), new Vector3(x0, y1, z) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            // This winding makes the face point -z, so the quad is visible from inside the station
            // and culled from behind the wall.
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();
            GameObject go = new GameObject("Sky Field");
            go.transform.SetParent(inside, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        }
    }
}
