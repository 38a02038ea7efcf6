using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// E13 timing cascade: the chest follows the pelvis by chestLag (a share of it in the air), and
    /// the head holds its pitch on the fall line by headSteady against the body's pitch rate.
    /// </summary>
    [Preserve]
    public sealed class E13TimingCascade : FormExtension
    {
        public override string Id { get { return "E13"; } }
        public override FormStage Stages { get { return FormStage.AfterSignals | FormStage.AfterBodySmoothing; } }

        private float lastPitch;
        private bool have;

        public override void Reset(FormContext ctx) { have = false; }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (stage == FormStage.AfterSignals)
            {
                float air = Mathf.Clamp01(ctx.stateWeight[(int)RigState.Airborne]);
                ctx.chestFollowLag = t.chestLag * Mathf.Lerp(1f, t.e13AirLagShare, air);
                return;
            }
            // The body's pitch from the balance frame; the head takes back headSteady of its change.
            float pitch = Mathf.Asin(Mathf.Clamp(Vector3.Dot(ctx.fForward, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg;
            if (ctx.snap || !have) { lastPitch = pitch; have = true; return; }
            float d = Mathf.DeltaAngle(lastPitch, pitch);
            lastPitch = Mathf.LerpAngle(lastPitch, pitch, 1f - Mathf.Exp(-ctx.dt / Mathf.Max(1e-3f, t.e13PelvisResponse)));
            ctx.headPitchAdd += Mathf.Clamp01(t.headSteady) * d * Mathf.Clamp01(ctx.stateWeight[(int)RigState.Grounded]);
        }
    }
}
