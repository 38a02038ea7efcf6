using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Look
{
    /// <summary>
    /// The city across the river, the photographed kind (unity.md 56.27, after catalog
    /// seed 50): SkylineLayout's layers as quads, each with its own picture strip,
    /// the far pressed into the wash. Not before the stream ends (clear sky behind the
    /// buildings); past them it runs high and marches on with the rider as one thing.
    /// Compositions, not measurements (20.7): the layer heights are plausibility counts.
    /// </summary>
    public sealed class CitySkyline : MonoBehaviour
    {
        private Material[] mats;
        private Texture2D[] texs;
        private MeshFilter[] filters;
        private Vector3 end;

        public static CitySkyline Create(Transform parent, Material material, Vector3 streetEnd)
        {
            var go = new GameObject("City Skyline");
            go.transform.SetParent(parent, false);
            var sky = go.AddComponent<CitySkyline>();
            sky.end = streetEnd;
            // One layer, texture, material and mesh per SkylineLayout.Layers entry, all indexed
            // alike.
            int n = SkylineLayout.Layers.Length;
            sky.mats = new Material[n];
            sky.texs = new Texture2D[n];
            sky.filters = new MeshFilter[n];
            for (int i = 0; i < n; i++)
            {
                var layer = new GameObject("Layer " + (i + 1));
                layer.transform.SetParent(go.transform, false);
                sky.filters[i] = layer.AddComponent<MeshFilter>();
                var mr = layer.AddComponent<MeshRenderer>();
                // A backdrop: no shadows cast or received and no probes, so it costs nothing in
                // those passes.
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Continuous, slowly re-drawn strips (unity.md 56.30): they do not ride
                // with any mesh, so the motion vectors are the rider's alone, there, and
                // the skyline's own TAA identity stops being dragged along with it.
                mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                // RG16 is 2 bytes a texel, so mip 0 is 2048×512×2 = 2 MiB per layer, about 2.7 MiB
                // with mips. Linear, not sRGB.
                sky.texs[i] = new Texture2D(2048, 512, TextureFormat.RG16, true, true)
                {
                    name = "City layer " + (i + 1),
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4,
                };
                // Further along the copy's queue (far drawn first), each behind what is
                // in front of it, each pushed back in depth the same way.
                sky.mats[i] = new Material(material) { name = material.name + " " + (i + 1) };
                sky.mats[i].SetTexture(MainTexId, sky.texs[i]);
                // The queue descends with the index, e.g. n = 3 gives base+2, +1, +0, so the last
                // layer draws first.
                sky.mats[i].renderQueue = material.renderQueue + (n - 1 - i);
                // e.g. n = 3 gives 4e-5, 3e-5 and 2e-5 for layers 0, 1 and 2.
                sky.mats[i].SetFloat(DepthId, 1e-5f * (2 + n - 1 - i));
                // The clone is assigned as sharedMaterial, so no further per-renderer instance is
                // made.
                mr.sharedMaterial = sky.mats[i];
            }
            return sky;
        }

        /// <summary>
        /// Stand the skyline right for the look now: strips only when their number
        /// changed, the look's colours every time (cheap to set, free to skip).
        /// </summary>
        public void Apply(StreetLookTuning t)
        {
            // A hidden skyline returns before any redraw. The drawn numbers stay, so re-enabling
            // with the same ones skips the redraw.
            gameObject.SetActive(t.skyline);
            if (!t.skyline) return;
            float share = Mathf.Clamp01(t.skylineWindows);
            float height = Mathf.Max(0f, t.skylineHeight);
            // An exact compare against the last drawn values. The -1 start can never match a
            // clamped share or height, so the first Apply always draws.
            if (share != drawnShare || height != drawnHeight)
            {
                // Cards cut to their buildings (unity.md 56.28: hull and layer picked the
                // ground's band over the buildings, rubble on the ridge, the dressing's
                // own sub-band trick in the shader (SkylineMass.js, 56.29) is never
                // needed when the mesh is cut).
                for (int i = 0; i < mats.Length; i++)
                {
                    var pic = SkylineLayout.Draw(i, share, height);
                    // The data fills mip 0 only, and Apply(true) rebuilds the mips and uploads.
                    // Its size has to match 2048×512 RG16.
                    texs[i].SetPixelData(pic.Data, 0);
                    texs[i].Apply(true);
                    // The existing mesh is passed in and reused, not reallocated.
                    filters[i].sharedMesh = Card(i, height, filters[i].sharedMesh);
                }
                drawnShare = share;
                drawnHeight = height;
            }
            // Colours are set on every call, since they follow the look even when the strips do
            // not change.
            for (int i = 0; i < mats.Length; i++)
            {
                mats[i].SetColor(MassId, SkylineLayout.MassColour(i, t));
                mats[i].SetColor(WindowId, SkylineLayout.WindowColour(i, t));
                mats[i].SetColor(HazeId, StreetLookMath.Haze(t));
                // drawnHeight equals height after a redraw, and otherwise is the height the strips
                // were drawn at.
                var mist = SkylineLayout.Mist(i, drawnHeight);
                mats[i].SetVector(MistId, new Vector4(mist.x, mist.y, 0f, 0f));
            }
        }

        /// <summary>
        /// The layer's cut card: the strip's own columns. The ground at the LEADING edge
        /// (sag included when height exceeds its level) at foot, far and middle; the
        /// buildings full height at the middle. bottomOnGround places the foot at calibre
        /// (unity.md 52.13, the ROAD, not the reading; above its level the ground does not
        /// range, the cut holds) — below, the exact cut: VERDICT only, 60.5.
        /// </summary>
        private Mesh Card(int i, float height, Mesh mesh)
        {
            // Created once per layer; later calls clear and refill it.
            if (mesh == null) mesh = new Mesh { name = "City layer " + (i + 1) };
            float half = SkylineLayout.HalfWidth(i);
            float z = end.z + SkylineLayout.Layers[i].Distance;
            var span = SkylineLayout.Span(i, height);
            // The span is relative to the street end's height, e.g. end.y 10 with span (−2, 40)
            // gives 8..50.
            float lo = end.y + span.x, hi = end.y + span.y;
            mesh.Clear();
            mesh.vertices = new[]
            {
                new Vector3(-half, lo, z), new Vector3(half, lo, z),
                new Vector3(-half, hi, z), new Vector3(half, hi, z),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, 1f), new Vector2(1f, 1f),
            };
            // Clockwise seen from −z, Unity's front face, so under back-face culling the card
            // shows toward −z.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            // Fixed, generous bounds (±4000 in x and z, ±2000 in y) so the card is not culled on
            // its true size.
            mesh.bounds = new Bounds(new Vector3(0f, 0f, end.z * 0.5f), new Vector3(8000f, 4000f, 8000f));
            return mesh;
        }

        /// <summary>
        /// Return the per-instance resources the game made for the skyline (unity.md 56.30):
        /// the strips, the materials, the meshes. Left out,
        /// every fresh runner build AND every Scene-arm sample took them over, until the
        /// OS noticed.
        /// </summary>
        private void OnDestroy()
        {
            // Frees the textures, cloned materials and meshes made here. The source material
            // passed to Create is not touched.
            if (texs != null) foreach (var t in texs) Free(t);
            if (mats != null) foreach (var m in mats) Free(m);
            if (filters != null) foreach (var f in filters) if (f != null) Free(f.sharedMesh);
        }

        private static void Free(Object o)
        {
            if (o == null) return;
            // Destroy is not allowed outside play mode, hence DestroyImmediate there.
            if (Application.isPlaying) Destroy(o); else DestroyImmediate(o);
        }

        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int MassId = Shader.PropertyToID("_Mass");
        private static readonly int WindowId = Shader.PropertyToID("_Window");
        private static readonly int DepthId = Shader.PropertyToID("_Depth");
        private static readonly int HazeId = Shader.PropertyToID("_Haze");
        private static readonly int MistId = Shader.PropertyToID("_Mist");
        /// <summary>
        /// -1 means nothing drawn yet.
        /// </summary>
        private float drawnShare = -1f, drawnHeight = -1f;
    }
}
