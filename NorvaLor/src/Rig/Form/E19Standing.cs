using UnityEngine;

namespace NorvaLor.Rig.Form
{
    /// <summary>a quiet standing idle with a bit of showmanship: while the
    /// board is still, the rider shifts weight, breathes, turns the chest
    /// slowly, glances around and gestures with the hands. showcase results
    /// add affirming or deflated poses (fist pump, shrug, knee lift). the
    /// layer edits the body pose, the head and the arm goals.</summary>
    [UnityEngine.Scripting.PreserveAttribute]
    public sealed class E19Standing : FormExtension
    {
        // length of the gesture cycle in seconds
        private const float Cycle = 8f;

        // glance targets (degrees) and how long each is held (seconds)
        private static readonly float[] GlYaw = { 0f, 26f, -6f, -34f, 10f, 44f, 0f, -18f };
        /// <summary>
        /// GlPitch and GlHold are indexed by the same glance counter as GlYaw and must keep the
        /// same length.
        /// </summary>
        private static readonly float[] GlPitch = { 0f, -3f, 24f, 2f, -6f, 4f, 18f, -2f };
        private static readonly float[] GlHold = { 2.4f, 2f, 1.6f, 2.3f, 2.6f, 1.8f, 1.4f, 2.2f };

        private CritFloat kS;     // the standing posture
        private CritFloat resS;   // affirming/deflated results
        private CritFloat gyS;    // glance offset, yaw
        private CritFloat gpS;    // glance offset, pitch
        private float clock;
        private float glanceClock;
        private float bizClock;
        private int glance;
        private bool init;
        private float bizFront;   // talking-hands window weight, front hand
        private float bizRear;    // talking-hands window weight, rear hand
        private float pump;       // affirming fist-pump weight
        private float shrug;      // small-shrug weight
        private float knees;      // deflated knee-lift window weight

        public override string Id { get { return "E19"; } }
        public override FormStage Stages
        {
            get { return FormStage.AfterBodySmoothing | FormStage.ArmGoals; }
        }
        public override int Order { get { return -20; } }

        /// <summary>the standing posture weight after speed and state
        /// gating.</summary>
        public float Weight { get { return kS.value; } }

        /// <summary>the affirming/deflated results weight, kept separate from
        /// the standing weight.</summary>
        public float ResultsWeight { get { return resS.value; } }

        /// <summary>a window over [a,b) with smooth edges of width ramp. ramp 0
        /// is a plain 0/1 gate.</summary>
        public static float Window(float t, float a, float b, float ramp)
        {
            // a ramp of 0.0001 or less, or NaN, falls back to the hard gate.
            if (!(ramp > 0.0001f)) return (t >= a && t < b) ? 1f : 0f;
            // the weight is full only on [a+ramp, b-ramp]. E.g. Window(1.0, 0.8, 2.3, 0.4) sits
            // halfway up the opening edge. A ramp over half the width lets the edges overlap and
            // caps the peak below 1.
            return RigMath.Smoothstep(a, a + ramp, t)
                 * (1f - RigMath.Smoothstep(b - ramp, b, t));
        }

        /// <summary>the slow idle's weight drift: two incommensurate
        /// sines.</summary>
        public static float WeightShift(float t)
        {
            // the amplitudes sum to 1, so the drift stays in -1..1.
            return 0.7f * Mathf.Sin(2f * Mathf.PI * 0.11f * t)
                 + 0.3f * Mathf.Sin(2f * Mathf.PI * 0.29f * t + 2f);
        }

        public override void Reset(FormContext ctx)
        {
            init = false;
            clock = glanceClock = bizClock = 0f;
            glance = 0;
            kS.Snap(0f);
            resS.Snap(0f);
            gyS.Snap(0f);
            gpS.Snap(0f);
            bizFront = bizRear = pump = shrug = knees = 0f;
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (t == null || ctx.pose == null || !(ctx.dt > 0f)) return;
            if (stage == FormStage.AfterBodySmoothing) Body(ctx, t);
            else if (stage == FormStage.ArmGoals) Arms(ctx, t);
        }

