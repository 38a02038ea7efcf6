using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Look
{
    // The skyline in the shaded world: the towers, drawn as cards with the atlas's
    // Unlit card shader, at the towers' own positions beyond the street's end.
    // The City Skyline layers' queues are spread apart so that the cards of each
    // gap between two layers draw between them.

    public sealed class LookPassSkyline : LookPass
    {
        public override string Key => "skyline";

        // The street's frame: the camera the tuning measures by (it never moves).
        public static readonly Vector3 MidCamera = new Vector3(0f, -11f, 96f);
        public static readonly Vector3 TopCamera = new Vector3(0f, 3f, 2f);
        public static readonly Dictionary<string, float> Widths = new Dictionary<string, float>
        {
            { "MetaGramHQ", 95.6f }, { "LifeOnMarsHQ", 119.6f },
            { "TheInnerCircleApts", 152f }, { "MultimediaTower", 131.2f },
            { "OnViewCondos", 103.6f }
        };

        // The towers: (model, side of the street, depth along the street from its
        // end, the degrees it slants from the street's axis)
        public static readonly (string Model, float Side, float Depth, float Spread)[] Towers = {
            ("MetaGramHQ", -1f, 640f, 8f),
            ("OnViewCondos", -1f, 420f, 17f),
            ("TheInnerCircleApts", 1f, 500f, 8f),
            ("LifeOnMarsHQ", 1f, 760f, 15f),
            ("MultimediaTower", 1f, 400f, 24f)
        };

        // Debug colours: each card gets a different one (skyline.debug)
        static readonly Color[] DebugColours = {
            new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), new Color(0f, 0f, 1f),
            new Color(1f, 1f, 0f), new Color(1f, 0f, 1f), new Color(0f, 1f, 1f),
            new Color(1f, 0.5f, 0f), new Color(0.5f, 0f, 1f), new Color(0f, 1f, 0.5f),
            new Color(1f, 1f, 1f)
        };

        // The defaults of the skyline's shading knobs
        public const float Dark = 0.7f, Near = 0.9f, Clear = 1200f;
        public const float Win = 1.8f, WinMin = 0.6f, Emis = 0.5f, Form = 2.2f;
        public const string Atlas = "KitPELNETIA/Cards/PELNETIA_Cards";

        readonly List<(Material, int)> layerQueues = new List<(Material, int)>();
        GameObject root;
        readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();
        bool shown = true;
        LookPassContext ctx;
        readonly List<(Material, int, int, float)> hazes = new List<(Material, int, int, float)>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Register() => LookPasses.Register(new LookPassSkyline());

        // One tower's place. Beyond is how far the tower stands beyond the
        // street's end; X crosswise
        public readonly struct Place
        {
            public readonly string Model;
            public readonly float X;
            public readonly float Beyond;
            public Place(string model, float x, float beyond)
            { Model = model; X = x; Beyond = beyond; }
        }

        // The place of every tower: crosswise by its slant seen from the top
        // camera plus half its width, at its depth beyond the street's end
        public static List<Place> Layout(Vector3 end)
        {
            var places = new List<Place>();
            foreach ((string model, float side, float depth, float spread) in Towers)
            {
                // The slant is measured from the top camera, so beyond counts from its z. The
                // Place keeps the plain depth. Example with end.z = 0 for MetaGramHQ: beyond =
                // 638, x = -(638 * tan 8° + 47.8) ≈ -137.5.
                float beyond = end.z + depth - TopCamera.z;
                // Every tower's model needs an entry in Widths, or this throws.
                float x = side * (beyond * Mathf.Tan(spread * Mathf.Deg2Rad) + 0.5f * Widths[model]);
                places.Add(new Place(model, x, depth));
            }
            return places;
        }

        // The world's ground under a column of air: the skyline layers' hillside
        // at the depth the column crosses, blended between the nearest two
        public static float Ground(float beyond, float x, float height)
        {
            var ls = SkylineLayout.Layers;
            // Nearer than the first layer or past the last, the end layer's hillside is used
            // unblended.
            if (beyond <= ls[0].Distance) return SkylineLayout.Hillside(0, x, height);
            for (int i = 0; i < ls.Length - 1; i++)
                if (beyond <= ls[i + 1].Distance)
                {
                    // u runs 0..1 across the span. Example: distances 400 and 600 with beyond 450
                    // give u = 0.25.
                    float u = (beyond - ls[i].Distance) / (ls[i + 1].Distance - ls[i].Distance);
                    return Mathf.Lerp(SkylineLayout.Hillside(i, x, height), SkylineLayout.Hillside(i + 1, x, height), u);
                }
            return SkylineLayout.Hillside(ls.Length - 1, x, height);
        }

        // The gap a tower falls among, by its depth: between layer i - 1 and i,
        // or beyond the last. One draw call a gap
        public static int Gap(float beyond)
        {
            var ls = SkylineLayout.Layers;
            int i = 0;
            while (i < ls.Length && beyond > ls[i].Distance) i++;
            return i;
        }

        public override void Set(bool on, LookPassContext c)
        {
            if (!on)
            {
                // Unsubscribe first, so a look change during teardown finds no context.
                StreetLook.Applied -= OnLookApplied;
                ctx = null;
                hazes.Clear();
                // Queues are restored before the objects go, even if the cards were never drawn.
                foreach ((Material m, int q) in layerQueues)
                    if (m != null) m.renderQueue = q;
                layerQueues.Clear();
                if (root != null) UnityEngine.Object.Destroy(root);
                // Meshes and materials made with new belong to no GameObject, so they are
                // destroyed one by one.
                foreach (var o in made) if (o != null) UnityEngine.Object.Destroy(o);
                made.Clear();
                root = null;
                return;
            }
            // Already placed, or no look: a repeated switch-on does nothing.
            if (root != null || c.Look == null) return;
            var t = c.Look.Tuning;

            // Where the street ends, as set on the look
            Vector3 end = c.Look.skylineStreetEnd;

            Material src = Resources.Load<Material>("KitPELNETIA/PELNETIA_Card");
            string atlasName = Atlas;
            TextAsset rect = Resources.Load<TextAsset>(atlasName + "_rects");
            Texture2D baseTex = Resources.Load<Texture2D>(atlasName + "_base");
            Texture2D nrmTex = Resources.Load<Texture2D>(atlasName + "_nrm");
            Texture2D lightTex = Resources.Load<Texture2D>(atlasName + "_light");
            if (src == null || rect == null || baseTex == null || nrmTex == null || lightTex == null)
            { Debug.LogWarning($"[LookPass] skyline: Resources {atlasName} or PELNETIA_Card missing: nothing placed"); return; }

            var images = new Dictionary<string, (Rect Uv, float Width, float Height)>();
            foreach (var raw in rect.text.Split('\n'))
            {
                // Each line holds a name, the uv min x, min y, max x, max y, then width and
                // height. Shorter lines, blank ones included, are skipped. A repeated name keeps
                // its last line.
                var p = raw.Trim().Split(' ');
                // InvariantCulture makes a '.' decimal parse regardless of the machine's locale.
                float F(int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
                if (p.Length >= 7)
                    images[p[0]] = (Rect.MinMaxRect(F(1), F(2), F(3), F(4)), F(5), F(6));
            }

            bool debug = c.Number("skyline.debug", 0f) > 0.5f;
            ctx = c;
            // Every skyline material's shared knobs, before the cards are drawn
            Globals(c, t);
            float sink = c.Number("skyline.sink", 20f);
            var ls = SkylineLayout.Layers;
            int n = ls.Length;

            // The City Skyline layers are moved onto every other queue, starting
            // below the first layer's own queue, farthest first; each gap's cards
            // take the queue just after the layer in front of them
            float subQ = 2600; // fallback when the City Skyline is not found
            var cityTr = c.Look != null ? c.Look.transform.Find("City Skyline") : null;
            if (cityTr != null)
            {
                for (int i = 0; i < n; i++)
                {
                    var mr = cityTr.Find($"Layer {i + 1}")?.GetComponent<MeshRenderer>();
                    if (mr == null || mr.sharedMaterial == null) continue;
                    // Worked example with n = 4 and Layer 1 on queue 2600: subQ = 2597, and layers
                    // 1 to 4 move to 2603, 2601, 2599 and 2597. If Layer 1 is missing, the 2600
                    // fallback stays.
                    if (i == 0) subQ = mr.sharedMaterial.renderQueue - (n - 1);
                    // The original queue is kept so that switching off restores it. This is a
                    // shared material, so the change reaches every renderer that uses it.
                    layerQueues.Add((mr.sharedMaterial, mr.sharedMaterial.renderQueue));
                    mr.sharedMaterial.renderQueue = (int)subQ + (n - 1 - i) * 2;
                }
            }
            else Debug.LogWarning("[LookPass] skyline: no City Skyline found: the cards are drawn after it");

            root = new GameObject("Skyline Cards (look pass)");
            // worldPositionStays keeps root at the world origin. The children sit at local zero,
            // so the world-space vertex positions built below still land where computed.
            if (cityTr != null) root.transform.SetParent(cityTr, true);

            // One card (a quad) per tower, keyed by the gap it falls among
            var batches = new SortedDictionary<int, List<(Place, Vector3, Vector3, Vector3, float, float, Rect, Color)>>();
            var debugText = new System.Text.StringBuilder();
            int count = 0;
            // A negative skyline height counts as 0.
            float topY = Mathf.Max(0f, t.skylineHeight);
            foreach (var pl in Layout(end))
            {
                if (!images.TryGetValue(pl.Model, out var im)) { debugText.Append($" {pl.Model} MISSING"); continue; }
                // The foot sits on the blended ground and is lowered by sink (20 by default).
                var b = new Vector3(end.x + pl.X, end.y + Ground(pl.Beyond, pl.X, topY) - sink, end.z + pl.Beyond);
                // The card's forward faces straight at the camera, level
                Vector3 e = MidCamera - b; e.y = 0f; e.Normalize();
                Vector3 right = Vector3.Cross(Vector3.up, -e);
                int gap = Gap(pl.Beyond);
                if (!batches.TryGetValue(gap, out var list)) batches[gap] = list = new List<(Place, Vector3, Vector3, Vector3, float, float, Rect, Color)>();
                // Colours repeat every ten cards.
                list.Add((pl, b, right, e, im.Width, im.Height, im.Uv, (DebugColours[count % DebugColours.Length])));
                debugText.Append(FormattableString.Invariant($"\n  CARD {pl.Model} foot {b.x:F1} {b.y:F1} {b.z:F1} w {im.Width:F1} h {im.Height:F1} beyond {pl.Beyond:F0} gap {gap} face {e.x:F3} {e.z:F3} id {count}"));
                count++;
            }

            int drawn = 0;
            foreach (var kv in batches)
            {
                // Back to front: the farther from the camera first
                kv.Value.Sort((a, b) => (b.Item2 - MidCamera).sqrMagnitude.CompareTo((a.Item2 - MidCamera).sqrMagnitude));
                var verts = new List<Vector3>();
                var normals = new List<Vector3>();
                var tangents = new List<Vector4>();
                var uv0 = new List<Vector2>();
                var uv1 = new List<Vector2>();
                var cols = new List<Color>();
                var tris = new List<int>();
                foreach (var cd in kv.Value)
                {
                    int q = verts.Count;
                    // The foot is the bottom centre. The corners go bottom-left, bottom-right,
                    // top-left, top-right, and the two triangles follow that order.
                    var half = cd.Item3 * (0.5f * cd.Item5);
                    var up = Vector3.up * cd.Item6;
                    verts.Add(cd.Item2 - half); verts.Add(cd.Item2 + half);
                    verts.Add(cd.Item2 - half + up); verts.Add(cd.Item2 + half + up);
                    uv0.Add(new Vector2(cd.Item7.xMin, cd.Item7.yMin)); uv0.Add(new Vector2(cd.Item7.xMax, cd.Item7.yMin));
                    uv0.Add(new Vector2(cd.Item7.xMin, cd.Item7.yMax)); uv0.Add(new Vector2(cd.Item7.xMax, cd.Item7.yMax));
                    // uv1 carries the foot's height and the height up the card, from 0 at the foot
                    // to the card's height at the top.
                    uv1.Add(new Vector2(cd.Item2.y, 0f)); uv1.Add(new Vector2(cd.Item2.y, 0f));
                    uv1.Add(new Vector2(cd.Item2.y, cd.Item6)); uv1.Add(new Vector2(cd.Item2.y, cd.Item6));
                    // An eight-item tuple keeps its eighth item in Rest, so Rest.Item1 is the
                    // card's debug colour.
                    for (int v = 0; v < 4; v++) { normals.Add(cd.Item4); tangents.Add(new Vector4(cd.Item3.x, cd.Item3.y, cd.Item3.z, 1f)); cols.Add(cd.Rest.Item1); }
                    tris.AddRange(new[] { q, q + 2, q + 1, q + 1, q + 2, q + 3 });
                }
                var mesh = new Mesh { name = "Skyline cards gap " + kv.Key };
                mesh.SetVertices(verts); mesh.SetNormals(normals); mesh.SetTangents(tangents);
                mesh.SetUVs(0, uv0); mesh.SetUVs(1, uv1); mesh.SetColors(cols);
                mesh.SetTriangles(tris, 0);
                // A fixed large box, since the cards are built in world space around the street's
                // end.
                mesh.bounds = new Bounds(new Vector3(end.x, end.y, end.z * 0.5f), new Vector3(8000f, 4000f, 8000f));
                made.Add(mesh);

                // One material a gap: the atlas's textures, the queue just after
                // the layer in front of it and a depth step per gap
                var mat = new Material(src) { name = "PELNETIA_Card gap " + kv.Key };
                mat.SetTexture("_Base", baseTex);
                mat.SetTexture("_Nrm", nrmTex);
                mat.SetTexture("_Light", lightTex);
                int gap0 = kv.Key;
                // With the same numbers, gaps 0 to 4 get 2604, 2602, 2600, 2598 and 2596. Each gap
                // draws just after layer gap0 + 1. The gap beyond the last layer (gap n) draws
                // before every layer.
                mat.renderQueue = (int)subQ + (n - 1 - gap0) * 2 + 1;
                // With n = 4, this gives 5.5e-5 for gap 0 down to 0.5e-5 for gap 4. The nearer the
                // gap, the larger the value.
                mat.SetFloat("_Depth", 1e-5f * (2 + n - 1 - gap0 + 0.5f));

                // Its haze: the two neighbouring layers' mass colours, blended by
                // the cards' mean depth
                float meanBeyond = 0f;
                foreach ((Place pl, var _, var _, var _, var _, var _, var _, var _) in kv.Value) meanBeyond += pl.Beyond;
                // Count is never zero: a batch exists only once a card was added.
                meanBeyond /= kv.Value.Count;
                // At gap 0 and at gap n both indices clamp to one layer, so gt is 0 and the haze
                // is that layer's colour.
                int glo = Mathf.Clamp(gap0 - 1, 0, n - 1), ghi = Mathf.Clamp(gap0, 0, n - 1);
                float gt = glo == ghi ? 0f : Mathf.Clamp01((meanBeyond - ls[glo].Distance) / (ls[ghi].Distance - ls[glo].Distance));
                mat.SetColor("_Haze", Color.Lerp(SkylineLayout.MassColour(glo, t), SkylineLayout.MassColour(ghi, t), gt));
                // The layer indices and weight are kept rather than the colour, so a new tuning
                // can be blended again.
                hazes.Add((mat, glo, ghi, gt)); // a live look change recolours this card
                made.Add(mat);

                var go = new GameObject("Cards gap " + kv.Key);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // facing the camera they tile without casting or receiving shadows
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                mr.allowOcclusionWhenDynamic = false;
                drawn++;
            }
            Shader.SetGlobalFloat("_NKSkyDebug", debug ? 1f : 0f);
            // Removing before adding keeps one subscription across off and on cycles.
            StreetLook.Applied -= OnLookApplied;
            StreetLook.Applied += OnLookApplied;
            // The root was just created active.
            shown = true;
            Debug.Log($"[LookPass] skyline: {count} cards, {drawn} draw calls (one a gap among the flat layers), atlas {baseTex.width}x{baseTex.height}{debugText}");
        }

        // The skyline set's shared knobs, from the tuning and the pass's numbers
        static void Globals(LookPassContext c, StreetLookTuning t)
        {
            // The brightness slider scales the sky's colours
            float w = Mathf.Max(0f, t.skyBrightness);
            Shader.SetGlobalColor("_NKSkyHaze", (StreetLookMath.Rgb(t.skyHorizonR, t.skyHorizonG, t.skyHorizonB) * w).linear);
            Shader.SetGlobalColor("_NKSkyZenith", (StreetLookMath.Rgb(t.skyZenithR, t.skyZenithG, t.skyZenithB) * w).linear);
            // The warm tone: its colour, and its strength in alpha
            Color warm0 = (StreetLookMath.Rgb(t.skyWarmR, t.skyWarmG, t.skyWarmB) * w).linear;
            // Alpha holds the warm tone's strength, not opacity.
            warm0.a = t.skyWarm;
            Shader.SetGlobalColor("_NKSkyWarm", warm0);
            // The sky's curve and the warm tone's height, width and spread
            Shader.SetGlobalVector("_NKSkyShape", new Vector4(t.skyCurve, t.skyWarmHeight, t.skyWarmWidth, t.skyWarmSpread));
            // The towers' window colour
            Color win = SkylineLayout.WindowColour(1, t).linear;
            Shader.SetGlobalColor("_NKSkyWin", win);
            // A cool window colour at the same strength
            Shader.SetGlobalColor("_NKSkyWinCool", (StreetLookMath.Kelvin(3600f) * (win.maxColorComponent * 1.15f)).linear);
            Shader.SetGlobalVector("_NKSkyClear", new Vector4(
                c.Number("skyline.clear", Clear), c.Number("skyline.near", Near),
                c.Number("skyline.sky", 1f), c.Number("skyline.sun", 0.25f)));
            // The towers' tone: dark and cool, and its strength in alpha
            float d = c.Number("skyline.dark", Dark);
            var tone = new Color(d, d, d * c.Number("skyline.cool", 1f), 1f);
            tone.a = c.Number("skyline.mean", 0.05f);
            Shader.SetGlobalColor("_NKSkyTone", tone);
            Shader.SetGlobalVector("_NKSkyForm", new Vector4(c.Number("skyline.form", Form),
                c.Number("skyline.own", 0.25f), c.Number("skyline.skymix", 0.5f), 0f));
            Shader.SetGlobalVector("_NKSkyEmis", new Vector4(c.Number("skyline.emis", Emis),
                c.Number("skyline.win", Win), c.Number("skyline.winexp", 1f), c.Number("skyline.winmin", WinMin)));
            // The mist rising along each card's face
            Shader.SetGlobalVector("_NKSkyMist", new Vector4(
                c.Number("skyline.mist0", -10f), c.Number("skyline.mist1", 70f), c.Number("skyline.fade", 30f), 0f));
        }

        // Live look: the shared knobs are restated and every card's haze is
        // recoloured from the new tuning
        void OnLookApplied(StreetLookTuning t)
        {
            // Skips while the pass is off or the tuning is null.
            if (root == null || ctx == null || t == null) return;
            Globals(ctx, t);
            foreach ((Material m, int glo, int ghi, float gt) in hazes)
                if (m != null) m.SetColor("_Haze", Color.Lerp(SkylineLayout.MassColour(glo, t), SkylineLayout.MassColour(ghi, t), gt));
        }

        // The cards are hidden while the looker is inside the shop or the station
        public override void Tick(LookPassContext c)
        {
            if (root == null) return;
            bool show = !Shop.ShopLook.Inside && !Station.StationLook.Inside;
            // Only a change reaches SetActive.
            if (show != shown) { root.SetActive(show); shown = show; }
        }
    }
}
