using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>E21: the bail posture. The shared smoothing flies the body toward the Bailed pose;
    /// this adds a sprawl (chest pitch and sink), one involuntary leg lift, a head snap and an arm
    /// flail that settles with the hands spread.
    ///
    /// Every authored motion is timed against a local clock zeroed on the bail event and ticked
    /// only while the bail window is live. The window closes once the state leaves Bailed.
    /// ctx.poseForced skips both the body and the arms.</summary>
    [Preserve]
    public sealed class E21BailSprawl : FormExtension
    {
        /// <summary>Time since the fall, in seconds. 1000 before any fall, so the authored entry ramps
        /// are fully off until one actually happens.</summary>
        private float clock = 1000f;
        private bool live;
        /// <summary>
        /// Cached in Bind. ToeFall retries the lookup when it is still null.
        /// </summary>
        private E14BailByReason e14;

        public override string Id { get { return "E21"; } }

        public override FormStage Stages
        {
            get { return FormStage.BeforeSignals | FormStage.AfterBodySmoothing | FormStage.ArmGoals; }
        }

        public override int Order { get { return 10; } }

        /// <summary>Seconds since the last fall (1000 before any).</summary>
        public float Clock { get { return clock; } }

        // ---- pure curves -------------------------------------------

        /// <summary>The shared flail envelope: eased up to 1 at a third of total, eased back to 0 at
        /// total. Returns 0 for t outside [0, total) and whenever total is non-positive.</summary>
        public static float Flail(float t, float time)
        {
            // The rise ends at time/3. Example: time 0.9 peaks at t 0.3 and is back to 0 at 0.9.
            if (!(time > 0.0001f) || t < 0f || t >= time) return 0f;
            float riseEnd = time / 3f;
            return t < riseEnd ? RigMath.Smoothstep(0f, riseEnd, t) : 1f - RigMath.Smoothstep(riseEnd, time, t);
        }

        /// <summary>One lift and put-down: a sin² arch on (0, time) that reaches 1 at
        /// <paramref name="peak"/> seconds and is back to 0 at time.</summary>
        public static float Bump(float t, float time, float peak)
        {
            if (!(time > 0.0001f) || t <= 0f || t >= time) return 0f;
            // Clamping p into [0.05,0.95] keeps both p and 1−p away from zero in the divisions
            // below.
            float p = Mathf.Clamp(peak / time, 0.05f, 0.95f);   // guard p=0/1 against the div
            float u = t / time;
            // Maps u before the peak onto [0,0.5] and after it onto [0.5,1], so sin²(πa) is 1
            // exactly at the peak. Example: time 1, peak 0.25, t 0.25 gives a 0.5, which returns
            // 1.
            float a = u < p ? 0.5f * u / p : 0.5f + 0.5f * (u - p) / (1f - p);
            float s = Mathf.Sin(Mathf.PI * a);
            return s * s;
        }

        public override void Bind(FormContext ctx)
        {
            if (ctx.rig != null) e14 = ctx.rig.Form.Find("E14") as E14BailByReason;
        }

        public override void Reset(FormContext ctx) { clock = 1000f; live = false; }

        // The shared gate. Body and Arms must trip on the identical condition.
        private float BailW(FormContext ctx)
        { return Mathf.Clamp01(ctx.stateWeight[4]) * Mathf.Clamp01(ctx.tuning.e21Strength); }

        // Fall direction from E14's latch. Resolved per frame.
        private bool ToeFall(FormContext ctx)
        {
            if (e14 == null && ctx.rig != null)
                e14 = ctx.rig.Form.Find("E14") as E14BailByReason;
            return e14 != null && e14.Latched && e14.ToeFall;
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (t == null || !(ctx.dt > 0f)) return;

            if (stage == FormStage.BeforeSignals)
            {
                // The snap clears the window before the event check, so a snap frame that also
                // carries the bail event still opens it.
                if (ctx.snap) { clock = 1000f; live = false; }
                // The clock stops at 1000, which keeps it equal to the "no fall" value.
                if (ctx.input.evBailed) { clock = 0; live = true; }
                else if (live) clock = Mathf.Min(clock + ctx.dt, 1000f);
                // Leaving Bailed closes the window, unless this frame's event just opened it.
                if (ctx.input.state != RigState.Bailed && !ctx.input.evBailed) live = false;
                return;
            }
            if (!live || ctx.poseForced || ctx.pose == null) return;
            float gate = BailW(ctx);
            // Gate closed and past the first instants of the fall: hand straight back.
            if (!(gate > 0.0001f) && !(clock < 0.05f)) return;
            // Floors the gate with strength eased over 0.08 s. Example: strength 1 at clock 0.04
            // gives a floor of 0.5.
            gate = Mathf.Max(gate, Mathf.Clamp01(t.e21Strength) * RigMath.Smoothstep(0f, 0.08f, clock));
            // +1 only for a latched toe fall. With no latch or no E14, the direction is -1.
            float dir = ToeFall(ctx) ? 1f : -1f;

            if (stage == FormStage.AfterBodySmoothing)
            {
                RiderPose p = ctx.pose;
                // Sprawl: chest pitch and sink eased in over the sprawl window after the fall.
                float sprawl = RigMath.Smoothstep(t.e21SprawlStart, t.e21SprawlStart + Mathf.Max(t.e21SprawlTime, 0.001f), clock) * gate;
                p.chestPitch += dir * t.e21SprawlChest * sprawl;
                p.pelvisHeight -= t.e21SprawlSink * sprawl;
                // One involuntary lift and put-down of the legs.
                float legs = Bump(clock, t.e21LegsTime, t.e21LegsPeak) * gate;
                ctx.boardLiftAdd += t.e21LegsLift * legs;
                ctx.boardRollAdd += dir * ctx.toeSign * t.e21LegsRoll * legs;
                // Head snap on the flail envelope.
                ctx.headPitchAdd -= t.e21HeadSnap * Flail(clock, t.e21FlailTime) * gate;
                return;
            }
            if (stage != FormStage.ArmGoals) return;

            // ArmGoals: the flail. One envelope authors out AND up.
            RigSkeleton sk = ctx.skeleton;
            if (sk == null) return;
            float flail = Flail(clock, t.e21FlailTime) * gate;
            // The spread eases in from 60% of the flail time to 0.3 s past it. Example: flailTime
            // 1 runs from 0.6 to 1.3.
            float spreadW = RigMath.Smoothstep(t.e21FlailTime * 0.6f, t.e21FlailTime + 0.3f, clock) * gate;
            if (!(flail > 0.0001f) && !(spreadW > 0.0001f)) return;

            Vector3 up = ctx.fUp.sqrMagnitude > 0.5f ? ctx.fUp : Vector3.up;
            Vector3 shMid = 0.5f * (ctx.shoulder[0] + ctx.shoulder[1]);
            for (int i = 0; i < 2; i++)
            {
                if (ctx.armOnLocator[i]) continue;
                bool left = StanceMap.IsLeft(ctx.stance, i == 0);
                float L = sk.armLengths[RigSkeleton.SideIndex(left)];
                Vector3 sh = ctx.shoulder[i];
                // When the shoulders coincide in the plane, outward falls back to ∓fRight by
                // index.
                Vector3 sout = RigMath.SafeNormalize(Vector3.ProjectOnPlane(sh - shMid, up), ctx.fRight * (i == 0 ? -1f : 1f));

                Vector3 target = ctx.armGoal[i];
                // Settles a little wider once the flail has spent itself: hands out.
                if (spreadW > 0.0001f) target += sout * (t.e21HandsSpread * L * spreadW);
                if (flail > 0.0001f) target = Vector3.Lerp(target, sh + (sout * t.e21FlailOut + up * t.e21FlailUp) * L, flail);
                if (RigMath.IsFinite(target)) ctx.armGoal[i] = target;
            }
        }
    }
}