        private void Body(FormContext ctx, RigTuning t)
        {
            bool snap = ctx.snap || !init;
            init = true;
            float dt = ctx.dt;
            // idle-only: fades out once the board is moving
            float still = 1f - RigMath.Smoothstep(0.3f, 1.5f, ctx.speed);
            float target = Mathf.Clamp01(t.e19Strength) * Mathf.Clamp01(ctx.stateWeight[0]) * still;
            float k = kS.Step(target, t.e19Response, dt, snap, ctx.hold);
            RigInput inN = ctx.input;
            bool showEp = inN.showcase == 2;
            float rTarget = showEp ? Mathf.Clamp01(t.e19Results) : 0f;
            // the result spring uses a fixed response. Its output is scaled by the standing
            // weight, so results fade with the posture.
            float res = resS.Step(rTarget, 0.40f, dt, snap, ctx.hold) * k;
            clock = snap ? 0f : clock + dt;
            // the gesture cycle restarts from 0 whenever standing drops below 0.05, so a new idle
            // always opens with the same gestures.
            bizClock = (snap || k < 0.05f) ? 0f : bizClock + dt;
            // these are cleared every run so that Arms sees zero after an early return below.
            bizFront = bizRear = pump = shrug = knees = 0f;
            // the early return skips the glance clock too, so the glance sequence pauses rather
            // than advancing unseen.
            if (!(k > 0.0001f) || ctx.poseForced)
            {
                // the glance springs release with the state
                gyS.Step(0f, 0.35f, dt, snap, false);
                gpS.Step(0f, 0.35f, dt, snap, false);
                return;
            }
            RiderPose p = ctx.pose;
            // 1. quiet balance: a slow weight drift along the board, a hip
            //    sway, the breath in the trunk and a slow chest turn
            float drift = WeightShift(clock);
            float sway = Mathf.Sin(2f * Mathf.PI * 0.07f * clock + 1f);
            float drift2 = Mathf.Sin(2f * Mathf.PI * 0.05f * clock + 0.5f);
            float br = Mathf.Sin(2f * Mathf.PI * t.e19BreathHz * clock);
            p.pelvisShiftNose += k * t.e19ShiftNose * drift;
            p.pelvisShiftToe += k * t.e19ShiftToe * sway;
            p.pelvisRoll += k * t.e19HipRoll * drift;
            p.chestRoll -= k * t.e19ChestRoll * drift;
            p.chestPitch -= k * t.e19Breath * br;
            p.pelvisHeight += k * t.e19BreathBob * br;
            ctx.twistWorld += k * t.e19ChestTurn * drift2;
            // 2. showmanship: talking-hands windows within the cycle, damped
            //    early in a showcase result
            float tb = bizClock % Cycle;
            // during the first 4.4 s of a showcase result the hands scale by 1 − 1.5·res. E.g. res
            // 0.4 leaves 0.4, and res ≥ 0.67 silences them.
            float w = Mathf.Clamp01(t.e19Hands) * (1f - Mathf.Clamp01(
                res * ((showEp && inN.showcaseTime < 4.4f) ? 1.5f : 0f)));
            bizFront = w * Window(tb, 0.8f, 2.3f, 0.4f);
            bizRear = w * Window(tb, 4.8f, 6f, 0.4f);
            glanceClock += dt;
            // each target is held for its GlHold seconds, then the sequence wraps. glanceClock is
            // not reset on snap.
            if (glanceClock > GlHold[glance])
            {
                glanceClock = 0f;
                glance = (glance + 1) % GlYaw.Length;
            }
            float yaw = GlYaw[glance], pit = GlPitch[glance];
            // while a hand is up talking, the gaze goes down to the hands
            float biz = Mathf.Max(bizFront, bizRear);
            yaw = Mathf.Lerp(yaw, 0f, biz);
            pit = Mathf.Lerp(pit, 28f, biz);
            if (res > 0.0001f)
            {
                // the showcase mood picks affirming, small or deflated poses
                float mood = inN.showcaseMood;
                float st = Mathf.Max(0f, inN.showcaseTime);
                // mood ≥ 0.8 is fully affirming, ≤ -0.8 fully deflated. wSmall takes what is left,
                // so mood within ±0.3 is all small.
                float wPlus = RigMath.Smoothstep(0.3f, 0.8f, mood);
                float wMinus = RigMath.Smoothstep(-0.3f, -0.8f, mood);
                float wSmall = Mathf.Clamp01(1f - wPlus - wMinus);
                float pumpPhase = Window(st, 0.5f, 3.2f, 0.35f);
                pump = res * wPlus * pumpPhase;
                shrug = res * wSmall * Window(st, 0.6f, 2.4f, 0.4f);
                knees = res * wMinus * Window(st, 0.4f, 4f, 0.6f);
                // the affirming attack lifts the chest and the gaze
                float attack = res * wPlus
                             * RigMath.Smoothstep(0.5f, 1.5f, st);
                p.chestPitch -= 5f * attack;
                p.pelvisHeight += 0.015f * attack;
                pit = Mathf.Lerp(pit, -6f, attack * 0.6f);
                // small side-to-side glances during the shrug and late in the
                // deflated poses
                float glW = wSmall * Window(st, 0.9f, 2.6f, 0.3f)
                          + wMinus * Window(st, 4.2f, 5.6f, 0.3f);
                // ±14° side glances with a period of about 0.77 s, blended in only inside the
                // glance windows.
                yaw = Mathf.Lerp(yaw, 14f * Mathf.Sin(2.6f * Mathf.PI * st),
                                 Mathf.Clamp01(glW) * res);
                // knee lift: the hips drop, the trunk folds forward and the
                // gaze goes down
                p.pelvisHeight -= 0.1f * knees;
                p.pelvisPitch += 14f * knees;
                p.chestPitch += 32f * knees;
                pit = Mathf.Lerp(pit, -18f, knees);
                // the fist pump and the knee lift pull the gaze back to centre.
                yaw = Mathf.Lerp(yaw, 0f, Mathf.Max(pump, knees));
                pit = Mathf.Lerp(pit, -10f, pump * 0.7f);
            }
            float gw = Mathf.Clamp01(t.e19Glance);
            // both glance springs step on every run, held or not, with a fixed response so the
            // head settles smoothly between targets.
            ctx.headYawAdd += k * gw * gyS.Step(yaw, 0.35f, dt, snap, false);
            ctx.headPitchAdd += k * gw * gpS.Step(pit, 0.35f, dt, snap, false);
        }

