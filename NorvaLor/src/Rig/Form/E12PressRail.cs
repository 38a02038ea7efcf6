/*
 * Shapes the rider pose for rail grinds and butters over three form stages, using only state it
 * keeps itself. At AfterPoseBlend, RunPose follows the grind and butter state weights and then
 * takes one of two paths. The trick path runs StepTrick/ApplyTrick plus the butter pitch and
 * pivot; the simpler rail path runs StepRail/ApplyRail. Both paths also step and apply the butter.
 * AfterBodySmoothing adds end-press flex, and ArmGoals moves arm goals toward the 50-50 and
 * nose-butter holds. Both read fields RunPose set earlier in the frame (forcedNow, pressNow,
 * noseShare, physS, tPressS, tEnd and the arm weights), so they depend on RunPose having run
 * first.
 */
using UnityEngine;
using NorvaLor.Rig;
using NorvaLor.Rig.Form;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// FormExtension "E12": the grind style on the rail, the rotation hold lock with its release
    /// unwind, the end press and the butter pivot. Runs at order -60.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class E12PressRail : FormExtension
    {
        // ----------------------------------------------------------------- constants

        private const float Eps = 1e-5f;
        /// <summary>
        /// The release safety window, seconds: before the possible impact the unwind is forced
        /// to completion over this many seconds.
        /// </summary>
        private const float SafetyWindow = 0.05f;
        /// <summary>
        /// The floor of the release unwind, seconds.
        /// </summary>
        private const float MinUnwind = 0.04f;

        /// <summary>
        /// The response the brace boost is released over, seconds.
        /// </summary>
        private const float BoostRelease = 0.08f;

        // ------------------------------------------------------------------ state

        private readonly RiderPose mir = new RiderPose();
        /// <summary>
        /// Scratch pose holding the styled rail hold. It is rebuilt from slide plus the mirror,
        /// 50-50 or across deltas before each use, so nothing builds up across frames.
        /// </summary>
        private readonly RiderPose rail = new RiderPose();

        /// <summary>
        /// Looked up by name in CachePoses and possibly null. Every path that reads them checks
        /// first, and RunPose looks them up again while any is missing.
        /// </summary>
        private RiderPose slide, fifty, tailP, noseP;

        /// <summary>
        /// Followers of the grind and butter state weights. The body pair steps with the context's
        /// pose response, the arm pair with the tuning's pose response.
        /// </summary>
        private CritFloat gSlideBody, gSlideArm, gButterBody, gButterArm;
        /// <summary>
        /// Style, boost, butter-end and press followers. Their .value is read after stepping,
        /// including by the later stages.
        /// </summary>
        private CritFloat fiftyS, mirrorS, boostS, noseS, physS, pressS;
        /// <summary>
        /// Stays false after Reset until the first RunPose, which then runs with snap set.
        /// </summary>
        private bool init;

        // The grind clock and the yaw latches.
        private float clock = 1000f;
        /// <summary>
        /// wasGrinding holds last frame's grind state for edge detection. railLive marks an arc
        /// whose end should start a release unwind.
        /// </summary>
        private bool wasGrinding, railLive;
        /// <summary>
        /// Entry yaw, locked target yaw, and the last held yaw, which is where the release starts
        /// from.
        /// </summary>
        private float y0, yt, lastY;

        // The release unwind.
        private bool releasing;
        /// <summary>
        /// Release start yaw, seconds since release, and the unwind length chosen at release.
        /// </summary>
        private float relY, relTau, relTeff;

        // Derived this frame.
        private float yawNow, pulseNow;

        // The chosen rail style (latched at grind entry).
        private bool latchFifty, latchMirror;

        /// <summary>
        /// haveEnd is set by nose-only or tail-only contact during a butter and cleared on any
        /// frame that is not buttering.
        /// </summary>
        private bool wasButter, haveEnd;
        /// <summary>
        /// endPhys is −1 for the nose and +1 for the tail, and is kept while haveEnd stays set.
        /// </summary>
        private float endPhys, noseShare, pressNow;
        private float armSlideW, armButterW;
        /// <summary>
        /// Copied from ctx.poseForced each RunPose. When set, the apply steps and both later stages
        /// leave the pose alone.
        /// </summary>
        private bool forcedNow;

        public override string Id { get { return "E12"; } }
        /// <summary>
        /// Run acts only on these three stages.
        /// </summary>
        public override FormStage Stages { get { return FormStage.AfterPoseBlend | FormStage.AfterBodySmoothing | FormStage.ArmGoals; } }
        public override int Order { get { return -60; } }

        /// <summary>The yaw this frame's hold sets on the board.</summary>
        public float VisualYaw { get { return yawNow; } }
        public bool RailIs5050 { get { return latchFifty; } }
        /// <summary>True when the crooked half was chosen: the mirror of the slide.</summary>
        public bool RailIsMirrored { get { return latchMirror; } }
        public float PressWeightNow { get { return pressNow; } }
        public float NoseShareNow { get { return noseShare; } }
        /// <summary>
        /// Maps physS 0..1 onto +1..−1, giving the same sign convention as endPhys. For example,
        /// physS 0.25 gives 0.5, leaning toward the tail.
        /// </summary>
        public float ButterEndNow { get { return 1f - 2f * Mathf.Clamp01(physS.value); } }
        /// <summary>The press end latched on the rail: −1 nose, +1 tail, 0 none.</summary>
        public float RailPressEndNow { get { return tEnd; } }

        // ----------------------------------------------------------------- pure helpers

        /// <summary>Smooth ease over [0,1]; input outside that range clamps.</summary>
        public static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            // Cubic smoothstep: 0.5 maps to 0.5 and 0.25 maps to 0.15625, with zero slope at both
            // ends.
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// The lock: yaw eased over lockTime from the entry yaw toward the target and held there.
        /// </summary>
        public static float LockYaw(float y0, float yt, float clock, float lockTime)
        {
            // The negated comparison also catches NaN, so a zero, negative or NaN lock time jumps
            // straight to the target.
            if (!(lockTime > 0.0001f)) return yt;
            // Example: y0 30, yt −10, clock at half lockTime gives 30 − 40·0.5 = 10. Once the
            // clock passes lockTime the ease clamps to 1 and the yaw holds at yt.
            return y0 + (yt - y0) * Ease(clock / lockTime);
        }

        /// <summary>
        /// The release window: the exit time, shortened to the time to impact less the margin when
        /// that is known, never below the minimum unwind.
        /// </summary>
        public static float UnwindTime(float exitTime, float timeToImpactAtRelease, float margin)
        {
            float T = Mathf.Max(exitTime, 0f);
            // A non-finite time to impact leaves the exit time as it is. Example: exit 0.3, impact
            // 0.2, margin 0.05 gives min(0.3, 0.15) = 0.15.
            if (RigMath.IsFinite(timeToImpactAtRelease))
                T = Mathf.Min(T, timeToImpactAtRelease - margin);
            // With impact 0.08 the window would be 0.03, so it is raised to the 0.04 floor.
            return Mathf.Max(T, MinUnwind);
        }

        /// <summary>
        /// The ease of the release, forced to completion over the safety window before the
        /// possible impact.
        /// </summary>
        public static float UnwindFraction(float tau, float tEff, float timeToImpact, float margin)
        {
            // A near-zero window counts as fully unwound.
            float eUnwind = (tEff > 0.0001f) ? Ease(tau / tEff) : 1f;
            // The safety term rises from 0 to 1 as the impact time less the margin falls from
            // SafetyWindow to 0. For example, 0.02 s left gives 1 − 0.4 = 0.6. A non-finite impact
            // time adds no safety.
            float safety = RigMath.IsFinite(timeToImpact) ? 1f - Mathf.Clamp01((timeToImpact - margin) / SafetyWindow) : 0f;
            // The unwind is complete when either part is. For example, ease 0.5 with safety 0.6
            // gives 1 − 0.5·0.4 = 0.8.
            return 1f - (1f - eUnwind) * (1f - safety);
        }

        /// <summary>
        /// The grind style read from the entry yaw: 50-50 below the minimum entry angle, and the
        /// side the slide goes to, optionally flipped.
        /// </summary>
        public static void RailStyle(float entryYaw, float minEntry, bool flip, out bool is5050, out float side)
        {
            // Example: minEntry 15 and entry −10 choose 50-50. The side still comes from the sign,
            // and an entry of exactly 0 counts as +1.
            is5050 = Mathf.Abs(entryYaw) < minEntry;
            side = (entryYaw < 0f) ? -1f : 1f;
            if (flip) side = -side;
        }

        /// <summary>
        /// 1 at low yaw rates, easing to 0 as the rate passes the band around the given rate.
        /// </summary>
        public static float PressWeight(float yawRate, float rate, float band)
        {
            // A non-finite yaw rate counts as 0, so the press weight stays at 1.
            float a = RigMath.IsFinite(yawRate) ? Mathf.Abs(yawRate) : 0f;
            // Example: rate 90 and band 30 give 1 below 60 deg/s and 0 above 120 deg/s, eased
            // between.
            return 1f - RigMath.Smoothstep(rate - band, rate + band, a);
        }

        /// <summary>
        /// The nose share of the butter from the end state and the travel.
        /// </summary>
        public static float NoseShare(float end, float travel)
        {
            // Example: end −1 (nose) with travel 1 gives 1, end +1 with travel 1 gives 0, and
            // travel 0 gives 0.5. Negative travel swaps the ends.
            return Mathf.Clamp01(0.5f - 0.5f * end * travel);
        }

        /// <summary>
        /// The compression pulse: a squared sine over [0, pulseTime).
        /// </summary>
        public static float CompressionPulse(float clock, float pulseTime)
        {
            // Zero outside the window; the negated test also turns a NaN pulse time into no pulse.
            if (!(pulseTime > 0.0001f) || clock < 0f || clock >= pulseTime) return 0f;
            float s = Mathf.Sin(Mathf.PI * clock / pulseTime);
            // Peaks at 1 at half the pulse time; at a quarter it gives sin²(π/4) = 0.5.
            return s * s;
        }

        // ------------------------------------------------------------------ pose helpers

        private static float LegLength(FormContext ctx)
        {
            float L = ctx.skeleton != null ? ctx.skeleton.legLength : 0f;
            // A missing skeleton or a leg shorter than 0.1 falls back to 0.85.
            return (L > 0.1f) ? L : 0.85f;
        }

        /// <summary>Copy every channel the hold may write.</summary>
        private static void CopyChannels(RiderPose src, RiderPose dst)
        {
            // Channels not listed here are left as they were in dst.
            dst.boardRoll = src.boardRoll; dst.boardPitch = src.boardPitch; dst.boardYaw = src.boardYaw; dst.boardLift = src.boardLift;
            dst.flexNose = src.flexNose;   dst.flexTail = src.flexTail;
            dst.pelvisHeight = src.pelvisHeight; dst.pelvisShiftToe = src.pelvisShiftToe; dst.pelvisShiftNose = src.pelvisShiftNose;
            dst.pelvisOpen = src.pelvisOpen; dst.pelvisPitch = src.pelvisPitch; dst.pelvisRoll = src.pelvisRoll;
            dst.chestTwist = src.chestTwist; dst.chestPitch = src.chestPitch; dst.chestRoll = src.chestRoll;
            dst.headYaw = src.headYaw; dst.headPitch = src.headPitch; dst.gazeWeight = src.gazeWeight;
            dst.kneeSpreadFront = src.kneeSpreadFront; dst.kneeSpreadRear = src.kneeSpreadRear;
        }

        /// <summary>Add k × (a − b) on every channel.</summary>
        private static void AddDelta(RiderPose dst, RiderPose a, RiderPose b, float k)
        {
            // Moves dst by the difference, keeping whatever else dst already carries. Example: dst
            // 10, a 4, b 2, k 0.5 gives 11.
            dst.boardRoll += k * (a.boardRoll - b.boardRoll);
            dst.boardPitch += k * (a.boardPitch - b.boardPitch);
            dst.boardYaw += k * (a.boardYaw - b.boardYaw);
            dst.boardLift += k * (a.boardLift - b.boardLift);
            dst.flexNose += k * (a.flexNose - b.flexNose);
            dst.flexTail += k * (a.flexTail - b.flexTail);
            dst.pelvisHeight += k * (a.pelvisHeight - b.pelvisHeight);
            dst.pelvisShiftToe += k * (a.pelvisShiftToe - b.pelvisShiftToe);
            dst.pelvisShiftNose += k * (a.pelvisShiftNose - b.pelvisShiftNose);
            dst.pelvisOpen += k * (a.pelvisOpen - b.pelvisOpen);
            dst.pelvisPitch += k * (a.pelvisPitch - b.pelvisPitch);
            dst.pelvisRoll += k * (a.pelvisRoll - b.pelvisRoll);
            dst.chestTwist += k * (a.chestTwist - b.chestTwist);
            dst.chestPitch += k * (a.chestPitch - b.chestPitch);
            dst.chestRoll += k * (a.chestRoll - b.chestRoll);
            dst.headYaw += k * (a.headYaw - b.headYaw);
            dst.headPitch += k * (a.headPitch - b.headPitch);
            dst.gazeWeight += k * (a.gazeWeight - b.gazeWeight);
            dst.kneeSpreadFront += k * (a.kneeSpreadFront - b.kneeSpreadFront);
            dst.kneeSpreadRear += k * (a.kneeSpreadRear - b.kneeSpreadRear);
        }

        // ------------------------------------------------------------------ lifecycle

        public override void Bind(FormContext ctx) { CachePoses(ctx); }

        public override void Reset(FormContext ctx)
        {
            // Forces the next RunPose to snap.
            init = false;
            wasGrinding = railLive = releasing = false;
            // A clock of 1000 reads as long past, so the lock is complete and no pulse plays.
            clock = 1000f;
            y0 = yt = lastY = relY = relTau = relTeff = yawNow = pulseNow = 0f;
            latchFifty = latchMirror = false;
            wasButter = haveEnd = false;
            endPhys = noseShare = pressNow = 0f;
            armSlideW = armButterW = 0f;
            forcedNow = false;
            // The trick-path state is cleared separately in ResetTrick.
            ResetTrick();
        }

        private void CachePoses(FormContext ctx)
        {
            slide = ctx.FindPose("Rail_Boardslide");
            fifty = ctx.FindPose("Rail_5050");
            tailP = ctx.FindPose("Butter_Tail");
            noseP = ctx.FindPose("Butter_Nose");

            // Seeds the scratch rail pose so it holds slide values before the first build.
            if (slide != null) CopyChannels(slide, rail);
        }

        // -------------------------------------------------------------------- run

        public override void Run(FormStage stage, FormContext ctx)
        {
            switch (stage)
            {
                case FormStage.AfterPoseBlend: RunPose(ctx); break;
                case FormStage.AfterBodySmoothing: RunFlex(ctx); break;
                case FormStage.ArmGoals: RunArms(ctx); break;
            }
        }

        // ------------------------------------------------------------- AfterPoseBlend

        private void RunPose(FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            // Without tuning, a pose, or a positive dt, nothing steps. The later stages then read
            // last frame's values.
            if (t == null || ctx.pose == null || !(ctx.dt > 0f)) return;
            // Lookups are retried each frame while any pose is missing.
            if (slide == null || fifty == null || tailP == null || noseP == null) CachePoses(ctx);

            float dt = ctx.dt;
            // The first run after Reset snaps every follower.
            bool snap = ctx.snap || !init;
            init = true;

            bool hold = ctx.hold;
            // A NaN response in the context means "use the tuning value".
            float resp = float.IsNaN(ctx.poseResponse) ? t.poseResponse : ctx.poseResponse;

            // Weights are clamped so out-of-range state weights cannot overshoot the followers.
            float W = Mathf.Clamp01(ctx.stateWeight[(int)RigState.Grinding]);
            float B = Mathf.Clamp01(ctx.stateWeight[(int)RigState.Buttering]);
            float gSlideB = gSlideBody.Step(W, resp, dt, snap, hold);
            armSlideW = gSlideArm.Step(W, t.poseResponse, dt, snap, hold);
            float gButterB = gButterBody.Step(B, resp, dt, snap, hold);
            armButterW = gButterArm.Step(B, t.poseResponse, dt, snap, hold);
            // Latched here for RunFlex and RunArms later in the same frame.
            forcedNow = ctx.poseForced;

            // The trick path needs both trick and ride signals plus e12TrickRail at or above 0.5;
            // otherwise the rail path runs.
            if (UseTrickPath(ctx.input, t))
            {
                StepTrick(ctx, t, snap, dt);
                StepButter(ctx, t, snap, dt);
                // Cleared first so that ApplyTrick's set and StepPivot's add describe only this
                // frame. On forced frames it stays zero.
                RootShiftNow = Vector3.zero;
                if (!forcedNow)
                {
                    ApplyTrick(ctx, t, gSlideB);
                    ApplyButter(ctx, t, gButterB);
                    ApplyButterPitch(ctx, t, gButterB);
                }
                // The pivot follower keeps stepping on forced frames; only its root shift is
                // skipped there.
                StepPivot(ctx, t, snap, dt);
                return;
            }

            StepRail(ctx, t, snap, dt);
            StepButter(ctx, t, snap, dt);
            // Stepping above still ran, so latches and followers stay current while the pose is
            // forced.
            if (forcedNow) return;
            ApplyRail(ctx, t, gSlideB);
            ApplyButter(ctx, t, gButterB);
        }

        private void StepRail(FormContext ctx, RigTuning t, bool snap, float dt)
        {
            RigInput inp = ctx.input;
            bool grinding = inp.state == RigState.Grinding;

            // A snap drops the current arc. If still grinding, the next block opens a fresh arc
            // with the clock at 1000, so the lock is complete and no pulse plays.
            if (snap)
            {
                wasGrinding = railLive = releasing = false;
                clock = 1000f;
            }
            // Without ride signals or a slide pose the rail hold goes neutral.
            if (!inp.hasRideSignals || slide == null)
            {
                // Without ride signals the trick goes neutral at once.
                railLive = releasing = false;
                yawNow = pulseNow = 0f;
                latchFifty = latchMirror = false;
                fiftyS.Snap(0f); mirrorS.Snap(0f); boostS.Snap(0f);
                // Grind state is still tracked so a later edge is measured against the real state.
                // With railLive false, leaving the rail starts no release.
                wasGrinding = grinding;
                return;
            }

            // ±1 stance sign used to put pose yaws on the rider's side.
            float toe = ctx.toeSign;

            if (grinding)
            {
                if (!wasGrinding)
                {
                    // A new arc: read the entry yaw, choose the style and latch it.
                    float entry = RigMath.IsFinite(inp.railEntryYaw)
                        ? Mathf.Clamp(inp.railEntryYaw, -180f, 180f) : 0f;
                    // A flip setting at or above 0.5 swaps the slide side.
                    RailStyle(entry, t.e12SlideMinEntry, t.e12SlideSideFlip >= 0.5f,
                              out bool fifty5050, out float mirrorSide);

                    // 50-50 falls back to the slide when its pose is missing.
                    bool use5050 = fifty5050 && fifty != null;
                    float slideRot = slide.boardYaw * toe;
                    float hm = Mathf.Abs(slide.boardYaw);
                    float slideSide = slideRot < 0f ? -1f : 1f;
                    latchFifty = use5050;
                    // The mirror is chosen when the entry side opposes the slide pose's own side.
                    // Example: slide yaw 30 with toe +1 gives slideSide +1; an entry of −40 with
                    // minEntry 15 gives side −1, so mirror is latched and ref1 = −30.
                    latchMirror = !use5050 && mirrorSide * slideSide < 0f;
                    float ref1 = use5050 ? fifty.boardYaw * toe : mirrorSide * hm;

                    y0 = entry;
                    // The style amount blends the slide yaw toward the chosen style's yaw. In the
                    // example above, an amount of 0.5 gives a target of 0.
                    yt = Mathf.Lerp(slideRot, ref1, Mathf.Clamp01(t.e12RailStyleAmount));

                    // Clock 0 starts the lock ease and the compression pulse; under snap they are
                    // skipped as already done.
                    clock = snap ? 1000f : 0f;
                    railLive = true;
                    releasing = false;
                }
                else clock = Mathf.Min(clock + dt, 1000f);

                yawNow = LockYaw(y0, yt, clock, t.e12LockTime);
                // Kept so the release unwinds from the last held yaw.
                lastY = yawNow;
            }
            else
            {
                // The clock keeps running off the rail so a pulse started at entry still plays
                // out.
                clock = Mathf.Min(clock + dt, 1000f);

                // Only the first frame after a live arc latches the release.
                if (wasGrinding && railLive)
                {
                    // The release: the unwind is scaled to the time to impact.
                    releasing = true;
                    relY = lastY;
                    relTau = 0f;
                    relTeff = UnwindTime(t.e12ExitTime, inp.timeToImpact, t.e12ExitMargin);
                    railLive = false;
                }
                else if (releasing) relTau += dt;

                if (releasing)
                {
                    float eUnwind = UnwindFraction(relTau, relTeff, inp.timeToImpact, t.e12ExitMargin);
                    yawNow = relY * (1f - eUnwind);
                    // At the threshold the release ends and the yaw snaps to exactly 0.
                    if (eUnwind >= 0.9999f) { releasing = false; yawNow = 0f; }
                }
                else yawNow = 0f;
            }
            wasGrinding = grinding;

            // The pulse plays over the first e12LockPulseTime seconds of the clock, counted from
            // entry.
            pulseNow = CompressionPulse(clock, t.e12LockPulseTime);
            float styleResp = t.e12StyleResponse;
            fiftyS.Step(latchFifty ? 1f : 0f, styleResp, dt, snap, ctx.hold);
            // The style followers step toward the latched style. Only their values, scaled by the
            // style amount, reach the pose.
            mirrorS.Step(latchMirror ? 1f : 0f, styleResp, dt, snap, ctx.hold);

            // The boost rises with the clock over the lock time and is 0 off the rail.
            float boost = grinding
                ? RigMath.Smoothstep(0f, Mathf.Max(t.e12LockTime, 0.001f), clock) : 0f;
            // Stepped with zero response while grinding and with BoostRelease once off the rail.
            boostS.Step(boost, grinding ? 0f : BoostRelease, dt, snap, ctx.hold);
        }

        private void ApplyRail(FormContext ctx, RigTuning t, float gSlideB)
        {
            // Does nothing without ride signals, even if StepRail left values behind.
            if (slide == null || !ctx.input.hasRideSignals) return;
            RiderPose p = ctx.pose;
            float styleAmt = Mathf.Clamp01(t.e12RailStyleAmount);
            float yawAmt = Mathf.Clamp01(t.e12RailYawAmount);
            float compAmt = Mathf.Clamp01(t.e12LockBody);

            // The yaw on the board.
            if (yawAmt > 0f) ctx.boardYawAdd += yawAmt * yawNow;

            // The compression: one sine at the hold's top, scaled to leg length.
            float depth = t.e12LockDepth;
            // Example: depth 0.1, leg 0.85 and a pulse of 1 lower the suspension by 0.085.
            if (depth > 0f && pulseNow > 0f) ctx.suspOffset -= depth * LegLength(ctx) * pulseNow;

            float boostW = boostS.value * compAmt;
            // Skipped when neither the state weight nor the boost would place the hold.
            if (gSlideB <= Eps && boostW <= Eps) return;

            float fiftyW = fifty != null ? fiftyS.value * styleAmt : 0f;
            float mirrorW = mirrorS.value * styleAmt;
            // Rebuilt from slide every frame so the deltas below do not build up.
            CopyChannels(slide, rail);
            if (fiftyW > Eps || mirrorW > Eps)
            {
                if (mirrorW > Eps)
                {
                    BuildMirror(t);
                    // Both deltas are taken against slide, so mirror and 50-50 add on top of each
                    // other.
                    AddDelta(rail, mir, slide, mirrorW);
                }
                if (fiftyW > Eps) AddDelta(rail, fifty, slide, fiftyW);
                // Only the style difference over slide reaches the pose, scaled by the body
                // weight.
                AddDelta(p, rail, slide, gSlideB);
            }

            // The boost blend only covers what the state weight leaves open.
            float boostBlend = 0f;
            // Example: state weight 0.4 and boost 0.7 give (0.7 − 0.4)/0.6 = 0.5. The effective
            // weight below is then 0.4 + 0.5·0.6 = 0.7, which matches the boost.
            if (boostW > gSlideB && gSlideB < 0.9999f)
                boostBlend = Mathf.Clamp01((boostW - gSlideB) / (1f - gSlideB));
            if (boostBlend > Eps) ctx.BlendPose(rail, boostBlend);

            float effW = gSlideB + boostBlend * (1f - gSlideB);
            // The pose's own rail yaw is removed at the weight actually applied; the hold's yaw
            // arrives through boardYawAdd from yawNow.
            if (yawAmt > 0f) p.boardYaw -= yawAmt * effW * rail.boardYaw;
        }

        private void BuildMirror(RigTuning t)
        {
            CopyChannels(slide, mir);
            // The board yaw is flipped; the backside pelvis open and chest twist come from tuning,
            // not from slide.
            mir.boardYaw = -slide.boardYaw;               // crooked: to the other side of the line
            mir.pelvisOpen = t.e12BacksideOpen;
            mir.chestTwist = t.e12BacksideTwist;
        }

        private void StepButter(FormContext ctx, RigTuning t, bool snap, float dt)
        {
            RigInput inp = ctx.input;
            bool buttering = inp.state == RigState.Buttering;
            // The entry edge makes the butter followers jump to their targets.
            bool enteredNow = buttering && !wasButter;
            wasButter = buttering;

            // Nose-only contact sets the end to −1, tail-only to +1; otherwise the last end stays.
            if (!buttering) haveEnd = false;
            else if (inp.hasRideSignals)
            {
                // Mixed contact leaves endPhys and haveEnd as they were.
                if (inp.contactState == ContactState.NoseOnly) { endPhys = -1f; haveEnd = true; }
                else if (inp.contactState == ContactState.TailOnly) { endPhys = 1f; haveEnd = true; }
            }
            bool jump = snap || enteredNow;

            float tr = Mathf.Clamp(ctx.travel, -1f, 1f);
            // Without a known end the nose share eases back to 0, i.e. the tail hold.
            float noseTarget = haveEnd ? NoseShare(endPhys, tr) : 0f;
            noseS.Step(noseTarget, t.e12EndResponse, dt, jump, ctx.hold);

            // With a known end, physS heads to 1 for the nose and 0 for the tail. Without one it
            // follows travel: 1 gives 0, −1 gives 1, 0 gives 0.5.
            float physTarget = haveEnd ? (endPhys < 0f ? 1f : 0f) : 0.5f * (1f - tr);
            physS.Step(physTarget, t.e12EndResponse, dt, jump, ctx.hold);

            // pressNow is 1 at slow spins and falls away as the yaw rate passes e12PressYawRate.
            pressNow = pressS.Step(PressWeight(inp.yawRate, t.e12PressYawRate, t.e12PressYawBand),
                                   t.e12PressResponse, dt, jump, ctx.hold);
            // e12ButterEnd caps how far toward the nose hold the butter goes.
            noseShare = Mathf.Clamp01(noseS.value) * Mathf.Clamp01(t.e12ButterEnd);
        }

        private void ApplyButter(FormContext ctx, RigTuning t, float gButterB)
        {
            if (tailP == null || noseP == null || gButterB <= Eps) return;
            RiderPose p = ctx.pose;
            float share = noseShare;

            // Moves the pose from the tail hold toward the nose hold by the weighted share.
            if (share > Eps) AddDelta(p, noseP, tailP, gButterB * share);

            float press = gButterB * Mathf.Clamp01(t.e12PressAmount) * pressNow;
            if (!(press > Eps)) return;

            // Blends what the butter holds already gave these channels at the current share, so
            // the press replaces it rather than adding to it.
            float bodyTail = Mathf.Lerp(tailP.boardPitch, noseP.boardPitch, share);
            float bodyNose = Mathf.Lerp(tailP.pelvisShiftNose, noseP.pelvisShiftNose, share);
            float h0 = Mathf.Lerp(tailP.pelvisHeight, noseP.pelvisHeight, share);

            // The press pitch takes the end's sign: share 0 gives +e12PressPitch and share 1 gives
            // −e12PressPitch, and share 0.5 presses flat.
            p.boardPitch += press * (t.e12PressPitch * (1f - 2f * share) - bodyTail);
            // The pelvis shift sign runs opposite to the pitch: toward −e12PressShift at share 0
            // and +e12PressShift at share 1.
            p.pelvisShiftNose += press * (t.e12PressShift * (2f * share - 1f) - bodyNose);
            // The press only lowers the pelvis.
            p.pelvisHeight += press * (Mathf.Min(h0, t.e12PressHeightMax) - h0);
        }

        // ------------------------------------------------- AfterBodySmoothing

        // Flex toward the tuned value on the pressed end, never away from it.
        private void RunFlex(FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            // Skipped on forced frames or when e12PressFlex is not positive.
            if (t == null || forcedNow || ctx.pose == null || !(t.e12PressFlex > 0f)) return;

            // The rail part uses the trick-path end press, weighted by the grind state weight.
            float railW = tPressS.value * Mathf.Clamp01(ctx.stateWeight[(int)RigState.Grinding]);
            if (railW > Eps && tEnd != 0f)
            {
                RiderPose p = ctx.pose;
                // Flex only rises toward the target. Example: flex 0.2, target 0.5 and weight 0.5
                // add 0.15; flex already above the target is unchanged.
                if (tEnd > 0f) p.flexTail += Mathf.Max(0f, t.e12PressFlex - p.flexTail) * railW;
                else p.flexNose += Mathf.Max(0f, t.e12PressFlex - p.flexNose) * railW;
            }

            // The butter part follows the same press weight that ApplyButter used, scaled by the
            // butter state weight.
            float w = Mathf.Clamp01(t.e12PressAmount) * pressNow * Mathf.Clamp01(ctx.stateWeight[(int)RigState.Buttering]);
            if (!(w > Eps)) return;
            float sh = Mathf.Clamp01(physS.value);
            RiderPose q = ctx.pose;
            q.flexTail += Mathf.Max(0f, t.e12PressFlex - q.flexTail) * w * (1f - sh);
            // physS splits the flex: 1 puts it all on the nose and 0 all on the tail.
            q.flexNose += Mathf.Max(0f, t.e12PressFlex - q.flexNose) * w * sh;
        }

        // ------------------------------------------------------------- ArmGoals

        private static bool InChest(ArmGoal g)
        {
            // Only goals whose space string is exactly "Chest" are moved.
            return g != null && string.Equals(g.space, "Chest", System.StringComparison.Ordinal);
        }

        private void RunArms(FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RigSkeleton sk = ctx.skeleton;
            // Needs the skeleton for the hips turn and arm lengths; skipped on forced frames.
            if (t == null || sk == null || forcedNow || slide == null || tailP == null || noseP == null) return;

            // The trick path uses its latched along weight, 1 − tAcross; the rail path uses the
            // 50-50 follower.
            float railA = UseTrickPath(ctx.input, t) ? tArmFifty : fiftyS.value;
            // The 50-50 arm offset needs ride signals and the 50-50 pose, and scales by the style
            // amount and the arm grind weight.
            float aRail = ctx.input.hasRideSignals && fifty != null ? railA * Mathf.Clamp01(t.e12RailStyleAmount) * armSlideW : 0f;
            float aButt = noseShare * armButterW;
            if (!(aRail > Eps) && !(aButt > Eps)) return;

            // Goals are in body space: carry them by the pelvis' turn from rest.
            Quaternion du = sk.bones[RigSkeleton.Hips].rotation * Quaternion.Inverse(sk.restRot[RigSkeleton.Hips]);

            // Side 0 is the front arm and 1 the rear.
            for (int si = 0; si < 2; si++)
            {
                // Arms held on a locator are left alone.
                if (ctx.armOnLocator[si]) continue;
                bool front = si == 0;
                ArmGoal baseG = front ? slide.frontArm : slide.rearArm;
                ArmGoal tGoal = front ? tailP.frontArm : tailP.rearArm;
                ArmGoal nGoal = front ? noseP.frontArm : noseP.rearArm;

                Vector3 delta = Vector3.zero; bool any = false;
                if (aRail > Eps)
                {
                    ArmGoal railG = front ? fifty.frontArm : fifty.rearArm;
                    // Skipped unless both goals are in chest space, so positions from different
                    // spaces are never subtracted.
                    if (InChest(baseG) && InChest(railG))
                    { delta += aRail * (railG.position - baseG.position); any = true; }
                }
                if (aButt > Eps && InChest(tGoal) && InChest(nGoal))
                { delta += aButt * (nGoal.position - tGoal.position); any = true; }
                // Nothing is added when no usable delta was found or it is negligible.
                if (!any || delta.sqrMagnitude < 1e-10f) continue;

                int arm = RigSkeleton.SideIndex(StanceMap.IsLeft(ctx.stance, front));
                // The stance-space delta goes to body space, turns with the hips, and scales by
                // the length of the arm on that side.
                ctx.armGoal[si] += du * PoseMath.StanceToBody(delta, ctx.toeSign) * sk.armLengths[arm];
            }
        }

        // =============================================================
        //  The trick path on the rail.
        // =============================================================

        /// <summary>The body yaw added this frame, degrees.</summary>
        public float BodyYawNow { get; private set; }
        /// <summary>0 parallel, 1 across.</summary>
        public float AcrossNow { get { return tAcross; } }
        /// <summary>How hard the press weights the end this frame.</summary>
        public float RailPressNow { get { return tPressS.value; } }
        /// <summary>The root shift applied this frame by the rail press and the butter pivot, world.</summary>
        public Vector3 RootShiftNow { get; private set; }

        public static float Wrap180(float deg)
        {
            // Non-finite input wraps to 0.
            if (!RigMath.IsFinite(deg)) return 0f;
            deg %= 360f;
            if (deg > 180f) deg -= 360f;
            else if (deg <= -180f) deg += 360f;
            // Result is in (−180, 180]: 190 gives −170, while −180 and 540 both give 180.
            return deg;
        }

        /// <summary>How far across the rail the board is: |sin| of the yaw, eased between lo and hi.</summary>
        public static float AcrossWeight(float yaw, float lo, float hi)
        {
            // Example: a yaw of 30 gives |sin| 0.5, and a yaw of 90 gives 1.
            float v = Mathf.Abs(Mathf.Sin(yaw * Mathf.Deg2Rad));
            // When hi is not above lo, the ease becomes a hard step at lo.
            if (!(hi > lo + 0.0001f)) return v >= lo ? 1f : 0f;
            return RigMath.Smoothstep(lo, hi, v);
        }

        /// <summary>Which of the two across sides the board is on.</summary>
        public static float SlideSide(float yaw)
        {
            return Mathf.Sin(yaw * Mathf.Deg2Rad) >= 0f ? 1f : -1f;
        }

        /// <summary>The body yaw: the board yaw less the across part.</summary>
        public static float RailBodyYaw(float yaw, float across, float side)
        {
            // Example: yaw 80, fully across, side +1 gives a body yaw of −10; a yaw of 30 with
            // across 0 keeps 30.
            return yaw - side * 90f * across;
        }

        /// <summary>The pressed end of the slide: nose → −1, tail → +1, otherwise 0.</summary>
        public static float PressEnd(RigSlide s)
        {
            // Slides not listed here press neither end.
            switch (s)
            {
                case RigSlide.NosePress:
                case RigSlide.Noseslide: return -1f;
                case RigSlide.TailPress:
                case RigSlide.Tailslide: return 1f;
                default: return 0f;
            }
        }

        /// <summary>The yaw left to unwind at release: what was added less the heading's jump, wrapped.</summary>
        public static float ReleaseLatch(float added, float jump)
        {
            // Example: added 40 with a heading jump of 30 leaves 10; added 170 with a jump of −30
            // wraps 200 to −160.
            return Wrap180(added - jump);
        }

        /// <summary>The butter pitch at a nose share, pulled toward the press pitch by the press.</summary>
        public static float ButterPitch(float tailPitch, float nosePitch, float n, float press, float pressPitch)
        {
            float body = Mathf.Lerp(tailPitch, nosePitch, n);
            // Press 0 keeps the blended hold pitch; press 1 gives pressPitch·(1 − 2n), so n 0.5
            // presses flat.
            return body + Mathf.Clamp01(press) * (pressPitch * (1f - 2f * n) - body);
        }

        /// <summary>The hop's tuck over the flight: a sine over (0, 1).</summary>
        public static float HopTuck(float h)
        {
            // Zero at and outside the ends, 1 at mid-flight.
            if (!(h > 0f) || !(h < 1f)) return 0f;
            return Mathf.Sin(Mathf.PI * h);
        }

        /// <summary>The pivot's shift toward the end the board turns about.</summary>
        public static Vector3 PivotShift(float end, float share, float halfLength,
            Vector3 b0, Vector3 b)
        {
            // Mathf.Sign returns 1 for 0, so a zero end acts as the tail. Example: end +1, share
            // 0.5 and half length 0.4 give 0.2·(b − b0).
            return -Mathf.Sign(end) * Mathf.Clamp01(share) * halfLength * (b0 - b);
        }

        private readonly RiderPose tAlong = new RiderPose();
        private readonly RiderPose tAcrossPose = new RiderPose();
        /// <summary>
        /// tY is the input board yaw, tBody the body yaw left after the across part, tAcross 0..1,
        /// tSide ±1, and tEnd the latched press end.
        /// </summary>
        private float tY, tBody, tAcross, tSide, tEnd;
        /// <summary>
        /// Release start yaws for board and body, seconds since release, and the unwind length.
        /// </summary>
        private float tRelY, tRelBody, tRelTau, tRelTeff;
        /// <summary>
        /// Last frame's added yaws, latched at release.
        /// </summary>
        private float tLastBoardAdd, tLastBodyAdd;
        /// <summary>
        /// Latched as 1 − tAcross while grinding and kept afterward for the arms.
        /// </summary>
        private float tArmFifty;
        /// <summary>
        /// Spin yaw at the moment the pivot last started; it follows the spin while not pivoting.
        /// </summary>
        private float tPivotBase;
        private bool tGrind, tRelease, tHop, tHaveHeading, tMirror;
        /// <summary>
        /// Last flat heading seen, normalized; it is the reference for each frame's heading change.
        /// </summary>
        private Vector3 tLastHeading = Vector3.forward;
        private CritFloat tPressS;
        private CritVector3 tPivotS;

        // The hop's own clock.
        private float tHopClock = 1000f;

        // ------------------------------------------------------------- binding

        private bool UseTrickPath(RigInput inp, RigTuning t)
        {
            return inp.hasTrickSignals && inp.hasRideSignals && t.e12TrickRail >= 0.5f;
        }

        private void ResetTrick()
        {
            // tHaveHeading false stops the first heading change from being measured against the
            // default forward.
            tGrind = tRelease = tHop = tHaveHeading = tMirror = false;
            tY = tBody = tAcross = tEnd = tRelY = tRelBody = tRelTau = tRelTeff = 0f;
            tLastBoardAdd = tLastBodyAdd = tPivotBase = 0f;
            tSide = 1f;
            tHopClock = 1000f;
            tArmFifty = 0f;
            tLastHeading = Vector3.forward;
            tPressS.Snap(0f);
            tPivotS.Snap(Vector3.zero);
            BodyYawNow = 0f;
            RootShiftNow = Vector3.zero;
        }

        private void StepTrick(FormContext ctx, RigTuning t, bool snap, float dt)
        {
            RigInput inp = ctx.input;
            bool grinding = inp.state == RigState.Grinding;

            // The heading change since the last stored heading. It is subtracted at release so a
            // heading jump is not unwound as well.
            Vector3 hdFlat = Vector3.ProjectOnPlane(inp.heading, Vector3.up);
            float headingD = tHaveHeading && hdFlat.sqrMagnitude > 1e-6f
                ? Vector3.SignedAngle(tLastHeading, hdFlat, Vector3.up) : 0f;

            // Snap drops the arc, hop and release and puts both clocks in the past.
            if (snap) { tGrind = tRelease = tHop = false; clock = tHopClock = 1000f; tPressS.Snap(0f); }

            if (grinding)
            {
                // A new arc zeroes the shared clock, so the lock pulse plays; under snap it does
                // not.
                if (!tGrind) { clock = snap ? 1000f : 0f; tRelease = false; }
                else clock = Mathf.Min(clock + dt, 1000f);

                tY = RigMath.IsFinite(inp.boardYaw) ? inp.boardYaw : 0f;
                float yw = Wrap180(tY);
                float across = AcrossWeight(yw, t.e12AcrossLow, t.e12AcrossHigh);
                tAcross = across;
                tSide = SlideSide(yw);
                // The body keeps only the yaw the across part does not explain.
                tBody = RailBodyYaw(tY, across, tSide);

                // The press end latches from the ride state, not while hopping.
                if (!inp.railHopping) tEnd = PressEnd(inp.slide);

                // Leaving a hop while still on the rail restarts the hop clock, giving the
                // hop-landing pulse.
                if (tHop && !inp.railHopping) tHopClock = 0f;
                else tHopClock = Mathf.Min(tHopClock + dt, 1000f);
                tHop = inp.railHopping;
                // railLive is shared with the rail path; the trick path does not read it for its
                // own release.
                railLive = true;
            }
            else
            {
                clock = Mathf.Min(clock + dt, 1000f);

                // Only the first frame off the rail latches the release, and never on a snap
                // frame.
                if (tGrind && !snap)
                {
                    tRelease = true;
                    // Uses last frame's applied adds less the heading jump, wrapped, so a heading
                    // that turned with the board does not unwind twice.
                    tRelY = ReleaseLatch(tLastBoardAdd, headingD);
                    tRelBody = ReleaseLatch(tLastBodyAdd, headingD);
                    tRelTau = 0f;
                    tRelTeff = UnwindTime(t.e12ExitTime, inp.timeToImpact, t.e12ExitMargin);
                }
                else if (tRelease) tRelTau += dt;

                tHop = false;
                tHopClock = 1000f;
                railLive = false;
            }
            // Read by ApplyTrick this frame through tRelease and by the next step.
            tGrind = grinding;

            // The press is on only while grinding, not hopping, and with a pressed end.
            float presOn = grinding && !inp.railHopping && tEnd != 0f ? 1f : 0f;
            tPressS.Step(presOn, t.e12RailPressResponse, dt, snap, ctx.hold);

            // One pulse for the landing on the rail and for the hop's landing.
            pulseNow = Mathf.Max(CompressionPulse(clock, t.e12LockPulseTime),
                                 CompressionPulse(tHopClock, t.e12LockPulseTime));
            float boost = grinding
                ? RigMath.Smoothstep(0f, Mathf.Max(t.e12LockTime, 0.001f), clock) : 0f;
            // Same boost ramp as the rail path, measured on the shared clock.
            boostS.Step(boost, grinding ? 0f : BoostRelease, dt, snap, ctx.hold);

            if (hdFlat.sqrMagnitude > 1e-6f)
            {
                // Stored after the change above was taken, so the next change is relative to this
                // frame.
                tLastHeading = hdFlat.normalized;
                tHaveHeading = true;
            }

            if (grinding)
            {
                // The mirror is latched only on the rail, from the current side against the slide
                // pose's side.
                tMirror = slide != null && tSide * (slide.boardYaw * ctx.toeSign < 0f ? -1f : 1f) < 0f;
            }
            // Below half across the style reads as 50-50, otherwise as slide or its mirror.
            latchFifty = tAcross < 0.5f;
            latchMirror = !latchFifty && tMirror;     // the crooked half
        }

        private void BuildTrickRail(RigTuning t, float toe)
        {
            // The along hold is the 50-50 pose, or slide when that pose is missing.
            RiderPose basePose = fifty != null ? fifty : slide;
            CopyChannels(basePose, tAlong);
            // Riding backward along the rail flips the along hold's pelvis open and chest twist.
            if (Mathf.Abs(Wrap180(tY)) > 90f)
            {
                tAlong.pelvisOpen = -tAlong.pelvisOpen;
                tAlong.chestTwist = -tAlong.chestTwist;
            }
            if (tMirror) { BuildMirror(t); CopyChannels(mir, tAcrossPose); }
            else CopyChannels(slide, tAcrossPose);
            CopyChannels(tAlong, rail);
            // rail = along + tAcross·(across − along): 0 keeps the along hold and 1 the across
            // hold.
            AddDelta(rail, tAcrossPose, tAlong, tAcross);
        }

        /// <summary>
        /// The rail pose from the along and across holds, the board and body yaw with the release
        /// unwind, the compression, the hop and the end press.
        /// </summary>
        private void ApplyTrick(FormContext ctx, RigTuning t, float gSlideB)
        {
            RiderPose p = ctx.pose;
            RigInput inp = ctx.input;
            bool grinding = inp.state == RigState.Grinding;
            float toe = ctx.toeSign;

            // Rebuilt only on the rail; during the release the last built hold is reused.
            if (grinding && slide != null) BuildTrickRail(t, toe);

            // The follow weight is the boost scaled by e12LockBody, as in ApplyRail.
            float followW = boostS.value * Mathf.Clamp01(t.e12LockBody);
            float appliedW = 0f;
            if (slide != null && (gSlideB > Eps || followW > Eps))
            {
                AddDelta(p, rail, slide, gSlideB);
                float blend = 0f;
                if (followW > gSlideB && gSlideB < 0.9999f)
                    blend = Mathf.Clamp01((followW - gSlideB) / (1f - gSlideB));
                if (blend > Eps) ctx.BlendPose(rail, blend);
                appliedW = gSlideB + blend * (1f - gSlideB);
                // The hold's own yaw is removed at the applied weight because the yaw arrives
                // through the adds below.
                p.boardYaw -= appliedW * rail.boardYaw;
            }

            // The yaw added to the board and to the body, unwound after the release.
            float boardAdd = 0f;
            float bodyAdd = 0f;
            if (grinding)
            {
                boardAdd = tY;
                // The body add scales by the applied hold weight; the board add takes the full
                // input yaw.
                bodyAdd = appliedW * tBody;
            }
            else if (tRelease)
            {
                float eUnwind = UnwindFraction(tRelTau, tRelTeff, inp.timeToImpact, t.e12ExitMargin);
                boardAdd = tRelY * (1f - eUnwind);
                bodyAdd = tRelBody * (1f - eUnwind);
                // At the threshold the release ends and both adds snap to 0.
                if (eUnwind >= 0.9999f) { tRelease = false; boardAdd = bodyAdd = 0f; }
            }
            yawNow = boardAdd;
            tLastBoardAdd = boardAdd;
            tLastBodyAdd = bodyAdd;
            BodyYawNow = bodyAdd;
            // While grinding it tracks 1 − tAcross, and it keeps its last value after leaving.
            tArmFifty = grinding ? 1f - tAcross : tArmFifty;
            // Here the yaw amount is only a switch: any positive value applies the full adds.
            if (Mathf.Clamp01(t.e12RailYawAmount) > 0f)
            {
                ctx.boardYawAdd += boardAdd;
                ctx.bodyYawAdd += bodyAdd;
            }

            float leg = LegLength(ctx);
            // One compression for both the rail landing and the hop landing.
            if (t.e12LockDepth > 0f && pulseNow > 0f) ctx.suspOffset -= t.e12LockDepth * leg * pulseNow;
            // The board lifts by a sine over the hop's progress.
            if (grinding && inp.railHopping && t.e12HopTuck > 0f)
                ctx.boardLiftAdd += t.e12HopTuck * HopTuck(inp.railHop01);
            // The crouch deepens with pop charge while on the rail and not hopping.
            if (grinding && !inp.railHopping && inp.popCharge > 0f && t.e12HopCrouch > 0f)
                ctx.suspOffset -= t.e12HopCrouch * leg * Mathf.Clamp01(inp.popCharge);

            // The end press: pitch, the pelvis toward the pressed end, the lean, and the root shift.
            Vector3 shift = Vector3.zero;
            // The press only applies in proportion to the hold actually on the pose.
            float pressW = tPressS.value * appliedW;
            if (pressW > Eps && tEnd != 0f && tailP != null && noseP != null)
            {
                RiderPose endPose = tEnd < 0f ? noseP : tailP;
                // Example: tail (+1) with press weight 0.5 and press pitch 10 adds 5 to the pitch.
                p.boardPitch += pressW * tEnd * t.e12RailPressPitch;
                // Board yaw relative to the body splits the along shift into toe and nose parts.
                // At rel 0 a tail press shifts the pelvis only noseward, by
                // −e12RailPressShift·pressW.
                float rel = (boardAdd - bodyAdd) * Mathf.Deg2Rad;
                float along = -tEnd * t.e12RailPressShift;
                p.pelvisShiftToe += pressW * along * Mathf.Sin(rel) * toe;
                p.pelvisShiftNose += pressW * along * Mathf.Cos(rel);
                float lean = Mathf.Clamp01(t.e12RailPressLean);
                // The lean borrows the pressed end's butter hold roll.
                p.pelvisRoll += pressW * lean * endPose.pelvisRoll;
                p.chestRoll += pressW * lean * endPose.chestRoll;
                // Height only lowers toward e12PressHeightMax.
                p.pelvisHeight += pressW * (Mathf.Min(p.pelvisHeight, t.e12PressHeightMax) - p.pelvisHeight);
                if (t.e12RailEndShift > 0f && tAcross > Eps)
                {
                    Vector3 boardFwd = ctx.baseFrame * (Quaternion.AngleAxis(boardAdd, Vector3.up) * Vector3.forward);
                    // The root shifts along the yawed board forward toward the pressed end, and
                    // only while across the rail.
                    shift += boardFwd * (tEnd * t.e12RailEndShift * pressW * tAcross);
                }
            }
            ctx.rootShift += shift;
            // Also read back by StepPivot, which adds to it.
            RootShiftNow = shift;
        }

        /// <summary>
        /// The butter pitch moved from the pose onto the board's own pitch channel.
        /// </summary>
        private void ApplyButterPitch(FormContext ctx, RigTuning t, float gButterB)
        {
            // Runs only when e12ButterPitchWorld is at or above 0.5.
            if (!(t.e12ButterPitchWorld >= 0.5f) || tailP == null || noseP == null || gButterB <= Eps) return;
            RiderPose p = ctx.pose;
            float press = Mathf.Clamp01(t.e12PressAmount) * pressNow;
            float targetHold = ButterPitch(tailP.boardPitch, noseP.boardPitch, noseShare, press, t.e12PressPitch);
            float targetPress = ButterPitch(tailP.boardPitch, noseP.boardPitch, Mathf.Clamp01(physS.value), press, t.e12PressPitch);
            // Removes the hold pitch at the nose share that was placed on the pose channel.
            p.boardPitch -= gButterB * targetHold;
            // Re-adds the pitch on the board channel using the physical end share.
            ctx.boardPitchAdd += gButterB * targetPress;
        }

        /// <summary>The butter pivot: while spinning fast enough, the root shifts so the board turns
        /// about its pressed end.</summary>
        private void StepPivot(FormContext ctx, RigTuning t, bool snap, float dt)
        {
            RigInput inp = ctx.input;
            // Pivots only while buttering with the yaw rate above e12PivotSpinRate and a positive
            // pivot amount.
            bool hang = inp.state == RigState.Buttering
                && Mathf.Abs(inp.yawRate) > t.e12PivotSpinRate && t.e12ButterPivot > 0f;
            float spin = RigMath.IsFinite(inp.butterSpinYaw) ? inp.butterSpinYaw : 0f;
            // While not pivoting the base tracks the spin, so the turn is counted from the moment
            // the pivot starts.
            if (!hang) tPivotBase = spin;

            Vector3 target = Vector3.zero;
            Vector3 fwd = Vector3.ProjectOnPlane(inp.heading, Vector3.up);
            if (hang && fwd.sqrMagnitude > 1e-6f)
            {
                fwd.Normalize();
                // Rotates the current heading back by the spin since the pivot started, to recover
                // the heading at pivot start.
                Quaternion unturn = Quaternion.AngleAxis(-(spin - tPivotBase), Vector3.up);
                Vector3 here = unturn * fwd;
                // Without a known end the pivot turns about the tail.
                target = PivotShift(haveEnd ? endPhys : 1f, t.e12ButterPivot, t.boardContactHalfLength, here, fwd);
            }
            // The target is followed with e12PivotResponse while pivoting and eased back to zero
            // with e12PivotReturn.
            Vector3 shift = tPivotS.Step(target, hang ? t.e12PivotResponse : t.e12PivotReturn, dt, snap, ctx.hold);

            if (!forcedNow && shift.sqrMagnitude > 1e-10f)
            {
                // A near-zero surface normal falls back to world up.
                Vector3 n = inp.surfaceNormal.sqrMagnitude > 1e-6f ? inp.surfaceNormal.normalized : Vector3.up;
                // Only the part along the riding surface moves the root.
                Vector3 planar = Vector3.ProjectOnPlane(shift, n);
                ctx.rootShift += planar;
                RootShiftNow += planar;
            }
        }
    }
}
