using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>E20: slow balance corrections while sliding. It adds a chest-roll and hip wobble, a
    /// counter-twist that presses the board back over its footprint, and slowly corrected arm goals
    /// that lift on a rail hop. Everything fades in and out with the smoothed slide weight.</summary>
    [Preserve]
    public sealed class E20SlideBalance : FormExtension
    {
        /// <summary>
        /// Ramped by Step toward the stateWeight[2] target; Arms reads its value but never steps
        /// it.
        /// </summary>
        private CritFloat kS; // slide weight, smoothed so it can ramp in and out
        private CritFloat counterS;
        private float clock;
        private bool init;

        public override string Id { get { return "E20"; } }
        public override FormStage Stages { get { return FormStage.AfterBodySmoothing | FormStage.ArmGoals; } }
        public override int Order { get { return -25; } }
        public float Weight { get { return kS.value; } }

        /// <summary>Side-hold counter added to the world twist this frame, in degrees. Read by the
        /// debug overlay.</summary>
        public float CounterNow { get; private set; }

        /// <summary>Counter-twist for a given board yaw: the E12 across-weight scaled by
        /// <paramref name="deg"/>, signed against the slide side.</summary>
        public static float Counter(float boardYaw, float lo, float hi, float deg)
        {
            // Nose/tail BY FOOTPRINT, not by name.
            float a = E12PressRail.AcrossWeight(boardYaw, lo, hi);
            // The result is the negated slide side times deg times the across-weight, so it is
            // zero when the across-weight is zero. Example: deg 10, weight 0.5, side +1 gives -5.
            return -E12PressRail.SlideSide(boardYaw) * deg * a;
        }

        public override void Reset(FormContext ctx)
        {
            init = false; clock = 0f;
            kS.Snap(0f); counterS.Snap(0f);
            CounterNow = 0f;
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            // The negated comparison also rejects NaN dt, not only zero or negative dt.
            if (t == null || ctx.pose == null || !(ctx.dt > 0f)) return;
            if (stage == FormStage.AfterBodySmoothing) { Body(ctx, t); return; }
            if (stage == FormStage.ArmGoals) Arms(ctx, t);
        }

        private void Body(FormContext ctx, RigTuning t)
        {
            // The first Body call after Reset snaps both smoothers instead of gliding from stale
            // values.
            bool snap = ctx.snap || !init;
            init = true;
            RigInput input = ctx.input;
            bool grinding = input.state == RigState.Grinding;
            float kTarget = RigMath.Clamp01(t.e20Strength) * RigMath.Clamp01(ctx.stateWeight[2]);
            float k = kS.Step(kTarget, t.e20Response, ctx.dt, snap, ctx.hold);
            // Once the envelope falls to 0.001 or below, the clock returns to 0, so every
            // engagement starts the swing from the same phase.
            clock = k > 0.001f ? clock + ctx.dt : 0f;

            // Side-hold counter: only while grinding with trick signals and a finite board yaw;
            // otherwise the smoother keeps heading for its current target. Applied in world-twist
            // space after the smoothing stack and eased by the k envelope.
            float counterTarget = grinding && input.hasTrickSignals && RigMath.IsFinite(input.boardYaw)
                ? Counter(input.boardYaw, t.e12AcrossLow, t.e12AcrossHigh, t.e20Counter)
                : counterS.target;
            float counterSm = counterS.Step(counterTarget, 0.08f, ctx.dt, snap, ctx.hold);
            CounterNow = 0f;
            // CounterNow is cleared before this return, so the overlay reads 0 while the pose is
            // forced or faded out. counterS has already been stepped above.
            if (ctx.poseForced || !(k > 0.0001f)) return;  // keep the env target tracking while frozen
            CounterNow = counterSm * k;
            ctx.twistWorld += counterSm * k;

            float w = Correction(clock, t.e20Hz, 0f);
            ctx.pose.chestRoll += t.e20ChestRoll * w * k;
            ctx.pose.pelvisShiftToe += t.e20HipDrift * Correction(clock, t.e20Hz * 0.7f, 2f) * k;
        }

        /// <summary>Correction swing at time t. Fundamental + harmonic keep the swing from looking
        /// metronomic. sin(0)=0 so engaging at t=0 has no onset step.</summary>
        public static float Correction(float t, float hz, float phase)
        {
            // The constant is 2π. A negative hz clamps to 0, which gives a constant output. The
            // two amplitudes sum to 1, so the magnitude never exceeds 1.
            float ph = 6.2831855f * Mathf.Max(hz, 0f) * t;
            return 0.65f * Mathf.Sin(ph + phase) + 0.35f * Mathf.Sin(1.6f * ph + 2.3f + phase);
        }

        private void Arms(FormContext ctx, RigTuning t)
        {
            float k = kS.value;
            RigSkeleton sk = ctx.skeleton;
            if (ctx.poseForced || !(k > 0.0001f) || sk == null) return;

            Vector3 up = ctx.fUp.sqrMagnitude > 0.5f ? ctx.fUp : Vector3.up;
            Vector3 fwd = RigMath.SafeNormalize(Vector3.ProjectOnPlane(ctx.fForward, up), Vector3.forward);
            Vector3 sL = ctx.shoulder[0], sR = ctx.shoulder[1];
            Vector3 sMid = 0.5f * (sL + sR);
            // This maps ±0.06 of shoulder offset along forward onto [0,1]. It reads 1 when
            // shoulder[0] is at least 0.06 ahead of shoulder[1].
            float lead = RigMath.Smoothstep(-0.06f, 0.06f, Vector3.Dot(sL - sR, fwd));
            RigInput input = ctx.input;
            float tuck = input.state == RigState.Grinding && input.railHopping ? E12PressRail.HopTuck(input.railHop01) : 0f;

            for (int i = 0; i < 2; i++)
            {
                if (ctx.armOnLocator[i]) continue;
                // Arms that are almost fully following something else are left to it.
                if (ctx.armFollow[i] >= 0.99f) continue;

                bool left = StanceMap.IsLeft(ctx.stance, i == 0);
                float L = sk.armLengths[RigSkeleton.SideIndex(left)];
                Vector3 s = ctx.shoulder[i];
                Vector3 outRadial = Vector3.ProjectOnPlane(s - sMid, up);
                // Strips the forward part so outward is purely sideways. When the offset vanishes,
                // the fallback is ±Cross(up, fwd) by index.
                outRadial -= fwd * Vector3.Dot(outRadial, fwd);
                Vector3 outward = RigMath.SafeNormalize(outRadial, Vector3.Cross(up, fwd) * (i == 0 ? -1f : 1f));

                float lead01 = i == 0 ? lead : 1f - lead;
                Vector3 trail = Vector3.Lerp(t.e20Trail, t.e20Lead, lead01);
                // The trail components are in arm lengths: x forward, y outward, z up.
                Vector3 target = s + (fwd * trail.x + outward * trail.y + up * trail.z) * L;

                // The 1.9 rad offset keeps the two arms out of step.
                float phase = i == 0 ? 0f : 1.9f;
                target += (up * Correction(clock, t.e20Hz, phase)
                         + fwd * (0.5f * Correction(clock, t.e20Hz * 1.3f, phase + 1f))) * (t.e20Correct * L);
                target += up * (t.e20HopArms * tuck * L);

                // The share is e20ArmShare times k. A non-finite result leaves the previous goal
                // in place.
                Vector3 next = Vector3.Lerp(ctx.armGoal[i], target, Mathf.Clamp01(t.e20ArmShare) * k);
                if (RigMath.IsFinite(next)) ctx.armGoal[i] = next;
            }
        }
    }
}
