/*
 * Each LateUpdate this reads the ride's feedback input from a source, lets a board contact feed
 * add the contact fields, steps SnowSprayModel, and emits one particle for each of the model's
 * requests into the flakes, powder or sparks system. The source comes from sourceBehaviour in
 * Awake, from a search in Start if still unset, or from SetSource. Awake builds the model from the
 * shared tuning and applies the renderer look once. ClearAll resets the model and empties the
 * three systems together.
 */
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The snow thrown off the board: each frame SnowSprayModel turns the feedback input into
    /// emit requests and this hands them to the scene's three particle systems (flakes, powder
    /// puffs, rail sparks), tinted and lit by the snow tuning. It keeps no particles of its own.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class SnowSpray : MonoBehaviour
    {
        [Tooltip("Whatever fills the feedback input (must implement IRideFeedbackSource); empty = found at start-up.")]
        public MonoBehaviour sourceBehaviour;
        [Tooltip("The flakes: edge sheets, trails, landing fans, bonks.")]
        public ParticleSystem flakes;
        [Tooltip("The soft puffs: landing clouds, pop puffs, mist, crashes.")]
        public ParticleSystem powder;
        [Tooltip("The rail sparks.")]
        public ParticleSystem sparks;

        SnowSprayModel model;
        IRideFeedbackSource source;
        SnowFeedbackTuning tuning;
        BoardContactFeed contactFeed;
        MaterialPropertyBlock block;
        /// <summary>
        /// One EmitParams is reused for every emit, so only the fields set below override the
        /// system's own start values.
        /// </summary>
        ParticleSystem.EmitParams ep;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        public SnowSprayModel Model => model;
        /// <summary>Particles handed to the systems since start-up.</summary>
        public int EmitCalls { get; private set; }

        public void SetSource(IRideFeedbackSource s) => source = s;

        void Awake()
        {
            tuning = SnowFeedbackConfig.Tuning;
            model = new SnowSprayModel(tuning);
            // Start searches for a source only when neither this nor SetSource has supplied one.
            if (sourceBehaviour != null) source = SnowFeedbackConfig.FromBehaviour(sourceBehaviour);
            ApplyLook();
        }

        void Start()
        {
            if (source == null) source = SnowFeedbackConfig.FindSource();
            if (source == null) Debug.LogWarning("[SnowSpray] no feedback source found; no spray");
            if (contactFeed == null) contactFeed = BoardContactFeed.Find();
        }

        void LateUpdate()
        {
            if (model == null || source == null) return;
            long t0 = FeedbackCost.Begin();
            var input = source.Current;
            // The input is a struct copy, so filling the contact here leaves the source's own
            // value untouched.
            if (contactFeed != null) contactFeed.FillNow(ref input);
            model.Step(in input);
            // Each channel is clamped before the byte cast (300 gives 255, -5 gives 0). The colour
            // is built once a frame, and only its alpha changes per request.
            Color32 tint = new Color32((byte)Mathf.Clamp(tuning.sprayTintR, 0f, 255f), (byte)Mathf.Clamp(tuning.sprayTintG, 0f, 255f), (byte)Mathf.Clamp(tuning.sprayTintB, 0f, 255f), 255);
            for (int k = 0; k < model.RequestCount; k++)
            {
                ref SnowEmitRequest r = ref model.Requests[k];
                // Any emitter other than Flakes or Powder goes to sparks.
                var ps = r.emitter == SprayEmitter.Flakes ? flakes : r.emitter == SprayEmitter.Powder ? powder : sparks;
                // A request for a missing system is dropped and not counted in EmitCalls.
                if (ps == null) continue;
                ep.position = r.position;
                ep.velocity = r.velocity;
                ep.startSize = r.size;
                ep.startLifetime = r.life;
                // For example, an alpha of 0.25 gives 63.75, which rounds to 64.
                tint.a = (byte)Mathf.RoundToInt(Mathf.Clamp01(r.alpha) * 255f);
                ep.startColor = tint;
                ps.Emit(ep, 1);
                EmitCalls++;
            }
            FeedbackCost.End(t0, FeedbackCost.Part.Spray);
        }

        /// <summary>Drops every live particle and the model's state: a fresh pass.</summary>
        public void ClearAll()
        {
            model?.Reset();
            if (flakes != null) flakes.Clear();
            if (powder != null) powder.Clear();
            if (sparks != null) sparks.Clear();
        }

        /// <summary>The light gains, shadows and normals of the three renderers from the tuning.</summary>
        public void ApplyLook()
        {
            // Before Awake has read the tuning, this does nothing.
            if (tuning == null) return;
            Look(flakes, tuning.sprayLightGain);
            Look(powder, tuning.puffLightGain);
            Look(sparks, tuning.sparkGlow);
        }

        void Look(ParticleSystem ps, float gain)
        {
            var r = ps != null ? ps.GetComponent<ParticleSystemRenderer>() : null;
            if (r == null) return;
            if (block == null) block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, new Color(gain, gain, gain, 1f));
            r.SetPropertyBlock(block);
            // Any nonzero value turns shadow receiving on.
            r.receiveShadows = tuning.sprayReceiveShadows != 0;
            r.normalDirection = Mathf.Clamp01(tuning.sprayNormalDirection);
        }
    }
}
