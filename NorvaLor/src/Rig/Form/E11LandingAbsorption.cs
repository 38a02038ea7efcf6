using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    // Take the landing, don't receive it.
    //
    // On touchdown the suspension goes soft for absorbT (then blends back over
    // absorbBlendOut), a kick sized from the impact speed is deposited, the
    // chest leans and the pelvis shifts back with the sink depth, and a yaw
    // counter damps the landing heading error. In the air the arms rise
    // toward a ready pose before impact; during the soak they drop with the
    // sink.
    [Preserve]
    public sealed class E11LandingAbsorption : FormExtension
    {
        public override string Id { get { return "E11"; } }
        public override FormStage Stages
        {
            get { return FormStage.BeforeSignals | FormStage.AfterSignals | FormStage.AfterBodySmoothing | FormStage.ArmGoals; }
        }

        CritFloat armRaiseS;      // the air reach, eased

        bool active;             // a landing absorption is in progress
        float clock;             // seconds since the landing fired
        float stepClock;         // the same, as read by this step's output gate
        float yawError;          // heading error at landing, for the yaw counter
        float prevLoad;          // last step's body load (for LoadEffect)
        float slopeW;            // 0 on a flat touchdown, 1 on a steep one
        CritFloat ceilS;          // the hand ceiling weight, eased

        public override void Reset(FormContext ctx)
        {
            active = false;
            clock = stepClock = 0f;
            yawError = 0f;
            prevLoad = 0f;
            slopeW = 0f;
            // absorbT keeps its last engaged value; while inactive nothing reads it.
            ceilS.Snap(0f);
        }

        public bool Active { get { return active; } }

        public override void Run(FormStage stage, FormContext ctx)
        {
            switch (stage)
            {
                case FormStage.BeforeSignals:
                    RunBeforeSignals(ctx);
                    break;
                case FormStage.AfterSignals:
                    RunAfterSignals(ctx);
                    break;
                case FormStage.AfterBodySmoothing:
                    RunAfterBodySmoothing(ctx);
                    break;
                case FormStage.ArmGoals:
                    RunArmGoals(ctx);
                    break;
            }
        }

        // ---- BeforeSignals: detect, apply soft suspension ------------------
        void RunBeforeSignals(FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RigInput input = ctx.input;

            // Contact detected: begin absorbing and deposit the landing kick
            // (decayed over e11KickTime).
            bool landed = input.evLanded;
            if (landed)
            {
                float vIn = ImpactSpeed(input);
                // KickSpeed bounds the kick by the leg length.
                ctx.landingKick = KickSpeed(vIn, LegLength(ctx), t);
                ctx.landingKickTime = t.e11KickTime;

                // Impacts above absorbHardSpeed soak longer.
                absorbT = vIn > t.absorbHardSpeed ? t.absorbTimeHard : t.absorbTime;

                // A non-finite yaw error reads as straight landing.
                float heading = input.hasRideSignals && RigMath.IsFinite(input.landingYawError)
                    ? input.landingYawError : 0f;
                // The ±90 clamp bounds the counter-twist.
                yawError = Mathf.Clamp(heading, -90f, 90f);
                // Without a usable landing normal, fall back to the surface normal.
                Vector3 nIn = input.hasRideSignals && RigMath.IsFinite(input.landingNormal)
                    && input.landingNormal.sqrMagnitude > 0.25f ? input.landingNormal : input.surfaceNormal;
                // Touchdowns under 8 degrees read as flat and over 14 as steep; 11 degrees gives
                // 0.5.
                slopeW = RigMath.Smoothstep(8f, 14f, Vector3.Angle(RigMath.SafeNormalize(nIn, Vector3.up), Vector3.up));

                active = true;
                clock = stepClock = 0f;
                // The load effect starts at exactly 0 at the detection event.
                ctx.suspLoadScale = 0f;
                // The landing step sets no soft suspension. The clock first ticks on the next
                // step.
                return;
            }

            if (!active) return;

            // Tick the absorption clock, ramp the suspension back over the last
            // absorbBlendOut seconds, and release when it has run its course.
            // The output gate reads the clock from before this step's tick.
            stepClock = clock;
            float blend = Mathf.Max(t.absorbBlendOut, 1e-3f);
            // Release comes after absorbT + blend: 0.45 + 0.15 ends at 0.60 s.
            if (stepClock >= absorbT + blend) { active = false; return; }
            float blendT = RigMath.Smoothstep(absorbT, absorbT + blend, stepClock);
            ctx.suspFrequency = Mathf.Lerp(t.absorbFrequency, t.suspFrequency, blendT);
            ctx.suspDamping = Mathf.Lerp(t.absorbDamping, t.suspDamping, blendT);
            // The load scale rises from 0 to 1 with the blend back.
            ctx.suspLoadScale = blendT;
            clock += ctx.dt;
        }

        // The touchdown speed the landing responds to: the ride's perpendicular
        // landing speed, else the caller's single impact speed.
        public static float ImpactSpeed(RigInput input)
        {
            float v = input.hasRideSignals && RigMath.IsFinite(input.landingVPerp) ? input.landingVPerp : 0f;
            // A non-positive or missing perpendicular speed falls back to landingImpact.
            if (v <= 1e-3f) v = input.landingImpact;   // no ride signals: caller's single speed
            // A negative or non-finite speed reads as 0.
            return RigMath.IsFinite(v) ? Mathf.Max(v, 0f) : 0f;
        }

        static float LegLength(FormContext ctx)
        {
            float l = ctx.skeleton != null ? ctx.skeleton.legLength : 0f;
            // A missing skeleton, or a leg of 0.1 or less, falls back to 0.85.
            return l > 0.1f ? l : 0.85f;
        }

        // Peak of e^{-zeta*wn*t} sin(wd*t) / wd -- the position transfer from
        // one unit of initial speed. Damping is clamped to 0.05..0.99.
        public static float PeakPerSpeed(float frequencyHz, float damping, out float peakTime)
        {
            // Damping below 1 keeps wd real, and damping above 0 keeps the atan defined.
            float z = Mathf.Clamp(damping, 0.05f, 0.99f);
            float wn = 2f * Mathf.PI * Mathf.Max(frequencyHz, 0.05f);
            float wd = wn * Mathf.Sqrt(1f - z * z);
            // The peak is where tan(wd t) = sqrt(1 - z²) / z. At 2 Hz and z 0.5: wd is 10.88,
            // peakTime is 0.096 s and the result is about 0.043 m per m/s.
            peakTime = Mathf.Atan(Mathf.Sqrt(1f - z * z) / z) / wd;
            return Mathf.Exp(-z * wn * peakTime) * Mathf.Sin(wd * peakTime) / wd;
        }

        // The kick speed, capped so the peak sink stays within
        // absorbDepthMax * legLength, approached softly (tanh) as the impact
        // grows.
        public static float KickSpeed(float vPerp, float legLength, RigTuning t)
        {
            float perUnit = PeakPerSpeed(t.absorbFrequency, t.absorbDamping, out _);
            if (perUnit <= 1e-6f) return 0f;

            // With absorbDepthMax 0.2, a 0.85 m leg and 0.043 per m/s, the cap is about 3.9 m/s.
            float cap = t.absorbDepthMax * legLength / perUnit;   // peak-position cap, in m/s
            if (cap <= 1e-4f) return 0f;

            float raw = t.absorbKick * Mathf.Max(vPerp, 0f) / cap;

            // u is tanh(raw), with raw capped at 20 so Exp stays finite. Small impacts give about
            // absorbKick * vPerp: absorbKick 1, vPerp 2 and cap 3.9 give about 1.84 m/s.
            float u = 1f - 2f / (Mathf.Exp(2f * Mathf.Min(raw, 20f)) + 1f);
            return cap * u;   // always < cap, monotone in both
        }

        // ---- AfterSignals: body load along the suspension axis ------------
        void RunAfterSignals(FormContext ctx)
        {
            if (!float.IsNaN(ctx.suspLoadScale)) { prevLoad = 0f; return; }
            RigTuning t = ctx.tuning;
            RigInput input = ctx.input;

            // The load applies only when grounded or buttering.
            float load = input.state == RigState.Grounded || input.state == RigState.Buttering
                ? t.suspAccelGain * ctx.aN : 0f;

            if (!ctx.snap && active)
            {
                float bn = Mathf.Max(t.absorbBlendOut, 1e-3f);
                // The effect fades with the blend-out, read at stepClock like the suspension ramp.
                float wLoadB = 1f - RigMath.Smoothstep(absorbT, absorbT + bn, stepClock);   // ramp out with the absorption
                if (wLoadB > 0f)
                {
                    float dv, dy;
                    LoadEffect(prevLoad, load, ctx.dt, ctx.hold, out dv, out dy);
                    // Additive velocity and position change, faded with the absorption.
                    ctx.suspV -= wLoadB * dv;
                    ctx.suspY -= wLoadB * dy;
                }
            }
            // prevLoad is kept even when the effect is skipped, so the next ramp starts from this
            // load.
            prevLoad = load;
        }

        // The load ramped from prevLoad to load over the step's substeps,
        // integrated into a velocity and a position change (a hold keeps
        // prevLoad for every substep).
        public static void LoadEffect(float prevLoad, float load, float dt, bool hold,
                                      out float dv, out float dy)
        {
            int n = RigMath.Substeps(dt);
            float stepDt = dt / n, sumW = 0f, sumWK = 0f;
            for (int k = 1; k <= n; k++)
            {
                // f runs from 1/n to 1, so the last substep carries the full new load.
                float f = hold ? 0f : (float)k / n;
                float w = Mathf.Lerp(prevLoad, load, f);
                // The weight n-k+1 counts the substeps each load keeps moving the position. With n
                // 2, a load going 0 to 10 and dt 0.02: dv is -0.15 and dy is -0.002.
                sumW += w; sumWK += w * (n - k + 1);
            }
            dv = -stepDt * sumW;
            dy = -stepDt * stepDt * sumWK;
        }

        void RunArmGoals(FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RigInput input = ctx.input;

            // ---- the air reach before impact --------------------------------
            float w = 0f;
            if (t.e11ArmRaise > 0f && input.state == RigState.Airborne && RigMath.IsFinite(input.timeToImpact))
            {
                // The window opens extendBeforeImpact before landing (or a share
                // of the whole flight, if smaller) and is full by extendEnd.
                float beforeW = t.extendBeforeImpact;
                // The window is the smaller of the two, never under 0.06 s: 0.4 s against 0.3 of a
                // 1 s flight gives 0.3 s.
                if (t.extendFlightShare > 0f)
                    beforeW = Mathf.Min(beforeW,
                        Mathf.Max(0.06f, t.extendFlightShare * (input.airTime + input.timeToImpact)));
                float end = Mathf.Max(t.extendEnd, 0f);
                // w is 0 while timeToImpact is past beforeW and full from extendEnd down. The
                // upper edge stays at least 0.02 above the lower.
                w = (1f - RigMath.Smoothstep(end, Mathf.Max(end + 0.02f, beforeW), input.timeToImpact))
                    * Mathf.Clamp01(t.e11ArmRaise)
                    * (1f - Mathf.Clamp01(ctx.grabWeight));   // a held grab keeps the hand on the board
            }
            float wS = armRaiseS.Step(w, Mathf.Max(t.e11ArmResponse, 0f), ctx.dt, ctx.snap, ctx.hold);

            // The hand ceiling: fading in before touchdown while airborne, held
            // for e11HandCeilAfter after landing.
            float ceil = 0f;
            if (t.e11HandCeilOn > 0f)
            {
                if (input.state == RigState.Airborne && RigMath.IsFinite(input.timeToImpact))
                {
                    ceil = RigMath.Smoothstep(t.e11HandCeilFrom,
                        t.e11HandCeilFrom - Mathf.Max(t.e11HandCeilRamp, 0.01f), input.timeToImpact);
                }
                else if (input.state != RigState.Airborne && ctx.sinceLand < t.e11HandCeilAfter)
                {
                    ceil = 1f;
                }
                ceil *= Mathf.Clamp01(t.e11HandCeilOn);
            }
            float ceilAmp = ceilS.Step(ceil, 0.05f, ctx.dt, ctx.snap, ctx.hold);
            if (ceilAmp > 1e-4f)
            {
                for (int s = 0; s < 2; s++)
                {
                    // A hand on its locator keeps its own limits.
                    if (!ctx.armOnLocator[s])
                    {
                        ctx.handCeiling[s] = t.e11HandCeiling;
                        ctx.handCeilingW[s] = ceilAmp;
                    }
                }
            }

            // ---- the hand drop, scaled by the sink already there ------------
            float drop = 0f;
            if (active && t.e11HandDrop > 0f)
            {
                float sink = Mathf.Max(0f, -ctx.suspY) / LegLength(ctx);
                float wShelf = 1f - RigMath.Smoothstep(absorbT,
                    absorbT + Mathf.Max(t.absorbBlendOut, 1e-3f), clock);
                // The drop scales with sink over absorbDepthMax: a sink of 0.1 against 0.2 gives
                // half of e11HandDrop, faded with the blend-out.
                drop = t.e11HandDrop * Mathf.Clamp01(sink / Mathf.Max(t.absorbDepthMax, 0.05f)) * wShelf;
            }

            // With nothing to raise or drop, the skeleton work is skipped.
            if (!(wS > 0.0001f) && !(drop > 1e-5f)) return;

            RigSkeleton sk = ctx.skeleton;
            if (sk == null) return;
            // Rest-relative board frame.
            Quaternion bn = sk.bones[4].rotation * Quaternion.Inverse(sk.restRot[4]);
            // toeSign flips the sideways axis so "out" matches the stance.
            Vector3 rightB = bn * new Vector3(-ctx.toeSign, 0f, 0f);
            Vector3 fwdB = bn * Vector3.forward, upB = bn * Vector3.up;

            for (int s = 0; s < 2; s++)
            {
                if (!ctx.armOnLocator[s])   // a hand on its locator is left alone
                {
                    int si = RigSkeleton.SideIndex(StanceMap.IsLeft(ctx.stance, s == 0));
                    float az = sk.armLengths[si];
                    Vector3 side = s == 0 ? rightB : -rightB;
                    Vector3 goal = ctx.armGoal[s];
                    // With the ceiling on, a grabbing arm takes less of the raise.
                    float raise = t.e11HandCeilOn > 0f ? wS * (1f - Mathf.Clamp01(ctx.armGrabW[s])) : wS;
                    if (raise > 1e-4f)
                    {
                        // The raised offsets are in arm lengths from the shoulder.
                        Vector3 raised = ctx.shoulder[s] + (side * t.e11ArmOut + fwdB * t.e11ArmFwd + upB * t.e11ArmUp) * az;
                        goal = Vector3.Lerp(goal, raised, raise);
                    }
                    // The drop is along world up, not the board's up.
                    goal -= Vector3.up * drop;
                    ctx.armGoal[s] = goal;
                }
            }
        }

        void RunAfterBodySmoothing(FormContext ctx)
        {
            if (!active) return;

            RigTuning t = ctx.tuning;

            float f = Mathf.Max(t.absorbBlendOut, 1e-3f);
            float sink01 = Mathf.Max(0f, -ctx.suspY) / LegLength(ctx);
            // minLoad is 1 during the soak and 0 at the end of the blend-out.
            float minLoad = 1f - RigMath.Smoothstep(absorbT, absorbT + f, clock);
            // Landing chest posture: the chest leans with the sink depth.
            ctx.pose.chestPitch += t.landChestGain * sink01 * minLoad;

            // The pelvis shifts back with the sink depth, more on a steep touchdown.
            ctx.pose.pelvisShiftNose -= (t.landRearBias + t.e11SlopeRearBias * slopeW) * sink01 * minLoad;

            // The yaw counter opposes the landing heading error, fading in over
            // 0.06 s and out by absorbT.
            float engaged = RigMath.Smoothstep(0f, 0.06f, clock);
            // The floor keeps the fade's end past its 0.12 s start. With absorbT 0.45 the counter
            // is full from 0.06 to 0.12 s and gone by 0.45 s.
            float fade = 1f - RigMath.Smoothstep(0.12f, Mathf.Max(absorbT, 0.13f), clock);
            ctx.twistWorld += -t.landYawCounter * yawError * engaged * fade;
        }

        /// <summary>
        /// This value is used until the first landing sets it.
        /// </summary>
        float absorbT = 0.45f;   // this landing's engagement duration
    }
}
