using System;
using System.Collections.Generic;
using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look
{
    /// <summary>
    /// Reflection probes for the street. Each probe is a cubemap of the lit
    /// scene captured from inside: a row of probes along the middle of the
    /// street, plus one per car unit. While capturing, the rider, the rig and
    /// every particle system are hidden, and a car probe also hides its own
    /// car. The cubes go into one cube array with their placement and
    /// projection boxes, for the shader behind the keyword. Car paint
    /// materials are swapped for duller copies (optionally with a per-pixel
    /// roughness mask that keeps shine where the texture is coloured), and
    /// the glass strength is set. With "-lookFilm" on the command line and
    /// the dump dial on, every captured face is written as a PNG. Off, the
    /// keyword goes and everything made is destroyed and restored.
    /// </summary>
    public sealed class LookPassLight : LookPass
    {
        public const string Keyword = "NK_LOOK_PROBES";
        public const int MaxProbes = 32;

        private static readonly int LookGlassId = Shader.PropertyToID("_NKLookGlass");
        private static readonly int ProbesId = Shader.PropertyToID("_NKLookProbes");
        private static readonly int MinId = Shader.PropertyToID("_NKLookMin");
        private static readonly int MaxId = Shader.PropertyToID("_NKLookMax");
        private static readonly int PosId = Shader.PropertyToID("_NKLookPos");
        private static readonly int ProjMinId = Shader.PropertyToID("_NKLookProjMin");
        private static readonly int ProjMaxId = Shader.PropertyToID("_NKLookProjMax");
        private static readonly int CountId = Shader.PropertyToID("_NKLookCount");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int RoughMapId = Shader.PropertyToID("_RoughMap");

        private const string CappedShader = "NorvaLor/SnowCapped";

        // the settings panel's keys, read here so both sides name the dials once
        public const string K_Size = "light.size";
        public const string K_Step = "light.step";
        public const string K_Half = "light.half";
        public const string K_Height = "light.height";
        public const string K_Blend = "light.blend";
        public const string K_Intensity = "light.intensity";
        public const string K_Glass = "light.glass";
        public const string K_Paint = "light.paint";
        public const string K_Rubber = "light.rubber";
        public const string K_Cars = "light.cars";
        public const string K_CarRoom = "light.carroom";
        public const string K_Flip = "light.flip";
        public const string K_Dump = "light.dump";

        private readonly List<UnityEngine.Object> made = new List<UnityEngine.Object>();
        public override string Key => "light";

        private int dumpLeft;
        private string dumpDir;

        private bool keywordOn;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register() => LookPasses.Register(new LookPassLight());

        public override void Set(bool on, LookPassContext c)
        {
            if (!on)
            {
                // the probes' cube array is left bound; the keyword reads it only while on
                if (keywordOn) Shader.DisableKeyword(Keyword);
                keywordOn = false;
                // Restore comes before the destroys below, while the copies the renderers hold
                // still exist.
                Undo.Restore();
                for (int i = 0; i < made.Count; i++)
                    if (made[i] != null) UnityEngine.Object.Destroy(made[i]);
                made.Clear();
                return;
            }

            // ---- the dials: clamped the same way here as next to the panel's sliders ----
            int size = Mathf.ClosestPowerOfTwo(Mathf.Clamp(
                (int)c.Number(K_Size, 128f), 16, 512));
            float step = Mathf.Max(4f, c.Number(K_Step, 18f));
            float half = Mathf.Max(3f, c.Number(K_Half, 16f));
            float height = c.Number(K_Height, 2.2f);
            float blend = Mathf.Max(0f, c.Number(K_Blend, 4f));
            float intensity = Mathf.Max(0f, c.Number(K_Intensity, 1f));
            float glass = Mathf.Clamp01(c.Number(K_Glass, 0.6f));
            float paint = Mathf.Clamp01(c.Number(K_Paint, 0.62f));
            bool wantCars = c.Number(K_Cars, 1f) > 0.5f;
            float carRoom = Mathf.Max(1f,
                c.Number(K_CarRoom, 6f));
            bool flip = c.Number(K_Flip, 0f) > 0.5f;
            // dumpLeft counts probes, not faces, and Capture takes one off per probe. At most 32
            // probes exist, so every probe of one fill is written.
            dumpLeft = c.Number(K_Dump, 0f) > 0.5f ? 1000 : 0;
            // the dump needs the -lookFilm output dir
            string[] argv = Environment.GetCommandLineArgs();
            int di = Array.IndexOf(argv, "-lookFilm");
            // The folder is the argument after -lookFilm. When the flag is the last argument,
            // there is no folder and the dump stays off.
            dumpDir = di >= 0 && di + 1 < argv.Length
                ? System.IO.Path.Combine(argv[di + 1], "probes")
                : null;
            if (dumpDir == null) dumpLeft = 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();

            // ---- what the scene holds: houses and cars ----
            Scan(out List<Renderer> houses, out List<Renderer> cars);
            if (houses.Count == 0)
            {
                Debug.LogWarning("[LookPass] light: no SnowCapped houses found; nothing made");
                // This returns before anything is hidden, made or set, so there is nothing to undo
                // and the keyword stays off.
                return; // nothing hidden, nothing kept
            }
            Bounds street = houses[0].bounds;
            foreach (var r in houses) street.Encapsulate(r.bounds);

            float x = CentreX(houses);

            // ---- what is hidden while filling: the rider, the rig and every
            // particle system; hidden, not stopped, and put back afterwards ----
            List<Renderer> hide = new List<Renderer>();
            if (c.Rider != null) hide.AddRange(c.Rider.GetComponentsInChildren<Renderer>(true));
            var rig = UnityEngine.Object.FindAnyObjectByType<RiderRig>();
            if (rig != null) hide.AddRange(rig.GetComponentsInChildren<Renderer>(true));
            foreach (var pr in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(
                FindObjectsInactive.Exclude)) hide.Add(pr);
            var onceOnly = new HashSet<Renderer>();
            // This drops nulls and repeats. A renderer found under both the rider and the rig
            // would otherwise be recorded twice, and its second record would save enabled=false
            // and restore it hidden.
            hide.RemoveAll(r => r == null || !onceOnly.Add(r));
            var hidden = new List<bool>(hide.Count);
            foreach (var r in hide) { hidden.Add(r.enabled); r.enabled = false; }

            var capGo = new GameObject("LookPassLight capture");
            var cam = capGo.AddComponent<Camera>();
            cam.enabled = false;
            // A 90° field with a square aspect makes each render cover exactly one cube face.
            cam.fieldOfView = 90f;
            cam.aspect = 1f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = c.Camera != null ? c.Camera.farClipPlane : 1000f;
            cam.clearFlags = CameraClearFlags.Skybox;
            cam.allowHDR = true;
            cam.allowMSAA = false;
            var ucd = capGo.AddComponent<UniversalAdditionalCameraData>();
            ucd.renderPostProcessing = false;
            ucd.antialiasing = AntialiasingMode.None;
            ucd.renderShadows = true;

            // The face target needs depth to render into. The cube is only a copy target and has
            // none.
            var faceRT = new RenderTexture(size, size, 24, RenderTextureFormat.ARGBHalf)
            {
                name = "LookPassLight face",
            };
            faceRT.Create();
            var cubeRT = new RenderTexture(size, size, 0, RenderTextureFormat.ARGBHalf)
            {
                dimension = TextureDimension.Cube,
                useMipMap = true,
                autoGenerateMips = false,
                name = "LookPassLight cube",
            };
            cubeRT.Create();

            // ---- the probes: a row up the middle of the street, then one per car unit ----
            var list = new List<(string name, Vector3 eye, Bounds place, Bounds room,
                                 float blend, bool attach, Transform paren)>();
            foreach (float zn in ProbeRow(street.min.z, street.max.z, step))
            {
                float gy = GroundY(x, zn, street, houses);
                var room = new Bounds(new Vector3(x, gy + 7f, zn),
                    new Vector3(2f * half, 22f, step + 2f * blend));
                list.Add(("street " + list.Count, new Vector3(x, gy + height, zn),
                    room, room, blend, false, null));
            }
            int streetCount = list.Count;
            if (wantCars)
                foreach (var unit in CarUnits(cars))
                {
                    Bounds b = UnitBounds(unit);
                    var room = new Bounds();
                    room.SetMinMax(
                        new Vector3(b.center.x - carRoom, b.min.y - 0.05f, b.center.z - carRoom),
                        new Vector3(b.center.x + carRoom, b.max.y + 8f, b.center.z + carRoom));
                    list.Add(("car " + (list.Count - streetCount),
                        new Vector3(b.center.x, b.min.y + Mathf.Min(1.1f, b.size.y * 0.6f), b.center.z),
                        new Bounds(b.center, b.size + new Vector3(0.8f, 0.6f, 0.8f)),
                        room, 0.3f, true, unit));
                }
            if (list.Count > MaxProbes)
            {
                Debug.LogWarning("[LookPass] light: " + list.Count + " probes, the shader holds "
                    + MaxProbes + "; the rest dropped");
                // Street probes were added first, so they survive the trim and car probes are
                // dropped. The trim must also come before the array below, so its depth never
                // exceeds MaxProbes·6.
                list.RemoveRange(MaxProbes, list.Count - MaxProbes);
            }
            int carCount = list.Count - streetCount;

            var map = new RenderTexture(size, size, 0, RenderTextureFormat.ARGBHalf)
            {
                dimension = TextureDimension.CubeArray,
                volumeDepth = list.Count * 6,
                useMipMap = true,
                autoGenerateMips = false,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "LookPassLight probes",
            };
            map.Create();
            made.Add(map);
            // These arrays are always MaxProbes long, whatever the probe count. Unity fixes a
            // global vector array's size the first time it is set, so a shorter first push would
            // cut off later ones.
            var dMin = new Vector4[MaxProbes];
            var dMax = new Vector4[MaxProbes];
            var dPos = new Vector4[MaxProbes];
            var dProjMin = new Vector4[MaxProbes];
            var dProjMax = new Vector4[MaxProbes];

            // The renderers hidden above and the capture objects are put back or destroyed even if
            // a capture throws.
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i];
                    Capture(p.name, p.eye, cam, faceRT, cubeRT, flip, p.paren);
                    for (int f = 0; f < 6; f++)
                        for (int m = 0; m < cubeRT.mipmapCount; m++)
                            Graphics.CopyTexture(cubeRT, f, m, map, i * 6 + f, m);
                    // The w components carry extras: blend in min.w, intensity in max.w, and the
                    // attach flag in pos.w.
                    dMin[i] = new Vector4(p.place.min.x, p.place.min.y, p.place.min.z, p.blend);
                    dMax[i] = new Vector4(p.place.max.x, p.place.max.y, p.place.max.z, intensity);
                    dPos[i] = new Vector4(p.eye.x, p.eye.y, p.eye.z, p.attach ? 1f : 0f);
                    dProjMin[i] = p.room.min;
                    dProjMax[i] = p.room.max;
                }
            }
            finally
            {
                for (int i = 0; i < hide.Count; i++)
                    if (hide[i] != null) hide[i].enabled = hidden[i];
                UnityEngine.Object.Destroy(capGo);
                faceRT.Release(); UnityEngine.Object.Destroy(faceRT);
                cubeRT.Release(); UnityEngine.Object.Destroy(cubeRT);
            }

            // ---- push: array, directions, count, and the shader's options ----
            Shader.SetGlobalTexture(ProbesId, map);
            Shader.SetGlobalVectorArray(MinId, dMin);
            Shader.SetGlobalVectorArray(MaxId, dMax);
            Shader.SetGlobalVectorArray(PosId, dPos);
            Shader.SetGlobalVectorArray(ProjMinId, dProjMin);
            Shader.SetGlobalVectorArray(ProjMaxId, dProjMax);
            Vector4 countBefore = Shader.GetGlobalVector(CountId);
            Undo.Set(CountId, () => countBefore, v => Shader.SetGlobalVector(CountId, v),
                new Vector4(list.Count, 0f, 0f, 0f));

            // ---- the cars: paint materials swapped for duller copies ----
            int tinted = 0;
            int rubberkept = 0;
            bool keepRubber = c.Number(K_Rubber, 1f) > 0.5f;
            var copies = new Dictionary<Material, Material>();
            if (paint > 0f)
                foreach (var r in cars)
                {
                    var own = r.sharedMaterials;
                    var want = (Material[])own.Clone();
                    bool swapped = false;
                    for (int j = 0; j < own.Length; j++)
                    {
                        Material m = own[j];
                        want[j] = m;
                        if (!IsCarPaint(m)) continue;
                        // Materials shared across cars get one copy each. Every copy goes into
                        // made so switching off destroys it.
                        if (!copies.TryGetValue(m, out Material copy))
                        {
                            // one copy per material: the smoothness set to the
                            // paint dial, and, where wanted, a roughness mask
                            // that keeps the shine on the coloured pixels
                            copy = new Material(m)
                            {
                                name = m.name + " (look light)",
                            };
                            // The smoothness is read from the original. The copy's own is
                            // overwritten with paint just below.
                            float ownSmooth = m.GetFloat(SmoothnessId);
                            Texture2D rough = keepRubber
                                ? RubberMask(m.GetTexture(BaseMapId), ownSmooth, paint) : null;
                            if (rough != null)
                            {
                                made.Add(rough);
                                copy.SetTexture(RoughMapId, rough);
                                rubberkept++;
                            }
                            copy.SetFloat(SmoothnessId, paint);
                            copies[m] = copy;
                            made.Add(copy);
                            tinted++;
                        }
                        want[j] = copy;
                        swapped = true;
                    }
                    if (swapped)
                    {
                        var rr = r;
                        Undo.Set(rr, () => rr.sharedMaterials, v => rr.sharedMaterials = v, want);
                    }
                }

            // ---- the glass: the strength where the shader reads it ----
            Vector4 lookGlassBefore = Shader.GetGlobalVector(LookGlassId);
            Undo.Set(LookGlassId, () => lookGlassBefore, v => Shader.SetGlobalVector(LookGlassId, v),
                new Vector4(glass, 0f, 0f, 1f));

            // The keyword is turned on last, after every global it reads has been pushed.
            Shader.EnableKeyword(Keyword);
            keywordOn = true;

            Debug.Log("[LookPass] light: " + streetCount + " street probes (every " + step
                + " m, half width " + half + " m, x " + x.ToString("0.0") + ", z " + street.min.z.ToString("0")
                + ".." + street.max.z.ToString("0") + "), " + carCount + " car probes, " + size + " px, "
                + tinted + " car materials at smoothness " + paint + " (" + rubberkept + " keep rubber"
                + " and trim at their own), glass " + glass + "; " + hide.Count
                + " renderers hidden while filling; filled once in " + sw.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// One probe: render the six faces from eye into the cube, with the
        /// renderers under hideAlso hidden for the duration. Each face goes
        /// through a render request where the pipeline supports one, else
        /// Camera.Render. With the dump on, every face is also written as a PNG.
        /// </summary>
        private void Capture(string name, Vector3 eye, Camera cam, RenderTexture face,
                             RenderTexture cube, bool flip, Transform hideAlso)
        {
            // The car is hidden so its probe, placed inside the body, does not see the car's own
            // shell. Inactive children are not collected, so only they stay as they were.
            Renderer[] also = hideAlso != null ? hideAlso.GetComponentsInChildren<Renderer>()
                                               : Array.Empty<Renderer>();
            bool[] was = new bool[also.Length];
            for (int i = 0; i < also.Length; i++)
            {
                was[i] = also[i].enabled;
                also[i].enabled = false;
            }
            try
            {
                cam.transform.position = eye;
                for (int f = 0; f < 6; f++)
                {
                    FaceAxes((CubemapFace)f, flip, out Vector3 fwd, out Vector3 up);
                    cam.transform.rotation = Quaternion.LookRotation(fwd, up);
                    // The target is set for the Camera.Render fallback and cleared afterwards.
                    cam.targetTexture = face;
                    var req = new RenderPipeline.StandardRequest { destination = face };
                    if (RenderPipeline.SupportsRenderRequest(cam, req)) RenderPipeline.SubmitRenderRequest(cam, req);
                    else cam.Render();
                    cam.targetTexture = null;
                    Graphics.CopyTexture(face, 0, 0, cube, f, 0);
                    if (dumpLeft > 0) Dump(face, name + " " + ((CubemapFace)f));
                }
            }
            finally
            {
                for (int i = 0; i < also.Length; i++)
                    if (also[i] != null) also[i].enabled = was[i];
            }
            if (dumpLeft > 0) dumpLeft--;
            // The mips are rebuilt only after all six faces are in. The caller copies each mip
            // right after this returns.
            cube.GenerateMips();
        }

        /// <summary>One face, a Reinhard toned PNG into the -lookFilm folder.</summary>
        private void Dump(RenderTexture rt, string name)
        {
            System.IO.Directory.CreateDirectory(dumpDir);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            // A linear texture keeps the HDR values as rendered until they are toned below.
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBAHalf, false, true);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            RenderTexture.active = prev;
            Color[] px = tex.GetPixels();
            for (int p = 0; p < px.Length; p++)
            {
                Color col = px[p];
                // The Reinhard curve x/(1+x) takes 3.0 to 0.75 and keeps values below 1.
                col.r /= 1f + col.r; col.g /= 1f + col.g; col.b /= 1f + col.b;
                col.a = 1f;
                px[p] = col.gamma;
            }
            var png = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            png.SetPixels(px);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dumpDir, name.Replace(' ', '_') + ".png"),
                png.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(png);
        }

        /// <summary>
        /// Camera facing and up for one cubemap face, following the cubemap
        /// axes (up is down on the side faces); flip turns the up vector over.
        /// </summary>
        public static void FaceAxes(CubemapFace f, bool flip, out Vector3 forward, out Vector3 up)
        {
            switch (f)
            {
                // The side faces have up pointing down, and the Y faces use +Z and -Z as up.
                case CubemapFace.PositiveX: forward = Vector3.right; up = Vector3.down; break;
                case CubemapFace.NegativeX: forward = Vector3.left; up = Vector3.down; break;
                case CubemapFace.PositiveY: forward = Vector3.up; up = Vector3.forward; break;
                case CubemapFace.NegativeY: forward = Vector3.down; up = Vector3.back; break;
                case CubemapFace.PositiveZ: forward = Vector3.forward; up = Vector3.down; break;
                default: forward = Vector3.back; up = Vector3.down; break;
            }
            if (flip) up = -up;
        }

        /// <summary>
        /// The z of every probe along a street: zMin..zMax at most step
        /// apart, the count fixed so the last lands on zMax. Empty
        /// when the range has no length.
        /// </summary>
        public static List<float> ProbeRow(float zMin, float zMax, float step)
        {
            var zs = new List<float>();
            if (!(zMax > zMin) || step <= 0f) return zs;
            // The step is the upper bound and the spacing shrinks to fit. With zMin 0, zMax 40 and
            // step 18: n = 3, spacing 13.33, probes at 0, 13.3, 26.7 and 40. The loop runs to n
            // inclusive, so there are always at least two probes.
            int n = Mathf.Max(1, Mathf.CeilToInt((zMax - zMin) / step));
            float spacing = (zMax - zMin) / n;
            for (int i = 0; i <= n; i++) zs.Add(zMin + i * spacing);
            return zs;
        }

        /// <summary>Each car unit: the body's parent (or the body itself), moved up one more level when that level has a collider.</summary>
        private static List<Transform> CarUnits(List<Renderer> bodies)
        {
            var units = new List<Transform>();
            foreach (var r in bodies)
            {
                Transform u = r.transform.parent != null ? r.transform.parent : r.transform;
                // Contains makes several bodies under one unit give a single probe.
                if (u.parent != null && u.parent.GetComponent<Collider>() != null) u = u.parent;
                if (!units.Contains(u)) units.Add(u);
            }
            return units;
        }

        /// <summary>World bounds of one unit's renderers (a two metre box at the unit when it has none).</summary>
        private static Bounds UnitBounds(Transform unit)
        {
            Bounds b = default;
            bool any = false;
            foreach (var r in unit.GetComponentsInChildren<Renderer>())
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            // A unit with no renderers still gets a 2 m box at its position.
            return any ? b : new Bounds(unit.position, Vector3.one * 2f);
        }

        /// <summary>
        /// Whether a paint pixel keeps its shine: bright, saturated, or
        /// bluish; dark greys (rubber and trim) do not.
        /// </summary>
        public static bool TakesShine(byte r, byte g, byte b)
        {
            int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            if (mx >= 150) return true;            // too bright to be dirt
            if (mx - mn >= 36) return true;        // saturated: a colour
            // (60, 60, 90) is bluish and keeps its shine. (40, 40, 40) matches no rule and gets
            // the mask.
            if (b - r >= 20 && b >= g) return true; // bluish
            return false;
        }

        /// <summary>
        /// The roughness wanted at every texel of a paint texture: zero where
        /// TakesShine, and elsewhere what brings the paint's smoothness back
        /// to the material's own. Read through an sRGB target, so the colours
        /// tested are the texture's own.
        /// </summary>
        private static Texture2D RubberMask(Texture tex, float own, float paint)
        {
            if (tex == null || paint <= 0f) return null;
            int w = tex.width, h = tex.height;
            // Through an sRGB target, the bytes read equal the texture's stored colours, which are
            // what TakesShine's thresholds are written against.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var read = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
            read.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            read.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = read.GetPixels32();
            UnityEngine.Object.Destroy(read);
            // Reinhard-free on purpose: the texture holds colours, the mask holds decisions
            byte rough = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(1f - own / paint));
            var mask = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                byte v = TakesShine(px[i].r, px[i].g, px[i].b) ? (byte)0 : rough;
                mask[i] = new Color32(v, v, v, 255);
            }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false, true)
            {
                name = tex.name + " (look light rough)",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = tex.filterMode,
            };
            t.SetPixels32(mask);
            // Passing true makes the mask non-readable and frees its CPU copy.
            t.Apply(false, true);
            return t;
        }

        /// <summary>Car paint: a material named "Car_..." on the snow-capped shader.</summary>
        public static bool IsCarPaint(Material m)
            => m != null && m.name.StartsWith("Car_", StringComparison.Ordinal)
               && m.shader != null && m.shader.name == CappedShader;

        /// <summary>
        /// Every enabled mesh renderer on the snow-capped shader: those with a
        /// car paint material are cars, the rest houses, bar foundations.
        /// Both lists are sorted by position, then name.
        /// </summary>
        private static void Scan(out List<Renderer> houses, out List<Renderer> cars)
        {
            houses = new List<Renderer>();
            cars = new List<Renderer>();
            foreach (var mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Exclude))
            {
                // The find skips only inactive objects, so disabled renderers are dropped here.
                if (!mr.enabled) continue;
                bool capped = false, ours = false;
                foreach (var mm in mr.sharedMaterials)
                {
                    if (mm == null || mm.shader == null || mm.shader.name != CappedShader) continue;
                    ours = true;
                    if (IsCarPaint(mm)) capped = true;
                }
                // A renderer with any car paint material counts as a car, even if its other
                // materials are not paint.
                if (capped) { cars.Add(mr); continue; }
                if (!ours) continue;
                // foundations are told apart by their first material's name
                Material first = mr.sharedMaterials[0];
                // ours is true only when at least one material is present, so index 0 exists.
                if (first != null && first.name.StartsWith("Foundation",
                    StringComparison.Ordinal)) continue;
                houses.Add(mr);
            }
            // one order for everything downstream: the sweep, the centre line, the probes
            Comparison<Renderer> byPlace = (a, b) =>
            {
                Vector3 pa = a.transform.position, pb = b.transform.position;
                int c = pa.z.CompareTo(pb.z);
                if (c == 0) c = pa.x.CompareTo(pb.x);
                if (c == 0) c = pa.y.CompareTo(pb.y);
                // The tie-breaks fix one order, so probe names and slices come out the same on
                // every fill.
                return c == 0 ? string.CompareOrdinal(a.name, b.name) : c;
            };
            houses.Sort(byPlace);
            cars.Sort(byPlace);
        }

        /// <summary>
        /// The street's middle line across x: midway between the innermost
        /// faces of the houses on either side of the median centre; the
        /// median itself when one side has none.
        /// </summary>
        private static float CentreX(List<Renderer> houses)
        {
            var xs = new List<float>();
            foreach (var r in houses) xs.Add(r.bounds.center.x);
            xs.Sort();
            // For an even count this takes the upper middle value. Houses centred exactly on it
            // count as the right side.
            float median = xs[xs.Count / 2];
            float leftFront = float.NegativeInfinity, rightFront = float.PositiveInfinity;
            foreach (var r in houses)
            {
                var b = r.bounds;
                if (b.center.x < median) leftFront = Mathf.Max(leftFront, b.max.x);
                else rightFront = Mathf.Min(rightFront, b.min.x);
            }
            // With houses centred at x -10 (max -6) and 10 (min 6), the median is 10, the fronts
            // are -6 and 6, and the result is 0.
            return MidAcross(leftFront, rightFront, median);
        }

        /// <summary>
        /// The middle between the two facades' inner faces; when one side
        /// has none, or they overlap, the fallback.
        /// </summary>
        public static float MidAcross(float leftFront, float rightFront, float fallback)
        {
            if (float.IsInfinity(leftFront) || float.IsInfinity(rightFront)
                || rightFront <= leftFront) return fallback;
            return 0.5f * (leftFront + rightFront);
        }

        /// <summary>
        /// The ground height at a point on the street: the lowest hit of a
        /// downward ray that is no more than three metres below the lowest
        /// nearby house; that house floor when nothing is hit.
        /// </summary>
        private static float GroundY(float x, float z, Bounds street, List<Renderer> houses)
        {
            float floor = float.PositiveInfinity;
            foreach (var r in houses)
            {
                var b = r.bounds;
                // Only houses within 25 m along z count toward the floor.
                if (Mathf.Abs(b.center.z - z) < 25f) floor = Mathf.Min(floor, b.min.y);
            }
            if (float.IsInfinity(floor)) floor = street.min.y;
            float deckLimit = floor - 3f;

            // The ray starts 20 m above the street's top and ends 40 m below its bottom. It tests
            // all layers and ignores triggers.
            var hits = Physics.RaycastAll(new Vector3(x, street.max.y + 20f, z), Vector3.down,
                                          street.size.y + 60f, ~0, QueryTriggerInteraction.Ignore);
            float top = float.NaN;
            foreach (var h in hits)
                if (h.point.y >= deckLimit && (float.IsNaN(top) || h.point.y < top)) top = h.point.y;
            return float.IsNaN(top) ? floor : top;
        }
    }
}
