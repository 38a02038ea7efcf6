using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>E4: the toe/heel turn cue. Two effects, split by what the rider is doing:
    /// - Angulation: without ride signals, toeAngulationBonus adds board roll on the toe-side lean,
    ///   paid only from the headroom under E1's visual edge ceiling; applied in AfterBodySmoothing.
    /// - Pressure shift: a pelvisShiftToe solved from predicted legs. A 2 cm probe gives the slope of
    ///   the mean shank lean against the shift; one step moves the mean toward the target blend,
    ///   clamped by e4ShiftMax (and by the lean slack when E1 matches lean). When a foot is past its
    ///   ankle limits, part of the overflow is pushed back through the same slope.
    ///
    /// The toe-side target blend leans on the rear ankle over the second half of the turn phase u,
    /// which E4 derives from its own rate filter.</summary>
    [Preserve]
    public sealed class E4ToeHeel : FormExtension
    {
        /// <summary>
        /// Probe step in metres of pelvis shift.
        /// </summary>
        private const float ShiftProbe = 0.02f;

        /// <summary>
        /// Allocated in Bind. Before Bind, Steer returns early on the null check.
        /// </summary>
        private float[] kneeScratch;
        private float[] shankScratch;
        private TurnRate rate;
        private CritFloat shiftS; // smoothed solved shift — the rider ramps in and back out
        private bool shiftInit;
        private FormExtension e1;
        private float u = 0.5f;
        // Diagnostics for the viewer.
        private float dTarget;
        private float dBefore = float.NaN;
        private float dAfter = float.NaN;
        private float dShift;
        private bool dRan;

        public override string Id { get { return "E4"; } }
        public override FormStage Stages
        {
            get { return FormStage.AfterSignals | FormStage.AfterBodySmoothing | FormStage.BeforePelvis; }
        }
        public override int Order { get { return -50; } }

        /// <summary>Whether this frame's prediction batch actually ran (tuning set, legs predictable).
        /// False with the diagnostics left NaN on purpose: "skipped" must not read as a measurement.</summary>
        public bool Ran { get { return dRan; } }
        /// <summary>Target shank lean blend for this frame.</summary>
        public float LastTarget { get { return dTarget; } }
        /// <summary>avgShin − target at the incoming pelvis shift.</summary>
        public float ErrorBefore { get { return dBefore; } }
        /// <summary>avgShin − target after the solved shift; measured only when the limit share is
        /// live, NaN otherwise.</summary>
        public float ErrorAfterTargetStep { get { return dAfter; } }
        /// <summary>What E4 wrote into pose.pelvisShiftToe this frame, metres.</summary>
        public float LastShift { get { return dShift; } }
        /// <summary>Turn phase u ∈ [0,1] as consumed (E4's own rate filter).</summary>
        public float Phase { get { return u; } }

        public override void Bind(FormContext ctx)
        {
            kneeScratch = new float[2];
            shankScratch = new float[2];
        }

        public override void Reset(FormContext ctx)
        {
            rate.Reset();
            u = 0.5f;
            shiftInit = false;
        }

        private float Smoothed(FormContext ctx, RigTuning t, float shift)
        {
            // A response of zero, below zero or NaN passes the shift unsmoothed and leaves shiftS
            // and shiftInit untouched.
            if (!(t.e4ShiftResponse > 0f)) return shift;
            bool snap = ctx.snap || !shiftInit;
            shiftInit = true;
            return shiftS.Step(shift, t.e4ShiftResponse, ctx.dt, snap, ctx.hold);
        }

        /// <summary>True when E1 is enabled, or when there is no rig to ask; a rig without E1 reads
        /// as inactive.</summary>
        private bool E1Active(FormContext ctx)
        {
            if (ctx.rig == null) return true; // no viewer — nothing here masks E1
            if (e1 == null) e1 = ctx.rig.Form.Find("E1");
            return !(e1 == null) && ctx.rig.Form.IsEnabled(ctx.tuning, e1);
        }

        private float EdgeVisualMax(FormContext ctx, RigTuning t)
        {
            if (ctx.rig != null)
            {
                if (e1 == null) e1 = ctx.rig.Form.Find("E1");
                E1LeanEdge lean = e1 as E1LeanEdge;
                if (lean != null) return lean.EdgeVisualMax(t);
            }

            // Fallback: the tuned boot-out ceiling less its margin.
            float bootOut = t.e1BootOutOverride > 1f ? t.e1BootOutOverride : t.e1BootOutFallback;
            // Never returns less than 10.
            return Mathf.Max(10f, bootOut - t.bootOutMargin);
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (t == null || ctx.pose == null) return;

            switch (stage)
            {
                case FormStage.AfterSignals:
                {
                    // E4 keeps its own rate filter; u feeds the toe-side rear share in Steer.
                    float phi = RigMath.IsFinite(ctx.phi) ? ctx.phi : 0f;
                    // Uses the same rate source choice as E2, but with a separate filter state, so
                    // tuning E2's filter never changes E4's phase history.
                    float rateNow = t.e2SolverRate > 0.5f && ctx.rig != null && RigMath.IsFinite(ctx.phiRate)
                        ? rate.StepGiven(phi, ctx.phiRate, ctx.dt, ctx.snap, t.e2RateResponse)
                        : rate.Step(phi, ctx.dt, ctx.snap, t.e2RateResponse);
                    u = E2TurnPhase.PhaseU(phi, rateNow, t.phaseRateRef);
                }
                    break;
                case FormStage.AfterBodySmoothing:
                    Angulate(ctx, t);
                    break;
                case FormStage.BeforePelvis:
                {
                    // Only Steer's increment is smoothed. Whatever earlier stages put into
                    // pelvisShiftToe passes through as is.
                    float before = ctx.pose.pelvisShiftToe;
                    Steer(ctx, t);
                    // Smooth only what Steer added on top of the incoming shift.
                    float added = ctx.pose.pelvisShiftToe - before;
                    float smoothed = Smoothed(ctx, t, added);
                    ctx.pose.pelvisShiftToe = before + smoothed;
                    dShift = smoothed;
                }
                    break;
            }
        }

        /// <summary>Toe-side edge lift, paid only from the headroom under the visual edge ceiling.</summary>
        private void Angulate(FormContext ctx, RigTuning t)
        {
            // Live signals own the board roll.
            if (ctx.input.hasRideSignals) return;

            float bonus = t.toeAngulationBonus;
            float strength = Mathf.Clamp01(t.e4Strength);
            if (!(bonus > 0f) || !(strength > 0f)) return;

            // Toe-side lean only.
            float phi = ctx.phi;
            // A strict test: zero lean, NaN lean or heel-side lean adds nothing.
            if (!(phi * ctx.toeSign > 0f)) return;

            float leanGate = RigMath.Smoothstep(t.e4LeanFrom, Mathf.Max(t.e4LeanTo, t.e4LeanFrom + 0.001f), Mathf.Abs(phi));
            float snowAmt = Mathf.Clamp01(ctx.stateWeight[0]);
            if (t.e4SnowFrom > 0f)
                snowAmt = RigMath.Smoothstep(Mathf.Min(t.e4SnowFrom, 0.999f), 1f, snowAmt);

            float amt = leanGate * snowAmt * strength;
            if (!(amt > 0f)) return;

            // Actual edge (all contributions already live). Only the headroom under the ceiling is
            // paid for.
            float edge = ctx.pose.boardRoll * ctx.toeSign + ctx.edge + ctx.boardRollAdd;
            // Example: ceiling 40, edge 35 and bonus 10 give headroom 0.5, so half the bonus is
            // paid. At or past the ceiling nothing is paid.
            float headroom = Mathf.Clamp01((EdgeVisualMax(ctx, t) - Mathf.Abs(edge)) / bonus);

            // The sign follows phi, not toeSign.
            ctx.boardRollAdd += (phi > 0f ? 1f : -1f) * bonus * amt * headroom;
        }

        /// <summary>Pressure shift, predictor-driven: one probed step of pelvisShiftToe toward the
        /// target shank lean, then an optional push back from the ankle limits.</summary>
        private void Steer(FormContext ctx, RigTuning t)
        {
            // Cleared before every return: the diagnostics must not carry the previous frame's
            // measurement into fields documented as this frame's.
            dRan = false;
            dBefore = dAfter = float.NaN;
            dShift = 0f;

            float strength = Mathf.Clamp01(t.e4Strength);
            if (!(strength > 0f) || kneeScratch == null) return;
            float snowAmt = Mathf.Clamp01(ctx.stateWeight[0]);
            if (t.e4SnowFrom > 0f)
            {
                snowAmt = RigMath.Smoothstep(Mathf.Min(t.e4SnowFrom, 0.999f), 1f, snowAmt);
            }
            // Moving gate: pressure shift is a moving-edge knob, not a standing-lean one.
            float move = RigMath.Smoothstep(t.e4MoveSpeedFrom, Mathf.Max(t.e4MoveSpeedTo, t.e4MoveSpeedFrom + 0.001f), ctx.speed);
            float target = strength * snowAmt * move;
            if (!(target > 0.0001f)) return;

            float phi = ctx.phi;
            float leanGate = RigMath.Smoothstep(t.e4LeanFrom, Mathf.Max(t.e4LeanTo, t.e4LeanFrom + 0.001f), Mathf.Abs(phi));
            // Unlike Angulate, zero lean counts as toe side here.
            bool toeSide = phi * ctx.toeSign >= 0f;
            // Toe side: the rear ankle bias grows over the second half of the turn phase.
            float toeShare = toeSide ? RigMath.Smoothstep(0.5f, 1f, u) : 0f;
            float blend = toeSide
                ? 0.5f * (t.shankLeanToe + t.shankLeanToeRear + t.rearAnkleBias * toeShare)
                : t.shankLeanHeel;
            dTarget = blend;

            // This first prediction is the baseline at the incoming shift. The probe and the
            // push-back compare against it.
            if (!ctx.PredictLegs(kneeScratch, shankScratch)) return; // empty/bad pose: leave core as-is
            float avgShin0 = 0.5f * (shankScratch[0] + shankScratch[1]);
            float maxShin0 = Mathf.Max(shankScratch[0], shankScratch[1]);
            float minShin0 = Mathf.Min(shankScratch[0], shankScratch[1]);

            // The receiving legs still have hard limits.
            float limitShare = Mathf.Clamp01(t.e4LimitShare) * target;
            // Limit overflow can drive the shift even when the lean gate is closed.
            bool limitDrive = limitShare > 0f && (maxShin0 > t.ankleFlexMax || minShin0 < t.e4ShankFloor);

            // Set once a baseline exists, even if a later gate returns. dAfter stays NaN unless
            // the push-back runs.
            dRan = true;
            dBefore = avgShin0 - blend;
            if (!(leanGate > 0.001f) && !limitDrive) return;

            // Hips-to-ankles distance in the frame's side/up plane, for the lean-slack cap below.
            Vector3 ankMid = 0.5f * (ctx.ankleTarget[0] + ctx.ankleTarget[1]);
            Vector3 toHipsPlane = ctx.predictedHipsMid - ankMid;
            float side = Vector3.Dot(toHipsPlane, ctx.fRight);
            float vert = Vector3.Dot(toHipsPlane, ctx.fUp);
            float distPlane = Mathf.Sqrt(side * side + vert * vert);
            float legLen = ctx.skeleton != null && ctx.skeleton.legLength > 0.1f
                ? ctx.skeleton.legLength : E3EdgeCrossover.LegLengthFallback;
            RiderPose q = ctx.pose;
            float h0 = q.pelvisShiftToe;
            // One-sided probe: slope of the mean shank lean against the shift.
            q.pelvisShiftToe = h0 + ShiftProbe;
            bool haveUp = ctx.PredictLegs(kneeScratch, shankScratch);
            float up0 = 0.5f * (shankScratch[0] + shankScratch[1]);
            q.pelvisShiftToe = h0;
            if (!haveUp) return;
            float dPlane = (up0 - avgShin0) / ShiftProbe;
            // Slopes of magnitude 1 or less are rejected, which bounds every division by dPlane
            // below to at most the error it divides.
            if (!RigMath.IsFinite(dPlane) || !(Mathf.Abs(dPlane) > 1f)) return;

            float shiftMax = Mathf.Max(0f, t.e4ShiftMax);
            float cap = shiftMax;
            // With E1 matching lean to live signals, cap the shift at the lean slack's arc.
            bool leanMatched = ctx.input.hasRideSignals && t.e1LeanMatch > 0f && E1Active(ctx);
            float slack = toeSide ? t.e4LeanSlackToe : t.e4LeanSlackHeel;
            if (leanMatched && slack < 89f && distPlane > 0.05f)
                cap = Mathf.Min(cap, Mathf.Max(slack, 0f) * Mathf.Deg2Rad * distPlane / legLen);
            // One step of error over slope, scaled by leanGate and target, then clamped to ±cap.
            float shift = Mathf.Clamp((blend - avgShin0) / dPlane * leanGate * target, -cap, cap);
            if (!RigMath.IsFinite(shift)) return;
            // Written before the post-shift prediction, so that prediction sees the solved shift.
            q.pelvisShiftToe = h0 + shift;
            float appliedShift = shift;

            // Post-shift measurement: push back whatever overflows the ankle limits.
            if (limitShare > 0f && ctx.PredictLegs(kneeScratch, shankScratch))
            {
                float postMax = Mathf.Max(shankScratch[0], shankScratch[1]);
                float postMin = Mathf.Min(shankScratch[0], shankScratch[1]);
                dAfter = 0.5f * (shankScratch[0] + shankScratch[1]) - blend;
                float overflow = 0f;
                // Converts the overshoot past ankleFlexMax, or the shortfall under e4ShankFloor,
                // into shift through the probed slope. The max limit is checked first.
                if (postMax > t.ankleFlexMax) overflow = -(postMax - t.ankleFlexMax) / dPlane;
                else if (postMin < t.e4ShankFloor) overflow = (t.e4ShankFloor - postMin) / dPlane;

                // This clamp uses e4ShiftMax only, so the lean-slack cap does not bound the
                // push-back.
                appliedShift = Mathf.Clamp(shift + overflow * limitShare, -shiftMax, shiftMax);
            }
            // A non-finite push-back falls back to the unpushed solve.
            if (!RigMath.IsFinite(appliedShift)) appliedShift = shift;
            q.pelvisShiftToe = h0 + appliedShift;
            dShift = appliedShift;
        }
    }
}
