using System;
using System.Diagnostics;
using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The snow track (G20): one triangle strip in WORLD space shaped by the model, with two
    /// edges and nothing between: a share of the reduction of the belief that the snow has
    /// gone, which falls at one existing, unmarked foot, and the cut round the board left when
    /// a dab lifted.
    ///
    /// It draws nothing and dictates nothing. It writes the device's pixels, which the canvas
    /// is already drawing by rule one; where it cannot reach them the ordinary floor is what
    /// shows. It redraws only pixels the model changed (it never clears), and it gives its own
    /// mesh up with the component.
    ///
    /// No ground stencil test, deliberately: it sits ABOVE the deformed ground, only where the
    /// snow is, and never outlives the snow that drew it. The ordinary ride puts it under the
    /// board and leaves an almost-vertical face above a gap; it sits between, slightly into the
    /// board, because where the tip turns up there is NO ground below it, and an edge left
    /// hanging in the air is what one says not to draw.
    ///
    /// Its output is the model's reproduction outside its warm-up fade (the 0.2 s during which
    /// an edge grows to full length), and inside that fade shorter by the fade alone, which is
    /// what makes it appear instead of popping out.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class SnowTrack : MonoBehaviour
    {
        [Tooltip("Whatever fills the feedback input (must implement IRideFeedbackSource); empty = found at start-up.")]
        public MonoBehaviour sourceBehaviour;

        SnowTrackModel model;
        IRideFeedbackSource source;
        Mesh mesh;
        MeshRenderer rend;
        MaterialPropertyBlock block;
        SnowFeedbackTuning tuning;
        Transform boardRoot;
        BoardCut.Footprint board;
        BoardContactFeed contactFeed;
        bool warming;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        public SnowTrackModel Model => model;
        public Transform BoardRoot => boardRoot;
        public BoardCut.Footprint Board => board;

        /// <summary>
        /// The object the board mesh was loaded into (or null, for the primitive proxy): its
        /// position, measured here so the cut places itself from the object, not from the
        /// stance offset the rig would otherwise pair it with.
        /// </summary>
        public void SetBoard(Transform root)
        {
            boardRoot = root;
            board = BoardCut.Measure(root);
            // A failed measurement clears the root, so PublishBoard clears the cut instead of
            // publishing an invalid footprint.
            if (!board.valid) boardRoot = null;
            PublishBoard();
        }
        public void SetSource(IRideFeedbackSource s) => source = s;

        void Awake()
        {
            // When switched off, the component returns before the model and mesh exist, so
            // LateUpdate, WarmUp and LayScripted all do nothing.
            if (SnowFeedbackConfig.Off("tracks"))
            {
                enabled = false;
                GetComponent<MeshRenderer>().enabled = false;
                return;
            }

            // The strip is BUILT in world space: a parent with a transform would detach it from
            // the mesh and lay it somewhere the pattern's coordinates are not.
            if (transform.parent != null)
                UnityEngine.Debug.LogWarning("[SnowTrack] has a parent; the ribbon is in world space, so it is detached");
            // Identity position, rotation and scale make the mesh's local coordinates equal world
            // coordinates.
            transform.SetParent(null, false);
            transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            transform.localScale = Vector3.one;

            var t = SnowFeedbackConfig.Tuning;
            tuning = t;
            model = new SnowTrackModel(t);
            rend = GetComponent<MeshRenderer>();
            ApplyLook();

            mesh = new Mesh { name = "SnowTrack" };
            // Sixteen-bit indices hold the model's vertex count to at most 65536.
            mesh.indexFormat = IndexFormat.UInt16;
            mesh.MarkDynamic();
            // This layout must match the model's vertex data field for field, since
            // SetVertexBufferData copies it as raw memory.
            mesh.SetVertexBufferParams(model.VertexCount, new[]
            {
                new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3),
                new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4),
                new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 4),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord2, VertexAttributeFormat.Float32, 4),
            });
            mesh.SetIndexBufferParams(model.IndexCount, IndexFormat.UInt16);
            mesh.SetVertexBufferData(model.Vertices, 0, 0, model.VertexCount, 0,
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            mesh.SetIndexBufferData(model.Indices, 0, 0, model.IndexCount,
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            mesh.subMeshCount = 1;
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, model.IndexCount, MeshTopology.Triangles),
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices);
            // A placeholder box at the origin; the first Upload replaces it with the model's own
            // bounds.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one);
            GetComponent<MeshFilter>().sharedMesh = mesh;

            if (sourceBehaviour != null) source = SnowFeedbackConfig.FromBehaviour(sourceBehaviour);
            // The whole strip is already uploaded; the model's initial dirty range is dropped.
            model.TakeDirty(out _, out _);
        }

        void Start()
        {
            // Awake may have disabled the component, and then no source, feed or board is looked
            // up.
            if (enabled && source == null) source = SnowFeedbackConfig.FindSource();
            if (enabled && source == null)
                UnityEngine.Debug.LogWarning("[SnowTrack] no feedback source found; no track");

            if (enabled && contactFeed == null) contactFeed = BoardContactFeed.Find();

            // The board's own cut. Found once, after the rig's start-up (order 100): the load is
            // asynchronous and there is no listener on it. A proxy (primitives) has nothing to
            // cut around; there is no cut then.
            if (enabled && boardRoot == null)
            {
                var rig = FindAnyObjectByType<RiderRig>();
                SetBoard(rig != null ? rig.BoardRoot : null);
                if (boardRoot != null)
                {
                    var tt = tuning;
                    UnityEngine.Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[SnowTrack] cut round the board: {0} {1:0.000} x {2:0.000} m (proxy boardLength {3:0.00} x boardWidth {4:0.00}), base centre ({5:0.000}, {6:0.000}, {7:0.000}) in the board's frame; cut {8} margin {9} feather {10} height {11}",
                        board.from, 2 * board.halfLength, 2 * board.halfWidth, tt.boardLength, tt.boardWidth,
                        board.baseCentre.x, board.baseCentre.y, board.baseCentre.z,
                        tt.boardCut, tt.boardCutMargin, tt.boardCutFeather, tt.boardCutHeight));
                }
                else UnityEngine.Debug.Log("[SnowTrack] no board: no cut round it");
            }

            // The first walk, before the first drawn frame: the stroke loop runs from here on
            // from buffers, but the very first extension of a real track does the walk and the
            // z/w array growth once. Issued through the warm-up's scratch model (the same
            // component state, a model that is under no obligation to the mesh).
            if (enabled && model != null)
            {
                float ms = WarmUp();
                UnityEngine.Debug.Log($"[Feedback] warm-up: track {ms:0.00} ms ({FeedbackWarmUp.Frames.Length} frames through LateUpdate on a scratch model; the mesh written back as it was; segments on the real track: {model.CountSegments()})");
            }
        }

        /// <summary>
        /// The whole-strip first drawn frame, run at start-up through the ordinary LateUpdate on
        /// a scratch model (the real track does not move, and a grown cap of the real model would
        /// otherwise wait for its first real pass). Back on the real model afterwards, the never
        /// drawn mesh is rebuilt from that model: the warm-up's scratch passes leave no trace.
        /// </summary>
        public float WarmUp()
        {
            if (model == null || mesh == null) return 0f;
            long t0 = Stopwatch.GetTimestamp();

            // The real model, source and bounds are kept here so that the finally block can put
            // them back even if a warm-up frame throws.
            var realModel = model;
            var realSource = source;
            var realBounds = mesh.bounds;           // the object's base bounds, kept across the build

            var fake = new FeedbackWarmUp.Source();
            var scratch = new SnowTrackModel(tuning);
            model = scratch;
            source = fake;
            // The build's own passes are not first drawn frames and are not in the accounting.
            FeedbackCost.Suspended = true;
            warming = true;
            try
            {
                foreach (var f in FeedbackWarmUp.Frames)
                {
                    fake.cur = f;
                    LateUpdate();           // the one ordinary path; triangles, z/w, bounds
                }
            }
            finally
            {
                warming = false;
                FeedbackCost.Suspended = false;
                model = realModel;
                source = realSource;
                // The scratch passes wrote into the mesh, so the real model's full vertex and
                // index data is written back before anything draws it.
                mesh.SetVertexBufferData(model.Vertices, 0, 0, model.VertexCount, 0,
                    MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers);
                mesh.SetIndexBufferData(model.Indices, 0, 0, model.IndexCount,
                    MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers);
                mesh.bounds = realBounds;
            }
            // Timestamps are converted to milliseconds; for example, 50,000 ticks at 10,000,000
            // ticks per second gives 5 ms.
            return (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>The look: the base colour's alpha, and nothing else.</summary>
        public void ApplyLook()
        {
            if (rend == null || tuning == null) return;
            // Full opacity drops the block so the material's own colour is used; any other value
            // writes only the alpha, with a negative one clamped to 0.
            if (tuning.trackOpacity == 1f) { rend.SetPropertyBlock(null); return; }
            if (block == null) block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, new Color(1, 1, 1, Mathf.Max(0f, tuning.trackOpacity)));
            rend.SetPropertyBlock(block);
        }

        /// <summary>
        /// Lay every frame through the model without the renderer (the validation's half, run on
        /// the device this time). Returns the model's segment count afterwards.
        /// </summary>
        public int LayScripted(RideFeedbackInput[] frames)
        {
            if (model == null || mesh == null) return 0;
            // The frames step the real model directly, and only one upload follows, covering
            // whatever they dirtied.
            foreach (var f in frames) model.Step(in f);
            Upload();
            return model.CountSegments();
        }

        void LateUpdate()
        {
            if (model == null) return;
            if (source != null)
            {
                // Cost account (D20), this frame's track part: Begin opens and End closes this
                // bracket. The real device frames only; the warm-up's scratch passes are not.
                long t0 = FeedbackCost.Begin();
                var input = source.Current;
                // The contact feed's own current reading, the late frame's fresher contact.
                // Not while the warm-up is running the track's pass on the scratch model.
                if (contactFeed != null && !warming) contactFeed.FillNow(ref input);
                model.Step(in input);
                Upload();
                FeedbackCost.End(t0, FeedbackCost.Part.Track);
            }
            // The cut is (re)published every frame so it matches what is drawn.
            PublishBoard();
        }

        void PublishBoard()
        {
            // SetBoard may run before Awake has filled tuning, so the shared tuning is used then.
            if (boardRoot != null && board.valid) BoardCut.Publish(boardRoot, in board, tuning ?? SnowFeedbackConfig.Tuning);
            else BoardCut.Clear();
        }

        // No leftover overrides when the track component is disabled or
        // destroyed.
        void OnDisable() { if (boardRoot != null) BoardCut.Clear(); }

        void Upload()
        {
            // Nothing changed since the last upload: the buffers and the bounds are left as they
            // are.
            if (!model.TakeDirty(out int first, out int count)) return;
            int S = model.Slots;
            // The model is a ring of S slots, each two vertices and six indices, so a dirty run
            // can wrap past the end. With S = 100, first = 95 and count = 10, n1 = 5 uploads slots
            // 95 to 99 here and n2 = 5 uploads slots 0 to 4 below.
            int n1 = Mathf.Min(count, S - first);               // the contiguous part, [first, first+n1)
            mesh.SetVertexBufferData(model.Vertices, 2 * first, 2 * first, 2 * n1, 0,
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers);
            mesh.SetIndexBufferData(model.Indices, 6 * first, 6 * first, 6 * n1,
                MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers);
            int n2 = count - n1;                                // the second part [0, n2), never overlapping the first
            if (n2 > 0)
            {
                mesh.SetVertexBufferData(model.Vertices, 0, 0, 2 * n2, 0,
                    MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers);
                mesh.SetIndexBufferData(model.Indices, 0, 0, 6 * n2,
                    MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers);
            }
            model.GetBounds(out var lo, out var hi);
            // The bounds are set by hand because every upload passes DontRecalculateBounds;
            // without this the strip would be culled once it left the last box.
            mesh.bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        void OnDestroy()
        {
            // The mesh was created by this component and is destroyed with it; the MeshFilter only
            // refers to it.
            if (mesh != null) Destroy(mesh);
        }
    }
}