        private void Arms(FormContext ctx, RigTuning t)
        {
            float k = kS.value;
            RigSkeleton sk = ctx.skeleton;
            if (ctx.poseForced || !(k > 0.0001f) || sk == null) return;
            // the chest's turn from its rest rotation, so the hands come with it
            Quaternion turn = sk.bones[4].rotation * Quaternion.Inverse(sk.restRot[4]);
            // a degenerate fUp falls back to world up.
            Vector3 up = ctx.fUp.sqrMagnitude > 0.5f ? ctx.fUp : Vector3.up;
            Vector3 ffw = turn * Vector3.forward; // rest chest-forward, posed
            // read both goals before writing either: the two-hand blend
            // below uses both incoming goals
            Vector3 fIn = ctx.armGoal[0], rIn = ctx.armGoal[1];
            for (int gi = 0; gi < 2; gi++)
            {
                if (ctx.armOnLocator[gi] || ctx.armFollow[gi] >= 0.99f) continue;
                bool front = gi == 0;
                bool left = StanceMap.IsLeft(ctx.stance, front);
                int si = RigSkeleton.SideIndex(left);
                float L = sk.armLengths[si];
                Vector3 goal = front ? fIn : rIn;
                // the rest hands drift on slow sines in stance space, riding
                // the chest's turn
                float ph = front ? 0f : 1.7f;
                Vector3 local = new Vector3(
                    Mathf.Sin(2f * Mathf.PI * 0.13f * clock + ph),
                    0.6f * Mathf.Sin(2f * Mathf.PI * 0.21f * clock + 2f * ph),
                    0.8f * Mathf.Sin(2f * Mathf.PI * 0.09f * clock + 0.5f + ph));
                Vector3 w = turn * PoseMath.StanceToBody(local, ctx.toeSign) * (t.e19HandDrift * L);
                goal += w * k;
                // talking hands: the hands meet at a point ahead of the chest
                Vector3 other = front ? rIn : fIn;
                // the meeting point is the midpoint of both incoming goals, raised 0.3 arm lengths
                // and pushed 0.22 forward.
                Vector3 two = 0.5f * (fIn + rIn) + up * (0.3f * L) + ffw * (0.22f * L);
                float bf = front ? bizFront : bizRear;
                float br = front ? bizRear : bizFront;
                if (bf > 0.0001f)
                {
                    goal = Vector3.Lerp(goal,
                        two + (other - two) * 0.15f + ffw * (0.06f * L), bf * k);
                }
                if (br > 0.0001f)
                {
                    // the other hand comes towards the meeting point too
                    goal = Vector3.Lerp(goal, two, br * k * 0.8f);
                }
                Vector3 sh = ctx.shoulder[gi];
                if (pump > 0.0001f)
                {
                    // fist pump: the hands rise above the shoulders, angled out
                    // past each shoulder's own side, pumping up and down
                    float st = Mathf.Max(0f, ctx.input.showcaseTime - 0.5f);
                    // pr swings 0..1 with a period of about 0.71 s, starting at the top 0.5 s into
                    // the result.
                    float pr = 0.5f + 0.5f * Mathf.Cos((2.8f * Mathf.PI) * st);
                    Vector3 mid = 0.5f * (ctx.shoulder[0] + ctx.shoulder[1]);
                    // if a shoulder lies on the midpoint, the side direction falls back to
                    // chest-forward.
                    Vector3 lat = RigMath.SafeNormalize(Vector3.ProjectOnPlane(sh - mid, up), ffw);
                    // the front hand rises higher: 0.86–0.98 arm lengths against 0.74–0.86 for the
                    // rear.
                    float rise = (front ? 0.86f : 0.74f) + 0.12f * pr;
                    Vector3 fist = sh + up * (rise * L) + lat * (0.38f * L) + ffw * (0.12f * L);
                    goal = Vector3.Lerp(goal, fist, pump);
                }
                // small two-hand shrug: both hands open out to the sides
                if (shrug > 0.0001f)
                {
                    Vector3 mid2 = 0.5f * (ctx.shoulder[0] + ctx.shoulder[1]);
                    Vector3 lat = RigMath.SafeNormalize(
                        Vector3.ProjectOnPlane(sh - mid2, up), ffw);
                    // the open hands sit 0.62 arm lengths below the shoulder, out to its side and
                    // slightly forward.
                    Vector3 open = sh - up * (0.62f * L) + lat * (0.42f * L)
                                 + ffw * (0.25f * L);
                    goal = Vector3.Lerp(goal, open, shrug);
                }
                // knee lift: the hand goes to its side's knee
                if (knees > 0.0001f)
                {
                    Vector3 kneeP = sk.bones[RigSkeleton.SideBone(RigSkeleton.LowerLeg, left)].position;
                    // these offsets are in metres, not scaled by arm length.
                    goal = Vector3.Lerp(goal, kneeP + up * 0.06f + ffw * 0.05f, knees);
                }
                // a non-finite goal leaves the incoming goal unchanged.
                if (RigMath.IsFinite(goal)) ctx.armGoal[gi] = goal;
            }
        }
    }
}
