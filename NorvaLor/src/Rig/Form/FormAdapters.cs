using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// E5: the side-slip / skid a locked board produces. Three effects:
    ///   twist-against-slip — the rider counter-rotates the shoulders INTO the skid, steering the slide
    ///      through the body.
    ///   brake-toe push — braking adds the delta from the heel brake pose to the toe brake pose, weighted
    ///      by how far the rider leans onto the toe edge.
    ///   planted arms — the same brake weight moves Chest-space arm goals from the heel pose's place to the
    ///      toe pose's place.
    /// </summary>
    [Preserve]
    public sealed class E5SkidCheck : FormExtension
    {
        private const float MaxTwistSlipDeg = 90f;

        public override string Id { get { return "E5"; } }
        public override FormStage Stages { get { return FormStage.AfterPoseBlend | FormStage.AfterBodySmoothing | FormStage.ArmGoals; } }
        public override int Order { get { return -60; } }

        private RiderPose heel;
        private RiderPose toe;
        private PoseLibrary poseLib;
        private CritFloat slipS;
        private CritFloat skidS;
        private CritFloat bodyS;
        private CritFloat armS;
        private bool init;

        // Values from the pose stage, held for the later stages.
        private float skid;
        private float slipTwist;
        private float slipRaw;
        private float grounded;
        private float brakeBody;
        private float brakeArm;
        private float toeShare;

        public float SkidWeight { get { return skid; } }
        public float ToeShare { get { return toeShare; } }
        public float BrakeWeight { get { return brakeBody; } }

        public override void Bind(FormContext ctx)
        {
            Resolve(ctx);
        }

        public override void Reset(FormContext ctx)
        {
            init = false;
            skid = slipTwist = slipRaw = brakeBody = brakeArm = toeShare = 0f;
        }

        private void Resolve(FormContext ctx)
        {
            // The cached poses stay valid only while the library is the same one they came from.
            if (ReferenceEquals(poseLib, ctx.library) && heel != null && toe != null)
            {
                return;
            }
            poseLib = ctx.library;
            heel = ctx.FindPose("Brake_Heel");
            toe = ctx.FindPose("Brake_Toe");
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (t == null) return;
            switch (stage)
            {
                case FormStage.AfterPoseBlend: BlendStage(ctx, t); break;
                case FormStage.AfterBodySmoothing: SlotStage(ctx, t); break;
                case FormStage.ArmGoals: ArmStage(ctx, t); break;
            }
        }

        /// <summary>
        /// Reads the slip and brake signals, smooths the skid, twist and brake weights, and applies the
        /// brake-toe delta and the skid sink to the pose.
        /// </summary>
        private void BlendStage(FormContext ctx, RigTuning t)
        {
            Resolve(ctx);
            float dt = ctx.dt;
            // The first run after Reset, or a snap, starts the smoothers at their targets instead
            // of easing in.
            bool reset = ctx.snap || !init;
            init = true;

            RigInput input = ctx.input;
            grounded = Mathf.Clamp01(ctx.stateWeight[(int)RigState.Ground]);
            // A non-finite or negative speed counts as standing still.
            float speed = RigMath.IsFinite(ctx.speed) ? Mathf.Max(ctx.speed, 0f) : 0f;
            // The ramp spans one unit of speed centred on e5MinSpeed. With a minimum of 3, it is 0
            // at 2.5 and 1 at 3.5.
            float moving = RigMath.Smoothstep(t.e5MinSpeed - 0.5f, t.e5MinSpeed + 0.5f, speed);

            float slipRaw = 0f;
            float locked = 0f;
            if (input.hasRideSignals && RigMath.IsFinite(input.slipAngle))
            {
                // Signed by the direction of travel so a switch run skids with its own handedness.
                slipRaw = input.slipAngle * Mathf.Clamp(ctx.travel, -1f, 1f) * moving;
                if (input.skidState == SkidState.Skid || input.skidState == SkidState.Brake)
                {
                    // The upper edge is kept at least 0.1 above slipMin so a mistuned slipMax
                    // cannot collapse the ramp.
                    locked = RigMath.Smoothstep(t.slipMin, Mathf.Max(t.slipMax, t.slipMin + 0.1f), Mathf.Abs(input.slipAngle)) * moving * grounded;
                }
            }

            // The skid and the twist ramp on and off over their own clocks.
            this.slipRaw = slipRaw;
            // The slip is clamped to ±90 before smoothing, so a spun-out reading cannot drive the
            // twist past a quarter turn.
            slipTwist = slipS.Step(Mathf.Clamp(slipRaw, -MaxTwistSlipDeg, MaxTwistSlipDeg), Mathf.Max(t.e5SlipResponse, 0f), dt, reset, ctx.hold);
            skid = skidS.Step(locked, Mathf.Max(t.e5SkidResponse, 0f), dt, reset, ctx.hold);

            float brakeGrade = Mathf.Clamp01(input.brake) * RigMath.Smoothstep(1f, 4f, speed) * grounded;
            // A NaN context response means no override. The body brake follows the override, but
            // the arm brake always uses the tuning value.
            float poseResponse = float.IsNaN(ctx.poseResponse) ? t.poseResponse : ctx.poseResponse;
            brakeBody = bodyS.Step(brakeGrade, Mathf.Max(poseResponse, 0f), dt, reset, ctx.hold);
            brakeArm = armS.Step(brakeGrade, Mathf.Max(t.poseResponse, 0f), dt, reset, ctx.hold);

            // The toe edge is the brake: the share grows as the lean across the board passes the toe band.
            float across = ctx.phi * ctx.toeSign;
            // A floor of 0.1 keeps the smoothstep edges apart.
            float toeBand = Mathf.Max(t.e5ToeBand, 0.1f);
            // Example: e5ToeLean 10 and band 5 give 0 at an across of 5 or less and the full
            // e5BrakeToe share at 15 or more.
            toeShare = Mathf.Clamp01(t.e5BrakeToe)
                     * RigMath.Smoothstep(t.e5ToeLean - toeBand, t.e5ToeLean + toeBand, across);

            RiderPose p = ctx.pose;
            // The weights and toe share are stored before this return, so ArmStage and the public
            // getters still see this frame's values without a pose.
            if (p == null) return;

            if (t.e5BrakeToe > 0f && heel != null && toe != null)
            {
                float k = brakeBody * toeShare;
                if (k > 1e-6f) AddDelta(p, heel, toe, k);
            }

            if (t.skidSink > 0f && skid > 1e-6f)
            {
                p.pelvisHeight -= t.skidSink * skid;
            }
        }

        private static void AddDelta(RiderPose a, RiderPose from, RiderPose to, float k)
        {
            // Adds k times the heel-to-toe difference on top of the blended pose rather than
            // blending toward the toe pose. With k = 1 the full delta is added. Arm goals are not
            // touched here.
            a.boardRoll += k * (to.boardRoll - from.boardRoll);
            a.boardPitch += k * (to.boardPitch - from.boardPitch);
            a.boardYaw += k * (to.boardYaw - from.boardYaw);
            a.boardLift += k * (to.boardLift - from.boardLift);
            a.flexNose += k * (to.flexNose - from.flexNose);
            a.flexTail += k * (to.flexTail - from.flexTail);
            a.pelvisHeight += k * (to.pelvisHeight - from.pelvisHeight);
            a.pelvisShiftToe += k * (to.pelvisShiftToe - from.pelvisShiftToe);
            a.pelvisShiftNose += k * (to.pelvisShiftNose - from.pelvisShiftNose);
            a.pelvisOpen += k * (to.pelvisOpen - from.pelvisOpen);
            a.pelvisPitch += k * (to.pelvisPitch - from.pelvisPitch);
            a.pelvisRoll += k * (to.pelvisRoll - from.pelvisRoll);
            a.chestTwist += k * (to.chestTwist - from.chestTwist);
            a.chestPitch += k * (to.chestPitch - from.chestPitch);
            a.chestRoll += k * (to.chestRoll - from.chestRoll);
            a.headYaw += k * (to.headYaw - from.headYaw);
            a.headPitch += k * (to.headPitch - from.headPitch);
            a.gazeWeight += k * (to.gazeWeight - from.gazeWeight);
            a.kneeSpreadFront += k * (to.kneeSpreadFront - from.kneeSpreadFront);
            a.kneeSpreadRear += k * (to.kneeSpreadRear - from.kneeSpreadRear);
        }

        /// <summary>
        /// The correction to the signed across yaw <paramref name="d"/> given the slip
        /// <paramref name="slipCw"/>. The part of the slip that runs with the yaw is taken off its
        /// magnitude; the slip against it changes nothing.
        /// </summary>
        public static float AcrossCorrection(float d, float slipCw)
        {
            // Worked numbers: d = 30 with slipCw = -10 gives -10, so the yaw shrinks to 20. With
            // slipCw = +10 it gives 0. With slipCw = -50 it gives -30, so the slip cancels the yaw
            // but never flips its sign.
            float a = Mathf.Abs(d);
            // Written as a negated comparison so a NaN d also returns 0 rather than spreading
            // through the yaw add.
            if (!(a > 1e-4f)) return 0f;
            float sgn = d > 0f ? 1f : -1f;
            float with = Mathf.Max(0f, -slipCw * sgn);
            return sgn * Mathf.Max(0f, a - with) - d;
        }

        // The skid's contribution at the composer slot, after the balance layers, so it stacks on the
        // other additive terms instead of being overwritten.
        private void SlotStage(FormContext ctx, RigTuning t)
        {
            // No ride signals, no skid steering.
            if (!ctx.input.hasRideSignals) return;

            // Counter-rotate the shoulders into the skid.
            if (t.skidCounter > 0f && skid > 1e-5f)
            {
                ctx.twistWorld += t.skidCounter * slipTwist * skid;
            }

            // Pull the board yaw across the rider's line back by the slip.
            if (t.e5AcrossFromSlip > 0f && ctx.pose != null)
            {
                // Scaled by the grounded weight, so the pull fades out in the air.
                float w = Mathf.Clamp01(t.e5AcrossFromSlip) * grounded;
                if (w > 1e-5f)
                {
                    // The correction is computed in the toe-signed frame, so both stances see the
                    // same sign for yaw across the line.
                    float d = ctx.pose.boardYaw * ctx.toeSign;
                    ctx.boardYawAdd += w * AcrossCorrection(d, slipRaw);
                }
            }
        }

        /// <summary>
        /// Moves the Chest-space arm goals from the heel brake pose's place toward the toe brake pose's
        /// place, weighted by the brake and the toe share. Arms on a locator are left alone.
        /// </summary>
        private void ArmStage(FormContext ctx, RigTuning t)
        {
            if (t.e5BrakeToe <= 0f || heel == null || toe == null || ctx.skeleton == null) return;

            float k = brakeArm * toeShare;
            if (k <= 1e-5f) return;

            // The pose difference is rotated by the chest's rotation relative to its rest pose.
            RigSkeleton sk = ctx.skeleton;
            Transform chest = sk.bones[4];
            if (chest == null) return;
            // The chest's rotation relative to its rest rotation. The pose delta is authored at
            // rest, so this carries it into the chest's current frame.
            Quaternion inv = chest.rotation * Quaternion.Inverse(sk.restRot[4]);

            for (int j = 0; j < 2; j++)
            {
                if (ctx.armOnLocator[j]) continue;
                ArmGoal a = j == 0 ? heel.frontArm : heel.rearArm;
                ArmGoal b = j == 0 ? toe.frontArm : toe.rearArm;
                if (a == null || b == null) continue;
                // Both goals must be in Chest space, or their difference has no common frame.
                if (!string.Equals(a.space, "Chest", StringComparison.Ordinal) ||
                    !string.Equals(b.space, "Chest", StringComparison.Ordinal)) continue;

                int side = RigSkeleton.SideIndex(StanceMap.IsLeft(ctx.stance, j == 0));
                float len = sk.armLengths[side];
                Vector3 delta = PoseMath.StanceToBody(b.position - a.position, ctx.toeSign);
                // Pose positions are scaled by the arm length of that side, so one authored pose
                // fits different arm lengths.
                Vector3 off = inv * delta * len;
                if (!RigMath.IsFinite(off)) continue;
                ctx.armGoal[j] += off * k;
                // The follow weight moves by the same k and stays within 0..1.
                ctx.armFollow[j] = Mathf.Clamp01(ctx.armFollow[j] + k * (b.follow - a.follow));
            }
        }
    }

    /// <summary>
    /// E6: switch stance. The same baseline with its left/right mirrored, not a second pose. Weight goes
    /// back, the arms swap sides and the head turns toward the direction of travel.
    /// </summary>
    [Preserve]
    public sealed class E6SwitchMirror : FormExtension
    {
        public override string Id { get { return "E6"; } }
        public override FormStage Stages { get { return FormStage.AfterPoseBlend | FormStage.AfterBodySmoothing | FormStage.ArmGoals; } }
        public override int Order { get { return -50; } }

        public static float SwitchAmount(FormContext ctx)
        {
            // Only the states at index 0 and 3 carry the mirror; backwards travel scales it in.
            float entry = Mathf.Clamp01(ctx.stateWeight[(int)RigState.Ground] + ctx.stateWeight[(int)RigState.Press]);
            float direction = Mathf.Clamp(ctx.travel, -1f, 1f);
            // Travel 1 gives 0, travel -1 gives the full entry weight, and travel 0 gives half.
            return entry * 0.5f * (1f - direction);
        }

        /// <summary>Reflection about a unit normal: the left/right mirror is reflection, not negation.</summary>
        public static Vector3 Reflect(Vector3 v, Vector3 n) { return v - 2f * Vector3.Dot(v, n) * n; }

        public override void Run(FormStage stage, FormContext ctx)
        {
            if (stage == FormStage.AfterPoseBlend) { MirrorPose(ctx); return; }
            if (stage == FormStage.AfterBodySmoothing)
            {
                // A switch rider looks where they are going: an additive head yaw weighted by the switch amount.
                float yaw = ctx.tuning != null ? ctx.tuning.e6SwitchHeadYaw : 0f;
                if (yaw != 0f) ctx.headYawAdd += ctx.toeSign * SwitchAmount(ctx) * yaw;
                return;
            }
            if (stage == FormStage.ArmGoals) MirrorArms(ctx);
        }

        private static void MirrorPose(FormContext ctx)
        {
            float a = SwitchAmount(ctx);
            if (a <= 1e-5f) return;

            RiderPose p = ctx.pose;
            if (p == null) return;
            // Mirror about the sagittal plane: the sideways channels scale through zero to their negation.
            float s = 1f - 2f * a;
            p.pelvisShiftNose *= s;
            p.pelvisRoll *= s;
            p.chestRoll *= s;
            p.boardPitch *= s;
            p.headYaw *= s;

            float n = p.flexNose;
            float t = p.flexTail;
            // At a = 1 nose and tail flex swap fully. At a = 0.5 both take their average.
            p.flexNose = n + (t - n) * a;
            p.flexTail = t + (n - t) * a;

            // The knee spreads swap front and rear — the same rider seen from the tail end.
            float f = p.kneeSpreadFront;
            float rr = p.kneeSpreadRear;
            p.kneeSpreadFront = f + (rr - f) * a;
            p.kneeSpreadRear = rr + (f - rr) * a;

            // More weight back: the pelvis drops.
            float drop = ctx.tuning != null ? ctx.tuning.switchExtraFlex : 0f;
            p.pelvisHeight -= drop * a;
        }

        private static void MirrorArms(FormContext ctx)
        {
            float a = SwitchAmount(ctx);
            if (a <= 0.0001f) return;

            // Hands on locators are not mirrored.
            if (ctx.armOnLocator[0] || ctx.armOnLocator[1]) return;

            // The mirror plane runs through the shoulders, so the reflection swaps the hands regardless of
            // the torso's twist.
            Vector3 a0 = ctx.shoulder[0], a1 = ctx.shoulder[1];
            Vector3 axis = a1 - a0;
            float len = axis.magnitude;
            if (len <= 1e-4f || !RigMath.IsFinite(axis)) return;
            // Reflect needs a unit normal. A raw axis would scale the reflected component by its
            // squared length.
            axis /= len;

            Vector3 g0 = ctx.armGoal[0], g1 = ctx.armGoal[1];
            // Goal 1's offset from shoulder 1, reflected across the plane normal to the shoulder
            // axis, is placed on shoulder 0. This swaps the hands as well as mirroring them.
            Vector3 r0 = a0 + Reflect(g1 - a1, axis);
            Vector3 r1 = a1 + Reflect(g0 - a0, axis);

            ctx.armGoal[0] = Vector3.Lerp(g0, r0, a);
            ctx.armGoal[1] = Vector3.Lerp(g1, r1, a);

            float f0 = ctx.armFollow[0];
            float f1 = ctx.armFollow[1];
            ctx.armFollow[0] = Mathf.Lerp(f0, f1, a);
            ctx.armFollow[1] = Mathf.Lerp(f1, f0, a);
        }
    }

    /// <summary>
    /// E7: the Ollie as its own sequence: a tuck toward the air pose around the pop, weight loading
    /// before it, the carried charge through the lift, and smoothed board flex.
    /// </summary>
    [Preserve]
    public sealed class E7OllieSequence : FormExtension
    {
        public override string Id { get { return "E7"; } }
        public override FormStage Stages { get { return FormStage.AfterPoseBlend; } }
        public override int Order { get { return 10; } }

        private RiderPose airNeutral;
        private CritFloat flexNoseS;
        private CritFloat flexTailS;
        private CritFloat loadFlexS;

        private float prevCharge;
        private float carryCharge;
        private float carryTravel;

        public override void Bind(FormContext ctx)
        {
            airNeutral = ctx.FindPose("Air_Neutral");
        }

        public override void Reset(FormContext ctx)
        {
            prevCharge = carryCharge = carryTravel = 0f;
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RigInput input = ctx.input;
            RiderPose p = ctx.pose;
            float dt = ctx.dt;

            if (airNeutral == null) airNeutral = ctx.FindPose("Air_Neutral");
            // Ollie deformation is this element's sequence — the pose blend no longer applies it.
            ctx.ollieScale = 0f;

            // A floor keeps the divide in the lift sine and the smoothstep edges finite when
            // popTime is zero.
            float popTime = Mathf.Max(t.popTime, 0.001f);
            float since = ctx.sincePop;
            bool liftPhase = since < popTime;

            float travel = Mathf.Clamp(ctx.travel, -1f, 1f);

            // The charge is carried past the pop event, scaled by the grounded weight.
            float cr = Mathf.Clamp01(input.popCharge) * Mathf.Clamp01(ctx.stateWeight[(int)RigState.Ground]);
            if (input.evPopped)
            {
                // Takes the larger of the last and current charge, so the pop keeps a charge the
                // input has already dropped on the pop frame.
                carryCharge = Mathf.Max(prevCharge, cr);
                carryTravel = travel;
            }
            // Updated after the pop check so the next frame's pop compares with this frame's
            // charge.
            prevCharge = cr;

            // The tuck rises through the pop and releases after it, except while grabbing.
            if (since < popTime + t.e7TuckRelease)
            {
                // Example: popTime 0.2 ramps the tuck in from 0.06 to 0.2 s, then out over
                // e7TuckRelease. A full grab weight removes it.
                float fade = RigMath.Smoothstep(0.3f * popTime, popTime, since)
                    * (1f - RigMath.Smoothstep(popTime, popTime + Mathf.Max(t.e7TuckRelease, 1e-3f), since))
                    * t.e7TuckAmount * (1f - Mathf.Clamp01(ctx.grabWeight));
                if (fade > 0f) ctx.BlendPose(airNeutral, fade);
            }

            // The load: while charging, weight shifts and the board pitches in proportion to the charge
            // and the direction of travel.
            float onLift = liftPhase ? 0f : cr;
            float load = travel * t.loadShift * onLift;
            float loadPitch = travel * t.loadPitch * onLift;

            // During the lift the carried charge fades out and the board pitches through the pop.
            if (liftPhase)
            {
                float lead = Mathf.Max(t.liftLead, 0.01f);
                float loadWindow = 1f - RigMath.Smoothstep(0f, popTime, since);
                float leadWindow = 1f - RigMath.Smoothstep(0f, lead, since);
                load += carryTravel * t.loadShift * carryCharge * loadWindow;

                // A half sine over the lift: 0 at the pop, 1 at popTime/2, 0 at popTime. Squared,
                // it eases in and out.
                float d = Mathf.Sin(Mathf.PI * since / popTime);
                loadPitch += carryTravel * (t.loadPitch * carryCharge * leadWindow + t.liftPitch * d * d);
            }

            p.pelvisShiftNose -= load;
            ctx.boardPitchAdd += loadPitch;

            float FlexResponse = t.e7FlexResponse;
            float load_add = t.loadFlex * onLift;
            // Stepped every frame, even when ride signals take over, so the load flex has no stale
            // jump when they drop.
            float _load_add = loadFlexS.Step(load_add, FlexResponse, dt, ctx.snap, ctx.hold);

            // With ride signals the board's own flex drives the pose.
            if (input.hasRideSignals)
            {
                p.flexNose = flexNoseS.Step(input.boardFlexNose, FlexResponse, dt, ctx.snap, ctx.hold);
                p.flexTail = flexTailS.Step(input.boardFlexTail, FlexResponse, dt, ctx.snap, ctx.hold);
                return;
            }

            // Otherwise the smoothers keep tracking the pose and the load flex is split between nose and
            // tail by the direction of travel.
            flexNoseS.Step(p.flexNose, FlexResponse, dt, ctx.snap, ctx.hold);
            flexTailS.Step(p.flexTail, FlexResponse, dt, ctx.snap, ctx.hold);
            // Travel 1 puts all the load flex on the tail, -1 all on the nose, and 0 splits it
            // evenly.
            float tailShare = 0.5f * (1f + travel);
            p.flexTail += _load_add * tailShare;
            p.flexNose += _load_add * (1f - tailShare);
        }
    }

    /// <summary>
    /// E8: the Lip extension. The rider sees a ledge coming and extends for it BEFORE reaching it, so by
    /// the time they are scraping they are already up. Once latched, the extension holds until the rider
    /// has been away from the approach for the hold/release window.
    /// </summary>
    [Preserve]
    public sealed class E8LipExtension : FormExtension
    {
        public override string Id { get { return "E8"; } }
        public override FormStage Stages { get { return FormStage.AfterPoseBlend; } }
        public override int Order { get { return -10; } }

        private RiderPose popExtend;
        private float latched;
        private float offGround;

        public override void Bind(FormContext ctx)
        {
            popExtend = ctx.FindPose("Pop_Extend");
        }

        public override void Reset(FormContext ctx)
        {
            latched = 0f;
            offGround = 0f;
        }

        public float LastWeight { get; private set; }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RigInput input = ctx.input;
            if (popExtend == null) popExtend = ctx.FindPose("Pop_Extend");

            float w = 0f;
            // Only a grounded rider with a finite, non-negative time to the lip counts as nearing.
            bool nearing = input.hasRideSignals
                && input.state == RigState.Ground
                && RigMath.IsFinite(input.timeToLip) && input.timeToLip >= 0f;

            if (nearing)
            {
                // The approach latches the extension, rising as the lip gets closer.
                w = 1f - RigMath.Smoothstep(0f, Mathf.Max(t.lipLead, 0.001f), input.timeToLip);
                latched = w;
                offGround = 0f;
            }
            else if (latched > 0f)
            {
                // Hold the latched extension, then release it over the release window.
                float hold = Mathf.Max(t.e8LipHold, 0f);
                float release = Mathf.Max(t.e8LipRelease, 0.001f);
                // Evaluated before offGround advances, so the first frame off the approach still
                // holds the full latched weight.
                w = latched * (1f - RigMath.Smoothstep(hold, hold + release, offGround));
                offGround += ctx.dt;
                // Clearing the latch ends the hold, and later frames take the no-latch branch.
                if (offGround >= hold + release) latched = 0f;
            }
            else
            {
                latched = 0f;
            }

            LastWeight = w;
            if (w > 0f) ctx.BlendPose(popExtend, w);
        }
    }

    /// <summary>
    /// E9: spin mechanics. While airborne the spin's direction latches, its half-turns are forecast, and
    /// the chest and head lead the turn; a spin that lands blind gets a counter-rotation after landing.
    /// </summary>
    [Preserve]
    public sealed class E9SpinMechanics : FormExtension
    {
        public override string Id { get { return "E9"; } }
        public override FormStage Stages { get { return FormStage.AfterSignals | FormStage.AfterBodySmoothing; } }
        public override int Order { get { return 5; } }

        private const float LatchYaw = 20f;   // dead-band to latch, so a settling rate cannot decide a step

        private bool inFlight;
        private bool latched;
        private bool airNow;
        private bool blindNow;
        private bool blindLatched;
        private bool spunLatched;

        // The spin's class, half-turn forecast and remaining yaw as of the last signal stage.
        private int curClass;
        private int curHalfTurns;
        private float curRemaining;

        /// <summary>The spin class: +1 or −1 by the spin direction against the stance, 0 after a reset.</summary>
        public int SpinClass { get { return curClass; } }

        /// <summary>The spin's forecast says it lands blind.</summary>
        public bool BlindPredicted { get { return blindNow; } }

        /// <summary>Half-turns the spin will take, as forecast.</summary>
        public int HalfTurns { get { return curHalfTurns; } }

        /// <summary>Remaining yaw the forecast leaves, in degrees, along the spin.</summary>
        public float RemainingYaw { get { return curRemaining; } }

        private CritFloat chestLead;
        private CritFloat headLeadW;
        private CritFloat headLeadAng;
        private CritFloat blindW;
        private CritFloat blindPredS;
        private bool needTravel0 = true;
        private float travel0 = 1f;
        private float lastGroundSign = 1f;
        private int spinDir = 1;
        private int curDir = 1;
        private int dirLatched = 1;

        /// <summary>The smoothed blind weight.</summary>
        public float BlindWeight { get { return blindW.value; } }

        /// <summary>The smoothed head lead weight.</summary>
        public float HeadLeadWeight { get { return headLeadW.value; } }

        public override void Reset(FormContext ctx)
        {
            inFlight = false;
            needTravel0 = true;
            latched = false;
            airNow = false;
            blindNow = blindLatched = spunLatched = false;
            travel0 = lastGroundSign = 1f;
            spinDir = curDir = dirLatched = 1;
            curClass = 0;
            curHalfTurns = 0;
            curRemaining = 0f;
            chestLead.Snap(0f);
            headLeadW.Snap(0f);
            headLeadAng.Snap(0f);
            blindW.Snap(0f);
            blindPredS.Snap(0f);
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            if (!ctx.input.hasRideSignals)
            {
                if (stage == FormStage.AfterSignals)
                {
                    // The chest smoother snaps to the lead already on the context, so it resumes
                    // without a jump when ride signals return.
                    chestLead.Snap(ctx.spinLead);
                    headLeadW.Snap(0f);
                    headLeadAng.Snap(0f);
                    blindW.Snap(0f);
                    blindPredS.Snap(0f);
                    inFlight = false;
                    airNow = false;
                    spunLatched = blindLatched = false;
                }
                return;
            }

            if (stage == FormStage.AfterSignals) { Signals(ctx); return; }
            if (stage == FormStage.AfterBodySmoothing) { Body(ctx); }
        }

        private void Signals(FormContext ctx)
        {
            RigInput input = ctx.input;
            RigTuning t = ctx.tuning;
            float dt = ctx.dt;
            bool snap = ctx.snap;
            bool hold = ctx.hold;
            airNow = input.state == RigState.Airborne;

            if (!airNow)
            {
                inFlight = false;
                // Recorded on every ground frame. Take-off reads it as travel0, so the class
                // follows the travel sign the rider left the ground with.
                lastGroundSign = ctx.travelSign;
                needTravel0 = false;
                ctx.spinLead = chestLead.Step(0f, t.spinLeadResponse, dt, snap, hold);
                headLeadW.Step(0f, t.e9LeadResponse, dt, snap, hold);
                headLeadAng.Step(0f, t.e9LeadResponse, dt, snap, hold);
                blindW.Step(0f, t.e9BlindResponse, dt, snap, hold);
                blindPredS.Step(0f, t.e9LeadResponse, dt, snap, hold);
                return;
            }

            if (!inFlight)
            {
                inFlight = true;
                // needTravel0 is still true only when the rider is airborne straight after a
                // reset, with no ground frame seen. The current travel sign stands in then.
                travel0 = needTravel0 ? ctx.travelSign : lastGroundSign;
                needTravel0 = false;
                latched = false;
                spinDir = 1;
                blindLatched = false;
                spunLatched = false;
            }

            float airYaw = input.airYaw;
            float airYawRate = input.airYawRate;
            float timeToImpact = input.timeToImpact;

            // The direction latches once the yaw has cleared the dead-band — a settling residual rate can
            // flicker sign by itself.
            if (!latched && Mathf.Abs(airYaw) > LatchYaw)
            {
                latched = true;
                spinDir = airYaw >= 0f ? 1 : -1;
            }
            // Until the latch, the direction follows the rate sign.
            int dir = latched ? spinDir : (airYawRate >= 0f ? 1 : -1);
            curDir = dir;

            curClass = SpinClassOf(dir, ctx.toeSign, travel0);

            int halfTurns;
            float remaining, total;
            PredictSpin(airYaw, airYawRate, timeToImpact, dir, out halfTurns, out remaining, out total);
            curHalfTurns = halfTurns;
            curRemaining = remaining;
            blindNow = IsBlind(curClass, halfTurns);
            blindLatched = blindNow;
            blindPredS.Step(blindNow ? 1f : 0f, t.e9LeadResponse, dt, snap, hold);

            spunLatched = latched;
            if (latched) dirLatched = spinDir;

            // The head lead grows with the spin rate and fades as the remaining yaw runs out.
            float lead = RigMath.Smoothstep(30f, 120f, Mathf.Abs(airYawRate));
            // Spins that land open lead only by the tuned share.
            float closing = blindNow ? 1f : Mathf.Clamp01(t.e9OpenLeadShare);
            float closingDeg = Mathf.Max(t.headLeadMax, 1f);
            // The weight fades as the remaining yaw falls below headLeadMax, so the head stops
            // leading as the turn closes.
            headLeadW.Step(lead * closing * RigMath.Smoothstep(0f, closingDeg, remaining), t.e9LeadResponse, dt, snap, hold);
            headLeadAng.Step(Mathf.Min(remaining, closingDeg), t.e9LeadResponse, dt, snap, hold);

            // The blind weight comes on only inside the blind window before impact.
            bool entrySpin = blindNow && RigMath.IsFinite(timeToImpact) && timeToImpact <= t.e9BlindWindow;
            blindW.Step(entrySpin ? 1f : 0f, t.e9BlindResponse, dt, snap, hold);

            // The chest leads into the spin, fading out over the last part of the forecast turn and
            // scaled down while grabbing.
            float progress = total > 1f ? Mathf.Clamp01(Mathf.Abs(airYaw) / total) : 0f;
            float leadFade = 1f - RigMath.Smoothstep(0.4f, 1f, progress);
            float postGrabScale = Mathf.Lerp(1f, t.e9GrabLeadScale, Mathf.Clamp01(ctx.grabWeight));
            // A rate of 180 gives half of leadChest. Rates of 360 or more saturate.
            ctx.spinLead = chestLead.Step(Mathf.Clamp(airYawRate / 360f, -1f, 1f) * t.leadChest * leadFade * postGrabScale,
                t.spinLeadResponse, dt, snap, hold);
        }

        private void Body(FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RigInput input = ctx.input;

            if (!airNow)
            {
                // A blind spin that landed without a bail counter-rotates against its direction over the
                // counter window.
                if (spunLatched && blindLatched && input.state != RigState.Bailed && ctx.sinceLand < t.counterTime)
                {
                    // spunLatched, blindLatched and dirLatched are not cleared on the ground. They
                    // hold the last air frame's values until the next take-off.
                    ctx.twistWorld += -dirLatched * t.counterDeg * CounterEnvelope(ctx.sinceLand, t.counterTime, t.e9CounterAttack);
                }
                return;
            }

            // The head leads against the yaw rate.
            ctx.headYawAdd -= Mathf.Sign(input.airYawRate) * t.spinLeadHead * Mathf.Clamp01(Mathf.Abs(input.airYawRate) / 360f);

            // The gaze aims at the predicted landing point.
            UnityEngine.Vector3 head = HeadPosition(ctx);
            UnityEngine.Vector3 forward = LandingGaze(input, ctx.fForward, ctx.travel, t);
            UnityEngine.Vector3 toTarget = forward - head;
            float chestDeg = ChestYawWorld(ctx);

            float blind = blindW.value;
            float headLead = RigMath.Smoothstep(30f, 120f, Mathf.Abs(input.airYawRate));

            // The gaze blends from the landing point toward the direction of travel as the head lead rises.
            UnityEngine.Vector3 travel = new UnityEngine.Vector3(input.velocity.x, 0f, input.velocity.z);
            // e9OpenTravelLook acts as an on/off switch at 0.5. A horizontal speed of 1 or less
            // gives no travel look.
            bool hasTravel = t.e9OpenTravelLook >= 0.5f && travel.sqrMagnitude > 1f;
            if (hasTravel)
            {
                UnityEngine.Vector3 travelPoint = PoseMath.GroundGazePoint(input.rootPosition,
                    travel.normalized, t.gazeDistance);
                UnityEngine.Vector3 aim = UnityEngine.Vector3.Lerp(forward, travelPoint, headLead);
                toTarget = aim - head;
                ctx.useGaze = true;
                ctx.gazePoint = aim;
            }
            if (blind > 0.001f)
            {
                // Blind: the look direction blends toward the chest's facing by the blind weight.
                float chestRad = chestDeg * Mathf.Deg2Rad;
                UnityEngine.Vector3 behind = new UnityEngine.Vector3(
                    Mathf.Sin(chestRad), 0f, Mathf.Cos(chestRad));
                // SafeNormalize falls back to the chest facing, so a zero look vector still yields
                // a gaze point. Blind 1 looks straight along the chest facing, at least 0.2 out.
                toTarget = RigMath.SafeNormalize(UnityEngine.Vector3.Lerp(RigMath.SafeNormalize(toTarget, behind), behind, blind), behind)
                    * Mathf.Max(t.blindLookDist, 0.2f);
                ctx.useGaze = true;
                ctx.gazePoint = head + toTarget;
                ctx.headPitchAdd += t.blindPitch * blind;
            }

            float rel = WrapDeg(Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg - chestDeg);
            // The head yaw fades to zero between 110 and 170 degrees off the chest, so a target
            // behind the rider does not whip the head around.
            float targetHeadYaw = rel * (1f - RigMath.Smoothstep(110f, 170f, Mathf.Abs(rel)));

            float raw = rel;
            float committedTurn = (1f - blind) * headLead;

            if (committedTurn > 1e-4f)
            {
                // A target on the spin side aligns fully. One on the far side counts only as it
                // nears 180.
                float align = curDir * raw > 0f ? 1f : RigMath.Smoothstep(140f, 180f, Mathf.Abs(raw));
                float perp = RigMath.Smoothstep(80f, 160f, Mathf.Abs(raw)) * align;
                float limit = Mathf.Max(t.headYawLimit, 1f);
                // The rate term fades out as the raw yaw nears the head yaw limit, so it cannot
                // push past it.
                float inbound = 1f - RigMath.Smoothstep(0.8f * limit, limit, Mathf.Abs(raw));
                // Clamped to ±60 so a fast spin cannot swamp the head aim.
                float critTurn = Mathf.Clamp(-input.airYawRate * t.gazeResponse, -60f, 60f) * inbound;

                float target = (1f - perp) * (Mathf.Clamp(raw, -limit, limit) + critTurn)
                    + perp * curDir * Mathf.Max(t.headLeadMax, 1f);

                if (hasTravel)
                {
                    // With a travel look the gaze point already aims the head, so only the rate
                    // term and the lead are added.
                    ctx.headYawAdd += committedTurn * ((1f - perp) * critTurn
                        + perp * (curDir * Mathf.Max(t.headLeadMax, 1f) - targetHeadYaw));
                }
                else
                {
                    ctx.headYawAdd += committedTurn * (target - targetHeadYaw);
                }
            }
        }

        /// <summary>
        /// The spin class: +1 when the spin direction agrees with the stance's side sign (taken from the
        /// travel at take-off), −1 otherwise.
        /// </summary>
        public static int SpinClassOf(int dir, float toeSign, float travel0)
        {
            // Example: toeSign 1, travel0 1, dir -1 gives e = -1 and dir * e = 1, so class +1. A
            // toeSign of 0 always gives -1.
            float e = -toeSign * (travel0 >= 0f ? 1f : -1f);
            if (!(dir * e > 0f)) return -1;
            return 1;
        }

        /// <summary>Whether the spin lands blind: odd half-turns are blind for class −1, even ones for
        /// class +1.</summary>
        public static bool IsBlind(int spinClass, int halfTurns)
        {
            // No class or no half-turn, no blind landing.
            if (halfTurns < 1 || spinClass == 0) return false;
            // Example: a class -1 spin blind at one half-turn (180). A class +1 spin blind at two
            // (360).
            int expected = (halfTurns % 2) == 1 ? -1 : 1;
            return spinClass == expected;
        }

        /// <summary>Half-turns and remaining yaw along the spin's own sign: the forecast when a
        /// time_to_impact is published, else the half-turns already begun.</summary>
        public static void PredictSpin(float airYaw, float rate, float timeToImpact, int dir,
            out int halfTurns, out float remaining, out float total)
        {
            float spinTotal;
            if (RigMath.IsFinite(timeToImpact))
            {
                // Project the yaw to impact (capped at 5 s) and round it to the nearest half-turn.
                float projected = airYaw + rate * Mathf.Min(Mathf.Max(timeToImpact, 0f), 5f);
                // Rounds the projection to the nearest half-turn. Example: airYaw 100, rate 400, T
                // 0.5 projects to 300, and 300/180 + 0.5 = 2.17 floors to 2, so the total is 360
                // and the remaining yaw is 260.
                spinTotal = Mathf.Floor(projected / 180f + 0.5f) * 180f;
            }
            else
            {
                // No time_to_impact: count the half-turns already begun in the spin direction.
                float bought = Mathf.Max(0f, dir * airYaw);
                // The 0.02 lets the yaw run up to 3.6 degrees past a half-turn before it counts as
                // the next one begun. A minimum of one half-turn means a spin that has barely left
                // still forecasts 180. Example: airYaw 100 gives 180, remaining 80.
                float halves = Mathf.Max(1f, Mathf.Ceil(bought / 180f - 0.02f));
                spinTotal = dir * 180f * halves;
            }
            total = Mathf.Abs(spinTotal);
            halfTurns = Mathf.RoundToInt(total / 180f);
            // Clamped at zero, so an overshoot past the forecast reports no remaining yaw rather
            // than a negative one.
            remaining = Mathf.Max(0f, dir * (spinTotal - airYaw));
        }

        /// <summary>
        /// The counter envelope: a cosine bell, full at the start of the window and zero at its end, with
        /// an optional attack ramp.
        /// </summary>
        public static float CounterEnvelope(float t, float total, float attack)
        {
            if (t < 0f || total <= 1e-4f || t >= total) return 0f;
            float guard = attack > 0.0001f ? RigMath.Smoothstep(0f, attack, t) : 1f;
            // Example: with no attack the envelope is 1 at the start, 0.5 halfway and 0 at the end
            // of the window.
            return guard * (0.5f + 0.5f * Mathf.Cos(Mathf.PI * Mathf.Clamp01(t / total)));
        }

        public static float WrapDeg(float a)
        {
            // Wraps into [-180, 180). 190 becomes -170, and 180 becomes -180.
            return a - 360f * Mathf.Floor((a + 180f) / 360f);
        }

        /// <summary>
        /// Where the rider points their eyes (world space, incl. height). Airborne with a known impact
        /// time this is the ballistic landing point, pos + vel·T + ½g·T², optionally pushed ahead along
        /// the horizontal velocity. Otherwise a ground point along the ride velocity, or along the stance
        /// heading below the minimum gaze speed.
        /// </summary>
        public static UnityEngine.Vector3 LandingGaze(RigInput input, UnityEngine.Vector3 fForward, float travel, RigTuning t)
        {
            UnityEngine.Vector3 p = input.rootPosition;
            if (input.state == RigState.Airborne && RigMath.IsFinite(input.timeToImpact))
            {
                float T = input.timeToImpact;
                UnityEngine.Vector3 a = UnityEngine.Physics.gravity;
                // A gravity of magnitude 1 or less falls back to standard gravity so the landing
                // point still drops.
                if (a.sqrMagnitude <= 1f) a = new UnityEngine.Vector3(0f, -9.81f, 0f);
                // Example: T 0.5 with no vertical speed drops the point 1.23 below the root.
                UnityEngine.Vector3 landing = p + input.velocity * T + 0.5f * T * T * a;
                // Forward bias only, along the horizontal velocity.
                if (t.airGazeAhead > 0f)
                {
                    UnityEngine.Vector3 horiz = new UnityEngine.Vector3(input.velocity.x, 0f, input.velocity.z);
                    // A horizontal speed above 0.5 is needed for the push ahead.
                    if (horiz.sqrMagnitude > 0.25f)
                        landing = landing + horiz.normalized * (t.gazeDistance * t.airGazeAhead);
                }
                return landing;
            }
            // Ground (or unknown): ride velocity, else the heading signed by travel.
            float speed = input.velocity.magnitude;
            UnityEngine.Vector3 dir = (speed > t.gazeMinSpeed)
                ? input.velocity / speed
                : RigMath.SafeNormalize(input.heading * travel, fForward);
            return PoseMath.GroundGazePoint(p, dir, t.gazeDistance);
        }

        /// <summary>The chest's world yaw for this frame, degrees.</summary>
        private static float ChestYawWorld(FormContext ctx)
        {
            RiderPose p = ctx.pose;
            float pelvisYaw = Mathf.Atan2(ctx.fForward.x, ctx.fForward.z) * Mathf.Rad2Deg;
            float torsoYaw = -ctx.toeSign * ctx.travel * p.chestTwist
                + ctx.windup + ctx.spinLead + ctx.twistWorld;
            // With pelvisOpen 0 the chest faces 90 degrees off fForward, toward the toeSign side.
            return pelvisYaw + ctx.toeSign * (90f - p.pelvisOpen * ctx.travel) + torsoYaw;
        }

        /// <summary>
        /// The skeleton's head position when the rig is live; rootPosition + up·1.5 otherwise (no
        /// skeleton, no head bone, or a head position not finite or 3 m or more from the root).
        /// </summary>
        private static UnityEngine.Vector3 HeadPosition(FormContext ctx)
        {
            UnityEngine.Vector3 fallback = ctx.input.rootPosition + UnityEngine.Vector3.up * 1.5f;
            if (ctx.skeleton == null) return fallback;
            UnityEngine.Transform head = ctx.skeleton.bones[6];
            if (head == null) return fallback;
            UnityEngine.Vector3 h = head.position;
            return (RigMath.IsFinite(h) && (h - ctx.input.rootPosition).sqrMagnitude < 9f) ? h : fallback;
        }
    }
}
