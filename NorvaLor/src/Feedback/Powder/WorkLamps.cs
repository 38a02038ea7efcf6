/*
 * Places a set of road work lamp kits, each with two spot-lit heads, a generator and a
 * ground-hugging power cable, and rebuilds them whenever the Day or Night flags change. Refresh
 * tears down the previous build and calls Build, which for each entry in Spots raycasts for ground
 * heights, loads level-of-detail models from Resources, swaps their materials for locally built
 * URP ones, and adds the lights to the shared Lights list. At night a ShadowPick component is
 * attached to the root; it reads that list on Start and keeps hard shadows only on the few
 * shadow-capable heads closest to any camera.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Feedback.Powder {

public static class WorkLamps {
    /// <summary>
    /// Night wins over Day when both are set; neither flag takes effect until Refresh is called.
    /// </summary>
    public static bool Night;
    public static bool Day;
    /// <summary>
    /// Root of the current build, so the next Refresh can destroy it as one object.
    /// </summary>
    static GameObject built;

    // Where each lamp stands (x, z) and the point it lights (x, z).
    public static readonly Vector4[] Spots = new Vector4[] {
        new Vector4(-8f, 161.5f, -3.8f, 170f),
        new Vector4(8f, 187f, -3f, 179f),
        new Vector4(-8f, 93f, -4f, 84f),
        new Vector4(8f, 106f, 2f, 82f),
        new Vector4(8f, 43f, -2f, 49f),
        new Vector4(-8f, 226f, -4f, 234f),
        new Vector4(-8f, 185f, 5.5f, 177.7f),
    };

    // Intensity, range and spot angle for day and for night.
    public static Vector3 DayNumbers = new Vector3(40f, 32f, 80f);
    /// <summary>
    /// Refresh passes x, y and z of the chosen vector to Build as intensity, range and angle; at
    /// night Build also caps the angle at 64.
    /// </summary>
    public static Vector3 NightNumbers = new Vector3(60f, 34f, 64f);
    public static int Shadowed = 3;   // heads that cast real shadows at a time
    /// <summary>
    /// Filled by Build and read once by ShadowPick.Start, so it only lists lights from the current
    /// build.
    /// </summary>
    public static readonly List<Light> Lights = new List<Light>();

    static readonly Color Halogen = new Color(1.00f, 0.76f, 0.52f);

    /// <summary>
    /// Safe to call repeatedly: each call removes the old kits and lights before deciding whether
    /// to build new ones.
    /// </summary>
    public static void Refresh() {
        if (built != null) Object.Destroy(built);
        built = null;
        Lights.Clear();
        // With both flags off the scene is left with no lamps and an empty Lights list.
        if (!Day && !Night) return;
        Vector3 numbers = Night ? NightNumbers : DayNumbers;
        built = Build(numbers.x, numbers.y, numbers.z);
        // Added after Build returns, so Lights is already filled when the component's Start runs.
        if (Night) built.AddComponent<ShadowPick>();
    }

    // Ground height at (x, z): the tallest snow or pavement under that point.
    // Used for lamp, generator and cable.
    static float Ground(float x, float z, float fallback) {
        // Casts from 300 m up, 600 m down, against every layer and ignoring triggers, so any
        // surface within 300 m of zero height is seen.
        RaycastHit[] hits = Physics.RaycastAll(new Vector3(x, 300f, z), Vector3.down, 600f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.NaN;
        string bestName = null;
        foreach (RaycastHit h in hits) {
            string n = h.collider.name.ToLowerInvariant();
            if (n.Contains("snow") || n.Contains("street") || n.Contains("sidewalk") ||
                n.Contains("pavement") || n.Contains("ground") || n.Contains("curb") ||
                n.Contains("kerb") || n.Contains("road")) {
                if (float.IsNaN(best) || h.point.y > best) { best = h.point.y; bestName = h.collider.name; }
            }
        }
        // Only reached when no hit had a road-like name; with no hits at all best stays NaN and
        // the fallback is returned.
        if (float.IsNaN(best)) {
            foreach (RaycastHit h in hits) {   // nothing named: the lowest surface
                if (float.IsNaN(best) || h.point.y < best) { best = h.point.y; bestName = h.collider.name + " (lowest)"; }
            }
        }
        if (Log) Debug.Log("[WorkLamp] ground at x " + x.ToString("0.0") + " z " + z.ToString("0.0") + ": " + (float.IsNaN(best) ? "none" : best.ToString("0.00") + " on " + bestName));
        return float.IsNaN(best) ? fallback : best;
    }

    // URP Lit material; emissive when an emission colour is given.
    static Material Lit(string name, Color c, float metal, float smooth, Color emit = default(Color)) {
        Material m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Work lamp " + name };
        m.SetColor("_BaseColor", c);
        m.SetFloat("_Metallic", metal);
        m.SetFloat("_Smoothness", smooth);
        // The default argument is all-zero, so materials built without an emission colour skip
        // this block.
        if (emit.maxColorComponent > 0f) {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emit);
            // Without GI flags the emissive lens and tube stay a purely visual glow and do not
            // feed baked or realtime lighting.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        }
        return m;
    }

    static bool Log = false;
    static Dictionary<string, Material> mats;
    // Textured body for the bought lamp model, using whichever maps are present.
    static Material boughtBody;
    /// <summary>
    /// Built once and cached; each texture that fails to load is just left unset, so a partial set
    /// of maps still gives a usable material.
    /// </summary>
    static Material BoughtBody() {
        if (boughtBody != null) return boughtBody;
        Material m = Lit("bought", Color.white, 0f, 1f);   // normal and roughness maps carry it
        Texture2D a = Resources.Load<Texture2D>("Lamp/Bought/WorkLights_albedo");
        Texture2D n = Resources.Load<Texture2D>("Lamp/Bought/WorkLights_normal");
        Texture2D mk = Resources.Load<Texture2D>("Lamp/Bought/WorkLights_mask");
        if (a != null) m.SetTexture("_BaseMap", a);
        if (n != null) { m.SetTexture("_BumpMap", n); m.EnableKeyword("_NORMALMAP"); }
        if (mk != null) { m.SetTexture("_MetallicGlossMap", mk); m.EnableKeyword("_METALLICSPECGLOSSMAP"); m.SetFloat("_Smoothness", 1f); }
        return boughtBody = m;
    }
    /// <summary>
    /// Loads the resource on every read; Build reads it once per spot.
    /// </summary>
    public static bool Bought { get { return Resources.Load<GameObject>("Lamp/Bought/WorkLights_L0") != null; } }

    /// <summary>
    /// Maps a source material name to a local material by prefix: names starting with Body get the
    /// textured body, otherwise the first table key that prefixes the name, and anything unmatched
    /// gets Steel.
    /// </summary>
    static Material For(string name) {
        if (mats == null) mats = new Dictionary<string, Material> {
            { "Paint", Lit("paint", new Color(0.86f, 0.62f, 0.06f), 0f, 0.45f) },
            { "Steel", Lit("steel", new Color(0.16f, 0.16f, 0.17f), 0.8f, 0.35f) },
            { "Chrome", Lit("chrome", new Color(0.75f, 0.75f, 0.77f), 1.0f, 0.75f) },
            { "Rubber", Lit("rubber", new Color(0.03f, 0.03f, 0.03f), 0f, 0.25f) },
            { "Lens", Lit("lens", new Color(1f, 0.92f, 0.7f), 0f, 0.9f, Halogen * 7f) },
            { "Tube", Lit("tube", Color.white, 0f, 0.9f, new Color(1f, 0.85f, 0.6f) * 22f) },
            { "Tank", Lit("tank", new Color(0.62f, 0.07f, 0.04f), 0.1f, 0.55f) },
        };
        if (name.StartsWith("Body")) return BoughtBody();
        foreach (KeyValuePair<string, Material> kv in mats) if (name.StartsWith(kv.Key)) return kv.Value;
        return mats["Steel"];
    }

    // One 3-level LOD holder at the parent's origin (close/middle/far).
    static GameObject Levels(string kind, Transform parent) {
        // The Bought/ prefix is stripped only from the holder name; resource paths still use the
        // full kind.
        GameObject holder = new GameObject(kind.Replace("Bought/", ""));
        holder.transform.SetParent(parent, false);
        LOD[] lods = new LOD[3];
        // Screen-height thresholds: level 0 above 25%, level 1 down to 6%, level 2 down to 0.8%,
        // and the model is culled below that.
        float[] cut = { 0.25f, 0.06f, 0.008f };
        for (int l = 0; l < 3; l++) {
            GameObject prefab = Resources.Load<GameObject>("Lamp/" + kind + "_L" + l);
            // An early return here leaves the holder with whatever levels were already made and no
            // LODGroup, so all those levels render at once.
            if (prefab == null) { Debug.LogWarning("[WorkLamp] missing Lamp/" + kind + "_L" + l); return holder; }
            MeshFilter mf = prefab.GetComponentInChildren<MeshFilter>();
            MeshRenderer rr = prefab.GetComponentInChildren<MeshRenderer>();
            GameObject node = new GameObject(kind + "_L" + l);
            node.transform.SetParent(holder.transform, false);
            // each level is turned half round on top of its own rotation
            node.transform.localRotation = Quaternion.Euler(0, 180, 0) * mf.transform.localRotation;
            node.transform.localScale = mf.transform.localScale;
            node.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            MeshRenderer mr = node.AddComponent<MeshRenderer>();
            Material[] m = new Material[rr.sharedMaterials.Length];
            // Each slot is remapped by name through For; an empty slot is treated as Steel.
            for (int s = 0; s < m.Length; s++) m[s] = For(rr.sharedMaterials[s] != null ? rr.sharedMaterials[s].name : "Steel");
            mr.sharedMaterials = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            lods[l] = new LOD(cut[l], new Renderer[] { mr });
        }
        LODGroup lg = holder.AddComponent<LODGroup>();
        lg.SetLODs(lods);
        lg.RecalculateBounds();
        if (lods[0].renderers != null && lods[0].renderers.Length > 0 && lods[0].renderers[0] != null)
            Debug.Log("[WorkLamp] " + kind + " level 0 bounds " + lods[0].renderers[0].bounds.size.ToString("0.000") + " at " + lods[0].renderers[0].bounds.center.ToString("0.0") +
                ", node rotation " + lods[0].renderers[0].transform.localEulerAngles.ToString("0") + " scale " + lods[0].renderers[0].transform.localScale.ToString("0.000"));
        return holder;
    }

    public static GameObject Build(float intensity, float range, float angle) {
        GameObject root = new GameObject("Work lamps (look pass worklamp)");
        // Turned on only while building, so the Ground calls made here log each height they find.
        Log = true;
        Material rubber = For("Rubber");
        foreach (Vector4 s in Spots) {
            // Despite its name, groundX holds the ground height under the lamp position, not an x
            // coordinate.
            float groundX = Ground(s.x, s.y, 0f);
            GameObject lamp = new GameObject("Work lamp at z " + s.y);
            lamp.transform.SetParent(root.transform, false);
            lamp.transform.position = new Vector3(s.x, groundX, s.y);
            // The aim point sits 0.4 m above the ground at the lit spot, and falls back to the
            // lamp's own ground height when nothing is hit there.
            float tz = Ground(s.z, s.w, groundX) + 0.4f;
            Vector3 target = new Vector3(s.z, tz, s.w);
            Vector3 face = target - lamp.transform.position; face.y = 0f;   // horizontal facing, kit stays level
            lamp.transform.rotation = Quaternion.LookRotation(face.normalized, Vector3.up);

            bool bought = Bought;
            Levels(bought ? "Bought/WorkLights" : "WorkLamp", lamp.transform);

            for (int side = -1; side <= 1; side += 2) {
                GameObject head = new GameObject(side < 0 ? "Head left" : "Head right");
                head.transform.SetParent(lamp.transform, false);
                head.transform.localPosition = bought
                    ? new Vector3(0.24f * side, 1.66f, 0.12f)
                    : new Vector3(0.2f * side, 2.08f, 0.1f);
                // each head aims 0.6 m to its own side of the target
                head.transform.rotation = Quaternion.LookRotation(((target + lamp.transform.right * (0.6f * side)) - head.transform.position), Vector3.up);

                Light l = head.AddComponent<Light>();
                l.type = LightType.Spot;
                l.color = Halogen;
                l.intensity = intensity;
                l.range = range;
                // With the day numbers (80) the spot angle is 80 and the inner angle 44; with the
                // night numbers (64) the angle is 64 and the inner angle about 52.5, giving a
                // harder-edged pool.
                l.spotAngle = Night ? Mathf.Min(angle, 64f) : angle;
                l.innerSpotAngle = l.spotAngle * (Night ? 0.82f : 0.55f);
                // At night the left head casts hard shadows; ShadowPick then
                // chooses which of those stay on.
                l.shadows = (Night && side < 0) ? LightShadows.Hard : LightShadows.None;
                Lights.Add(l);
            }

            // Generator beside the kit, on the ground:
            float gz = s.y - 3.2f * Mathf.Sign(s.w - s.y);   // 3.2 m from the kit, along the road
            GameObject gen = new GameObject("Generator");
            gen.transform.SetParent(lamp.transform.parent, false);
            // Pushed 0.35 m further from the road centre line than the lamp; x -8 becomes -8.35.
            gen.transform.position = new Vector3(s.x + 0.35f * Mathf.Sign(s.x), Ground(s.x, gz, groundX), gz);
            // For x -8 this gives a yaw of 78 degrees, and for x 8 it gives 102 degrees.
            gen.transform.rotation = Quaternion.Euler(0, 90f + 12f * Mathf.Sign(s.x), 0);  // outlet toward the kit
            Levels("Generator", gen.transform);

            // Power cable on the snow, over the ground at each point of it
            Vector3 from = lamp.transform.TransformPoint(bought ? new Vector3(-0.15f, 0.02f, -1.6f) : new Vector3(-0.05f, 0.01f, -0.32f));
            Vector3 to = gen.transform.TransformPoint(new Vector3(0.29f, 0.2f, 0.05f));
            Cable(root.transform, from, to, rubber);
        }
        Log = false;
        Debug.Log("[WorkLamp] on: " + Spots.Length + " lamps, " + Lights.Count + " spot lights" + (Night ? " (night: hard pools, one shadowed head each)" : " (no shadows)"));
        return root;
    }

    // Cable: a tube lying on the ground, 8 sides, 40 sections.
    static void Cable(Transform parent, Vector3 a, Vector3 b, Material m) {
        // 40 rings of 8 vertices give 320 vertices and 39 x 8 x 6 = 1872 triangle indices.
        const int N = 40, S = 8;
        Vector3[] spine = new Vector3[N];
        Vector3 horiz = (b - a); horiz.y = 0f;
        Vector3 side = Vector3.Cross(Vector3.up, horiz.normalized);
        for (int i = 0; i < N; i++) {
            float t = i / (float)(N - 1);
            // At t 0.25 the offset is 0.35 x 1 x 0.75 = 0.2625 m; it is zero at both ends.
            Vector3 p = Vector3.Lerp(a, b, t) + side * (0.35f * Mathf.Sin(t * Mathf.PI * 2f) * (1f - t));   // sideways wiggle, fading toward the generator
            float gy = Ground(p.x, p.z, p.y);
            // Below t 0.9 the argument is negative and clamps to 0, so the cable lies flat; it
            // blends to the outlet height between 0.9 and 1.
            float lift = Mathf.SmoothStep(0f, 1f, (t - 0.9f) / 0.1f);                 // last 10%: rises to the generator outlet
            // The 0.008 m lift equals the tube radius, so the tube's underside just touches the
            // ground.
            p.y = Mathf.Lerp(gy + 0.008f, b.y, lift);
            // The first ring is pinned exactly to the kit's outlet point instead of to the ground.
            if (i == 0) p = a;
            spine[i] = p;
        }
        Vector3[] v = new Vector3[N * S];
        Vector3[] nrm = new Vector3[N * S];
        for (int i = 0; i < N; i++) {
            // Central difference of the neighbouring points; the end rings use their single
            // neighbour.
            Vector3 dir = (spine[Mathf.Min(i + 1, N - 1)] - spine[Mathf.Max(i - 1, 0)]).normalized;
            // Falls back to world right when the cable runs almost vertically and the cross
            // product with up vanishes.
            Vector3 r = Vector3.Cross(dir, Vector3.up).sqrMagnitude > 1e-4f ? Vector3.Cross(dir, Vector3.up).normalized : Vector3.right;
            Vector3 u = Vector3.Cross(r, dir);
            for (int j = 0; j < S; j++) {
                float ang = j * Mathf.PI * 2f / S;
                Vector3 n = r * Mathf.Cos(ang) + u * Mathf.Sin(ang);
                v[i * S + j] = spine[i] + n * 0.008f;
                nrm[i * S + j] = n;
            }
        }
        int[] tri = new int[(N - 1) * S * 6];
        int t2 = 0;
        for (int i = 0; i < N - 1; i++) for (int j = 0; j < S; j++) {
            // The modulo wraps the last side of each ring back to its first vertex; the tube ends
            // are left open.
            int p = i * S + j, q = i * S + (j + 1) % S, r = p + S, s2 = q + S;
            tri[t2++] = p; tri[t2++] = r; tri[t2++] = q;
            tri[t2++] = q; tri[t2++] = r; tri[t2++] = s2;
        }
        Mesh mesh = new Mesh { name = "Work lamp cable", vertices = v, normals = nrm, triangles = tri };
        mesh.RecalculateBounds();
        GameObject c = new GameObject("Cable");
        c.transform.SetParent(parent, false);
        c.AddComponent<MeshFilter>().sharedMesh = mesh;
        c.AddComponent<MeshRenderer>().sharedMaterial = m;
    }
}

// At night, keeps real shadows on the Shadowed heads nearest any camera;
//   the other shadow-capable heads are switched off.
public sealed class ShadowPick : MonoBehaviour {
    /// <summary>
    /// Fixed in Start, so heads switched off later by Pick stay candidates and can be turned back
    /// on.
    /// </summary>
    readonly List<Light> heads = new List<Light>();
    readonly List<float> near = new List<float>();
    Camera[] cams = new Camera[4];

    void Start() {
        foreach (Light l in WorkLamps.Lights) if (l != null && l.shadows != LightShadows.None) heads.Add(l);
        Pick();
    }

    // Re-pick every frame.
    void LateUpdate() { Pick(); }

    void Pick() {
        if (heads.Count == 0) return;
        // Grown only when there are more cameras than slots, so the array is not reallocated every
        // frame.
        if (cams.Length < Camera.allCamerasCount) cams = new Camera[Camera.allCamerasCount];
        int n = Camera.GetAllCameras(cams);
        near.Clear();
        foreach (Light l in heads) {
                float best = float.MaxValue;
                for (int i = 0; i < n; i++)
                    if (cams[i] != null) best = Mathf.Min(best, Vector3.Distance(cams[i].transform.position, l.transform.position));
                // If there are no cameras, every distance stays at MaxValue and the ranking falls
                // back to list order.
                near.Add(l.shadows != LightShadows.None ? best - 3f : best);   // shadowed heads get a 3 m head start, so they do not flicker
            }
        // A negative Shadowed keeps none; a value above the head count keeps all of them.
        int keep = Mathf.Clamp(WorkLamps.Shadowed, 0, heads.Count);
        for (int i = 0; i < heads.Count; i++) {
            int smaller = 0;
            // Rank is the number of heads strictly nearer, or equally near with a lower index;
            // ties therefore resolve by index, and exactly keep heads get a rank below keep.
            for (int j = 0; j < heads.Count; j++) if (j != i && (near[j] < near[i] || (near[j] == near[i] && j < i))) smaller++;
            LightShadows want = smaller < keep ? LightShadows.Hard : LightShadows.None;
            // Writes only on change, so unchanged heads are not reassigned every frame.
            if (heads[i].shadows != want) heads[i].shadows = want;
        }
    }
}

}
