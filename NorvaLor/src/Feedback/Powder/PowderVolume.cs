/*
 * Renders a volumetric powder effect through two URP render-graph passes. The march pass draws
 * into a half-resolution half-float target using camera depth, and the composite pass blends that
 * target into the camera colour after transparents. The half-resolution handle and both size
 * vectors travel between the passes in a per-frame PowderFrame stored in the frame context, so the
 * composite runs only on frames where the march recorded one. OnEnable loads shaders, builds the
 * noise texture and both passes, and subscribes BeginCamera, which enqueues the passes for game
 * and scene-view cameras; OnDestroy releases GPU resources and unsubscribes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>
    /// Order 260 runs this component's callbacks after those of scripts with a lower order value.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class PowderVolume : MonoBehaviour
    {
        public PowderCloud cloud;
        public Light sun;

        bool ready;
        public const float Cell = 0.4f;
        public static readonly Vector3Int Dim = new Vector3Int(64, 32, 112);
        public float sigma = 6f;                 // shadowed medium sigma_t
        public float density = 1f;

        public float lightShare = 0.4f;
        public bool draw = true;
        public int maxExt = 8;

        /// <summary>
        /// Four slots, matching the cap in Lamps; each call rewrites only the first _LampCount
        /// entries, so higher slots can hold values from an earlier call.
        /// </summary>
        readonly Vector4[] lampPos = new Vector4[4];
        readonly Vector4[] lampDir = new Vector4[4];
        readonly Vector4[] lampCol = new Vector4[4];
        /// <summary>
        /// Reused by every Lamps call and cleared at its start; pairs each candidate light with its
        /// distance to the box centre for sorting.
        /// </summary>
        readonly List<(float d, Light l)> near = new List<(float, Light)>();
        /// <summary>
        /// Wraps each index into [0, period) with a double modulo so negatives wrap too (period 4,
        /// i = -1: (-1 % 4 + 4) % 4 = 3), then flattens as i + p*(j + p*k), x fastest.
        /// </summary>
        static float LatticeAt(int i, int j, int k, ref NoiseLattice a)
        {
            return a.values[(i % a.period + a.period) % a.period + a.period * ((j % a.period + a.period) % a.period + a.period * ((k % a.period + a.period) % a.period))];
        }

        /// <summary>
        /// Grows only: if the current buffers already hold n entries nothing changes; otherwise
        /// both buffers and their CPU arrays are replaced and their old contents are lost. Capacity
        /// is max(256, next power of two), e.g. n = 300 gives 512 and n = 10 gives 256. Strides of
        /// 16 and 4 bytes match one Vector4 and one float per entry.
        /// </summary>
        void Ensure(int n)
        {
            // One cap, never shrunk.
            if (parts != null && parts.count >= n)
            {
                return;
            }
            parts?.Release();
            peaks?.Release();
            int cap = Mathf.Max(256, Mathf.NextPowerOfTwo(n));
            parts = new ComputeBuffer(cap, 16);
            peaks = new ComputeBuffer(cap, 4);
            partArr = new Vector4[cap];
            peakArr = new float[cap];
        }

        public static PowderVolume Create(PowderCloud cloud, Light sun, Transform parent)
        {
            var go = new GameObject("Powder volume");
            // With no parent the object stays at the scene root; SetParent with false keeps its
            // local transform, placing it at the parent's origin.
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            // Fields are filled while the object is inactive: Awake and OnEnable see them set.
            go.SetActive(false);
            var v = go.AddComponent<PowderVolume>();
            v.cloud = cloud;
            v.sun = sun;
            go.SetActive(true);
            return v;
        }

        /// <summary>
        /// Both compute shaders and 3D render textures are needed; OnEnable does nothing when
        /// either is missing.
        /// </summary>
        public static bool Supported => SystemInfo.supportsComputeShaders && SystemInfo.supports3DRenderTextures;
        Material mat;
        RenderTexture dens;
        RenderTexture grid;
        MarchPass march;
        CompositePass composite;
        ComputeShader cs;
        ComputeBuffer acc, parts, peaks;
        Vector4[] partArr;
        float[] peakArr;
        Texture3D noise;
        ParticleSystem.Particle[] live;
        int kClear, kSplat, kResolve, kLight;
        Vector3 wind;
        public Material Material => mat;
        public int Balls { get; private set; }

        /// <summary>
        /// Created fresh in frameData by the march pass each frame; Reset clears the handle so a
        /// handle from an earlier frame is never read as valid.
        /// </summary>
        sealed class PowderFrame : ContextItem
        {
            public TextureHandle half;
            /// <summary>
            /// Holds (width, height, 1/width, 1/height) of the camera target; halfSize uses the
            /// same layout for the half-resolution target.
            /// </summary>
            public Vector4 full;
            public Vector4 halfSize;
            public override void Reset()
            {
                half = TextureHandle.nullHandle;
            }
        }

        /// <summary>
        /// Shared by both passes: src is the camera depth for the march and the half-resolution
        /// result for the composite.
        /// </summary>
        sealed class PassData
        {
            public Material mat;
            public TextureHandle src;
            public Vector4 full;
            public Vector4 half;
        }

        sealed class MarchPass : ScriptableRenderPass
        {
            readonly Material mat;
            public MarchPass(Material m)
            {
                mat = m;
                renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
                profilingSampler = new ProfilingSampler("Powder march");
                // Requesting depth input makes URP produce cameraDepthTexture, which the march
                // samples.
                ConfigureInput(ScriptableRenderPassInput.Depth);
            }

            public override void RecordRenderGraph(RenderGraph rg, ContextContainer frameData)
            {
                UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                UniversalCameraData cam = frameData.Get<UniversalCameraData>();
                TextureHandle depth = resources.cameraDepthTexture;
                if (!depth.IsValid())
                {
                    // Without a depth texture no PowderFrame is created, so the composite pass
                    // also skips this frame.
                    return;
                }
                RenderTextureDescriptor td = cam.cameraTargetDescriptor;
                int fw = td.width;
                int fh = td.height;

                // Rounds up when halving: 1920x1080 gives 960x540 and 1921 gives 961; the Max
                // keeps each side at least 1.
                var hd = new TextureDesc(Mathf.Max(1, (fw + 1) / 2), Mathf.Max(1, (fh + 1) / 2), false, false)
                {
                    // Half-float RGBA keeps values beyond 0..1; bilinear filtering smooths the
                    // upsample in the composite; the buffer is not cleared because the full-screen
                    // blit writes the whole target.
                    colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    clearBuffer = false,
                    name = "Powder half"
                };
                // Registers the per-frame item that CompositePass later looks up through Contains
                // and Get.
                PowderFrame frame = frameData.Create<PowderFrame>();
                frame.half = rg.CreateTexture(in hd);
                frame.full = new Vector4(fw, fh, 1f / fw, 1f / fh);
                frame.halfSize = new Vector4(hd.width, hd.height, 1f / hd.width, 1f / hd.height);
                using (var b = rg.AddRasterRenderPass<PassData>("Powder march", out PassData d, profilingSampler))
                {
                    d.mat = mat;
                    d.src = resources.cameraDepthTexture;
                    d.full = frame.full;
                    d.half = frame.halfSize;
                    // Declaring the depth read and the half-target write lets the render graph
                    // order this pass before the composite that reads the target.
                    b.UseTexture(resources.cameraDepthTexture);
                    b.SetRenderAttachment(frame.half, 0);
                    b.SetRenderFunc((PassData q, RasterGraphContext c) =>
                    {
                        q.mat.SetVector(FullSizeId, q.full);
                        q.mat.SetVector(HalfSizeId, q.half);
                        // A scale-bias of (1,1,0,0) samples the whole source unchanged; material
                        // pass 0 performs the march.
                        Blitter.BlitTexture(c.cmd, q.src, new Vector4(1, 1, 0, 0), q.mat, 0);
                    });
                }
            }
        }

        sealed class CompositePass : ScriptableRenderPass
        {
            readonly Material mat;
            public CompositePass(Material m)
            {
                mat = m;
                renderPassEvent = RenderPassEvent.AfterRenderingTransparents;
                profilingSampler = new ProfilingSampler("Powder composite");
            }

            public override void RecordRenderGraph(RenderGraph rg, ContextContainer frameData)
            {
                UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                // Missing when the march skipped this frame for lack of depth.
                if (!frameData.Contains<PowderFrame>())
                {
                    return;
                }
                PowderFrame frame = frameData.Get<PowderFrame>();
                if (!frame.half.IsValid() || !resources.activeColorTexture.IsValid() || !resources.activeDepthTexture.IsValid())
                {
                    return;
                }
                using (var b = rg.AddRasterRenderPass<PassData>("Powder composite", out PassData d, profilingSampler))
                {
                    d.mat = mat;
                    d.src = frame.half;
                    d.full = frame.full;
                    d.half = frame.halfSize;
                    b.UseTexture(frame.half);
                    // Samples camera depth as a texture while also binding the active depth
                    // attachment read-only below.
                    b.UseTexture(resources.cameraDepthTexture);
                    // ReadWrite keeps the existing scene colour so the powder blends over it;
                    // material pass 1 performs the composite.
                    b.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.ReadWrite);
                    b.SetRenderAttachmentDepth(resources.activeDepthTexture, AccessFlags.Read);
                    b.SetRenderFunc((PassData q, RasterGraphContext c) =>
                    {
                        q.mat.SetVector(FullSizeId, q.full);
                        q.mat.SetVector(HalfSizeId, q.half);
                        Blitter.BlitTexture(c.cmd, q.src, new Vector4(1, 1, 0, 0), q.mat, 1);
                    });
                }
            }
        }

        /// <summary>
        /// Property IDs are resolved once and reused for every material and shader call.
        /// </summary>
        static readonly int AccId = Shader.PropertyToID("_Acc");
        static readonly int PartsId = Shader.PropertyToID("_Parts");
        static readonly int PeakId = Shader.PropertyToID("_Peak");
        static readonly int CountId = Shader.PropertyToID("_Count");
        static readonly int DimId = Shader.PropertyToID("_Dim");
        static readonly int OriginId = Shader.PropertyToID("_Origin");
        static readonly int CellId = Shader.PropertyToID("_Cell");
        static readonly int MaxExtId = Shader.PropertyToID("_MaxExt");
        static readonly int DensityId = Shader.PropertyToID("_Density");
        static readonly int DensityRId = Shader.PropertyToID("_DensityR");
        static readonly int GridId = Shader.PropertyToID("_Grid");
        static readonly int ToSunId = Shader.PropertyToID("_ToSun");
        static readonly int SigmaId = Shader.PropertyToID("_Sigma");
        static readonly int LightStepsId = Shader.PropertyToID("_LightSteps");
        static readonly int GridTexId = Shader.PropertyToID("_GridTex");
        static readonly int NoiseTexId = Shader.PropertyToID("_NoiseTex");
        static readonly int GridOriginId = Shader.PropertyToID("_GridOrigin");
        static readonly int GridSizeId = Shader.PropertyToID("_GridSize");
        static readonly int BoxMinId = Shader.PropertyToID("_BoxMin");
        static readonly int BoxMaxId = Shader.PropertyToID("_BoxMax");
        static readonly int WindId = Shader.PropertyToID("_Wind");
        static readonly int SunColorId = Shader.PropertyToID("_SunColor");
        static readonly int RiderAId = Shader.PropertyToID("_RiderA");
        static readonly int RiderBId = Shader.PropertyToID("_RiderB");
        static readonly int LampPosId = Shader.PropertyToID("_LampPos");
        static readonly int LampDirId = Shader.PropertyToID("_LampDir");
        static readonly int LampColId = Shader.PropertyToID("_LampCol");
        static readonly int LampCountId = Shader.PropertyToID("_LampCount");
        static readonly int FullSizeId = Shader.PropertyToID("_FullSize");
        static readonly int HalfSizeId = Shader.PropertyToID("_HalfSize");

        struct NoiseLattice
        {
            public float[] values;
            public int period;
        }

        // Pick the nearest lamps that can reach the volume and upload their exact falloff/cone terms.
        void Lamps(Vector3 lo, Vector3 hi)
        {
            int n = 0;
            Vector3 c = 0.5f * (lo + hi);
            float rad = 0.5f * (hi - lo).magnitude;
            near.Clear();
            foreach (Light l in WorkLamps.Lights)
            {
                if (l == null || !l.isActiveAndEnabled)
                {
                    continue;
                }
                float d = Vector3.Distance(l.transform.position, c);
                if (d < l.range + rad)
                {
                    near.Add((d, l));
                }
            }
            near.Sort((x, y) => x.d.CompareTo(y.d));
            foreach ((float _, Light l) in near)
            {
                if (n >= 4)
                {
                    break;
                }
                Vector3 pos = l.transform.position;
                Vector3 dir = l.transform.forward;
                // Colour is converted to linear space and premultiplied by intensity, so the
                // shader gets a single radiance value per lamp.
                Color col = l.color.linear * l.intensity;
                lampPos[n] = new Vector4(pos.x, pos.y, pos.z, l.range);
                // The w components carry range, cosine of half the outer spot angle and cosine of
                // half the inner angle; a 60 degree spot gives cos 30 degrees, about 0.866.
                lampDir[n] = new Vector4(dir.x, dir.y, dir.z, Mathf.Cos(0.5f * l.spotAngle * Mathf.Deg2Rad));
                lampCol[n] = new Vector4(col.r, col.g, col.b, Mathf.Cos(0.5f * l.innerSpotAngle * Mathf.Deg2Rad));
                ++n;
            }
            mat.SetVectorArray(LampPosId, lampPos);
            mat.SetVectorArray(LampDirId, lampDir);
            mat.SetVectorArray(LampColId, lampCol);
            mat.SetInt(LampCountId, n);
        }

        /// <summary>
        /// Builds an n-cubed single-channel texture from three octaves of tiling value noise. A
        /// fixed seed makes the texture identical on every run.
        /// </summary>
        static Texture3D MakeNoise(int n)
        {
            // Procedural 3D value noise for density breakup.
            float Sample(float[] bp, int p, float x, float y, float z)
            {
                NoiseLattice g = new NoiseLattice { values = bp, period = p };
                int i0 = Mathf.FloorToInt(x), j0 = Mathf.FloorToInt(y), k0 = Mathf.FloorToInt(z);
                float fx = x - i0, fy = y - j0, fz = z - k0;
                // Smoothstep weights 3t^2 - 2t^3 give zero slope at lattice points, so blending is
                // smooth across cell borders.
                fx = fx * fx * (3f - 2f * fx); fy = fy * fy * (3f - 2f * fy); fz = fz * fz * (3f - 2f * fz);
                float c0 = Mathf.Lerp(Mathf.Lerp(LatticeAt(i0, j0, k0, ref g), LatticeAt(i0 + 1, j0, k0, ref g), fx), Mathf.Lerp(LatticeAt(i0, j0 + 1, k0, ref g), LatticeAt(i0 + 1, j0 + 1, k0, ref g), fx), fy);
                float c1 = Mathf.Lerp(Mathf.Lerp(LatticeAt(i0, j0, k0 + 1, ref g), LatticeAt(i0 + 1, j0, k0 + 1, ref g), fx), Mathf.Lerp(LatticeAt(i0, j0 + 1, k0 + 1, ref g), LatticeAt(i0 + 1, j0 + 1, k0 + 1, ref g), fx), fy);
                return Mathf.Lerp(c0, c1, fz);
            }

            var tex = new Texture3D(n, n, n, TextureFormat.R8, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, name = "Powder noise" };
            byte[] data = new byte[n * n * n];
            uint seed = 739982445;
            // Each call advances the shared xorshift seed, so l8 continues the sequence left by
            // l4; changing the call order changes the texture. Values are the low 16 bits scaled
            // to [0, 1].
            float[] Lattice(int p)
            {
                float[] bp = new float[p * p * p];
                for (int i = 0; i < bp.Length; ++i)
                {
                    seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
                    bp[i] = (seed & 0xFFFF) / 65535f;
                }
                return bp;
            }
            float[] l4 = Lattice(4), l8 = Lattice(8), l16 = Lattice(16);
            for (int k = 0; k < n; ++k)
            {
                for (int j = 0; j < n; ++j)
                {
                    for (int i = 0; i < n; ++i)
                    {
                        float x = i / (float)n, y = j / (float)n, z = k / (float)n;
                        // The frequency of each octave equals its lattice period, so every octave
                        // wraps exactly once across the texture and tiles seamlessly with Repeat
                        // wrap. The weights sum to 1, keeping v in [0, 1].
                        float v = 0.55f * Sample(l4, 4, x * 4f, y * 4f, z * 4f) + 0.30f * Sample(l8, 8, x * 8f, y * 8f, z * 8f) + 0.15f * Sample(l16, 16, x * 16f, y * 16f, z * 16f);
                        // Folds the value into ridges: 0.5 maps to 1, while 0 and 1 map to 0; for
                        // example 0.75 becomes 0.5.
                        v = 1f - Mathf.Abs(2f * v - 1f);
                        // Index i + n*(j + n*k) puts x fastest, matching the layout SetPixelData
                        // expects; n = 32 gives 32,768 bytes.
                        data[i + n * (j + n * k)] = (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
                    }
                }
            }
            tex.SetPixelData(data, 0);
            // No mipmaps are built, and true makes the texture non-readable, dropping the CPU copy
            // after upload.
            tex.Apply(false, true);
            return tex;
        }
        /// <summary>
        /// What it draws with: the compute shader and the march/composite material from
        /// Resources/Powder, the noise, the two passes and the camera hook. Without them (or
        /// without compute support) it stays not ready and draws nothing.
        /// </summary>
        void OnEnable()
        {
            // Because ready is set at the end, a later OnEnable returns here and nothing is
            // created or subscribed twice.
            if (ready || !Supported) return;
            cs = Resources.Load<ComputeShader>("Powder/PowderVolume");
            var shader = Resources.Load<Shader>("Powder/PowderVolumeMarch");
            if (cs == null || shader == null)
            {
                Debug.LogWarning("[Powder] volume: Resources/Powder/PowderVolume or PowderVolumeMarch missing; no volume");
                return;
            }
            mat = new Material(shader) { name = "Powder volume" };
            noise = MakeNoise(32);
            mat.SetTexture(NoiseTexId, noise);
            march = new MarchPass(mat);
            composite = new CompositePass(mat);
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            ready = true;
        }

        void BeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            // Only game and scene-view cameras with a URP renderer get the passes; other camera
            // types are skipped.
            if (!ready || (cam.cameraType != CameraType.Game && cam.cameraType != CameraType.SceneView) || !cam.TryGetComponent(out UniversalAdditionalCameraData data)
                || data.scriptableRenderer == null)
            {
                return;
            }
            // beginCameraRendering fires for every camera each frame, so the passes are enqueued
            // again each time; their render pass events, not this call order, place them in the
            // frame.
            data.scriptableRenderer.EnqueuePass(march);
            data.scriptableRenderer.EnqueuePass(composite);
        }
        void OnDestroy()
        {
            acc?.Release();
            parts?.Release();
            peaks?.Release();
            if (dens != null) { dens.Release(); }
            if (grid != null) { grid.Release(); }
            // Unsubscribing from the static event keeps it from calling BeginCamera on a destroyed
            // component.
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            if (mat != null)
            {
                // The material and noise texture were created at runtime, so this component
                // destroys them itself.
                Destroy(mat);
            }
            if (noise != null)
            {
                Destroy(noise);
            }
        }
    }
}
