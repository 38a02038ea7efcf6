// FilmCamera — render-only. The sets of the Cleaner's morning, built for the edit.
// A matte lit set to every prop, lamp-light on the night side and glass, people the
// CROWD meshes instead of grey boxes, smoke from a camera-facing mesh the film's own
// shader expands.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.FilmCamera
{
    public sealed class FilmSets : MonoBehaviour
    {
        // Each set's ORIGIN — one set per site, none occupying another's ground.
        public static readonly Dictionary<string, Vector3> Origins = new Dictionary<string, Vector3>
        {
            { "bridge", new Vector3(6000f, -60f, 0f) },
            { "ferry", new Vector3(-6000f, -20f, 0f) },
            { "pier", new Vector3(0f, -50f, -6000f) },
            { "taqueria", new Vector3(-3000f, -20f, -3000f) },
            { "coffee", new Vector3(3000f, -20f, -3000f) },
            { "liquor", new Vector3(-3000f, -20f, 3000f) },
        };

        private static readonly int FilmTime = Shader.PropertyToID("_NKFilmTime");
        private Material lit;   // SetLit — the set's matte Lambert, lit by the same sun
        private Material glow;  // SetGlow — the one emissive that the post bloom catches
        private Material lights; // SetLights — the pattern emissive (signs, pots, the red ball)
        public static SetLibrary Lib;
        private static Material litN;  // SetLitNormal — the textured, normal-mapped path
        private static Material glowN; // SetGlowNormal — the same with emission

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "-filmSet");
            if (i < 0 || i + 1 >= a.Length)
            {
                return;
            }

            GameObject go = new GameObject("FilmSets");
            DontDestroyOnLoad(go);
            // The switch takes a comma list; empty entries from "bridge,,pier" are dropped.
            go.AddComponent<FilmSets>().Build(a[i + 1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private void Build(string[] names)
        {
            lit = Resources.Load<Material>("Sets/SetLit");
            lights = Resources.Load<Material>("Sets/SetLights");
            glow = Resources.Load<Material>("Sets/SetGlow");
            // Without the three base materials nothing is built; the library and the two
            // normal-mapped materials may be absent.
            if (lit == null || lights == null || glow == null)
            {
                Debug.LogError("[FilmSets] materials missing (Resources/Sets)");
                return;
            }

            // The PROPS — barrels, jugs, signs, stacked boxes — come from the game's own
            // prefabs, textured by their own UVs.
            Lib = Resources.Load<SetLibrary>("Sets/SetLibrary");
            litN = Resources.Load<Material>("Sets/SetLitNormal");
            glowN = Resources.Load<Material>("Sets/SetGlowNormal");
            if (Lib == null)
            {
                Debug.LogError("[FilmSets] the set library is missing: surfaces stay plain");
            }

            foreach (string raw in names)
            {
                string n = raw.Trim().ToLowerInvariant();
                // name@X:Y:Z[:yaw[:arg]] — a copy of a set at a new site, same build.
                float yaw = 0f;
                string arg = null;
                Vector3 o;
                // The site form needs at least three coordinates: "pier@10:0:-5:90" builds pier at
                // (10,0,-5) turned 90 degrees. The whole entry is lowercased first, so arg is
                // lowercase too.
                if (n.IndexOf('@') is var at && at >= 0)
                {
                    string[] p = n.Substring(at + 1).Split(':');
                    n = n.Substring(0, at);
                    System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
                    o = new Vector3(float.Parse(p[0], inv), float.Parse(p[1], inv), float.Parse(p[2], inv));
                    if (p.Length > 3) { yaw = float.Parse(p[3], inv); }
                    if (p.Length > 4) { arg = p[4]; }
                }
                else if (!Origins.TryGetValue(n, out o))
                {
                    Debug.LogError("[FilmSets] no set called " + n);
                    continue;
                }

                Transform root = new GameObject("Set " + n).transform;
                root.SetParent(transform, false);
                root.SetPositionAndRotation(o, Quaternion.Euler(0f, yaw, 0f));

                switch (n)
                {
                    case "bridge": BayBridge.Build(root, lit, glow, lights); break;
                    case "ferry": FerryBuilding.Build(root, lit, glow, lights); break;
                    case "pier": PierWheel.Build(root, lit, glow, lights); break;
                    case "taqueria": Storefront.Build(root, lit, glow, lights, Storefront.Taqueria); break;
                    case "coffee": Storefront.Build(root, lit, glow, lights, Storefront.Coffee); break;
                    case "liquor": Storefront.Build(root, lit, glow, lights, Storefront.Liquor); break;
                    // The Steps scene's own buildings: the stair and its two work lamps.
                    case "stair20": StairSet.Build(root, lit, glow, lights); break;
                    case "worklamp": WorkLampSet.Build(root, lit, glow, lights, false); break;
                    case "worklamp2": WorkLampSet.Build(root, lit, glow, lights, true); break;
                    case "boxsign": Corner.BoxSign(root, lit, glow); break;
                    // Standalone props: the game's own mesh + texture, an argument from the site.
                    case "blades": Corner.Blades(root, lit, arg); break;
                    // Without an argument, stamp takes 1.
                    case "stamp": Corner.Stamp(root, lit, glow, lights, float.Parse(string.IsNullOrEmpty(arg) ? "1" : arg, System.Globalization.CultureInfo.InvariantCulture)); break;
                    default: Debug.LogError("[FilmSets] no set called " + n); break;
                }

                Debug.Log("[FilmSets] built " + n + " at " + o);
            }
        }

        private void Update()
        {
            // The props' own shader windows animate on their own clock.
            Shader.SetGlobalFloat(FilmTime, FilmClock.Now);
        }

        public static Material Tint(Material lit, Color c, float smooth = 0.20f, float metal = 0f)
        {
            // Each call makes a new material instance, so tinting never alters the shared asset.
            Material m = new Material(lit);
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        // A glowing material is SetGlow, tinted — the bloom catches nothing on a matte surface,
        // so the few emissives that must REGISTER (a phone screen, the red light) are SetGlow.
        public static Material Glow(Material glow, Color c, Color emission, float smooth = 0.2f, float metal = 0f)
        {
            Material m = Tint(glow, c, smooth, metal);
            m.SetColor("_EmissionColor", emission);
            return m;
        }

        // ONE material path for every textured prop: a prop is its albedo as the body colour
        // over SetLitNormal (SetGlowNormal when it glows). A prop without a normal map keeps
        // the plain lit path.
        public static Material Surface(Material lit, Texture2D albedo, Texture2D normal, Color tint,
            float smooth, Color emission = default, float bump = 1f)
        {
            // Any positive emission component picks the glowing path; the default emission is all
            // zero, so it stays on the lit path.
            bool lamps = emission.maxColorComponent > 0f;
            Material host = normal != null
                ? (lamps ? glowN : litN)
                : null;
            // With no normal map, or with the normal-mapped materials not loaded, the plain lit
            // material hosts, and the normal map is then left unset.
            if (host == null)
            {
                host = lit;
            }

            Material m = new Material(host);
            m.SetColor("_BaseColor", tint);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", 0f);
            // The albedo is set on EVERY host.
            if (albedo != null)
            {
                m.SetTexture("_BaseMap", albedo);
            }

            if (normal != null && host != lit)
            {
                m.SetTexture("_BumpMap", normal);
                m.SetFloat("_BumpScale", bump);
            }

            if (lamps)
            {
                // The URP Lit emission colour only shows with the _EMISSION keyword enabled.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
            }

            return m;
        }

        // A CROWD person, posed with the arms DOWN at the side for a film set. Solved per
        // body in game-root space from the LIVE bones.
        public static GameObject Person(Transform root, int which, Vector3 p, float yaw,
            float armDown = 72f, bool hands = false)
        {
            if (Lib == null || Lib.people == null || Lib.people.Length == 0)
            {
                return null;
            }

            // Any which wraps into range, negatives included, since C# % keeps the sign: with 5
            // people, -1 gives 4 and 7 gives 2.
            int idx = ((which % Lib.people.Length) + Lib.people.Length) % Lib.people.Length;
            if (Lib.people[idx] == null)
            {
                return null;
            }

            // The prefab is the game's own reference pose; its own materials are the game's
            // textures — nothing rebuilt.
            GameObject go = Instantiate(Lib.people[idx], root);

            // Returns the first active descendant with that exact name, or null.
            Transform Bone(string nm)
            {
                foreach (Transform t in go.GetComponentsInChildren<Transform>())
                {
                    if (t.name == nm)
                    {
                        return t;
                    }
                }

                return null;
            }

            go.name = "person " + Lib.people[idx].name;
            go.transform.localPosition = p;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            // Freeze on the posed frame.
            foreach (Animator an in go.GetComponentsInChildren<Animator>())
            {
                // The animators are off so they cannot overwrite the arm rotations set below.
                an.enabled = false;
            }

            foreach (Collider c in go.GetComponentsInChildren<Collider>())
            {
                Destroy(c); // a film body needs no gameplay mesh
            }

            // The game's own skin (extracted Texture2D asset) onto the same mesh + skeleton —
            // the wardrobe's actual textures, per body; the source material only if none.
            Texture2D skin = Lib.peopleSkins != null && idx < Lib.peopleSkins.Length ? Lib.peopleSkins[idx] : null;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (skin != null)
                {
                    // Every surface follows the chosen body: reusing another body's source
                    // material puts the wrong clothes on it.
                    Material m = new Material(r.sharedMaterial != null && r.sharedMaterial.HasProperty("_BaseMap")
                        ? r.sharedMaterial : Resources.Load<Material>("Sets/SetLit"));
                    m.SetTexture("_BaseMap", skin);
                    m.SetColor("_BaseColor", Color.white);
                    m.SetFloat("_Smoothness", 0.25f);
                    r.sharedMaterial = m;
                }

                // A skinned mesh posed off its reference pose can fail its bounds test and not
                // draw; a film body is inside the set: it always draws.
                if (r is SkinnedMeshRenderer s)
                {
                    s.updateWhenOffscreen = true;
                }

                // A set has no baked light probes: per-object probe sampling fell back to ambient
                // and double-lit every shaded prop — off.
                r.lightProbeUsage = LightProbeUsage.Off;
            }

            // Arms DOWN: rotate each upper arm so its chain points armDown degrees below its
            // own horizontal direction; the lower arm either follows that arm or, with hands,
            // curls inward.
            foreach (string s in new[] { "_L", "_R" })
            {
                Transform up = Bone("UpperArm" + s), lo = Bone("LowerArm" + s), h = Bone("Hand" + s);
                if (up == null || lo == null)
                {
                    continue;
                }

                // The hand vector is read after the upper arm has turned, so the upper arm must be
                // posed before the lower one.
                Vector3 chain = lo.position - up.position;
                // DOWN + FORWARD: the new direction has an exact angle (armDown) from the
                // body's horizontal — rotating in-plane kept the chain's up-component and
                // the arms never moved.
                Vector3 fwd = Vector3.ProjectOnPlane(chain, go.transform.up).normalized;
                float a = armDown * Mathf.Deg2Rad;
                // With armDown 72 the new direction is fwd·0.309 minus up·0.951; 0 keeps it
                // horizontal, 90 points straight down. A chain already vertical projects to zero,
                // leaving straight down for any armDown above zero.
                Vector3 nd = (fwd * Mathf.Cos(a) - go.transform.up * Mathf.Sin(a)).normalized;
                // FromToRotation is pre-multiplied, so the turn is applied in world space on top
                // of the bone's current rotation.
                up.rotation = Quaternion.FromToRotation(chain, nd) * up.rotation;
                if (h != null)
                {
                    Vector3 hand = h.position - lo.position;
                    // With hands, the forearm aims mostly along the body's forward with a slight
                    // lift; otherwise it continues the upper arm, tipped a little forward.
                    Vector3 wd = hands
                        ? (go.transform.forward * 0.8f + go.transform.up * 0.2f + fwd * 0.1f).normalized
                        : (nd + go.transform.forward * 0.25f).normalized;
                    lo.rotation = Quaternion.FromToRotation(hand, wd) * lo.rotation;
                }
            }

            return go;
        }

        public static Light Lamp(Transform root, Vector3 p, Color c, float intensity, float range,
            Vector3? aimAt = null, float angle = 60f, bool shadows = false)
        {
            GameObject go = new GameObject("light");
            go.transform.SetParent(root, false);
            go.transform.localPosition = p;
            Light l = go.AddComponent<Light>();
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            if (aimAt.HasValue)
            {
                l.type = LightType.Spot;
                l.spotAngle = angle;
                // The inner cone is 55% of the outer: 60 degrees gives 33.
                l.innerSpotAngle = angle * 0.55f;
                // Both p and aimAt are in root-local space, as is this rotation.
                go.transform.localRotation = Quaternion.LookRotation(aimAt.Value - p);
            }
            else
            {
                l.type = LightType.Point;
            }

            l.shadows = shadows ? LightShadows.Soft : LightShadows.None;
            // ForcePixel keeps these lamps out of the per-object light limit's vertex fallback.
            l.renderMode = LightRenderMode.ForcePixel; // set lamps always light per pixel
            return l;
        }

        // Ground smoke: one mesh of camera-facing cards, the puffs driven by the film's
        // own shader clock.
        public static GameObject Smoke(Transform root, Vector3 p, Quaternion q,
            int puffs, Color low, Color high, float alpha, float life, float seed)
        {
            Material flat = Resources.Load<Material>("Sets/SetSmoke");
            if (flat == null)
            {
                Debug.LogError("[FilmSets] Sets/SetSmoke missing");
                return null;
            }

            // ONE material path: the asset carries the drift, so a caller's set cannot MISS it.
            Material m = new Material(flat);
            m.SetColor("_Low", low);
            m.SetColor("_High", high);
            m.SetFloat("_Alpha", alpha);
            m.SetFloat("_Life", life);

            var v = new List<Vector3>();
            var u = new List<Vector2>();
            var info = new List<Vector4>();
            var t = new List<int>();
            Vector2[] corners = { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
            for (int i = 0; i < puffs; i++)
            {
                int b = v.Count;
                // x is the puff's phase in [0,1): slots spread evenly as i/puffs, shifted by seed
                // and jittered up to 0.4 of a slot; 10 puffs, i 3, seed 0 gives 0.30 to 0.34.
                Vector4 pi = new Vector4(
                    Mathf.Repeat((float)i / puffs + seed * 0.37f + Hash(i, 7) * 0.4f / puffs, 1f),
                    Hash(i, 11), Hash(i, 13), 0f);
                for (int k = 0; k < 4; k++)
                {
                    // All four corners sit at the local origin; the corner UV in channel 0 is what
                    // the shader expands into a card.
                    v.Add(Vector3.zero);
                    u.Add(corners[k]);
                    info.Add(pi);
                }

                t.Add(b); t.Add(b + 1); t.Add(b + 2);
                t.Add(b); t.Add(b + 2); t.Add(b + 3);
            }

            Mesh mesh = new Mesh { name = "Smoke" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, u);
            mesh.SetUVs(1, info);
            mesh.SetTriangles(t, 0);
            // Every vertex is at the origin, so the bounds are set by hand to a 12-unit cube that
            // the mesh is culled against.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 12f);

            GameObject go = Part(root, "smoke", mesh, m, false);
            go.transform.localPosition = p;
            go.transform.localRotation = q; // puffs use local xz as the ground patch
            return go;
        }

        // Deterministic [0,1] per integer pair — no shared random state, the same film per seed.
        public static float Hash(int a, int b)
        {
            // The multiplications wrap in the default unchecked context; the uint casts make the
            // shifts logical, and the 24-bit mask divided by 16777215 gives 0 to 1 inclusive.
            int h = a * 374761393 + b * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            uint u = (uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF);
            return u / 16777215f;
        }

        public static GameObject Part(Transform root, string name, Mesh mesh, Material mat,
            bool shadows = true)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.receiveShadows = shadows;
            // A set has NO baked lightprobes: per-object probe sampling fell back to ambient
            // and double-lit the texture-path surfaces — off.
            mr.lightProbeUsage = LightProbeUsage.Off;
            // Light probes are off but reflection probes still blend.
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
            return go;
        }
    }

    // A small triangle-soup builder for the set library.
    public sealed class SolidMesh
    {
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Vector3> n = new List<Vector3>();
        private readonly List<int> t = new List<int>();

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // The normal comes from a, b and d only, so the four points should be coplanar;
            // winding order a-b-c-d decides which side faces out.
            Vector3 nm = Vector3.Cross(b - a, d - a).normalized;
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            n.Add(nm); n.Add(nm); n.Add(nm); n.Add(nm);
            t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        }

        // An axis-aligned flat-per-face box (signs, sheds, beams read as art this way).
        public void Box(Vector3 min, Vector3 max)
        {
            // Top and bottom have the same size, so the frustum becomes an ordinary box.
            Frustum(min, max, max.x - min.x, max.z - min.z); // a plain box is a frustum with full top
        }

        // A box with a narrower top.
        public void Frustum(Vector3 min, Vector3 max, float topX, float topZ)
        {
            // The top is centred over the base centre; topX and topZ of 0 close it to a point.
            Vector3 c = new Vector3((min.x + max.x) * 0.5f, 0f, (min.z + max.z) * 0.5f);
            float bx = (max.x - min.x) * 0.5f, bz = (max.z - min.z) * 0.5f;
            float tx = topX * 0.5f, tz = topZ * 0.5f;
            Vector3 B(float sx, float sz) => new Vector3(c.x + sx * bx, min.y, c.z + sz * bz);
            Vector3 T(float sx, float sz) => new Vector3(c.x + sx * tx, max.y, c.z + sz * tz);
            Quad(B(-1, -1), T(-1, -1), T(1, -1), B(1, -1));
            Quad(B(1, -1), T(1, -1), T(1, 1), B(1, 1));
            Quad(B(1, 1), T(1, 1), T(-1, 1), B(-1, 1));
            Quad(B(-1, 1), T(-1, 1), T(-1, -1), B(-1, -1));
            Quad(T(-1, -1), T(-1, 1), T(1, 1), T(1, -1));
            // Each face has its own four vertices, so edges shade flat.
            Quad(B(-1, -1), B(1, -1), B(1, 1), B(-1, 1));
        }

        // A square-section beam from a to b, open at the ends.
        public void Beam(Vector3 a, Vector3 b, float w)
        {
            Vector3 d = (b - a).normalized;
            // Near-vertical beams take the right axis as reference so the cross product cannot
            // collapse to zero.
            Vector3 u = Vector3.Cross(d, Mathf.Abs(d.y) > 0.9f ? Vector3.right : Vector3.up).normalized * (w * 0.5f);
            Vector3 r = Vector3.Cross(u, d).normalized * (w * 0.5f);
            Vector3[] p = { u + r, -u + r, -u - r, u - r };
            for (int i = 0; i < 4; i++)
            {
                Vector3 s0 = p[i], s1 = p[(i + 1) % 4];
                Quad(a + s0, b + s0, b + s1, a + s1);
            }
        }

        // A polyline TUBE: rings around each path point, side faces between rings — the
        // cable/rail primitive.
        public void Tube(IList<Vector3> pts, float r, int sides = 8)
        {
            int firstRing = v.Count;
            for (int i = 0; i < pts.Count; i++)
            {
                // The direction is taken from the neighbours; the two end points use their single
                // neighbour.
                Vector3 dir = (pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)]).normalized;
                Vector3 side = Vector3.Cross(dir, Vector3.up).normalized;
                // The right axis stands in when the path runs vertically and the cross product
                // vanishes.
                if (side.sqrMagnitude < 0.0001f) { side = Vector3.right; } // the path may BE vertical
                Vector3 up = Vector3.Cross(side, dir).normalized;
                for (int k = 0; k < sides; k++)
                {
                    float ang = k * Mathf.PI * 2f / sides;
                    Vector3 ring = side * Mathf.Cos(ang) + up * Mathf.Sin(ang);
                    v.Add(pts[i] + ring * r);
                    n.Add(ring);
                }
            }

            // One ring per point, joined only between neighbours; a single point gives rings with
            // no faces, and the ends stay open.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                for (int k = 0; k < sides; k++)
                {
                    int a0 = firstRing + i * sides + k, a1 = firstRing + i * sides + (k + 1) % sides;
                    int b0 = a0 + sides, b1 = a1 + sides;
                    // (k + 1) % sides closes each ring back onto its first vertex.
                    t.Add(a0); t.Add(b0); t.Add(a1); t.Add(a1); t.Add(b0); t.Add(b1);
                }
            }
        }

        // A filled two-sided disc for plates and brackets.
        public void Disc(Vector3 c, Vector3 nrm, float r, int sides)
        {
            Vector3 e1 = Vector3.Cross(nrm, Mathf.Abs(nrm.y) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 e2 = Vector3.Cross(nrm, e1);
            int i = v.Count;
            v.Add(c); n.Add(nrm);
            for (int k = 0; k < sides; k++)
            {
                float ang = k * Mathf.PI * 2f / sides;
                v.Add(c + (e1 * Mathf.Cos(ang) + e2 * Mathf.Sin(ang)) * r);
                n.Add(nrm);
            }

            // Two fans with opposite winding make it visible from both sides; both share the one
            // normal.
            for (int k = 0; k < sides; k++)
            {
                t.Add(i); t.Add(i + 1 + (k + 1) % sides); t.Add(i + 1 + k);
                t.Add(i); t.Add(i + 1 + k); t.Add(i + 1 + (k + 1) % sides);
            }
        }

        // The props' ONE UV rule: the MESH carries its own UVs, generated the same at every
        // call site. The dominant normal axis decides the projection.
        public Mesh ToMeshUV(string name, float tileX, float tileY)
        {
            Mesh m = ToMesh(name);
            var uvs = new List<Vector2>(v.Count);
            for (int i = 0; i < v.Count; i++)
            {
                Vector3 p = v[i], nn = n[i];
                // A normal within about 45 degrees of vertical counts as top or bottom; those
                // faces use tileX on both axes, and tileY only scales side-face height.
                if (Mathf.Abs(nn.y) > 0.7f)
                {
                    // Top and bottom faces: planar in xz.
                    uvs.Add(new Vector2(p.x / tileX, p.z / tileX));
                }
                else if (Mathf.Abs(nn.z) >= Mathf.Abs(nn.x))
                {
                    uvs.Add(new Vector2(p.x * Mathf.Sign(nn.z) / tileX, p.y / tileY));
                }
                else
                {
                    uvs.Add(new Vector2(-p.z * Mathf.Sign(nn.x) / tileX, p.y / tileY));
                }
            }

            m.SetUVs(0, uvs);
            return m;
        }

        public Mesh ToMesh(string name)
        {
            Mesh m = new Mesh { name = name };
            // Above 65000 vertices 16-bit indices (limit 65535) no longer fit, so 32-bit indices
            // are used.
            if (v.Count > 65000)
            {
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            m.SetVertices(v);
            m.SetNormals(n);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }
    }

    // Lamp meshes: each quad carries its world point; the film shader owns the look.
    public sealed class LightMesh
    {
        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Vector2> uv = new List<Vector2>();
        private readonly List<Vector4> info = new List<Vector4>();
        private readonly List<Color> col = new List<Color>();
        private readonly List<int> t = new List<int>();

        /// <summary>
        /// Each lamp is one quad of four vertices.
        /// </summary>
        public int Count => v.Count / 4;

        public void Add(Vector3 p, Color c, float size, float along = 0f, float up = 0f, int pattern = 0, bool mirror = false)
        {
            int b = v.Count;
            Vector2[] corners = { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) };
            for (int k = 0; k < 4; k++)
            {
                v.Add(p);
                uv.Add(corners[k]);
                info.Add(new Vector4(along, up, pattern, mirror ? 1f : 0f));
                // Colour alpha carries the lamp's size, not its opacity.
                col.Add(new Color(c.r, c.g, c.b, size));
            }

            t.Add(b); t.Add(b + 1); t.Add(b + 2);
            t.Add(b); t.Add(b + 2); t.Add(b + 3);
        }

        public Mesh ToMesh(string name, float boundsPad = 60f)
        {
            Mesh m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            m.SetVertices(v);
            m.SetUVs(0, uv);
            m.SetUVs(1, info);
            m.SetColors(col);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            Bounds b = m.bounds;
            // Expand grows the total size, so doubling the pad adds exactly boundsPad on each
            // side: 60 by default.
            b.Expand(boundsPad * 2f);
            m.bounds = b; // points move by pattern and flicker
            return m;
        }
    }
}
