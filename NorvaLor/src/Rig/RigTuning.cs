using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Rig
{
    // The tunable surface of the rig: its numbers are fields here.
    [Serializable]
    public class RigTuning
    {
        /// <summary>
        /// Unity serializes these public fields, so values saved in scenes, prefabs or assets
        /// override the initializers here. Changing a default only reaches new instances, and
        /// renaming a field drops its saved value. Header attributes only group fields in the
        /// Inspector; they do not change what is stored.
        /// </summary>
        [Header("E10 grab sequence")]
        public float reachStart = 0.20f;             // fraction of the grab before the arm reaches
        public float reachTime = 0.10f;              // seconds the arm reaches
        public float tweakTime = 0.25f;              // seconds the grab is held and tweaked
        /// <summary>
        /// releaseLead (0.28 s) is 0.13 s longer than e10ReleaseTime (0.15 s). e10WeightLead puts a
        /// further 0.10 s ahead of the release.
        /// </summary>
        public float releaseLead = 0.28f;            // seconds before pop that the grab hand lets go
        public float bonePitch = 22f;                // body pitch add during a style hold
        public float boneReach = 0.98f;              // fraction of leg reach while pulling a grab
        public float shiftyDeg = 45f;                // degrees added to a grab's shifty by a late tweak
        public float shiftyCounter = 0.4f;           // counter-rotation seconds per degree of hold
        public float e10ReleaseTime = 0.15f;         // seconds over which the grab hand lets go
        public float e10WeightLead = 0.10f;          // seconds the front leg starts taking weight before the release
        public float e10TweakDefault = 1f;           // tweak fraction when the planner declares none
        public float e10ShiftyResponse = 0.08f;      // seconds the tweak ramps the shifty it offered
        public float e10PinAfterShoulder = 1f;       // the pin runs through the shoulder stream from the grab
        /// <summary>
        /// The pin window runs from 0.99 to 1.10, a span of 0.11 of the shoulder stream. Values
        /// above 1 lie past the stream's end.
        /// </summary>
        public float e10PinStart = 0.99f;            // shoulder stream fraction where the planted hand is pinned
        public float e10PinEnd = 1.10f;              // shoulder stream fraction where the pin releases, glide levels
        /// <summary>
        /// The goal begins easing out at 1.05, which is inside the pin window, and is fully
        /// released at 1.50, 0.45 later.
        /// </summary>
        public float e10GoalStart = 1.05f;           // where the guided post-grab goal may begin easing out
        public float e10GoalEnd = 1.50f;             // where the goal is fully released and the pass is an imitation
        public float e10BoneIndy = -1f;              // deg/frame of planted-hand settling, <0 = inherit bone_main
        public float e10BoneStalefish = -1f;         // deg/frame of elbow settling, <0 = inherit bone_main
        public float e10NoseBonePitch = 12f;         // extra nose settle through a nose-grab pin
        public float e10HandFrameByPin = 1f;         // planted-hand frame settling follows the pin's own weight
        /// <summary>
        /// These two fields have no initializer, so a new instance starts them at 0.
        /// </summary>
        public float e10BoneLiftMax;
        public float e10BoneShift;

        /// <summary>
        /// At 1.25 Hz one spring period is 0.8 s. Read as a damping ratio, 0.55 is under 1, so the
        /// settle overshoots before it rests.
        /// </summary>
        public float absorbFrequency = 1.25f;        // Hz of the flexed-settle spring
        public float absorbDamping = 0.55f;          // damping ratio of the load settle
        public float absorbKick = 1.0f;              // scale on the planned load effect
        public float absorbDepthMax = 0.335f;        // hard ceiling on the extra depth, metres
        public float absorbTime = 0.45f;             // seconds a knee-bend absorb lasts
        /// <summary>
        /// At 140 degrees per unit, a load excess of 0.1 plants the chest 14 degrees.
        /// </summary>
        public float landChestGain = 140f;           // degrees of chest plant per unit load excess
        /// <summary>
        /// With 0.3 on the rear chain, 0.7 of the plant is left for the rest.
        /// </summary>
        public float landRearBias = 0.3f;            // fraction of the plant the rear chain takes
        public float landYawCounter = 0.5f;          // chest yaw counter against a rotated landing
        /// <summary>
        /// The stiff-front-leg absorb lasts 0.15 s longer than absorbTime.
        /// </summary>
        public float absorbTimeHard = 0.6f;          // seconds a stiff-front-leg absorb lasts
        public float absorbHardSpeed = 6f;           // impact m/s at which sideways joints start locking
        public float absorbBlendOut = 0.15f;         // seconds the guided impact pose hands over in standing rig

        public float e11KickTime = 0.05f;            // kick initiation to full effect, seconds
        public float e11ArmRaise = 1.0f;             // elbow lift toward horizontal, scale on the declared arm reaction
        public float e11ArmOut = 0.8f;               // rear-arm spread away from the body at full load
        public float e11ArmFwd = 0.3f;
        public float e11ArmUp = 0.05f;
        public float e11HandDrop = 0.22f;            // bleed hand thrown down at full load, scale on the declared drop
        public float e11ArmResponse = 0.14f;         // seconds the arms relax back into the gait
        public float e11HandCeilOn = 1.0f;           // hand ceiling at the top of the backside kick
        public float e11HandCeilFrom = 0.45f;        // remaining spin share where the ceiling starts passing
        public float e11HandCeilRamp = 0.1f;         // seconds the ceiling drops clear of the fingertip
        public float e11HandCeilAfter = 0.25f;       // share past zero where the ceiling is gone
        /// <summary>
        /// This field has no initializer and starts at 0 on a new instance.
        /// </summary>
        public float e11HandCeiling;
        /// <summary>
        /// At 0.2 against landRearBias 0.3, a steep landing puts a tenth less of the plant on the
        /// rear chain.
        /// </summary>
        public float e11SlopeRearBias = 0.2f;        // rear share of the chest plant on a steep landing

        [Header("E12 press, butter and rail lock-in (FORM §6)")]
        public float e12ButterEnd = 1.0f;            // normalized time where the butter ramp is at full
        public float e12EndResponse = 0.08f;         // seconds the butter level relaxes toward its goal
        public float e12PressAmount = 1.0f;          // scale on the butter pressure set
        public float e12PressYawRate = 30f;          // deg/s of butter yaw that reads as full-body pivot
        public float e12PressYawBand = 10f;          // degrees the yaw pivot share ramps over
        public float e12PressResponse = 0.1f;        // seconds the pressure ramp eases
        public float e12PressPitch = 17f;            // degrees the press tail-heavy pitch
        public float e12PressFlex = 12f;             // degrees the press whole-board flex
        public float e12PressShift = 0.55f;          // metres the forward ski carries the load
        public float e12PressHeightMax = 0.93f;      // front-knee height low gate during a press
        public float e12RailStyleAmount = 1.0f;      // scale on the rail-style set
        public float e12SlideMinEntry = 30f;         // slide direction angle diagnostic
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float e12SlideSideFlip;
        public float e12StyleResponse = 0.05f;       // seconds twist and lean relax toward goal
        public float e12BacksideOpen = -20f;         // degrees the hips open at full backside-last
        public float e12BacksideTwist = 95f;         // degrees the torso leads back at full backside-last
        public float e12RailYawAmount = 1.0f;        // scale on the rail guide and chest lead
        /// <summary>
        /// The 0.08 s shock pulse fits inside the 0.12 s lock blend.
        /// </summary>
        public float e12LockTime = 0.12f;            // full travel-lock blend-in seconds
        public float e12LockBody = 1.0f;             // whole-body lock weight
        public float e12LockDepth = 0.05f;           // downward seating depth
        public float e12LockPulseTime = 0.08f;       // shock pulse rise-and-fall seconds
        public float e12ExitTime = 0.15f;            // coherent exit blend-back seconds
        public float e12ExitMargin = 0.03f;          // normalized margin before contact end

        [Header("E12 trick path (TRICKS_SPEC §8)")]
        public float e12TrickRail = 1.0f;          // scale on the E12 §6 rail deltas donated to a held line
        /// <summary>
        /// The override ramps across 0.61 of effector height, from 0.34 up to e12AcrossHigh at
        /// 0.95.
        /// </summary>
        public float e12AcrossLow = 0.34f;         // E2 across effector height where the override is zero
        public float e12AcrossHigh = 0.95f;        // where it saturates at the E12 pressure value
        public float e12RailPressPitch = 11f;      // pitch dip for a strong press across
        public float e12RailPressShift = 0.12f;    // heel shift a rail press carries
        public float e12RailPressLean = 0.8f;      // scale on the inward photo lean a rail press carries
        public float e12RailEndShift = 0.4f;       // fraction of the press shift the skis follow at line end
        public float e12RailPressResponse = 0.04f; // seconds override attack
        public float e12HopTuck = 0.22f;           // E7 flex the across-weighting trick tuck reads at
        public float e12HopCrouch = 0.12f;         // E2 crouch the across-weighting add reads at
        public float e12ButterPivot = 0.5f;        // body pivot share when dev declares nothing
        /// <summary>
        /// At 45 degrees per metre, a front ski 0.5 m ahead of the tail asks for 22.5 degrees of
        /// chest spin.
        /// </summary>
        public float e12PivotSpinRate = 45f;       // degrees of chest spin per metre of front ski ahead of the tail
        public float e12PivotResponse = 0.05f;     // seconds the yaw weighting eases
        public float e12PivotReturn = 0.25f;       // seconds residual offsets and E4 blend out past the tail
        public float e12ButterPitchWorld = 1f;     // target yaw about world down when horizontal past the pivot

        [Header("E13 timing cascade (FORM §6)")]
        public float e13PelvisResponse = 0.1f;       // seconds common body movement eases in
        public float chestLag = 0.13f;               // chest follow-through delay
        public float bodyDamping = 0.6f;             // follow-through settling
        public float headSteady = 0.8f;              // how locked the head holds on the fall line
        public float e13WeightResponse = 0.04f;      // smoothing seconds on the E2 and E4 stream blend weights
        public float e13FollowPelvis = 1f;           // share of the travel motion the motor already output
        public float e13AirLagShare = 0.7f;          // how far the chest trails the hips in the air

        [Header("E14 bails by reason (FORM §6)")]
        public float bailFallTime = 0.55f;           // seconds an arm falls clear of the load after a fall
        public float e14Strength = 1f;               // scale on the whole overlay, 0 cancels it
        public float e14FallLean = 15f;              // degrees the body tips with the falling load
        public float e14TumbleRef = 90f;             // degrees of body angle that reach the full rate increase
        /// <summary>
        /// 550 degrees a second is just over one and a half turns a second.
        /// </summary>
        public float e14TumbleCeiling = 550f;        // degrees a second the tumble rotation clamps to
        public float e14RateSpeedup = 0.15f;         // seconds of gravity acceleration per second of tumble
        public float e14ForwardHipDelay = 0.35f;     // seconds the hips keep the old weight after a forward lead fails
        public float e14HandTimeForward = 0.6f;      // seconds both hands reach a snow strip after a forward rupture
        /// <summary>
        /// A rear rupture gives the hands 0.3 s more than a forward one.
        /// </summary>
        public float e14HandTimeBack = 0.9f;         // seconds after a rear rupture, from further aft
        public float e14HandClear = 0.08f;           // metres above a snow strip that counts as clear of it
        public float e14SidewaysCatch = 0.7f;        // scale on the one-arm catch a lost sideways edge leaves
        public float e14SettleDeg = 8f;              // degrees a crouch settles in and out around neutral
        /// <summary>
        /// At 0.8 Hz one settle cycle takes 1.25 s, so the 0.9 s relax in e14SettleTime covers
        /// about 0.72 of a cycle.
        /// </summary>
        public float e14SettleHz = 0.8f;             // hertz of the settle wave
        public float e14SettleTime = 0.9f;           // seconds the settle wave relaxes over after a stand
        public float alignLead = 0.45f;
        public float alignMin = 0.08f;
        public float alignHold = 0.15f;
        public float alignMaxDeg = 45f;
        public float alignNormalResponse = 0.04f;
        public float alignRelease = 0.1f;
        public float alignFrame = 1f;

        [Header("E16 shoulder reach")]
        public float shoulderReachStart = 0.8f;      // fraction of arm reach that reaches the neck
        public float shoulderReachMax = 0.13f;       // metres the sleeve reaches past armspan
        public float shoulderElevateMax = 35f;       // degrees the neck yaws toward the reaching sleeve
        public float shoulderResponse = 0.08f;       // seconds the reach ramps in and out

        [Header("E17 arm life on the snow (D1C ground)")]
        public float e17Strength = 1f;               // master blend of the ground arm life, 0 = wave1
        public float e17LeanRef = 40f;               // degrees of inclination that reach the full signal
        public float e17Response = 0.12f;            // seconds the arms relax toward the target
        public float e17Damping = 0.4f;              // small-chain angular damping
        public Vector3 e17LeadToe = new Vector3(0.06f, -0.08f, 0.06f);
        public Vector3 e17TrailToe = new Vector3(0.08f, -0.18f, 0f);
        public Vector3 e17LeadHeel = new Vector3(0.12f, 0.05f, 0.04f);
        public Vector3 e17TrailHeel = new Vector3(0.18f, 0.05f, 0.08f);
        /// <summary>
        /// At 1.4 newton-metres per sin, a 30 degree lean (sin 0.5) gives 0.7 newton-metres.
        /// </summary>
        public float e17Swing = 1.4f;                // newton-metres per sin of the lean
        public float e17SwingLimit = 0.4f;           // a spread arm drags before it folds aft
        public float e17SwingLimitBack = 0.22f;
        public Vector3 e17LeadPhase = new Vector3(0.06f, 0.03f, 0.08f);
        public Vector3 e17TrailPhase = new Vector3(-0.04f, -0.04f, -0.06f);
        /// <summary>
        /// A 30 deg/s turn is half the reference rate.
        /// </summary>
        public float e17PhaseRateRef = 60f;          // deg/s of turn for a full phase arm
        /// <summary>
        /// This lean ramp spans 10 degrees, from 5 to 15. That is the same span as
        /// e2LeanFrom/e2LeanTo and e4LeanFrom/e4LeanTo.
        /// </summary>
        public float e17PhaseLeanFrom = 5f;
        public float e17PhaseLeanTo = 15f;
        public float e17SwayAmp = 0.08f;             // metres the on-snow chain drifts in the cue
        /// <summary>
        /// At 1.7 Hz the sway repeats about every 0.59 s.
        /// </summary>
        public float e17SwayHz = 1.7f;

        [Header("E18 wheelie balance (FORM_WAVE3)")]
        public float e18Strength = 1f;               // master blend of the balance life, 0 = wave1
        public float e18PitchWobble = 2.2f;          // degrees the nose rocks around the straight set
        public float e18HipWobble = 0.035f;          // metres the hips steer the rock
        public float e18ChestCounter = 5f;           // degrees the torso holds against the rock
        public float e18ArmBalance = 0.1f;           // metres a free hand wings out in the wobble
        public float e18ArmTremor = 0.025f;
        /// <summary>
        /// At 0.55 Hz one wobble cycle takes about 1.8 s.
        /// </summary>
        public float e18Hz = 0.55f;
        public float e18Response = 0.18f;
        /// <summary>
        /// At 0.6, a 2.2 degree pitch wobble drops to about 1.3 degrees while gripping a hold.
        /// </summary>
        public float e18RailShare = 0.6f;            // fraction of the amplitude when gripping a hold

        [Header("E19 standing life and the results pose (FORM_WAVE3)")]
        public float e19Strength = 1f;
        public float e19ShiftNose = 0.045f;          // metres of the idle weight shift, weight on the nose
        public float e19ShiftToe = 0.015f;           // metres, weight on the tail
        public float e19HipRoll = 4f;                // degrees the hips roll with the shift
        public float e19ChestRoll = 2.5f;            // degrees back the other way
        public float e19Breath = 2.2f;               // degrees the chest moves in the breath
        public float e19BreathBob = 0.008f;          // metres the shoulders rise in the breath
        /// <summary>
        /// At 0.24 Hz one breath lasts about 4.2 s.
        /// </summary>
        public float e19BreathHz = 0.24f;
        public float e19ChestTurn = 7f;              // degrees the torso faces the landing when settled
        public float e19Glance = 1f;                 // degrees the head turns toward the landing
        public float e19Hands = 1f;                  // degrees the hands relax to the sides
        public float e19HandDrift = 0.035f;          // metres the hands settle down along the body
        public float e19Response = 0.35f;            // seconds into the stand
        public float e19Results = 1f;                // 0 cancels the results pose entirely

        [Header("E1 lean and edge from the motor (FORM §6)")]
        public float e1InclineGain = 1f;             // master scale on what the motor hands over
        /// <summary>
        /// The motor value may carry up to 50 degrees, which is above the 32 degree inclineMax in
        /// the Inclination group.
        /// </summary>
        public float e1InclineMax = 50f;             // degrees the motor value may carry
        public float bootOutMargin = 2f;             // degrees of boot-out worth holding against
        /// <summary>
        /// The override and the fallback are both 48 degrees, so an unlabelled boot-out sits
        /// exactly at the point where the motor wins back attack.
        /// </summary>
        public float e1BootOutOverride = 48f;        // boot-out at which the motor wins back attack
        public float e1BootOutFallback = 48f;        // boot-out if the assembler labels none
        public float e1LeanMatch = 1f;               // scale on the directional lean coupling
        public float e1HeelShiftKeep = 0.5f;         // share of the E4 shift still applied where lean is undeclared

        [Header("E20 slide balance (FORM_WAVE3)")]
        public float e20Strength = 1f;               // master blend of the slide differentials, 0 = wave1
        public float e20Counter = 38f;               // degrees the shoulders flip against the feet
        public float e20ArmShare = 0.85f;            // arm share of the counter rotation
        public Vector3 e20Lead = new Vector3(0.55f, 0.30f, -0.22f);  // lead arm differential, metres
        public Vector3 e20Trail = new Vector3(-0.38f, 0.42f, -0.36f);
        public float e20Correct = 0.07f;             // metres a free arm wings back in the pop
        public float e20ChestRoll = 3f;              // degrees the chest holds through the counter
        public float e20HipDrift = 0.012f;           // metres the counter drifts the hips down the fall line
        /// <summary>
        /// At 0.9 Hz the tremor repeats about every 1.1 s.
        /// </summary>
        public float e20Hz = 0.9f;                   // the instability tremor
        public float e20HopArms = 0.22f;             // hop overlay scale at full amplitude, metres on the hands
        public float e20Response = 0.1f;

        [Header("E21 bail sprawl (FORM_WAVE3)")]
        public float e21Strength = 1f;
        public float e21FlailOut = 0.75f;            // metres each hand flails to its side
        public float e21FlailUp = 0.45f;
        public float e21FlailTime = 0.4f;
        public float e21HeadSnap = 14f;              // degrees the head snaps toward the hit side
        public float e21SprawlChest = 24f;           // degrees the chest folds toward the knees
        public float e21SprawlSink = 0.05f;          // metres the load sinks forward
        public float e21SprawlStart = 0.25f;         // seconds in before the arms bring hands toward the snow
        /// <summary>
        /// The sprawl starts 0.25 s in and runs for 0.55 s, so the hands near the snow about 0.8 s
        /// after the bail begins.
        /// </summary>
        public float e21SprawlTime = 0.55f;          // seconds over which the arms reach for the snow
        public float e21LegsLift = 0.16f;            // metres the lead heel lifts
        public float e21LegsRoll = 24f;              // degrees the legs roll from neutral
        public float e21LegsTime = 0.7f;
        public float e21LegsPeak = 0.4f;
        /// <summary>
        /// At 0.35 m a second, the hands part 0.7 m further over two seconds unless the cap is
        /// reached first.
        /// </summary>
        public float e21HandsSpread = 0.35f;         // metres the hands separate per second, capped

        [Header("E2 turn phase and fore-aft pressure (FORM §6)")]
        public float phaseRateRef = 40f;             // deg/s treated as a full carve
        public float pressureAmp = 0.13f;            // nose/tail pressure + flex amplitude at phase 1
        public float pressureShiftMax = 0.04f;       // metres nose or tail weight moves at full phase
        public float pressureFlexMax = 3f;           // degrees nose extends and tail flexes at full phase
        public float e2LeanFrom = 5f;                // degrees a carve lean starts ramping in
        public float e2LeanTo = 15f;                 // degrees a carve lean is fully established
        public float e2RateResponse = 0.05f;         // seconds the rate weighting eases
        public float e2SolverRate = 1f;

        [Header("E3 edge-change crossover (FORM §6)")]
        public float crossStyle = 0.30f;             // how acrobatic an edge change is
        public float transitionDepth = 0.07f;        // pumping the uphill leg before edging
        public float e3PeakHold = 0.8f;              // seconds the carve peak is held through a switch
        public float e3PeakFull = 15f;               // degrees of tilt counted as carving for the peak

        [Header("E4 toe and heel at the knees and ankles (FORM §6)")]
        public float shankLeanToe = 22f;             // shank angle off vertical for a fully toe-loaded ski
        /// <summary>
        /// The rear toe-loaded shank leans 4 degrees more than the front. That is the same 4
        /// degrees as rearAnkleBias.
        /// </summary>
        public float shankLeanToeRear = 26f;         // the rear toe-loaded ski
        public float shankLeanHeel = 13f;            // and for a fully heel-loaded ski
        public float ankleFlexMax = 30f;             // ankle sagittal the shank IK may command, degrees
        public float rearAnkleBias = 4f;             // ankle sagittal rear adds over the forward ski at the same load
        public float toeAngulationBonus = 3f;        // outward rotation the toe roller uses
        public float e4Strength = 1f;                // master blend, 0 = the pure wave1 path
        public float e4ShiftMax = 0.08f;             // metres the body mass shifts forward or back at full load
        public float e4LeanSlackToe = 3f;            // degrees of normal for the edge lean to fold in at full toe
        public float e4LeanSlackHeel = 3f;
        public float e4ShankFloor = 12f;             // degrees of shank width lean every on-edge tip holds
        public float e4LimitShare = 1f;              // scale on the E1 limit share the IK blend spends
        public float e4LeanFrom = 5f;                // degrees of edge above which the shank holds edge mode
        public float e4LeanTo = 15f;
        /// <summary>
        /// The hips' ability to lead ramps over a 1.5 m/s span, from 0.5 to 2 m/s.
        /// </summary>
        public float e4MoveSpeedFrom = 0.5f;         // m/s below which the hips cannot lead
        public float e4MoveSpeedTo = 2f;             // m/s at which they can
        public float e4ShiftResponse = 0.06f;        // seconds the weight shift may ease over
        public float e4SnowFrom = 0.7f;              // contact gate below which E12 owns it

        [Header("E5 skid and speed check (FORM §6)")]
        public float slipMin = 6f;                   // degrees of board-line against travel where skid starts
        public float slipMax = 25f;                  // and where it saturates
        public float skidCounter = 0.6f;             // shoulder counter-rotation the skid asks for
        public float skidSink = 0.04f;               // load sink toward the snow
        public float e5MinSpeed = 1.5f;              // m/s below which no slip reading is taken
        public float e5SkidResponse = 0.06f;         // seconds the skid factor may rise
        public float e5SlipResponse = 0.04f;         // seconds the slip tracking may respond
        public float e5ToeLean = 5f;                 // degrees the front toe lifts back at full slip
        public float e5ToeBand = 3f;
        public float e5BrakeToe = 1f;                // share applied only when the planner declares braking
        public float e5AcrossFromSlip = 1f;          // scale on tracking the solver's own across plan from the slip factor

        [Header("E6 switch mirroring (FORM §6)")]
        public float switchExtraFlex = 0.04f;        // extra leg flex the rear leg takes in a switch
        public float e6SwitchHeadYaw = 10f;          // degrees the face leads the travel direction in a switch
        /// <summary>
        /// From here through e8LipRelease, the load, lift, pop, E7 and E8 fields still appear under
        /// the E6 heading in the Inspector.
        /// </summary>
        public float loadShift = 0.06f;
        public float loadPitch = 4f;
        public float liftPitch = 20f;
        public float popTime = 0.20f;
        public float liftLead = 0.08f;               // seconds the kick pose arrives before feet leave
        public float loadFlex = 8f;                  // degrees of leg flexion at full load absorb
        public float e7FlexResponse = 0.025f;        // seconds the flexion the preview draws may respond
        public float e7TuckAmount = 1.0f;
        public float e7TuckRelease = 0.25f;          // seconds the stored tuck lets go if no jump started
        public float lipLead = 0.12f;                // seconds the leading hand arrives ahead of the kick
        public float e8LipHold = 0.02f;              // seconds the grab is held through full load
        public float e8LipRelease = 0.08f;           // seconds the grab is let go over as the kick starts

        [Header("E9 spin mechanics")]
        public float headLeadMax = 70f;
        public float blindLookDist = 1.8f;
        public float blindPitch = 28f;
        public float leadChest = 30f;
        public float counterDeg = 15f;
        public float counterTime = 0.35f;
        public float e9BlindWindow = 0.30f;          // seconds the head hangs behind before re-committing at the end
        public float e9BlindResponse = 0.10f;        // seconds the committed gaze takes to release toward the travel direction
        public float e9CounterAttack = 0.12f;        // seconds the counter-rebalance chest and hips ramp in
        public float e9LeadResponse = 0.08f;         // seconds spin-velocity changes take to reach the chest and head gaze
        public float e9GrabLeadScale = 1f;           // scale on the head's pull across a grab window
        public float e9OpenTravelLook = 1f;          // blind span scale on an open landing
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float e9OpenLeadShare;

        [Header("Smoothing (seconds, critically damped)")]
        public float poseResponse = 0.14f;
        public float grabResponse = 0.12f;
        public float stateResponse = 0.15f;

        [Header("Inclination")]
        public float inclineGain = 0.7f;
        public float inclineMax = 32f;
        public float inclineResponse = 0.12f;
        /// <summary>
        /// At 0.35, a steer rate of 10 deg/s is extrapolated as 3.5 deg/s for the motor.
        /// </summary>
        public float inclineFeedForward = 0.35f;     // fraction of steer rate extrapolated for the motor
        public float edgeExtra = 8f;                 // extra body lean on a hard edge
        public float chestCounterLean = 0.4f;        // chest counter folded into the effective tilt
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float chestCounterToeExtra;
        public float boardWidth = 0.25f;
        /// <summary>
        /// The contact patch is 1.12 m long, twice this half length, and 0.25 m wide.
        /// </summary>
        public float boardContactHalfLength = 0.56f;
        public float butterContact = 1f;
        /// <summary>
        /// Butter contact depth is 3 mm. Rail contact depth is 1 mm on a rail and 3 mm on snow.
        /// </summary>
        public float butterContactDepth = 0.003f;
        public float butterContactFull = 0.35f;
        public float butterSnowReach = 0.1f;
        public float railContact = 1f;
        public float railContactDepth = 0.001f;
        public float railContactDepthSnow = 0.003f;
        public float railContactResponse = 0.05f;
        public float railContactBand = 0.012f;
        public float grindBridge = 1f;
        public float grindBridgeAngle = 30f;
        /// <summary>
        /// The bridge's in and out angles sit 15 degrees apart, at 30 and 45.
        /// </summary>
        public float grindBridgeAngleOut = 45f;
        public float grindBridgeSmooth = 0.06f;
        public float grindBridgeResponse = 0.05f;
        public float grindBridgeFull = 0.35f;
        public float grindBridgeHipsPitch = 0.3f;
        public float grindBridgeChestPitch = 0.1f;
        public float grindBridgeHipsLift = 0.6f;

        [Header("Suspension")]
        public float suspFrequency = 2.2f;
        public float suspDamping = 0.75f;
        public float suspAccelGain = 0.5f;
        /// <summary>
        /// The travel range is 0.45 in all: 0.40 below zero and 0.05 above.
        /// </summary>
        public float suspMin = -0.40f;
        public float suspMax = 0.05f;
        public float landingKick = 0.15f;
        public float chatterAmp = 0.006f;
        /// <summary>
        /// At 14 Hz one cycle is about 71 ms, roughly four frames at 60 frames a second. Below 28
        /// frames a second the chatter can no longer be sampled without aliasing.
        /// </summary>
        public float chatterHz = 14f;

        [Header("Air")]
        public float tuckInTime = 0.22f;
        public float extendBeforeImpact = 0.20f;
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float extendEnd;
        public float spinLeadChest = 30f;
        public float spinLeadHead = 55f;
        public float spinArmTuck = 0.35f;
        public float windupChest = 35f;              // degrees the shoulders lead the skis in the on-snow wind-up
        public float olliePitch = 10f;
        public float ollieTime = 0.30f;

        [Header("Gaze")]
        public float gazeDistance = 10f;
        public float headYawLimit = 80f;
        public float headPitchLimit = 40f;
        public float gazeResponse = 0.15f;

        [Header("Arms")]
        public float armFrequency = 1.6f;
        public float armDamping = 0.6f;
        public float armInertia = 0.25f;
        public float armMaxLag = 0.35f;
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float armSpinFrequency;

        [Header("Life")]
        public float breatheDeg = 0.6f;
        [Header("Life")]
        public float breatheHz = 0.25f;

        [Header("Limits")]
        public float maxLegReach = 0.995f;
        public float minLegReach = 0.35f;
        public float maxArmReach = 0.98f;

        [Header("Solver extras")]
        public float frameResponse = 0.03f;
        public float travelDeadBand = 0.5f;
        public float travelResponse = 0.25f;
        public float envelopeResponse = 0.06f;
        public float windupDecay = 0.15f;
        public float spinLeadResponse = 0.1f;
        public float popOverlayTime = 0.08f;
        public float pushOverlayTime = 0.35f;        // the bounded run-speed arm swing where no hop drives the arms
        public float gazeHeight = 1.2f;
        public float railGazeDistance = 8f;
        public float gazeMinSpeed = 1f;
        public float landingWobbleDeg = 6f;
        public float landingWobbleTime = 0.5f;
        /// <summary>
        /// At 3 Hz over 0.5 s, the landing wobble runs 1.5 cycles.
        /// </summary>
        public float landingWobbleHz = 3f;

        public float sketchyHandKick = 2.5f;
        public float cleanHandDrop = 1f;             // hand drop scale at full cleanliness
        public float armMaxFrequency = 8f;
        public float grabSpinLeadScale = 1f;

        [Header("v1.1")]
        public float softReachStart = 0.955f;
        public float headPitchUpLimit = 45f;

        [Header("v1.2")]
        public float softReachStartArm = 0.90f;
        public float landingKickTime = 0.1f;

        [Header("D1b")]
        public float tuckEaseOut = 1f;
        public float airLiftDirect = 1f;
        public float extendFlightShare = 0.45f;
        public float carveBlendResponse = 0.12f;
        public float armKickTime = 0.1f;
        public float armAccelClamp = 40f;

        // Chain physics. Stiffness glides armFrequency, drag glides
        // the damping ratio.
        public float dreadStiffness = 1.6f;
        public float dreadDrag = 0.35f;
        public float dreadGravity = 1.3f;
        public float dreadWindScale = 4.5f;
        public float dreadLiftLimit = 90f;

        public float chainGravityHold = 1f;
        /// <summary>
        /// These two fields have no initializer and start at 0.
        /// </summary>
        public float chainGravityHoldFrame;
        public float chainAirHold;
        // Extra scale on the chain collider radius.
        public float chainColliderScale = 1.0f;

        /// <summary>
        /// A new instance starts with an empty list, so it is not null there.
        /// </summary>
        public List<Form.FormToggle> formExtensions = new List<Form.FormToggle>();

        [Header("Art review")]
        public float neckShareDown = 0.4f;
        [Header("Art review")]
        public float neckShareUp = 0.65f;
        public float neckPitchDownLimit = 5f;
        public float dreadSwingLimit = 60f;
        public float dreadRootStiffness = 2.0f;
        public float dreadRootWindCut = 0.7f;
        public float dreadTipDrag = 1.0f;
        public bool dreadCapAboveRoot = true;
        public float chainPopScale = 0.3f;
        public float chainPopTime = 0.1f;
        public float hoodStiffness = 0.8f;
        public float hoodDrag = 0.4f;
        public float hoodGravity = 0.5f;
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float hoodAirGravity;
        public float hoodHoldFrame = -1f;
        public float hoodAirHold = -1f;

        public float chainCarryPull = 1f;

        [Header("D1C air")]
        public float grabMinLegReach = 0.3f;
        /// <summary>
        /// A grab allows 15 degrees more head yaw than headYawLimit: 95 against 80.
        /// </summary>
        public float grabHeadYawLimit = 95f;
        /// <summary>
        /// During a grab the arm's soft reach starts later, at 0.95 against softReachStartArm's
        /// 0.90.
        /// </summary>
        public float grabSoftReachStartArm = 0.95f;
        public float grabSoftReachResponse = 0.15f;
        public float airGazeAhead = 1f;
        public float headWorldPitchHold = 0.7f;
        public float airTravelHold = 1f;
        public float grabBodyHold = 1f;
        public float grabEnvHoldArm = 1f;
        public float armPinTangent = 1f;
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float armPinFadeTime;
        public float armReleaseHold = 0.2f;

        [Header("D1C ground")]
        public float carveFullEdge = 18f;
        /// <summary>
        /// This field has no initializer and starts at 0.
        /// </summary>
        public float airSpinTravelLook;
        public float railCaptureCarry = 0.12f;
    }
}
