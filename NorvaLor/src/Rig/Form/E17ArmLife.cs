using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// E17 arm life on the snow: on the ground the hands drift toward toe-side or heel-side offsets
    /// with the lean (lead and trail arm each) and lead into a turn by its rate, relaxing over
    /// e17Response. Offsets are in the body frame (x right of the toe side, y up,
    /// z forward), metres.
    /// </summary>
    [Preserve]
    public sealed class E17ArmLife : FormExtension
    {
        public override string Id { get { return "E17"; } }
        public override FormStage Stages { get { return FormStage.ArmGoals; } }

        private readonly Vector3[] offset = new Vector3[2];

        public override void Reset(FormContext ctx) { offset[0] = offset[1] = Vector3.zero; }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            float ground = Mathf.Clamp01(t.e17Strength) * Mathf.Clamp01(ctx.stateWeight[(int)RigState.Grounded]);
            float lean = Mathf.Clamp(ctx.phi / Mathf.Max(1f, t.e17LeanRef), -1f, 1f);
            float phase = Mathf.Clamp(ctx.input.yawRate * Mathf.Rad2Deg / Mathf.Max(1f, t.e17PhaseRateRef), -1f, 1f)
                * RigMath.Smoothstep(t.e17PhaseLeanFrom, t.e17PhaseLeanTo, Mathf.Abs(ctx.phi));
            float k = ctx.snap ? 1f : 1f - Mathf.Exp(-ctx.dt / Mathf.Max(1e-3f, t.e17Response));
            Vector3 toe = ctx.fRight * ctx.toeSign;
            for (int si = 0; si < 2; si++)
            {
                if (ctx.armOnLocator[si]) continue;
                bool lead = si == 0;
                Vector3 edge = lean >= 0f ? (lead ? t.e17LeadToe : t.e17TrailToe) : (lead ? t.e17LeadHeel : t.e17TrailHeel);
                Vector3 target = (edge * Mathf.Abs(lean) + (lead ? t.e17LeadPhase : t.e17TrailPhase) * phase) * ground;
                offset[si] = Vector3.Lerp(offset[si], target, k);
                ctx.armGoal[si] += toe * offset[si].x + ctx.fUp * offset[si].y + ctx.fForward * offset[si].z;
            }
        }
    }
}
