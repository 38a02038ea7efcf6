using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// E14 bails by reason: on a bail it latches which way the body falls (toe side or heel side,
    /// from the bail axis, else the lateral load) and tips the body that way by e14FallLean, eased
    /// in over bailFallTime. The latch holds until the rig leaves the bail.
    /// </summary>
    [Preserve]
    public sealed class E14BailByReason : FormExtension
    {
        public override string Id { get { return "E14"; } }
        public override FormStage Stages { get { return FormStage.AfterSignals; } }

        /// <summary>A bail is latched: ToeFall holds its fall side.</summary>
        public bool Latched { get; private set; }
        /// <summary>The latched bail falls to the toe side.</summary>
        public bool ToeFall { get; private set; }

        private float sinceLatch;

        public override void Reset(FormContext ctx) { Latched = false; ToeFall = false; }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigInput input = ctx.input;
            if (input.state != RigState.Bailed || input.evReset) { Latched = false; return; }
            if (!Latched || input.evBailed)
            {
                Latched = true;
                sinceLatch = 0f;
                // A tumble about the heading tips the body toward the side the axis turns it to;
                // without one the lateral load decides.
                Vector3 toe = ctx.fRight * ctx.toeSign;
                float side = input.bailAxis.sqrMagnitude > 1e-6f
                    ? Vector3.Dot(Vector3.Cross(input.bailAxis, ctx.fUp), toe) * input.bailTumbleRate
                    : Vector3.Dot(input.acceleration, toe);
                ToeFall = side > 0f;
            }
            sinceLatch += ctx.dt;
            float k = Mathf.Clamp01(ctx.tuning.e14Strength) * Mathf.Clamp01(sinceLatch / Mathf.Max(1e-3f, ctx.tuning.bailFallTime));
            ctx.boardRollAdd += (ToeFall ? 1f : -1f) * ctx.toeSign * ctx.tuning.e14FallLean * k;
        }
    }
}
