using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Online
{
    /// <summary>
    /// The ghost's look. A remote rider's renderers are drawn with
    /// see-through copies of their materials on the GhostLook shader, with
    /// an opacity and a light edge. At full opacity the original materials
    /// are put back.
    ///
    /// <para>The copies keep the source's textures, tiling, surface values
    /// and the keywords the shader reads as floats. While a ghost is on, a
    /// pass is enqueued on the game and scene cameras that draws the
    /// shader's NKGhostDepth pass.</para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GhostLook : MonoBehaviour
    {
        /// <summary>The opacity's bounds (1 = solid).</summary>
        public const float MinOpacity = 0.15f;
        public const float MaxOpacity = 1f;
        public const float DefaultOpacity = 0.5f;

        /// <summary>The edge's bounds (0 = none).</summary>
        public const float MinEdge = 0f;
        public const float MaxEdge = 1f;
        public const float DefaultEdge = 0.3f;

        /// <summary>
        /// Just before the transparent queue.
        /// </summary>
        public const int Queue = (int)RenderQueue.Transparent - 1;

        public const string TemplateResource = "NKGhostLook";
        public const string ShaderName = "NorvaLor/GhostLook";
        public const string Suffix = " (ghost)";

        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int Color = Shader.PropertyToID("_Color");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int Cull = Shader.PropertyToID("_Cull");
        private static readonly int GhostOpacity = Shader.PropertyToID("_GhostOpacity");
        private static readonly int GhostEdge = Shader.PropertyToID("_GhostEdge");

        /// <summary>
        /// The texture maps carried over from the source material, with
        /// their tiling and offset.
        /// </summary>
        private static readonly string[] CarriedTextures =
        {
            "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailMask",
            "_DetailAlbedoMap", "_DetailNormalMap"
        };

        private static readonly string[] CarriedFloats =
        {
            "_Smoothness", "_Metallic", "_BumpScale", "_OcclusionStrength",
            "_DetailAlbedoMapScale", "_DetailNormalMapScale"
        };

        /// <summary>
        /// (source keyword, the 0/1 float the ghost shader reads in its
        /// place).
        /// </summary>
        private static readonly (string keyword, string twin)[] CarriedKeywords =
        {
            ("_METALLICSPECGLOSSMAP", "_GhostMetalMap"),
            ("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A", "_GhostSmoothAlbedo"),
            ("_SPECULARHIGHLIGHTS_OFF", "_GhostSpecOff"),
            ("_ENVIRONMENTREFLECTIONS_OFF", "_GhostReflOff"),
            ("_DETAIL_MULX2", "_GhostDetail")
        };

        public static readonly TuningHint OpacityHint = new TuningHint(
            "How see-through the ghost is (1 = solid)", "", MinOpacity, MaxOpacity);

        public static readonly TuningHint EdgeHint = new TuningHint(
            "A thin light edge round the ghost (0 = none)", "", MinEdge, MaxEdge);

        /// <summary>Every ghost whose look is on, newest last.</summary>
        private static readonly List<GhostLook> Applied = new List<GhostLook>();

        /// <summary>Whether BeginCamera is hooked.</summary>
        private static bool hooked;

        /// <summary>
        /// The pass, made once and enqueued on every camera that renders
        /// while a ghost is on.
        /// </summary>
        private static GhostDepthPass pass;

        /// <summary>
        /// Static and shared by all ghosts; each copy is a separate Material, so one ghost's
        /// opacity and edge never change the template.
        /// </summary>
        private static Material template;

        private Renderer[] renderers;
        private Material[][] originals;
        private ShadowCastingMode[] originalShadows;
        private Func<float> source;
        private Func<float> edgeSource;
        /// <summary>
        /// Only the copies made by the current Apply; Remove destroys them and empties the list.
        /// </summary>
        private readonly List<Material> made = new List<Material>();
        private float opacity = 1f;
        private float edge = DefaultEdge;
        /// <summary>
        /// Player renderers this ghost forced off, and only those, so HidePlayer(false) turns back
        /// on nothing it did not turn off.
        /// </summary>
        private readonly List<Renderer> hiddenPlayer = new List<Renderer>();

        /// <summary>
        /// Draws the renderers whose shader has an NKGhostDepth pass, before
        /// the transparents, into the camera's colour and depth. Records
        /// through the Render Graph path.
        /// </summary>
        private sealed class GhostDepthPass : ScriptableRenderPass
        {
            private static readonly ShaderTagId Tag = new ShaderTagId("NKGhostDepth");

            private sealed class PassData
            {
                public RendererListHandle list;
            }

            public GhostDepthPass()
            {
                renderPassEvent = RenderPassEvent.BeforeRenderingTransparents;
                profilingSampler = new ProfilingSampler("Ghost depth");
            }

            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                UniversalResourceData resources = frameData.Get<UniversalResourceData>();
                // Without a colour or depth target there is nothing to draw into, so no pass is
                // added this frame.
                if (!resources.activeDepthTexture.IsValid() || !resources.activeColorTexture.IsValid()) return;

                UniversalCameraData camera = frameData.Get<UniversalCameraData>();
                UniversalRenderingData rendering = frameData.Get<UniversalRenderingData>();
                UniversalLightData lights = frameData.Get<UniversalLightData>();

                using (IRasterRenderGraphBuilder builder = renderGraph.AddRasterRenderPass<PassData>("Ghost depth", out PassData pass, profilingSampler))
                {
                    // Only shader passes tagged NKGhostDepth are drawn; CommonOpaque sorts them
                    // front to back.
                    DrawingSettings drawing = RenderingUtils.CreateDrawingSettings(Tag, rendering, camera, lights, SortingCriteria.CommonOpaque);
                    // All queues: the ghost copies sit at queue 2999, outside the opaque range, so
                    // an opaque-only filter would drop them. The tag alone does the picking.
                    FilteringSettings filtering = new FilteringSettings(RenderQueueRange.all);
                    pass.list = renderGraph.CreateRendererList(new RendererListParams(rendering.cullResults, drawing, filtering));
                    builder.UseRendererList(ref pass.list);
                    // Both targets are read and written, so the ghosts draw over the frame so far
                    // and are depth-tested against what is already in the depth buffer.
                    builder.SetRenderAttachment(resources.activeColorTexture, 0, AccessFlags.ReadWrite);
                    builder.SetRenderAttachmentDepth(resources.activeDepthTexture, AccessFlags.ReadWrite);
                    // Static, so the lambda captures nothing; everything it needs travels in
                    // PassData.
                    builder.SetRenderFunc(static (PassData d, RasterGraphContext ctx) =>
                    {
                        ctx.cmd.DrawRendererList(d.list);
                    });
                }
            }
        }

        public float Opacity { get { return opacity; } }
        public float Edge { get { return edge; } }

        public bool IsApplied { get; private set; }
        public int MaterialCount { get { return made.Count; } }

        /// <summary>
        /// The material slots given a ghost material by the last Apply; 0
        /// while the look is off.
        /// </summary>
        public int DepthDraws { get; private set; }

        /// <summary>
        /// Puts the look on a remote rider's view (once), with its opacity
        /// and edge sources, and applies them. Without an edge source the
        /// online settings' edge is read.
        /// </summary>
        public static GhostLook Attach(RemoteRiderView view, Func<float> source, Func<float> edgeSource = null)
        {
            if (view == null) return null;

            // An existing GhostLook is reused, so a second Attach only swaps the sources.
            GhostLook ghost = view.GetComponent<GhostLook>();
            if (ghost == null) ghost = view.gameObject.AddComponent<GhostLook>();
            ghost.source = source;
            // The default lambda reads the setting on every call, so later changes to
            // OnlineBoot.Settings.edge reach the ghost.
            ghost.edgeSource = edgeSource ?? (() => OnlineBoot.Settings.edge);
            ghost.Refresh();
            return ghost;
        }

        /// <summary>Re-reads the sources.</summary>
        public void Refresh()
        {
            // Edge before opacity: a first Apply inside Set writes the stored edge onto the new
            // copies, so it must be current by then.
            if (edgeSource != null) SetEdge(edgeSource());
            if (source != null) Set(source());
        }

        /// <summary>
        /// The light edge, on this ghost's materials.
        /// </summary>
        public void SetEdge(float value)
        {
            // value != value holds only for NaN, which Mathf.Clamp would pass straight through.
            if (value != value) value = DefaultEdge;
            value = Mathf.Clamp(value, MinEdge, MaxEdge);
            // Called every frame through LateUpdate, so an unchanged edge skips the SetFloat on
            // every copy.
            if (value == edge) return;

            edge = value;
            for (int i = 0; i < made.Count; i++)
            {
                made[i].SetFloat(GhostEdge, edge);
            }
        }

        /// <summary>
        /// Re-reads the sources every frame, so a changed setting shows at
        /// once.
        /// </summary>
        private void LateUpdate()
        {
            // Set and SetEdge skip their material writes when nothing changed, so this per-frame
            // call is cheap once the look is on.
            Refresh();
        }

        /// <summary>
        /// The opacity: <c>1</c> puts the original materials back, anything
        /// below wears the ghost materials at that opacity.
        /// </summary>
        public void Set(float value)
        {
            if (value != value) value = DefaultOpacity;
            value = Mathf.Clamp(value, MinOpacity, MaxOpacity);

            // After the clamp this means exactly 1: the look comes off and the originals are worn.
            if (value >= MaxOpacity)
            {
                Remove();
                opacity = MaxOpacity;
                return;
            }

            // Fresh copies carry the template's values, so on a new wrap both floats are written
            // even when value equals the stored opacity.
            bool newWrap = !IsApplied;
            // When Apply fails, the stored opacity and the look stay as they were, so the next
            // call tries Apply again.
            if (newWrap && !Apply()) return;

            if (newWrap || value != opacity)
            {
                for (int i = 0; i < made.Count; i++)
                {
                    made[i].SetFloat(GhostOpacity, value);
                    made[i].SetFloat(GhostEdge, edge);
                }
            }

            opacity = value;
        }

        // --- Wearing the look on the body and swapping it out again ---------

        /// <summary>
        /// The template material: the Resources one, else a new material on
        /// the shader found by name; null when neither is there.
        /// </summary>
        private static Material Template()
        {
            if (template != null) return template;

            // A null result is not cached, so each later call looks again.
            template = Resources.Load<Material>(TemplateResource);
            if (template == null)
            {
                Shader shader = Shader.Find(ShaderName);
                if (shader != null)
                {
                    // DontSave keeps this runtime material out of saved scenes, and Unity does not
                    // unload such objects by itself.
                    template = new Material(shader)
                    {
                        name = "NKGhostLook (found)", hideFlags = HideFlags.DontSave
                    };
                }
            }

            return template;
        }

        /// <summary>
        /// Swap in the ghost's materials, one copy per distinct original.
        /// False when there is nothing to draw with - the ghost then stays
        /// solid.
        /// </summary>
        private bool Apply()
        {
            Material template = Template();
            // A missing or unsupported shader leaves every renderer untouched and IsApplied false.
            if (template == null || !template.shader.isSupported)
            {
                Debug.LogWarning(
                    "[Online] ghost look: the shader " + ShaderName + " is missing or unsupported here; the ghost stays solid");
                return false;
            }

            List<Renderer> list = new List<Renderer>();
            // Inactive children are included, so parts switched on later already wear the look.
            // The set is taken once per Apply.
            Renderer[] all = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // Only mesh and skinned mesh renderers are swapped; any other renderer keeps its
                // materials.
                if (!(all[i] is SkinnedMeshRenderer || all[i] is MeshRenderer)) continue;
                list.Add(all[i]);
            }
            renderers = list.ToArray();
            originals = new Material[renderers.Length][];
            originalShadows = new ShadowCastingMode[renderers.Length];

            // One copy per distinct original across all renderers: three slots sharing two
            // materials give two made and DepthDraws 3.
            Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
            DepthDraws = 0;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                Material[] original = r.sharedMaterials;
                originals[i] = original;
                originalShadows[i] = r.shadowCastingMode;

                Material[] next = new Material[original.Length];
                for (int k = 0; k < original.Length; k++)
                {
                    // An empty slot stays empty and is not counted.
                    if (original[k] == null) continue;
                    if (!copies.TryGetValue(original[k], out Material copy))
                    {
                        copy = Make(template, original[k]);
                        copies.Add(original[k], copy);
                        made.Add(copy);
                    }
                    next[k] = copy;
                    DepthDraws++;
                }
                r.sharedMaterials = next;

                // The ghost casts no shadow.
                r.shadowCastingMode = ShadowCastingMode.Off;
            }

            IsApplied = true;
            Applied.Add(this);
            // -ghostAlone on the command line also hides the local player's meshes while this look
            // is on.
            string[] launch = Environment.GetCommandLineArgs();
            if (Array.IndexOf(launch, "-ghostAlone") >= 0) HidePlayer(true);
            // After the Add, so Hook sees this ghost and subscribes when it is the first.
            Hook();
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] ghost look on \"{0}\": {1} renderers, {2} materials made, {3} depth draws added",
                name, renderers.Length, made.Count, DepthDraws));
            return true;
        }

        /// <summary>
        /// One ghost material: a copy of the template carrying the source's
        /// base map and colour, emission, texture maps, surface values,
        /// keyword floats and culling.
        /// </summary>
        private static Material Make(Material t, Material src)
        {
            Material m = new Material(t)
            {
                name = src.name + Suffix,
                // hideFlags: see Template.
                hideFlags = HideFlags.DontSave
            };

            // _BaseMap wins over _MainTex; -1 marks a source with neither, whose copy keeps the
            // template's base map.
            int baseProp = src.HasProperty(BaseMap) ? BaseMap : (src.HasProperty(MainTex) ? MainTex : -1);
            if (baseProp != -1)
            {
                m.SetTexture(BaseMap, src.GetTexture(baseProp));
                m.SetTextureScale(BaseMap, src.GetTextureScale(baseProp));
                m.SetTextureOffset(BaseMap, src.GetTextureOffset(baseProp));
            }

            // White when the source has no colour property, so the base map shows untinted.
            m.SetColor(BaseColor, src.HasProperty(BaseColor)
                ? src.GetColor(BaseColor)
                : (src.HasProperty(Color) ? src.GetColor(Color) : UnityEngine.Color.white));

            // Emission only where the source has it switched on.
            bool emits = src.IsKeywordEnabled("_EMISSION") && src.HasProperty(EmissionColor);
            // Clear rather than left as is, so the template's own emission colour never lights a
            // non-emitting source.
            m.SetColor(EmissionColor, emits ? src.GetColor(EmissionColor) : UnityEngine.Color.clear);
            if (emits && src.HasProperty(EmissionMap) && src.GetTexture(EmissionMap) != null)
            {
                m.SetTexture(EmissionMap, src.GetTexture(EmissionMap));
            }

            // Copied before the clears below, which null the maps whose keyword is off on the
            // source. A missing or null map is skipped and the template's value stays.
            foreach (string key in CarriedTextures)
            {
                if (!src.HasProperty(key) || src.GetTexture(key) == null) continue;
                m.SetTexture(key, src.GetTexture(key));
                m.SetTextureScale(key, src.GetTextureScale(key));
                m.SetTextureOffset(key, src.GetTextureOffset(key));
            }

            // Tiling is carried even when the map is null, which the loop above skips.
            if (src.HasProperty("_DetailAlbedoMap"))
            {
                m.SetTextureScale("_DetailAlbedoMap", src.GetTextureScale("_DetailAlbedoMap"));
                m.SetTextureOffset("_DetailAlbedoMap", src.GetTextureOffset("_DetailAlbedoMap"));
            }
            foreach (string key in CarriedFloats)
            {
                if (src.HasProperty(key)) m.SetFloat(key, src.GetFloat(key));
            }
            // Each keyword becomes a 0/1 float; the copy is built from the template, so the
            // source's keywords are not on it.
            foreach ((string keyword, string gate) in CarriedKeywords)
                m.SetFloat(gate, src.IsKeywordEnabled(keyword) ? 1f : 0f);

            // Maps whose keyword the source has off are cleared.
            if (!src.IsKeywordEnabled("_NORMALMAP")) m.SetTexture("_BumpMap", null);
            if (!src.IsKeywordEnabled("_OCCLUSIONMAP")) m.SetTexture("_OcclusionMap", null);
            if (!src.IsKeywordEnabled("_METALLICSPECGLOSSMAP")) m.SetTexture("_MetallicGlossMap", null);

            // Cull follows the source so double-sided parts stay double-sided; Back when the
            // source has no _Cull.
            m.SetFloat(Cull, src.HasProperty(Cull) ? src.GetFloat(Cull) : (float)CullMode.Back);
            // Queue is 2999, one below Transparent's 3000.
            m.renderQueue = Queue;

            return m;
        }

        private void Remove()
        {
            // A no-op while off, so Set(1) every frame and OnDestroy after the look is off do
            // nothing.
            if (!IsApplied) return;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                r.sharedMaterials = originals[i];
                r.shadowCastingMode = originalShadows[i];
            }

            foreach (Material m in made)
            {
                if (m == null) continue;
                // Destroy is not allowed outside play mode, hence DestroyImmediate in the editor.
                if (Application.isPlaying) Destroy(m);
                else DestroyImmediate(m);
            }
            made.Clear();
            renderers = null;
            originals = null;
            originalShadows = null;
            DepthDraws = 0;

            HidePlayer(false);
            IsApplied = false;
            Applied.Remove(this);
            // After the Remove from Applied, so the last ghost going off unhooks BeginCamera.
            Hook();
        }

        private void OnDestroy()
        {
            Remove();
        }

        /// <summary>
        /// -ghostAlone: the player's own meshes are not drawn while the
        /// ghost's look is on; false draws again what was hidden.
        /// </summary>
        private void HidePlayer(bool hide)
        {
            // On disable: restore exactly what the hide switched.
            if (!hide)
            {
                foreach (Renderer r in hiddenPlayer)
                    if (r != null) r.forceRenderingOff = false;
                hiddenPlayer.Clear();
                return;
            }

            RunManager run = RunManager.Instance;
            // With no run or rider nothing is hidden and hiddenPlayer stays empty.
            if (run == null || run.rider == null) return;

            foreach (Renderer r in run.rider.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                // Skips renderers under this ghost, so the look itself is never hidden.
                if (r.transform.IsChildOf(transform)) continue;

                // Renderers already forced off are not recorded, so the restore leaves them off.
                if (!r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    hiddenPlayer.Add(r);
                }
            }
            Debug.Log("[Online] ghost look: -ghostAlone, the player's " + hiddenPlayer.Count + " meshes not drawn");
        }

        /// <summary>
        /// Hooks BeginCamera while any ghost's look is on, and unhooks it
        /// when none is.
        /// </summary>
        private static void Hook()
        {
            bool want = Applied.Count > 0;
            // The flag keeps the handler added at most once, so this hook never enqueues the pass
            // twice per camera.
            if (want == hooked) return;

            if (want) RenderPipelineManager.beginCameraRendering += BeginCamera;
            else RenderPipelineManager.beginCameraRendering -= BeginCamera;
            hooked = want;
        }

        /// <summary>
        /// Enqueues the ghost pass on game and scene cameras while an active
        /// ghost wears the look.
        /// </summary>
        private static void BeginCamera(ScriptableRenderContext context, Camera camera)
        {
            if (camera.cameraType != CameraType.Game && camera.cameraType != CameraType.SceneView) return;

            bool any = false;
            for (int i = 0; i < Applied.Count; i++)
            {
                // A ghost stays in Applied while disabled, but only an active and enabled one
                // brings the pass.
                if (Applied[i] != null && Applied[i].isActiveAndEnabled) { any = true; break; }
            }
            if (!any) return;

            if (!camera.TryGetComponent<UniversalAdditionalCameraData>(out var data) || data.scriptableRenderer == null) return;

            // One pass instance serves every camera and is made on first use.
            if (pass == null) pass = new GhostDepthPass();
            data.scriptableRenderer.EnqueuePass(pass);
        }
    }
}
