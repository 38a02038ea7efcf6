using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    // The grab as a SEQUENCE on the air-time clock:
    //
    //   leave the ground -> (reachStart) -> reach the hand out -> hold and
    //   tweak while floating -> let go (releaseLead before landing) -> land.
    //
    // Two timelines. While airborne with a readable timeToImpact,
    // T = airTime + timeToImpact is THIS trick's air time, so every instant is
    // phased against "seconds to landing". Where the ride's clock can't be
    // read (on the ground, or no finite timeToImpact) T falls back to the
    // fixed air time.
    [Preserve]
    public sealed class E10GrabSequence : FormExtension
    {
        public override string Id { get { return "E10"; } }
        public override FormStage Stages
        {
            get { return FormStage.BeforeSignals | FormStage.AfterSignals
                                   | FormStage.BeforePelvis | FormStage.ArmGoals; }
        }
        // Lowest 0: the grab weight, the leg shape and the shifty yaw are
        // settled before the other extensions run.
        public override int Order { get { return 0; } }

        // ---- what the sequence is -----------------------------------------------
        public float ReachProgress { get { return reachT; } }    // hand on the locator, 0..1
        public float HandWeight { get { return handW; } }        // arm-snapshot weight, 0..1
        public float HoldTime { get { return lockTime; } }       // seconds the hand has been on the locator
        public float Tweak { get { return tweak; } }             // input-gated contribution, 0..1
        public float PredictedAirTime { get { return T; } }      // airTime + timeToImpact, clamped
        public float Shifty { get { return shiftyS.value; } }    // eased shifty amount

        readonly ArmGoal[] frontGoal = new ArmGoal[PoseLibrary.GrabPoses.Length];
        readonly ArmGoal[] rearGoal = new ArmGoal[PoseLibrary.GrabPoses.Length];
        readonly string[] frontLoc = new string[PoseLibrary.GrabPoses.Length];
        readonly string[] rearLoc = new string[PoseLibrary.GrabPoses.Length];
        /// <summary>
        /// Indexed by grab id. Ids past the end clamp to the last entry, so they work no bone end.
        /// </summary>
        static readonly int[] BoneEnd = { 1, 0, 1, -1, 1, 0, 0 };
        const float DefaultT = 1f;
        const float ReleaseEarly = 0.02f; // let go this long before landing

        // The bone end a grab works: -1 back, 1 front, 0 none. Grabs 0 and 4
        // take theirs from the tuning.
        public static int BoneEndOf(int grabId, RigTuning t)
        {
            // Out-of-range ids clamp, so a negative id reads as grab 0 and takes e10BoneIndy.
            int k = Mathf.Clamp(grabId, 0, BoneEnd.Length - 1);
            if (k == 0)
                return Mathf.RoundToInt(Mathf.Clamp(t.e10BoneIndy, -1f, 1f));
            if (k == 4)
                return Mathf.RoundToInt(Mathf.Clamp(t.e10BoneStalefish, -1f, 1f));
            return BoneEnd[k];
        }

        // One trick's phase windows, with the fallback applied.
        public static void Times(float T, RigTuning t,
                                 out float reachStart, out float reachTime, out float releaseLead)
        {
            // The 0.05 floor keeps every window positive. The caps are shares of T: at T = 1 s the
            // reach starts by 0.30 s, takes at most 0.15 s and releases 0.30 s out, which leaves
            // at least 0.25 s for the hold whatever the tuning.
            T = Mathf.Max(T, 0.05f);
            reachStart = Mathf.Min(t.reachStart, 0.30f * T);
            // The 0.02 s floor wins when 0.15 * T is smaller, for example at T = 0.1 s.
            reachTime = Mathf.Max(ReleaseEarly, Mathf.Min(t.reachTime, 0.15f * T));
            releaseLead = Mathf.Min(t.releaseLead, 0.30f * T);
        }

        // One step of a rise/fall weight: while pressed it rises over riseTime
        // for the part of the step inside the window (gate) and falls over
        // fallTime for the part past the release point (after); unpressed it
        // falls over fallTime.
        public static float Advance(float x, bool pressed, float gate, float after,
                                    float dt, float riseTime, float fallTime)
        {
            // Unpressed, the windows are ignored and the weight falls for the whole step.
            if (!pressed)
                return Mathf.Max(0f, x - dt / Mathf.Max(fallTime, 0.001f));

            // Only the part of the window before the release point rises, and the rest falls.
            // Example: x 0.5, gate 0.02, after 0.01, riseTime 0.1 and fallTime 0.2 give 0.5 + 0.1
            // - 0.05 = 0.55. A pressed result stays in 0..1.
            x = Mathf.Min(1f, x + Mathf.Max(0f, gate - after) / Mathf.Max(riseTime, 0.001f));
            return Mathf.Max(0f, x - after / Mathf.Max(fallTime, 0.001f));
        }

        // ---- live state ---------------------------------------------------------

        float T = DefaultT;

        float slotWOut;                          // the grab weight this step returns
        float reachT, weightT, lockTime, tweak, handW;
        bool pressedPrev;
        int grabId;
        int boneSign;
        CritFloat shiftyS, boneRiseS, boneShiftS;

        Stance cachedStance;
        bool cached;

        public override void Reset(FormContext ctx)
        {
            reachT = weightT = lockTime = tweak = handW = 0f;
            T = DefaultT;
            pressedPrev = false;
            boneSign = 0;
            shiftyS.Snap(0f); boneRiseS.Snap(0f); boneShiftS.Snap(0f);
        }

        void CacheGoals(FormContext ctx)
        {
            for (int i = 0; i < PoseLibrary.GrabPoses.Length; i++)
            {
                RiderPose p = ctx.FindPose(PoseLibrary.GrabPoses[i]);
                frontGoal[i] = p != null ? p.frontArm : null;
                rearGoal[i] = p != null ? p.rearArm : null;
                // Locator names depend on the stance, and Reach rebuilds this cache when the
                // stance changes. An empty name means the side has no board goal.
                frontLoc[i] = frontGoal[i] != null ? StanceMap.Locator(frontGoal[i].locator, ctx.stance) : "";
                rearLoc[i] = rearGoal[i] != null ? StanceMap.Locator(rearGoal[i].locator, ctx.stance) : "";
            }
            cachedStance = ctx.stance;
            cached = true;
        }

        public override void Bind(FormContext ctx)
        {
            // These are PredictLegs outputs, one entry per leg. Both solvers return 0 while they
            // are null.
            kneeScratch = new float[2];
            shankScratch = new float[2];
            CacheGoals(ctx);
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            if (!ctx.input.hasRideSignals)
            {
                // Without ride signals the sequence carries no state.
                if (stage == FormStage.BeforeSignals)
                    Reset(ctx);
                return;
            }

            // The grab weight computed here is published only at AfterSignals.
            if (stage == FormStage.BeforeSignals)
                Sequence(ctx);
            else if (stage == FormStage.AfterSignals)
                ctx.grabWeight = slotWOut;
            else if (stage == FormStage.BeforePelvis)
                BoneHips(ctx);
            else if (stage == FormStage.ArmGoals)
                Reach(ctx);
        }

        void Sequence(FormContext ctx)
        {
            RigInput input = ctx.input;
            RigTuning t = ctx.tuning;
            float dt = ctx.dt;
            bool board = input.state == RigState.Airborne;
            float tti = input.timeToImpact;
            bool clockValid = RigMath.IsFinite(tti);

            // On the ground T returns to 1 s. Airborne without a finite timeToImpact, T keeps the
            // last predicted value.
            if (!board) T = DefaultT;
            else if (clockValid) T = Mathf.Max(0.05f, input.airTime + tti);

            float reachStart, reachTime, releaseLead;
            Times(T, t, out reachStart, out reachTime, out releaseLead);
            float releaseTime = Mathf.Max(ReleaseEarly, Mathf.Min(t.e10ReleaseTime, 0.2f * T));
            // The weight lead is at most half the hold window. At T = 1 s with reachStart 0.30,
            // reachTime 0.15 and releaseLead 0.30, the window is 0.25 s, so weightLead is capped
            // at 0.125 s.
            float weightLead = Mathf.Min(Mathf.Max(0f, t.e10WeightLead),
                0.5f * Mathf.Max(0f, T - releaseLead - reachStart - reachTime));

            grabId = input.grabId;
            bool pressed = board && input.grab;
            // During a hold the previous step's press is used, so no new input enters. A snap
            // always reads the live press.
            bool held = ctx.hold && !ctx.snap ? pressedPrev : pressed;
            pressedPrev = pressed;

            // A snap restarts reach, weight and hold from zero. Advance is skipped below, so this
            // step ends with the hand off the board.
            if (ctx.snap) { reachT = weightT = lockTime = 0f; held = pressed; }

            // This is the share of the step past reachStart, in 0..dt: airTime 0.31, reachStart
            // 0.30 and dt 0.02 give 0.01.
            float timeIn = Mathf.Clamp(input.airTime - reachStart, 0f, dt);
            // The release point sits ReleaseEarly beyond releaseLead before impact.
            float offG = releaseLead + ReleaseEarly;
            // This is the share of the step past the release point. Without a clock it is 0, so
            // only letting go of the button releases.
            float relAfter = clockValid ? Mathf.Clamp(offG - tti, 0f, dt) : 0f;
            // The weight passes its own release point weightLead sooner.
            float relAfterW = clockValid ? Mathf.Clamp(offG + weightLead - tti, 0f, dt) : 0f;

            // Two separate timelines: the hand reaches from reachStart on, the
            // grab weight rises from take-off and lets go weightLead earlier.
            if (!ctx.snap)
            {
                reachT = Advance(reachT, held, timeIn, relAfter, dt, reachTime, releaseTime);
                // The weight window opens at take-off, not at reachStart.
                float armTime = Mathf.Clamp(input.airTime, 0f, dt);
                // The weight becomes full weightLead before the hand arrives: 0.30 + 0.15 - 0.10
                // gives 0.35 s, and never less than 0.05 s.
                weightT = Advance(weightT, held, armTime, relAfterW, dt,
                                  Mathf.Max(0.05f, reachStart + reachTime - weightLead), releaseTime);
            }

            // The 0.999 threshold tolerates float error from Advance. The lock also ends at the
            // release point.
            bool locked = held && reachT >= 0.999f && !(clockValid && tti <= offG);
            // Any break in the lock restarts the hold, and with it the tweak ramp.
            lockTime = locked ? lockTime + dt : 0f;

            handW = RigMath.Smoothstep(0f, 1f, reachT);
            float armW = RigMath.Smoothstep(0f, 1f, weightT);

            // The tweak fades out across the 0.15 s before releaseLead. Without a clock there is
            // no tweak.
            float stayW = clockValid ? 1f - RigMath.Smoothstep(releaseLead + 0.15f, releaseLead, tti) : 0f;
            // e10TweakDefault is a floor, so a locked grab tweaks at least that much with no tweak
            // input.
            float tweakInput = Mathf.Clamp01(Mathf.Max(input.tweak, t.e10TweakDefault));
            tweak = RigMath.Smoothstep(0f, Mathf.Max(t.tweakTime, 0.001f), lockTime) * stayW
                  * tweakInput;

            slotWOut = armW;
            // The environment sees the hand weight, not the earlier-rising grab weight.
            ctx.envGrabHold = handW;

            // ---- the board pitch: toe up (+) or nose up (-) ------------------------
            boneSign = BoneEndOf(grabId, t);
            // Only back-end grabs use e10NoseBonePitch, and only when it is positive.
            float maxDeg = boneSign < 0 && t.e10NoseBonePitch > 0f
                         ? t.e10NoseBonePitch : t.bonePitch;
            // The pitch is added rather than set. A grab with no bone end adds nothing.
            ctx.boardPitchAdd += boneSign * maxDeg * tweak;

            // ---- the shifty: a board yaw while airborne, faded before landing ------
            float tk = board && clockValid
                ? 1f - RigMath.Smoothstep(releaseLead + 0.20f, releaseLead + 0.05f, tti)
                : (board ? 1f : 0f);
            // tk is 1 in the air until releaseLead + 0.20 s before landing and reaches 0 by
            // releaseLead + 0.05 s. Airborne without a clock it stays 1, and on the ground it is
            // 0.
            float shiftyTarget = Mathf.Clamp(input.shifty, -1f, 1f) * tk;
            // Easing lets the yaw wind down after landing instead of dropping at once.
            float shiftyNow = shiftyS.Step(shiftyTarget, t.e10ShiftyResponse, dt, ctx.snap, ctx.hold);

            // toeSign mirrors the yaw between stances. The upper body twists against it by
            // shiftyCounter.
            float yaw = ctx.toeSign * t.shiftyDeg * shiftyNow;
            ctx.boardYawAdd += yaw;
            ctx.twistWorld += -t.shiftyCounter * yaw;
        }

        // The pull-up in two halves: first RISE (suspension offset), then
        // shift the pelvis over the board, measured against the risen pose.

        float[] kneeScratch, shankScratch;    // trial outputs, from the context

        void BoneHips(FormContext ctx)
        {
            // The rise is added to the offset earlier stages set, not to the solver's trial
            // values.
            float freeze = ctx.suspOffset;
            float rise = BoneRise(ctx);
            float riseAdd = boneRiseS.Step(rise,
                Mathf.Max(ctx.tuning.e10ShiftyResponse, ReleaseEarly), ctx.dt, ctx.snap, ctx.hold);
            // A negative eased rise never lowers the rider.
            ctx.suspOffset = freeze + Mathf.Max(0f, riseAdd);

            // Move the body over the board AFTER the rise, so the shift is
            // measured against the pose the rider is actually in.
            float shift = BoneShiftSolve(ctx);
            float shift2 = boneShiftS.Step(shift,
                Mathf.Max(ctx.tuning.e10ShiftyResponse, ReleaseEarly), ctx.dt, ctx.snap, ctx.hold);
            // The shift points toward the worked bone end, and shifts under 1e-5 are skipped.
            if (shift2 > 1e-5f)
                ctx.pose.pelvisShiftNose += boneSign * shift2;
        }

        // The pelvis shift toward the bone end that brings the bent leg's knee
        // angle toward the reach, found by up to three finite-difference steps
        // and capped at e10BoneShift. The pose is restored before returning.
        float BoneShiftSolve(FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            // w is zero for grabs with no bone end, so nothing is solved for them.
            float w = Mathf.Clamp01(tweak) * Mathf.Abs(boneSign);
            if (w <= 0.01f || kneeScratch == null || t.e10BoneShift <= 0f) return 0f;
            bool left = boneSign < 0;
            int si = RigSkeleton.SideIndex(StanceMap.IsLeft(ctx.stance, left));
            // This is the knee-angle goal in degrees: boneReach 0.5 gives 120, and 0.9999 gives
            // about 1.6.
            float reach = 2f * Mathf.Acos(Mathf.Clamp(t.boneReach, 0.5f, 0.9999f)) * Mathf.Rad2Deg;
            float nose = ctx.pose.pelvisShiftNose;
            float cap = t.e10BoneShift * w, shift = 0f;
            // A failed prediction yields no shift.
            if (!ctx.PredictLegs(kneeScratch, shankScratch)) return 0f;   // degrade-not-fail
            float L0 = kneeScratch[si];
            // Legs already at or under the goal need no shift.
            if (L0 > reach)
            {
                // The target moves only w of the way: L0 150, reach 120 and w 0.5 give 135.
                float L = Mathf.Lerp(L0, reach, w);
                for (int i = 0; i < 3; i++)
                {
                    // This probes 0.02 further along to read the knee angle's slope against the
                    // shift.
                    ctx.pose.pelvisShiftNose = nose + boneSign * (shift + ReleaseEarly);   // slope probe
                    if (!ctx.PredictLegs(kneeScratch, shankScratch)) break;
                    float dLdS = (kneeScratch[si] - L0) / ReleaseEarly;
                    // The loop continues only while shifting closes the knee faster than 1 per
                    // unit. The negated test also stops on NaN.
                    if (!(dLdS < -1f)) break;
                    // A Newton step toward L, kept within 0..cap.
                    shift = Mathf.Clamp(shift + (L - L0) / dLdS, 0f, cap);
                    ctx.pose.pelvisShiftNose = nose + boneSign * shift;
                    if (!ctx.PredictLegs(kneeScratch, shankScratch)) break;
                    L0 = kneeScratch[si];
                    // The loop stops within half a degree of the target or once the budget is
                    // spent.
                    if (L0 <= L + 0.5f || shift >= cap) break;
                }
            }
            // The pose is left as it was found, and BoneHips applies the eased result.
            ctx.pose.pelvisShiftNose = nose;
            return shift;
        }

        // The rise, with the suspension offset restored afterwards.
        float BoneRise(FormContext ctx)
        {
            float freeze = ctx.suspOffset;
            float shift = BoneRiseSolve(ctx);
            ctx.suspOffset = freeze;   // BoneHips applies the eased rise itself
            return shift;
        }

        float BoneRiseSolve(FormContext ctx)
        {
            float w = Mathf.Clamp01(tweak) * Mathf.Abs(boneSign);
            if (w <= 0.01f || kneeScratch == null || ctx.tuning.e10BoneLiftMax <= 0f) return 0f;

            RigTuning t = ctx.tuning;
            bool left = boneSign < 0;
            int si = RigSkeleton.SideIndex(StanceMap.IsLeft(ctx.stance, left));
            float reach = 2f * Mathf.Acos(Mathf.Clamp(t.boneReach, 0.5f, 0.9999f)) * Mathf.Rad2Deg;

            float freeze = ctx.suspOffset;
            if (!ctx.PredictLegs(kneeScratch, shankScratch)) return 0f;
            float L0 = kneeScratch[si];
            if (L0 <= reach) return 0f;

            float L = Mathf.Lerp(L0, reach, w);
            // The lift budget scales with leg length and tweak: 0.1 * 0.9 m * 0.5 gives 0.045 m.
            float maxLift = Mathf.Max(0f, t.e10BoneLiftMax) * ctx.skeleton.legLength * w;
            // The lift is tracked as an absolute offset, and only the part above the start is
            // returned.
            float lift = freeze;
            for (int i = 0; i < 2; i++)
            {
                ctx.suspOffset = lift + ReleaseEarly;   // slope probe up
                if (!ctx.PredictLegs(kneeScratch, shankScratch)) break;
                float dLdS = (kneeScratch[si] - L0) / ReleaseEarly;
                if (!(dLdS < -1f)) break;
                // Each step stays within the remaining lift budget.
                float dS = Mathf.Clamp((L - L0) / dLdS, 0f, Mathf.Max(0f, maxLift - (lift - freeze)));
                lift += dS;
                ctx.suspOffset = lift;
                if (!ctx.PredictLegs(kneeScratch, shankScratch)) break;
                L0 = kneeScratch[si];
                if (L0 <= L + 0.5f) break;
            }
            return Mathf.Max(0f, lift - freeze);
        }

        void Reach(FormContext ctx)
        {
            // Below this weight there is no reach, and the cache is not touched either.
            if (handW <= 0.001f) return;
            if (!cached || cachedStance != ctx.stance) CacheGoals(ctx);

            int id = Mathf.Clamp(grabId, 0, PoseLibrary.GrabPoses.Length - 1);
            RigSkeleton sk = ctx.skeleton;
            float pin = RigMath.Smoothstep(0.5f, 1f, handW);

            // Whether this side's hand frame was set from the grab pose.
            bool handFramed = false;

            for (int side = 0; side < 2; side++)
            {
                ArmGoal g = side == 0 ? frontGoal[id] : rearGoal[id];
                // Only board-space goals are reached here.
                if (g == null || !string.Equals(g.space, "Board", StringComparison.Ordinal)) continue;
                string lk = side == 0 ? frontLoc[id] : rearLoc[id];
                if (string.IsNullOrEmpty(lk) || ctx.board == null) continue;
                Vector3 point; Quaternion frame;
                if (!ctx.board.TryGetLocator(lk, out point, out frame)) continue;

                int si = RigSkeleton.SideIndex(StanceMap.IsLeft(ctx.stance, side == 0));
                // The offset is in the locator's frame, so the goal follows the board.
                Vector3 cand = point + frame * g.position;
                Vector3 goal = cand;

                if (string.Equals(g.orient, "Space", StringComparison.Ordinal))
                {
                    Quaternion f = frame * Quaternion.Euler(g.handEuler);
                    goal = cand - f * sk.palmOffset[si];   // palm, mirrored for both hands
                    ctx.handFrame[side] = f;
                    ctx.handFrameW[side] = handW;
                    handFramed = true;
                }
                else handFramed = false;

                // The floor keeps the division finite when an arm length is zero.
                float Lv = Mathf.Max(sk.armLengths[si], 0.1f);
                // The distance is in arm lengths: 0.6 m from a 0.6 m arm gives 1.0.
                float reach = (goal - ctx.shoulder[side]).magnitude / Lv;
                RigTuning t = ctx.tuning;

                // Pinned goal (e10PinAfterShoulder): with the shoulder extension
                // enabled, the reach is measured from where its shoulder rotation
                // will put the shoulder.
                float pinStrength = Mathf.Clamp01(t.e10PinAfterShoulder);
                // E16 is looked up only when pinning is asked for.
                FormExtension shoulderReach = pinStrength > 0f && ctx.rig != null ? ctx.rig.Form.Find("E16") : null;
                bool pinToShoulder = shoulderReach != null && ctx.rig.Form.IsEnabled(t, shoulderReach);
                if (pinToShoulder)
                {
                    Transform shoulderBone = sk.bones[RigSkeleton.SideBone(RigSkeleton.Shoulder, StanceMap.IsLeft(ctx.stance, side == 0))];
                    if (shoulderBone != null)
                    {
                        Vector3 shoulderRO = shoulderBone.position;
                        Vector3 shoulder = ctx.shoulder[side];
                        Vector3 shoulderVec = E16ShoulderReach.TargetRotationVector(
                            shoulderRO,
                            shoulder,
                            goal,
                            Lv,
                            t.shoulderReachStart,
                            t.shoulderReachMax,
                            t.shoulderElevateMax);
                        float rot = shoulderVec.magnitude;
                        if (rot > 1e-4f && RigMath.IsFinite(rot))
                        {
                            // The shoulder is rotated about its bone by rot degrees, and reach
                            // blends toward the new distance by pinStrength.
                            Vector3 shoulderAfter = shoulderRO + Quaternion.AngleAxis(rot, shoulderVec / rot) * (shoulder - shoulderRO);
                            reach = Mathf.Lerp(reach, (goal - shoulderAfter).magnitude / Lv, pinStrength);
                        }
                    }
                }
                // pinW fades to 0 as reach goes from e10PinStart to e10PinEnd. The end stays at
                // least 0.01 past the start.
                float pinW = handW * (1f - RigMath.Smoothstep(t.e10PinStart, Mathf.Max(t.e10PinEnd, t.e10PinStart + 0.01f), reach));
                pin = RigMath.Smoothstep(0.5f, 1f, pinW);
                float goalW = handW * (1f - RigMath.Smoothstep(t.e10GoalStart, Mathf.Max(t.e10GoalEnd, t.e10GoalStart + 0.01f), reach));
                ctx.armGoal[side] = Vector3.Lerp(ctx.armGoal[side], goal, goalW);
                ctx.armFollow[side] = Mathf.Lerp(ctx.armFollow[side], 1f, pin);
                // Max keeps the strongest grab weight written so far.
                ctx.armGrabW[side] = Mathf.Max(ctx.armGrabW[side], pinW);
                // The hand frame lets go with the pin by blending toward min(handW, pinW).
                if (handFramed && t.e10HandFrameByPin > 0f)
                    ctx.handFrameW[side] = Mathf.Lerp(
                        handW, Mathf.Min(handW, pinW), Mathf.Clamp01(t.e10HandFrameByPin));
                // The flag is only ever set here, never cleared.
                if (pinW >= 0.999f)
                {
                    // This side is ON its locator.
                    ctx.armOnLocator[side] = true;
                    ctx.armLocatorPoint[side] = point;
                }
            }
        }

    }
}
