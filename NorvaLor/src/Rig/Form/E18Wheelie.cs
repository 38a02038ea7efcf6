using UnityEngine;

namespace NorvaLor.Rig.Form
{
    /// <summary>the wheelie layer: while the press/rail source is live, the
    /// board pitch, the hips and the chest rock with the wheelie, and the free
    /// arms trim against the rock. when the source is not live (disabled or
    /// absent) every layer fades out.</summary>
    [UnityEngine.Scripting.PreserveAttribute]
    public sealed class E18Wheelie : FormExtension
    {
        /// <summary>
        /// kS is stepped once per run in Step; Arms reads its value without stepping it, so it gets
        /// the weight from the last Step.
        /// </summary>
        private CritFloat kS;
        private float clock;
        private float rock;
        private bool init;
        // which end is up: +1 for the nose, -1 for the tail
        private float end = 1f;
        private E12PressRail e12;

        public override string Id { get { return "E18"; } }
        public override FormStage Stages
        {
            get { return FormStage.AfterBodySmoothing | FormStage.ArmGoals; }
        }
        public override int Order { get { return -30; } }

        /// <summary>kS.value is the one weight every E18 layer rides.</summary>
        public float Weight { get { return kS.value; } }

        /// <summary>the wheelie rock at the last pose run (-1..1).</summary>
        public float Rock { get { return rock; } }

        /// <summary>the rock itself: two incommensurate sines.</summary>
        public static float Rocking(float t, float hz)
        {
            // a negative hz counts as zero. At t = 0 or hz ≤ 0 the result is 0.32·sin(1.1) ≈ 0.29,
            // not 0. The amplitudes sum to 1, so the result stays in -1..1.
            float w = 2f * Mathf.PI * Mathf.Max(hz, 0f) * t;
            return 0.68f * Mathf.Sin(w) + 0.32f * Mathf.Sin(2.4f * w + 1.1f);
        }

        public override void Bind(FormContext ctx)
        {
            if (ctx.rig != null) e12 = ctx.rig.Form.Find("E12") as E12PressRail;
        }
        public E12PressRail Source { get { return e12; } set { e12 = value; } }

        public override void Reset(FormContext ctx)
        {
            init = false;
            clock = rock = 0f;
            end = 1f;
            kS.Snap(0f);
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (t == null || ctx.pose == null || !(ctx.dt > 0f)) return;
            if (stage == FormStage.AfterBodySmoothing) Step(ctx, t);
            else if (stage == FormStage.ArmGoals) Arms(ctx, t);
        }

        private void Step(FormContext ctx, RigTuning t)
        {
            // the first run after Reset snaps the spring, so it never eases in from a stale value.
            bool snap = ctx.snap || !init;
            init = true;
            // the source can appear after bind; resolve it lazily at the run
            if (e12 == null && ctx.rig != null) e12 = ctx.rig.Form.Find("E12") as E12PressRail;
            // with no rig there is nothing to ask about enabled state, so a set Source counts as
            // live.
            bool live = e12 != null && (ctx.rig == null || ctx.rig.Form.IsEnabled(t, e12));
            float front = 0f, rail = 0f;
            if (live)
            {
                // the state weights gate the source's press and rail scalars
                front = Mathf.Clamp01(ctx.stateWeight[3]) * Mathf.Clamp01(e12.PressWeightNow)
                      * Mathf.Clamp01(t.e12PressAmount);
                rail = Mathf.Clamp01(ctx.stateWeight[2]) * Mathf.Clamp01(e12.RailPressNow)
                     * Mathf.Clamp01(t.e18RailShare);
                // buttering always picks an end (≥ 0 is the nose). Grinding with a zero end keeps
                // the previous one.
                if (ctx.input.state == RigState.Buttering)
                    end = e12.ButterEndNow >= 0f ? 1f : -1f;
                else if (ctx.input.state == RigState.Grinding && e12.RailPressEndNow != 0f)
                    end = e12.RailPressEndNow > 0f ? 1f : -1f;
            }
            // press and rail add, then clamp, e.g. 0.7 + 0.6 gives a target of 1 times the
            // strength.
            float target = Mathf.Clamp01(t.e18Strength) * Mathf.Clamp01(front + rail);
            float w = kS.Step(target, t.e18Response, ctx.dt, snap, ctx.hold);
            // the clock resets only once both the weight and the target are gone, so each new
            // wheelie starts the rock from phase 0.
            clock = (w > 0.001f || target > 0f) ? clock + ctx.dt : 0f;
            // Rock is refreshed even when the pose is forced, so the Rock property and the arm
            // trim stay current.
            rock = Rocking(clock, t.e18Hz);
            if (ctx.poseForced || !(w > 0.0001f)) return;
            float p = rock * w;
            // the raised end rocks the board pitch; hips and chest follow
            // with the sign of that end
            ctx.boardPitchAdd += end * t.e18PitchWobble * p;
            // the hips shift against the pitch, opposite in sign to the board and the chest.
            ctx.pose.pelvisShiftNose -= end * t.e18HipWobble * p;
            ctx.pose.chestRoll += end * t.e18ChestCounter * p;
        }

        private void Arms(FormContext ctx, RigTuning t)
        {
            float k = kS.value;
            if (ctx.poseForced || !(k > 0.0001f) || ctx.skeleton == null) return;
            float u = Mathf.Sin(13.194689f * clock + 0.4f) * 0.6f
                    + Mathf.Sin(20.734512f * clock + 2.2f) * 0.4f; // incommensurate
            // a degenerate fUp (squared length ≤ 0.5) falls back to world up.
            Vector3 aU = ctx.fUp.sqrMagnitude > 0.5f ? ctx.fUp : Vector3.up;
            for (int gi = 0; gi < 2; gi++)
            {
                // hands held by a locator or nearly fully following are left alone.
                if (ctx.armOnLocator[gi] || ctx.armFollow[gi] >= 0.99f) continue;
                // a grabbing hand gets proportionally less trim; a full grab gets none.
                float freeW = 1f - Mathf.Clamp01(ctx.armGrabW[gi]);
                bool left = StanceMap.IsLeft(ctx.stance, gi == 0);
                float L = ctx.skeleton.armLengths[RigSkeleton.SideIndex(left)];
                // trim against the rock, mirrored so the two hands move as a
                // pair instead of two copies of the same wobble
                float d = ((gi == 0 ? 1f : -1f) * t.e18ArmBalance * rock
                         + t.e18ArmTremor * (gi == 0 ? u : -u)) * L * k * freeW;
                // a non-finite offset is dropped and the goal keeps its incoming value.
                if (RigMath.IsFinite(d)) ctx.armGoal[gi] += aU * d;
            }
        }
    }
}
