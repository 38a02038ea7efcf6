using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>Filtered turn rate of phi, shared by E2 and E4. Either takes a measured rate or a
    /// backward difference; the first frame after a snap reads 0.</summary>
    public struct TurnRate
    {
        private CritFloat filtered;
        private float prev;
        private bool init;

        public float Rate { get { return filtered.value; } }

        public void Reset() { init = false; }

        /// <summary>With a measured rate: it supersedes the backward difference of phi.</summary>
        public float StepGiven(float phi, float givenRate, float dt, bool snap, float response)
        {
            // Invalid input returns the last filtered value and leaves prev and init untouched.
            if (!(dt > 0f) || !RigMath.IsFinite(phi) || !RigMath.IsFinite(givenRate)) return filtered.value;
            bool first = snap || !init;
            // prev is kept current so a later switch to Step differences against a real phi.
            prev = phi;
            init = true;
            // The first frame snaps the filter to 0 instead of adopting the measured rate.
            return filtered.Step(first ? 0f : givenRate, Mathf.Max(response, 0f), dt, first, false);
        }

        public float Step(float phi, float dt, bool snap, float response)
        {
            if (!(dt > 0f) || !RigMath.IsFinite(phi)) return filtered.value;
            bool first = snap || !init;
            // Example: phi going from 10 to 12 over dt 0.02 gives a raw rate of 100 per second.
            float raw = first ? 0f : (phi - prev) / dt;
            prev = phi;
            init = true;
            return filtered.Step(raw, Mathf.Max(response, 0f), dt, first, false);
        }
    }

    /// <summary>E2: the turn cycle's pressure offset. The turn phase u comes from phi and its
    /// filtered rate; its cosine, gated by lean, shifts the pelvis and the nose/tail flex while on
    /// snow. Owns its OWN rate filter.</summary>
    [Preserve]
    public sealed class E2TurnPhase : FormExtension
    {
        private TurnRate rate;
        private float pressure; // Cos(π u) scaled by the lean gate
        private float rateOut;
        private float u = 0.5f;
        private float frontShare = 0.5f;

        public override string Id { get { return "E2"; } }
        public override FormStage Stages { get { return FormStage.AfterBodySmoothing; } }
        public override int Order { get { return 10; } }
        public float Phase { get { return u; } }
        public float Pressure { get { return pressure; } }
        public float FrontShare { get { return frontShare; } }
        public float PhiRate { get { return rateOut; } }

        public override void Reset(FormContext ctx) { rate.Reset(); }

        /// <summary>Turn phase u in [0, 1]: the rate relative to the lean side, scaled by
        /// phaseRateRef and clamped; 0.5 at zero rate.</summary>
        public static float PhaseU(float phi, float phiRate, float phaseRateRef)
        {
            float rateRef = Mathf.Max(phaseRateRef, 0.001f);
            // The rate is signed toward the lean side. Example: ref 40 with rate +20 and phi ≥ 0
            // gives rel 0.5 and u 0.25. Rates at or past ref pin u to 0 or 1.
            float rel = Mathf.Clamp((phi >= 0f ? phiRate : -phiRate) / rateRef, -1f, 1f);
            return 0.5f - 0.5f * rel;
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RiderPose p = ctx.pose;
            if (t == null || p == null || !(ctx.dt > 0f)) return;

            float phi = RigMath.IsFinite(ctx.phi) ? ctx.phi : 0f;
            rateOut = t.e2SolverRate > 0.5f && ctx.rig != null && RigMath.IsFinite(ctx.phiRate)
                ? rate.StepGiven(phi, ctx.phiRate, ctx.dt, ctx.snap, t.e2RateResponse)
                : rate.Step(phi, ctx.dt, ctx.snap, t.e2RateResponse);
            u = PhaseU(phi, rateOut, t.phaseRateRef);

            // Gate the cue on the lean magnitude.
            float leanGate = RigMath.Smoothstep(t.e2LeanFrom, Mathf.Max(t.e2LeanTo, t.e2LeanFrom + 0.001f), Mathf.Abs(phi));
            // cos(πu) is +1 at u 0, 0 at u 0.5 and −1 at u 1, so pressure lies in [−1,1] before
            // the gate.
            pressure = Mathf.Cos(Mathf.PI * u) * leanGate;
            // Example: pressureAmp 0.2 with pressure 1 gives a front share of 0.7.
            frontShare = 0.5f + t.pressureAmp * pressure;

            float snowAmt = Mathf.Clamp01(ctx.stateWeight[0]);
            float travel = Mathf.Clamp(ctx.travel, -1f, 1f);
            float a = pressure * snowAmt * travel; // riding backward inverts the shift
            // Off snow, or with zero pressure or travel, the pose fields are not touched.
            if (a == 0f) return;

            p.pelvisShiftNose += a * t.pressureShiftMax;
            p.flexNose += a * t.pressureFlexMax;
            p.flexTail -= a * t.pressureFlexMax;
        }
    }
}
