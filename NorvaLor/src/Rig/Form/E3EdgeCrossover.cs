using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>E3: an edge crossover. Two transient degrees of freedom on top of E1: a response split
    /// between the incline and edge opinions by crossStyle's sign, and a vertical dip through
    /// ctx.suspOffset on edge↔incline hand-offs. Runs only while crossStyle is non-zero, ride signals
    /// are live and E1 is enabled.
    ///
    /// The dip is gated by a decaying envelope of peak lean, so it only engages after a real
    /// carve.</summary>
    [Preserve]
    public sealed class E3EdgeCrossover : FormExtension
    {
        /// <summary>
        /// Leg length in metres, used when there is no skeleton or its leg length is 0.1 or less.
        /// E4 shares it.
        /// </summary>
        public const float LegLengthFallback = 0.793f;

        private CritFloat edgeS;
        private bool init;
        private bool active;
        private float edgeResp;
        private float peak;
        // Cached E1 lookup.
        private FormExtension e1;
        // Live instrumentation for the viewer.
        private float lastDip;
        private float lastGate;
        public override string Id { get { return "E3"; } }
        public override FormStage Stages
        {
            get { return FormStage.BeforeSignals | FormStage.AfterSignals | FormStage.AfterBodySmoothing; }
        }
        public override int Order { get { return -40; } }

        /// <summary>False on frames where the splits and dip were not applied.</summary>
        public bool Active { get { return active; } }
        public float SmoothedEdge { get { return edgeS.value; } }
        /// <summary>Dip applied this frame, metres; 0 when inactive or fully gated.</summary>
        public float LastDip { get { return lastDip; } }
        /// <summary>Peak gate behind the dip, [0,1] — separates "did not engage" from "engaged nil".</summary>
        public float LastGate { get { return lastGate; } }
        /// <summary>
        /// active and edgeS are not cleared here. init false makes the next StepEdge snap edgeS to
        /// ctx.edge.
        /// </summary>
        public override void Reset(FormContext ctx) { init = false; peak = 0f; }

        private static bool OnSnow(RigState s)
        {
            return s == RigState.Carving || s == RigState.Buttering;
        }

        /// <summary>True when E1 is enabled, or when there is no rig to ask.</summary>
        private bool E1Active(FormContext ctx)
        {
            if (ctx.rig == null) return true; // no viewer — nothing here masks E1
            if (e1 == null) e1 = ctx.rig.Form.Find("E1");
            return !(e1 == null) && ctx.rig.Form.IsEnabled(ctx.tuning, e1);
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (t == null) return;
            switch (stage)
            {
                case FormStage.BeforeSignals: SetResponses(ctx, t); break;
                case FormStage.AfterSignals: StepEdge(ctx, t); break;
                case FormStage.AfterBodySmoothing: Dip(ctx, t); break;
            }
        }

        /// <summary>crossStyle's sign biases the commit split of each edge opinion. NaN-safe:
        /// phiResponse may arrive NaN at BeforeSignals, and then the incline response is used.</summary>
        private void SetResponses(FormContext ctx, RigTuning t)
        {
            float a = Mathf.Clamp(t.crossStyle, -1f, 1f);
            // Decided once per frame here. StepEdge and Dip both read this flag, so the stage
            // order matters.
            active = Mathf.Abs(a) > 0.0001f && ctx.input.hasRideSignals && E1Active(ctx);
            if (!active) return;

            float baseResp = float.IsNaN(ctx.phiResponse) ? t.inclineResponse : ctx.phiResponse;
            // The two responses split around the base. Example: a 1 gives phi ×1.5 and edge ×0.5,
            // and a −1 reverses them.
            ctx.phiResponse = baseResp * (1f + 0.5f * a);
            edgeResp = baseResp * (1f - 0.5f * a);
        }

        private void StepEdge(FormContext ctx, RigTuning t)
        {
            if (!active)
            {
                // Snap the resting state so a later activation has no glide; keep the
                // peak bookkeeping live.
                edgeS.Snap(ctx.edge);
                init = true;
                // While inactive, peak tracks the current lean with no decay memory.
                peak = Mathf.Abs(ctx.phi);
                return;
            }

            if (!init) { edgeS.Snap(ctx.edge); init = true; }
            float target = 0f;
            if (OnSnow(ctx.input.state) && RigMath.IsFinite(ctx.input.edgeAngle))
                target = ctx.input.edgeAngle;

            ctx.edge = edgeS.Step(target, edgeResp, ctx.dt, ctx.snap, ctx.hold);

            // Peak lean envelope the dip is gated by. On a snap it restarts from |φ|; otherwise
            // it decays over e3PeakHold.
            float decay = ctx.snap ? 0f : Mathf.Exp(-ctx.dt / Mathf.Max(t.e3PeakHold, 0.001f));
            peak = Mathf.Max(Mathf.Abs(ctx.phi), peak * decay);
        }

        /// <summary>The one mechanism that dips the whole body: crossStyle × transitionDepth × leg
        /// length, shaped by a hump that peaks at zero lean, the peak-lean gate and the snow weight,
        /// added to ctx.suspOffset.</summary>
        private void Dip(FormContext ctx, RigTuning t)
        {
            lastDip = 0f;
            lastGate = 0f;
            if (!active || t.transitionDepth == 0f) return;

            float a = Mathf.Clamp(t.crossStyle, -1f, 1f);
            // Zero below 30% of e3PeakFull and full at e3PeakFull. When e3PeakFull ≤ 0 the gate is
            // always open.
            float peakGate = t.e3PeakFull > 0f ? RigMath.Smoothstep(0.3f * t.e3PeakFull, t.e3PeakFull, peak) : 1f;

            // The hump is full at zero lean and gone once lean and edge both reach the carve's
            // lean maximum.
            float leanMax = RigMath.IsFinite(ctx.carveLeanMax) && ctx.carveLeanMax > 1f
                ? ctx.carveLeanMax
                : Mathf.Max(t.e1InclineMax, 1f);
            // Uses the smaller of lean and edge, so the hump holds until both are leaned. Example:
            // leanMax 40, phi 20, edge 30 gives qE 0.5 and hump 0.25.
            float qE = Mathf.Clamp01(Mathf.Min(Mathf.Abs(ctx.phi), Mathf.Abs(edgeS.value)) / leanMax);
            float hump = (1f - qE) * (1f - qE);

            float leg = ctx.skeleton != null && ctx.skeleton.legLength > 0.1f
                ? ctx.skeleton.legLength : LegLengthFallback;
            float snowAmt = Mathf.Clamp01(ctx.stateWeight[0]);
            // Sign convention: incline (a>0) gets dip = -a·D·hump (negative lift = body visually
            // lower). crossStyle is a visual knob and this asymmetric sign is the kept stylistic
            // choice.
            float dip = -a * t.transitionDepth * leg * hump * peakGate * snowAmt;

            lastGate = peakGate;
            // lastGate is already recorded, so a non-finite dip still reports the gate while
            // lastDip stays 0.
            if (!RigMath.IsFinite(dip)) return;
            lastDip = dip;
            ctx.suspOffset += dip;
        }
    }
}
