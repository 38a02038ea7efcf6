/*
 * Poses a procedural board rider once per frame. Simulate samples an IRigInputSource and sanitizes
 * the sample. It then advances smoothed signals (lean, edge, a spring suspension, a tuck envelope,
 * event timers) and blends the PoseLibrary's pose slots into a working pose. From that it solves
 * the board, pelvis, spine, head, arms and legs, writes bone rotations, steps optional spring
 * chains and records metrics. Registered form extensions run at fixed stages through one shared
 * FormContext and can override many of these values. Bind has to succeed before Simulate does
 * anything, and a snap frame (after Bind, ResetState or an input reset) jumps smoothed state
 * straight to its target.
 */
using System;
using UnityEngine;
using FormStage = NorvaLor.Rig.Form.FormStage;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Unity calls this component's LateUpdate after components with a lower execution order value
    /// in the same frame.
    /// </summary>
    [DefaultExecutionOrder(90)]
    public class RiderRig : MonoBehaviour, IRiderRig
    {
        public Transform characterRoot;
        public BoardRig board;
        /// <summary>
        /// Awake casts this to IRigInputSource; an object that does not implement it leaves the
        /// source null, and Simulate then poses from RigInput.Idle at the character root.
        /// </summary>
        public MonoBehaviour inputSource;
        public SpringChains springs;
        public Stance stance;
        /// <summary>
        /// When empty, Awake looks for a "-poses" command-line argument followed by a path, and
        /// failing that calls PoseLibrary.Load with null.
        /// </summary>
        public string libraryPath = "";

        /// <summary>
        /// Rail contact share eased toward RailContactShare with time constant railContactResponse;
        /// Solve multiplies it into the rail contact weight.
        /// </summary>
        private float railShareS;
        /// <summary>
        /// Bridge share eased toward GrindBridgeShare while grinding; it is held rather than
        /// decayed while off the rail, and bridgeWasGrinding lets the first grinding frame jump
        /// straight to the new share.
        /// </summary>
        private float bridgeShareS;
        private bool bridgeWasGrinding;
        /// <summary>
        /// Pivot for the bridge pitch; the two floats below are the world pitch of the fitted plank
        /// and of the base frame, reused by Solve to pitch the hips and chest.
        /// </summary>
        private Vector3 bridgeOrigin;
        private float bridgePlankWorld;
        private float bridgeFrameWorld;
        /// <summary>
        /// Capacity of the profile, gradient and hull buffers handed to GrindBridge.
        /// </summary>
        private const int BridgeMax = 128;
        private int bridgeN;
        /// <summary>
        /// Smoothed bridge pitch in degrees before scaling by the bridge weight; bridgeTurnHave
        /// false makes the next engaged frame start directly at its target.
        /// </summary>
        private float bridgeTurnS;
        private bool bridgeTurnHave;
        /// <summary>
        /// Longest step Simulate integrates: a 0.5 s hitch is simulated as a single 0.1 s step.
        /// </summary>
        private const float MaxStep = 0.1f;
        private const float TwoPi = 6.2831855f;
        private PoseLibrary library;
        private IRigInputSource source;
        private bool bound;
        private RigMetrics metrics;
        private Stance resolvedStance;
        private string forcedName;
        private const int StateCount = 5;
        /// <summary>
        /// Smoothed surface normal used as the base frame's up.
        /// </summary>
        private CritVector3 frameUpS;
        /// <summary>
        /// Last finite root position, substituted by Sanitize when the sampled root is not finite.
        /// </summary>
        private Vector3 lastRoot;
        /// <summary>
        /// Lean angle in degrees; edge is that lean plus the extra edge angle that StepSignals
        /// adds, and Solve adds edge to the board roll.
        /// </summary>
        private float phi;
        private float edge;
        /// <summary>
        /// Suspension offset and its velocity from the damped spring in StepSignals, kept between
        /// suspMin and suspMax times leg length.
        /// </summary>
        private float suspY;
        private float suspV;
        private float chatterPhase;
        private float breathPhase;
        /// <summary>
        /// Seconds of landing impulse still to deliver, and the rate at which it drains suspension
        /// velocity.
        /// </summary>
        private float landPulseLeft;
        private float landPulseRate;
        private float prevLoad;
        private float prevChatter;
        private Vector3 prevAccel;
        private float env;
        private float grabW;
        private float windup;
        private float spinLead;
        private CritFloat travelS;
        private CritFloat phiS;
        private CritFloat envS;
        private CritFloat grabS;
        private CritFloat windupS;
        private CritFloat spinLeadS;
        private CritFloat spinTuckS;
        private CritFloat headYawS;
        private CritFloat headPitchS;
        private bool landSketchy;
        /// <summary>
        /// True on a non-snap frame where state, forced slot or grab flag changed or any event
        /// fired; every smoothed step of that frame receives it as its hold flag.
        /// </summary>
        private bool hold;
        private RigState lastState;
        private bool lastGrab;
        /// <summary>
        /// Hand kick queued by a landing: 1 for a sketchy landing, 2 for a clean one, 0 for none.
        /// Solve clears it after both arms have read it.
        /// </summary>
        private int pendingKick;
        /// <summary>
        /// Set when a written rotation or measured position is not finite or not unit length;
        /// Measure folds it into metrics.hasNaN.
        /// </summary>
        private bool badValue;
        private bool formActive;
        private bool formRegistered;
        private float lastALat;
        private float lastAN;
        /// <summary>
        /// Inputs saved by FormBeforePelvis so PredictLegs can rerun pelvis placement; predictValid
        /// is true only while the BeforePelvis stage runs.
        /// </summary>
        private bool predictValid;
        private Vector3 predictRoot;
        private Quaternion predictK;
        private float predictSusp;
        private float predictToeSign;
        /// <summary>
        /// Cached delegate for PredictLegs, created once so rebinding the form does not build a new
        /// delegate each time.
        /// </summary>
        private Func<float[], float[], bool> predictDelegate;
        private float airLiftTarget;
        private CritFloat carveS;
        private CritVector3 chestLagFwd;
        private CritVector3 chestLagUp;
        private bool chestLagValid;
        /// <summary>
        /// Share of the body and of the arms taken by grab slots, each multiplied by the airborne
        /// state weight.
        /// </summary>
        private float grabPoseW;
        private float grabArmW;
        private float envTuck;
        private float envHeld;
        /// <summary>
        /// Hips yaw offset in degrees that absorbs a heading jump on rail capture and then eases
        /// back to zero.
        /// </summary>
        private CritFloat carryS;
        /// <summary>
        /// Signed horizontal heading change since the previous frame in degrees, written by
        /// Sanitize.
        /// </summary>
        private float headingJump;
        private float chestLagJump;
        private float bodyYaw;
        /// <summary>
        /// State seen by the previous StepSignals call, used to detect entering and leaving a
        /// grind.
        /// </summary>
        private RigState lastStateForCarry;

        public PoseLibrary Library { get { return library; } }
        public Transform CharacterRoot { get { return characterRoot; } }
        public Transform BoardRoot { get { return board != null ? board.boardRoot : null; } }
        public RigMetrics Metrics { get { return metrics; } }
        public bool ManualStep { get; set; } = false;
        public bool IsBound { get { return bound; } }
        public RigSkeleton Skeleton { get { return skel; } }
        public RiderPose WorkingPose { get { return P; } }
        public Form.FormRegistry Form { get { return form; } }
        public Form.FormContext FormState { get { return fctx; } }
        public float Inclination { get { return phi; } }
        public float Suspension { get { return suspY; } }
        /// <summary>
        /// Lowest base point found by the butter solve, relative to the unshifted input root;
        /// meaningful only while HasButterLow is true.
        /// </summary>
        public Vector3 ButterLowOffset { get; private set; }
        public bool HasButterLow { get; private set; }
        public float ButterContactWeight { get; private set; }
        // Where and how far the butter solver found the ground. Signed metres
        // of board lowering needed for the lowest bone to reach it, + = board
        // raised; negative means the pose already has the deck on the ground.
        public float ButterGapNow { get; private set; } = float.NaN;
        public Vector3 ButterContactPoint { get; private set; }
        // Board long axis under the touch; its weight arrives as ButterContactWeight.
        public Vector3 ButterContactAlong { get; private set; }
        // Where the touch sits along that axis, + toward the nose.
        public float ButterContactFromCentre { get; private set; }
        /// <summary>
        /// Rail contact weight and the gap measured for it; the gap stays NaN on frames where no
        /// rail contact was solved.
        /// </summary>
        public float RailContactWeight { get; private set; }
        public float RailGapNow { get; private set; } = float.NaN;

        /// <summary>
        /// Share of rail contact by slide type: presses always put the base onto the rail, 50-50,
        /// nose and tail slides do so on a rail but not on snow, and every other slide gets none.
        /// </summary>
        public static float RailContactShare(RigSlide slide, bool snow)
        {
            switch (slide)
            {
                case RigSlide.NosePress:
                case RigSlide.TailPress:
                    return 1f;
                case RigSlide.FiftyFifty:
                case RigSlide.Noseslide:
                case RigSlide.Tailslide:
                    return snow ? 0f : 1f;
                default:
                    return 0f;
            }
        }

        public float GrindBridgeWeight { get; private set; }
        public float GrindBridgePitch { get; private set; }
        public float GrindBridgeLift { get; private set; }

        /// <summary>
        /// Returns how much a slide should pitch onto the rail profile. Only 50-50 and press slides
        /// qualify. The board-to-line angle is folded into 0..90° so riding backwards counts like
        /// riding forwards, e.g. 170° becomes 10°. The share then falls from 1 as that angle moves
        /// from angleIn toward angleOut, and the Max guard keeps that range non-empty when angleOut
        /// is not above angleIn.
        /// </summary>
        public static float GrindBridgeShare(RigSlide slide, float boardToLineDeg, float angleIn, float angleOut)
        {
            if (slide != RigSlide.FiftyFifty && slide != RigSlide.NosePress && slide != RigSlide.TailPress) return 0f;
            float a = Mathf.Abs(boardToLineDeg);
            if (a > 90f) a = 180f - a;
            return 1f - RigMath.Smoothstep(angleIn, Mathf.Max(angleOut, angleIn + 0.001f), a);
        }

        // Pitches the deck about the line's cross axis onto the rail profile by
        // the bridge weight, then lowers it so its base meets that profile.
        private bool StepGrindBridge(ref RigInput input, float dt, bool snap, float airborneW,
            ref Vector3 bpos, ref Quaternion rb, out Vector3 bUp, out Vector3 bFwd)
        {
            RigTuning t = tuning;
            // Outputs are cleared first so every early return reports no bridge and an empty
            // profile.
            GrindBridgePitch = 0f;
            GrindBridgeLift = 0f;
            GrindBridgeWeight = 0f;
            bridgeN = 0;
            bFwd = RigMath.SafeNormalize(input.railDirection, input.heading);
            // A usable profile needs at least three points and a count that fits inside the array.
            bool hasProfile = input.hasGrindProfile && input.grindProfile != null
                && input.grindProfileCount >= 3
                && input.grindProfileCount <= input.grindProfile.Length;
            if (hasProfile)
            {
                // A central difference around the middle point gives the line direction under the
                // rider: with 5 points, mid is 2 and the chord runs from point 1 to point 3.
                int mid = (input.grindProfileCount - 1) / 2;
                Vector3 chord = input.grindProfile[Mathf.Min(mid + 1, input.grindProfileCount - 1)]
                    - input.grindProfile[Mathf.Max(mid - 1, 0)];
                if (chord.sqrMagnitude > 1e-8f) bFwd = chord.normalized;
            }
            // The line frame's up is world up with its along-line part removed; a near-vertical
            // line falls back to world up.
            bUp = Vector3.ProjectOnPlane(Vector3.up, bFwd);
            bUp = bUp.sqrMagnitude > 1e-4f ? bUp.normalized : Vector3.up;
            Vector3 boardDir = rb * Vector3.forward;
            // Angle between board and line, measured in the plane across bUp; a board pointing
            // along bUp is treated as 90°.
            Vector3 boardInPlane = boardDir - bUp * Vector3.Dot(boardDir, bUp);
            float angle = boardInPlane.sqrMagnitude > 1e-6f
                ? Vector3.Angle(boardInPlane, bFwd) : 90f;
            float req = GrindBridgeShare(input.slide, angle, t.grindBridgeAngle, t.grindBridgeAngleOut);
            bool onRail = input.state == RigState.Grinding;
            // A snap, the first grinding frame or a zero response jumps the share to its target
            // (zero when snapped off the rail); otherwise it eases only while on the rail.
            if (snap || (onRail && !bridgeWasGrinding)
                || !(t.grindBridgeResponse > 1e-4f))
            {
                if (onRail || snap) bridgeShareS = onRail ? req : 0f;
            }
            else if (onRail)
            {
                // Frame-rate independent ease: when dt equals the response time the share covers
                // about 63% of the remaining gap.
                bridgeShareS = Mathf.Lerp(bridgeShareS, req,
                    1f - Mathf.Exp(-dt / t.grindBridgeResponse));
            }
            bridgeWasGrinding = onRail;
            // Weight is the tuning strength times a ramp on the grinding state weight times the
            // eased share; with grindBridgeFull at 0.2 the ramp completes once the grinding weight
            // reaches 0.2.
            float grind = stateN[(int)RigState.Grinding];
            float w = Mathf.Clamp01(t.grindBridge)
                * (t.grindBridgeFull > 1e-3f ? RigMath.Smoothstep(0f, t.grindBridgeFull, grind) : grind)
                * bridgeShareS;
            // bridgeTurnHave is cleared so the pitch restarts from its target when the bridge
            // engages again.
            if (!(w > 1e-4f) || !hasProfile || !board.HasBaseProfile)
            { bridgeTurnHave = false; return false; }
            // ToProfile fills bridgeX and bridgeY with the profile expressed in the line frame;
            // fewer than three usable points disables the bridge.
            bridgeN = GrindBridge.ToProfile(input.grindProfile, input.grindProfileCount,
                bFwd, bUp, bridgeX, bridgeY);
            if (bridgeN < 3)
            { bridgeN = 0; bridgeTurnHave = false; return false; }
            Vector3 origin = input.rootPosition;
            // A root offset lying below the line by less than 5 cm lifts the pivot onto the line;
            // larger or upward offsets leave the pivot at the root.
            float overhang = RigMath.IsFinite(input.grindRootOffset)
                ? -Vector3.Dot(input.grindRootOffset, bUp) : 0f;
            if (overhang > 0f && overhang < 0.05f) origin += bUp * overhang;
            bridgeOrigin = origin;
            // The board's distance along the line from the pivot, and how closely its forward
            // follows the line, feed the plank fit.
            float along = Vector3.Dot(bpos - origin, bFwd);
            float planeTend = Vector3.Dot(boardDir, bFwd);
            // Slope of a plank fitted to the profile under the board's base relief; a non-finite
            // slope abandons the bridge for this frame.
            float slope = GrindBridge.PlankSlope(bridgeX, bridgeY, bridgeN, along, planeTend,
                board.BaseReliefU, board.BaseReliefB, board.BaseReliefCount,
                t.grindBridgeSmooth, 0.02f, bridgeGX, bridgeGY, bridgeHull, out float samples);
            if (!RigMath.IsFinite(slope)) { bridgeN = 0; return false; }
            // bar is the base frame's pitch relative to the line in degrees, from the frame
            // forward's rise over its run along the line; the run is floored so the angle stays
            // finite.
            Vector3 cradleF = fRot * Vector3.forward;
            Vector3 cradleUp = fRot * Vector3.up;
            float bar = Mathf.Atan2(Vector3.Dot(cradleF, bUp),
                Mathf.Max(1e-4f, Vector3.Dot(cradleF, bFwd))) * Mathf.Rad2Deg;
            // Lowest base depth before pitching, kept so the pitched board can be lowered back to
            // the same depth.
            float basePlunge = board.LowestBase(bpos, rb, P.flexNose, P.flexTail,
                input.rootPosition, cradleUp);
            // Turn needed to lay the deck on the plank: a slope of 0.1 is about 5.7°, so with bar
            // at 2° the turn is about 3.7°.
            float desiredTurn = Mathf.Atan(slope) * Mathf.Rad2Deg - bar;
            // GrindBridgePitchTau is static and shared by every rig; a value of zero or less, or
            // no previous pitch, takes the target directly.
            if (snap || !bridgeTurnHave || !(dt > 0f) || GrindBridgePitchTau <= 0f)
                bridgeTurnS = desiredTurn;
            else
                bridgeTurnS += (desiredTurn - bridgeTurnS)
                    * (1f - Mathf.Exp(-dt / GrindBridgePitchTau));
            bridgeTurnHave = true;
            float targetDeg = bridgeTurnS * w;
            // World elevation of the line, so the plank and frame angles become world pitches that
            // Solve can apply to pelvis and chest.
            float lineWorld = Mathf.Asin(Mathf.Clamp(bFwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            bridgePlankWorld = Mathf.Atan(slope) * Mathf.Rad2Deg + lineWorld;
            bridgeFrameWorld = bar + lineWorld;
            // Rotating about the line's cross axis by the negative angle pitches the deck; the
            // board position swings about the pivot so the pitch does not slide it along the line.
            Vector3 toward = Vector3.Cross(bUp, bFwd);
            Vector3 axis = toward.normalized;
            Quaternion r = Quaternion.AngleAxis(-targetDeg, axis);
            Vector3 prevBPos = bpos;
            rb = RigMath.Normalized(r * rb);
            bpos = origin + r * (bpos - origin);
            Vector3 lowestAxis;
            // Lowest point of the pitched base over the profile; lowering by the weighted
            // difference to basePlunge restores the pre-pitch depth at full weight.
            float lowest = board.LowestOverProfile(bpos, rb, P.flexNose, P.flexTail,
                origin, bFwd, bUp, bridgeX, bridgeY, bridgeN, out lowestAxis);
            if (RigMath.IsFinite(basePlunge) && RigMath.IsFinite(lowest))
            {
                bpos += bUp * (w * (basePlunge - lowest));
            }
            GrindBridgeWeight = w;
            GrindBridgePitch = targetDeg;
            // Net movement along bUp from the pitch swing and the lowering together; Solve lifts
            // the pelvis by a share of it.
            GrindBridgeLift = Vector3.Dot(bpos - prevBPos, bUp);
            return true;
        }

        public RigTuning Tuning { get { return tuning; } }

        /// <summary>
        /// Position of a pose name in the required list, or -1 when it is not listed.
        /// </summary>
        private static int Slot(string name)
        {
            return Array.IndexOf(Required, name);
        }

        /// <summary>
        /// Maps each grab pose to its slot, with -1 for grabs outside the required poses;
        /// StepWeights skips those entries.
        /// </summary>
        private static int[] BuildGrabSlots()
        {
            int[] slots = new int[PoseLibrary.GrabPoses.Length];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = Slot(PoseLibrary.GrabPoses[i]);
            return slots;
        }

        private void Awake()
        {
            // Loads a library only when none was set before Awake, so an earlier SetLibrary call
            // is kept.
            if (library == null)
            {
                string path = libraryPath;
                if (string.IsNullOrEmpty(path))
                {
                    // The path is the argument right after "-poses"; a trailing flag with nothing
                    // after it is ignored.
                    string[] args = Environment.GetCommandLineArgs();
                    int at = Array.IndexOf(args, "-poses");
                    if (at >= 0 && at + 1 < args.Length) path = args[at + 1];
                }
                SetLibrary(PoseLibrary.Load(string.IsNullOrEmpty(path) ? null : path));
            }
            if (source == null)
            {
                // A source given through SetInputSource before Awake takes precedence over the
                // serialized field.
                IRigInputSource fromField = inputSource as IRigInputSource;
                if (fromField != null) source = fromField;
            }
            string error;
            // On failure the rig stays unbound, and Simulate returns at once until a later Bind
            // succeeds.
            if (!Bind(out error))
                Debug.LogError("[Rig] " + name + ": bind failed: " + error);
        }

        private void LateUpdate()
        {
            // ManualStep lets a caller drive Simulate with its own step size instead.
            if (!ManualStep) Simulate(Time.deltaTime);
        }

        public bool Bind(out string error)
        {
            // bound is cleared first so any failed check leaves the rig inert.
            bound = false;
            error = "";
            if (characterRoot == null) { error = "characterRoot is not set"; return false; }
            if (board == null) { error = "board is not set"; return false; }
            if (!skel.Bind(characterRoot, out error)) return false;
            if (!board.Bind(out error)) return false;
            if (!string.IsNullOrEmpty(board.Warnings))
                Debug.LogWarning("[Rig] " + board.Warnings);
            // The negated comparisons reject NaN measurements as well as values that are too
            // small.
            if (!(skel.legLength > 0.1f) || !(skel.armLength > 0.1f) || !(skel.ankleHeight > 0f))
            {
                error = string.Format("skeleton measurements look wrong (leg {0:0.000}, arm {1:0.000}, ankle {2:0.000})",
                    skel.legLength, skel.armLength, skel.ankleHeight);
                return false;
            }
            // Binding height is the mean rest height of the two binding locators, each defaulting
            // to 3 cm when its locator is missing.
            float frontY = 0.03f;
            float rearY = 0.03f;
            if (board.TryGetLocatorRest("Loc_Binding_Front", out Vector3 frontPos, out Quaternion _)) frontY = frontPos.y;
            if (board.TryGetLocatorRest("Loc_Binding_Rear", out Vector3 rearPos, out Quaternion _)) rearY = rearPos.y;
            bindingHeight = 0.5f * (frontY + rearY);
            // Springs switch to manual stepping because Simulate steps them after the pose is
            // solved; they capture their rest state here, before any posing.
            if (springs != null)
            {
                springs.manualStep = true;
                if (springs.skeletonRoot == null) springs.skeletonRoot = characterRoot;
                springs.BindAtRest();
            }
            if (library == null) SetLibrary(new PoseLibrary());
            ResolveLocators();
            // Seeds previous local rotations so the first measured angular speed compares against
            // the bound pose.
            for (int i = 0; i < 23; i++) prevLocal[i] = skel.bones[i].localRotation;
            bound = true;
            snapNext = true;
            // Form binding comes last because it hands over the skeleton, board, library, tuning
            // and binding height prepared above.
            BindForm();
            return true;
        }

        private void BindForm()
        {
            // Discovered extensions are registered once per component, so repeated binds do not
            // register them twice.
            if (!formRegistered)
            {
                form.RegisterDiscovered();
                formRegistered = true;
            }
            if (predictDelegate == null) predictDelegate = PredictLegs;
            fctx.rig = this;
            fctx.skeleton = skel;
            fctx.board = board;
            fctx.library = library;
            fctx.tuning = tuning;
            fctx.stance = stance;
            fctx.toeSign = StanceMap.ToeSign(stance);
            fctx.bindingHeight = bindingHeight;
            fctx.pose = P;
            fctx.predictLegs = predictDelegate;
            // The registry is marked dirty and every extension is rebound with the filled context,
            // then the tuning is pushed into the spring chains.
            form.MarkDirty();
            form.BindAll(fctx);
            ApplyDreadTuning();
        }

        private void ApplyDreadTuning()
        {
            ApplySpringTuning(springs, tuning);
        }

        public static void ApplySpringTuning(SpringChains springs, RigTuning tuning)
        {
            // Static so other code can push the same tuning into any SpringChains; a missing
            // springs object or tuning does nothing.
            if (springs == null || tuning == null) return;
            SpringParams dread = new SpringParams(tuning.dreadStiffness, tuning.dreadDrag, tuning.dreadGravity, 0.018f);
            dread.windScale = tuning.dreadWindScale;
            dread.liftLimit = tuning.dreadLiftLimit;
            dread.swingLimit = tuning.dreadSwingLimit;
            dread.rootStiffness = tuning.dreadRootStiffness;
            dread.rootWindCut = tuning.dreadRootWindCut;
            dread.tipDrag = tuning.dreadTipDrag;
            dread.capAboveRoot = tuning.dreadCapAboveRoot;
            // chainCarryPull acts as a switch: values above 0.5 turn carry pull on for dreads, for
            // other hair and for the hood.
            dread.carryPull = tuning.chainCarryPull > 0.5f;
            springs.SetDreadParams(dread);
            springs.SetOtherHairCarryPull(tuning.chainCarryPull > 0.5f);
            SpringParams hood = SpringMath.PresetFor("Hood");
            hood.carryPull = tuning.chainCarryPull > 0.5f;
            hood.stiffness = tuning.hoodStiffness;
            hood.drag = tuning.hoodDrag;
            hood.gravity = tuning.hoodGravity;
            springs.SetHoodParams(hood);
            // Negative hold settings are passed to the springs as NaN; a non-negative air hold is
            // also clamped to 0..1.
            springs.hoodHoldFrame = tuning.hoodHoldFrame >= 0f ? tuning.hoodHoldFrame : float.NaN;
            springs.hoodAirHold = tuning.hoodAirHold >= 0f ? Mathf.Clamp01(tuning.hoodAirHold) : float.NaN;
            springs.hoodAirGravity = tuning.hoodAirGravity;
            springs.hairAirHold = Mathf.Clamp01(tuning.chainAirHold);
            springs.gravityHold = tuning.chainGravityHold;
            springs.gravityHoldFrame = tuning.chainGravityHoldFrame;
            springs.colliderScale = tuning.chainColliderScale;
        }

        public void RegisterExtension(Form.FormExtension e)
        {
            form.Register(e);
            // An extension registered after binding is bound at once with the current library and
            // tuning; before binding, BindForm binds it along with the rest.
            if (bound && e != null)
            {
                fctx.library = library;
                fctx.tuning = tuning;
                e.Bind(fctx);
            }
        }

        public void SetInputSource(IRigInputSource src)
        {
            source = src;
            // The serialized field becomes null when the source is not a MonoBehaviour, while
            // source still holds it.
            inputSource = src as MonoBehaviour;
        }

        public void SetLibrary(PoseLibrary lib)
        {
            // A null library becomes an empty one and a library without tuning gets default
            // tuning, so slot lookups and tuning reads have something to work on.
            library = lib ?? new PoseLibrary();
            if (library.tuning == null) library.tuning = new RigTuning();
            tuning = library.tuning;
            for (int i = 0; i < Required.Length; i++)
                slotPose[i] = library.FindOrNeutral(Required[i]);
            slotPose[ExtraSlot] = null;
            forcedSlot = -1;
            // The forced pose is looked up again by name, since slot contents and the extra pose
            // now come from the new library.
            if (!string.IsNullOrEmpty(forcedName)) ForcePose(forcedName);
            ResolveLocators();
            form.MarkDirty();
            if (bound) BindForm();
        }

        public void ForcePose(string poseName)
        {
            // The name is kept even when no pose matches, so a later SetLibrary retries it; an
            // empty name clears the force.
            forcedName = poseName;
            forcedSlot = -1;
            if (string.IsNullOrEmpty(poseName) || library == null) return;
            int slot = Slot(poseName);
            if (slot >= 0)
            {
                forcedSlot = slot;
                return;
            }
            RiderPose pose = library.Find(poseName);
            if (pose == null)
            {
                Debug.LogWarning("[Rig] ForcePose: no pose named " + poseName);
                return;
            }
            // A pose outside the required list goes into the extra slot, and its arm locators are
            // resolved for the current stance.
            slotPose[ExtraSlot] = pose;
            forcedSlot = ExtraSlot;
            ResolveLocators();
        }

        public void ResetState()
        {
            snapNext = true;
            if (springs != null) springs.ResetState();
        }

        private void ResolveLocators()
        {
            // Caches stance-mapped locator names for each slot's front and rear arm goals, with an
            // empty string where a slot has no pose or no arm goal.
            for (int i = 0; i < SlotCount; i++)
            {
                RiderPose pose = slotPose[i];
                frontLoc[i] = pose != null && pose.frontArm != null ? StanceMap.Locator(pose.frontArm.locator, stance) : "";
                rearLoc[i] = pose != null && pose.rearArm != null ? StanceMap.Locator(pose.rearArm.locator, stance) : "";
            }
            resolvedStance = stance;
        }

        public void Simulate(float dt)
        {
            // Rejects zero, negative, NaN and infinite steps before any state changes.
            if (!bound || !(dt > 0f) || float.IsInfinity(dt)) return;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            dt = Mathf.Min(dt, MaxStep);
            if (stance != resolvedStance) ResolveLocators();
            // Without a source the rig poses from an idle input at the character root.
            RigInput input = source != null ? source.Sample(dt) : RigInput.Idle(characterRoot.position);
            // The snap request is consumed here; an input reset event snaps this frame too.
            bool snap = snapNext || input.evReset;
            snapNext = false;
            Sanitize(ref input);
            badValue = false;
            hold = !snap && (input.state != lastState || forcedSlot != lastForced || input.grab != lastGrab
                || input.evPopped || input.evLanded || input.evPushed || input.evTakeoff || input.evBailed);
            lastState = input.state;
            lastForced = forcedSlot;
            lastGrab = input.grab;
            float toeSign = StanceMap.ToeSign(stance);
            form.Refresh(tuning);
            formActive = form.AnyActive;
            if (formActive) BeginForm(ref input, dt, snap, toeSign);
            // Keeps last frame's base rotation before StepSignals rebuilds it; SolveArm
            // interpolates hand targets between the two.
            fRotPrev = fRot;
            StepSignals(ref input, dt, snap);
            if (snap)
            {
                fRotPrev = fRot;
            }
            else if (Mathf.Abs(chestLagJump) > 1e-4f)
            {
                // After a heading jump, previous hand goal points are re-expressed in the new
                // frame and the previous frame is set equal to the current one, so the hand
                // springs do not read the jump as hand motion.
                Quaternion jump = Quaternion.Inverse(fRot) * fRotPrev;
                for (int i = 0; i < 2; i++) handGoalPrevLocal[i] = jump * handGoalPrevLocal[i];
                fRotPrev = fRot;
            }
            // Stage order matters: signals, form AfterSignals, pose weights, form pose stages,
            // then Solve, which reads everything produced before it.
            if (formActive) FormAfterSignals();
            StepWeights(ref input, dt, snap, toeSign);
            if (formActive) FormAfterPoseBlend();
            Solve(ref input, dt, snap, toeSign);
            long chainStart = System.Diagnostics.Stopwatch.GetTimestamp();
            if (springs != null)
            {
                if (snap)
                    springs.ResetState();
                else
                    StepSprings(springs, tuning,
                        input.hasRideSignals && RigMath.IsFinite(input.relativeWind) ? input.relativeWind : -input.velocity,
                        input.velocity, input.state == RigState.Airborne, input.acceleration, sinceTakeoff, dt);
            }
            float chainMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - chainStart) * 1000d
                / System.Diagnostics.Stopwatch.Frequency);
            Measure(dt, snap);
            metrics.chainMs = chainMs;
            if (springs != null)
            {
                metrics.hairMs = springs.LastHairMs;
                metrics.garmentMs = springs.LastGarmentMs;
            }
            // Total time is measured from the start of the call, so it includes the chain step.
            metrics.solveMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000d
                / System.Diagnostics.Stopwatch.Frequency);
        }

        private static float Finite(float v, float fallback)
        {
            return RigMath.IsFinite(v) ? v : fallback;
        }

        private void Sanitize(ref RigInput input)
        {
            // Non-finite values get fallbacks so the rest of the step only sees finite input; the
            // root falls back to the last finite root.
            if (!RigMath.IsFinite(input.rootPosition)) input.rootPosition = lastRoot;
            lastRoot = input.rootPosition;
            input.surfaceNormal = RigMath.SafeNormalize(input.surfaceNormal, Vector3.up);
            input.heading = RigMath.SafeNormalize(input.heading, lastHeading);
            // Signed yaw between last and current heading, both projected flat, in degrees: a turn
            // from +z to +x gives 90.
            headingJump = Vector3.SignedAngle(Vector3.ProjectOnPlane(lastHeading, Vector3.up),
                Vector3.ProjectOnPlane(input.heading, Vector3.up), Vector3.up);
            lastHeading = input.heading;
            if (!RigMath.IsFinite(input.velocity)) input.velocity = Vector3.zero;
            if (!RigMath.IsFinite(input.acceleration)) input.acceleration = Vector3.zero;
            input.railDirection = RigMath.SafeNormalize(input.railDirection, input.heading);
            input.yawRate = Finite(input.yawRate, 0f);
            input.forwardSpeed = Finite(input.forwardSpeed, 0f);
            input.steer = Mathf.Clamp(Finite(input.steer, 0f), -1f, 1f);
            input.brake = Mathf.Clamp01(Finite(input.brake, 0f));
            input.popCharge = Mathf.Clamp01(Finite(input.popCharge, 0f));
            input.airTime = Mathf.Max(0f, Finite(input.airTime, 0f));
            input.airYawRate = Finite(input.airYawRate, 0f);
            input.landingImpact = Mathf.Max(0f, Finite(input.landingImpact, 0f));
            // A NaN or negative time to impact becomes +infinity, which the IsFinite checks
            // downstream treat as no predicted impact.
            if (float.IsNaN(input.timeToImpact) || input.timeToImpact < 0f)
                input.timeToImpact = float.PositiveInfinity;
            input.grabId = Mathf.Clamp(input.grabId, 0, GrabSlots.Length - 1);
            if ((int)input.state < 0 || (int)input.state >= StateCount)
                input.state = RigState.Grounded;
        }

        private void StepSignals(ref RigInput input, float dt, bool snap)
        {
            RigTuning t = tuning;
            Vector3 normal = input.surfaceNormal;
            // A form frame normal replaces the surface normal when it is finite and longer than
            // 0.5.
            if (formActive && RigMath.IsFinite(fctx.frameNormal) && fctx.frameNormal.sqrMagnitude > 0.25f)
                normal = fctx.frameNormal.normalized;
            // The base frame is rebuilt from heading and the smoothed up, with the previous frame
            // passed in as well.
            Vector3 frameUp = frameUpS.Step(normal, t.frameResponse, dt, snap, false);
            fRot = PoseMath.BaseFrame(input.heading, frameUp, fRot);
            Vector3 fRight = fRot * Vector3.right;
            Vector3 fUp = fRot * Vector3.up;
            bool onSnow = input.state == RigState.Grounded || input.state == RigState.Buttering;
            float speed = input.velocity.magnitude;
            float fwdSpeed = input.forwardSpeed;
            if (snap)
            {
                grabPoseW = 0f;
                grabArmW = 0f;
            }
            // While airborne with a grab pose showing, the travel sign is frozen so chest twist
            // does not swap mid-grab when forward speed changes sign.
            bool holdTravel = !snap && t.airTravelHold > 0.5f && input.state == RigState.Airborne && grabPoseW > 0.01f;
            if (!holdTravel)
            {
                // Inside the dead band the sign keeps its last value; only a snap picks one from
                // the raw speed there.
                if (fwdSpeed > t.travelDeadBand) travelSign = 1f;
                else if (fwdSpeed < -t.travelDeadBand) travelSign = -1f;
                else if (snap) travelSign = fwdSpeed < 0f ? -1f : 1f;
            }
            if (snap)
            {
                chatterPhase = 0f;
                breathPhase = 0f;
                landSketchy = false;
            }
            travel = Mathf.Clamp(travelS.Step(travelSign, t.travelResponse, dt, snap, false), -1f, 1f);
            float aLat = Vector3.Dot(input.acceleration, fRight);
            float aN = Vector3.Dot(input.acceleration, fUp);
            float leanMax = Mathf.Max(t.inclineMax, 0.001f);
            float phiTarget = 0f;
            if (onSnow)
            {
                // Lateral acceleration mixes the measured value with speed times yaw rate by
                // inclineFeedForward: at 10 m/s and 30°/s the feed-forward term is 5.24 m/s²,
                // giving atan2(5.24, 9.81) ≈ 28° before gain and clamp.
                float lateral = Mathf.Lerp(aLat, fwdSpeed * input.yawRate * Mathf.Deg2Rad, t.inclineFeedForward);
                phiTarget = Mathf.Clamp(t.inclineGain * Mathf.Atan2(lateral, 9.81f) * Mathf.Rad2Deg, -leanMax, leanMax);
            }
            float phiResponse = t.inclineResponse;
            if (formActive)
            {
                if (!float.IsNaN(fctx.phiTarget)) phiTarget = fctx.phiTarget;
                if (!float.IsNaN(fctx.phiResponse)) phiResponse = fctx.phiResponse;
            }
            lastALat = aLat;
            lastAN = aN;
            phi = phiS.Step(phiTarget, phiResponse, dt, snap, hold);
            // Edge adds edgeExtra in proportion to lean, reaching the full extra at maximum lean.
            edge = phi + t.edgeExtra * Mathf.Clamp(phi / leanMax, -1f, 1f);
            if (snap)
            {
                suspY = 0f;
                suspV = 0f;
                landPulseLeft = 0f;
            }
            // The suspension is integrated in equal substeps of length h.
            int steps = RigMath.Substeps(dt);
            float h = dt / steps;
            float omega = TwoPi * t.suspFrequency;
            float damping = t.suspDamping;
            if (formActive)
            {
                if (!float.IsNaN(fctx.suspFrequency)) omega = TwoPi * fctx.suspFrequency;
                if (!float.IsNaN(fctx.suspDamping)) damping = fctx.suspDamping;
            }
            // Limits scale with leg length: a suspMin of -0.2 on a 0.9 m leg bottoms out at -0.18
            // m.
            float suspLo = t.suspMin * skel.legLength;
            float suspHi = t.suspMax * skel.legLength;
            float chatterOmega = TwoPi * t.chatterHz;
            // Chatter forcing is an acceleration amplitude (amp times omega squared) that grows
            // with speed up to 15 m/s; at 7.5 m/s it is half.
            float chatter = onSnow ? t.chatterAmp * chatterOmega * chatterOmega * Mathf.Clamp01(speed / 15f) : 0f;
            float load = onSnow ? t.suspAccelGain * aN : 0f;
            if (formActive && !float.IsNaN(fctx.suspLoadScale)) load *= Mathf.Clamp01(fctx.suspLoadScale);
            if (snap)
            {
                // On snap the forcing history jumps to current values so the next frame does not
                // ramp from stale ones.
                prevLoad = load;
                prevChatter = chatter;
            }
            // A snap skips integration, leaving the suspension at rest.
            int runSteps = snap ? 0 : steps;
            for (int s = 0; s < runSteps; s++)
            {
                // Forcing ramps from last frame's values to this frame's across the substeps; on
                // hold frames the previous values are used for every substep.
                float blend = hold ? 0f : (s + 1f) / steps;
                chatterPhase += chatterOmega * h;
                if (chatterPhase > TwoPi) chatterPhase -= TwoPi;
                // Damped spring: restoring and damping terms, minus the load from normal
                // acceleration, plus the chatter sine.
                float acc = -omega * omega * suspY - 2f * damping * omega * suspV
                    - Mathf.Lerp(prevLoad, load, blend)
                    + Mathf.Lerp(prevChatter, chatter, blend) * Mathf.Sin(chatterPhase);
                // The landing pulse spreads its velocity change over kickTime, so the total
                // drained equals the kick.
                if (landPulseLeft > 0f)
                {
                    float pulse = Mathf.Min(h, landPulseLeft);
                    suspV -= landPulseRate * pulse;
                    landPulseLeft -= pulse;
                }
                // Velocity is updated before position (semi-implicit Euler).
                suspV += acc * h;
                suspY += suspV * h;
                // At either limit the position is clamped and only velocity pushing further
                // outward is removed.
                if (suspY < suspLo)
                {
                    suspY = suspLo;
                    if (suspV < 0f) suspV = 0f;
                }
                else if (suspY > suspHi)
                {
                    suspY = suspHi;
                    if (suspV > 0f) suspV = 0f;
                }
            }
            prevLoad = load;
            prevChatter = chatter;
            // A landing queues a kick scaled by impact, or a form override: kick 2 over 0.1 s
            // drains 20 units of velocity per second for 0.1 s, while a near-zero kick time
            // applies it at once.
            if (input.evLanded)
            {
                float kick = formActive && !float.IsNaN(fctx.landingKick) ? fctx.landingKick : t.landingKick * input.landingImpact;
                float kickTime = formActive && !float.IsNaN(fctx.landingKickTime) ? fctx.landingKickTime : t.landingKickTime;
                if (kickTime > 1e-4f)
                {
                    landPulseRate = kick / kickTime;
                    landPulseLeft = kickTime;
                }
                else
                {
                    suspV -= kick;
                }
            }
            if (!snap) breathPhase += TwoPi * t.breatheHz * dt;
            if (breathPhase > TwoPi) breathPhase -= TwoPi;
            grabW = Mathf.Clamp01(grabS.Step(input.grab ? 1f : 0f, t.grabResponse, dt, snap, hold));
            float envTarget = 0f;
            envTuck = 0f;
            if (input.state == RigState.Airborne)
            {
                // Tuck target ramps with air time, mixing a smoothstep with a quadratic ease-out
                // by tuckEaseOut; halfway through tuckInTime the ease-out part gives 0.75.
                float tuckIn = Mathf.Clamp01(input.airTime / Mathf.Max(t.tuckInTime, 1e-4f));
                envTarget = Mathf.Lerp(RigMath.Smoothstep(0f, t.tuckInTime, input.airTime),
                    1f - (1f - tuckIn) * (1f - tuckIn), Mathf.Clamp01(t.tuckEaseOut));
                envTuck = envTarget;
                float extend = 1f;
                // Near a predicted impact the tuck is released, extend rising from extendEnd to
                // before as time to impact grows. before is capped by a share of the whole flight,
                // e.g. 0.3 of a 1 s flight gives 0.3 s, with 0.06 s as the floor of that share.
                if (RigMath.IsFinite(input.timeToImpact))
                {
                    float before = t.extendBeforeImpact;
                    if (t.extendFlightShare > 0f)
                        before = Mathf.Min(before, Mathf.Max(0.06f, t.extendFlightShare * (input.airTime + input.timeToImpact)));
                    float extendEnd = Mathf.Max(0f, t.extendEnd);
                    extend = RigMath.Smoothstep(extendEnd, Mathf.Max(extendEnd + 0.02f, before), input.timeToImpact);
                }
                // A held grab resists that release, pulling extend toward 1 by the grab weight.
                float grabHold = formActive && !float.IsNaN(fctx.envGrabHold) ? Mathf.Clamp01(fctx.envGrabHold) : grabS.value;
                envTarget *= Mathf.Lerp(extend, 1f, grabHold);
            }
            env = envS.Step(envTarget, t.envelopeResponse, dt, snap, hold);
            if (snap)
            {
                // Large timer values keep pop and push overlays and landing effects off after a
                // snap.
                sincePop = 1000f;
                sincePush = 1000f;
                sinceLand = 1000f;
                sinceTakeoff = 1000f;
                sinceBail = 1000f;
            }
            sincePop = input.evPopped ? 0f : sincePop + dt;
            sincePush = input.evPushed ? 0f : sincePush + dt;
            sinceTakeoff = input.evTakeoff ? 0f : sinceTakeoff + dt;
            sinceBail = input.evBailed ? 0f : sinceBail + dt;
            if (input.evLanded)
            {
                sinceLand = 0f;
                landSketchy = input.landingSketchy;
                // A sketchy landing also starts the chest wobble applied in Solve.
                pendingKick = landSketchy ? 1 : 2;
            }
            else
            {
                sinceLand += dt;
            }
            // Winds the chest against the steer while a pop is charged on the ground; the response
            // reuses half of windupDecay.
            float windupTarget = input.state == RigState.Grounded && input.popCharge > 0f
                ? -input.steer * t.windupChest * input.popCharge : 0f;
            windup = windupS.Step(windupTarget, t.windupDecay * 0.5f, dt, snap, hold);
            // Spin lead grows with air yaw rate, reaching spinLeadChest at 360°/s, and is rescaled
            // toward grabSpinLeadScale as grab weight rises.
            float leadTarget = input.state == RigState.Airborne
                ? Mathf.Clamp(input.airYawRate / 360f, -1f, 1f) * t.spinLeadChest : 0f;
            leadTarget *= Mathf.Lerp(1f, t.grabSpinLeadScale, grabW);
            spinLead = spinLeadS.Step(leadTarget, t.spinLeadResponse, dt, snap, hold);
            // On rail capture the hips yaw is offset by the negated heading jump and eases back to
            // zero, so the body turns onto the rail gradually; chestLagJump passes the same jump
            // on to the chest lag and hand springs.
            if (snap || !(t.railCaptureCarry > 0f))
            {
                carryS.Snap(0f);
            }
            else if (input.state == RigState.Grinding && lastStateForCarry != RigState.Grinding && RigMath.IsFinite(headingJump))
            {
                carryS.Snap(carryS.value - headingJump);
                carryS.target = 0f;
                chestLagJump = headingJump;
            }
            else
            {
                carryS.Step(0f, t.railCaptureCarry, dt, false, false);
            }
            // Leaving a rail with trick signals also forwards the heading jump to the chest lag.
            if (!snap && input.hasTrickSignals && lastStateForCarry == RigState.Grinding
                && input.state != RigState.Grinding && RigMath.IsFinite(headingJump) && Mathf.Abs(headingJump) > 0.001f)
            {
                chestLagJump = headingJump;
            }
            lastStateForCarry = input.state;
        }

        private void StepWeights(ref RigInput input, float dt, bool snap, float toeSign)
        {
            RigTuning t = tuning;
            int state = (int)input.state;
            float total = 0f;
            // State weights are smoothed separately and normalized to sum to 1: values 0.6 and 0.6
            // become 0.5 each, and a zero total falls back to the current state alone.
            for (int i = 0; i < StateCount; i++)
            {
                stateS[i].Step(i == state ? 1f : 0f, t.stateResponse, dt, snap, hold);
                total += Mathf.Max(0f, stateS[i].value);
            }
            for (int i = 0; i < StateCount; i++)
                stateN[i] = total > 1e-5f ? Mathf.Max(0f, stateS[i].value) / total : (i == state ? 1f : 0f);
            float speed = input.velocity.magnitude;
            float charge = input.popCharge;
            float leanMax = Mathf.Max(formActive && !float.IsNaN(fctx.carveLeanMax) ? fctx.carveLeanMax : t.inclineMax, 0.001f);
            bool bodyOwn = formActive && !float.IsNaN(fctx.poseResponse);
            float bodyResponse = bodyOwn ? fctx.poseResponse : t.poseResponse;
            PoseMath.ClearWeights(rideW);
            // The ride mix starts at neutral, then blends toward crouch by pop charge, tuck
            // between 13 and 20 m/s when not charging, idle below 0.3 to 1.5 m/s, a carve side and
            // brake.
            rideW[sNeutral] = 1f;
            PoseMath.LerpWeights(rideW, sCrouch, charge);
            PoseMath.LerpWeights(rideW, sTuck, RigMath.Smoothstep(13f, 20f, speed) * (1f - charge));
            PoseMath.LerpWeights(rideW, sIdle, 1f - RigMath.Smoothstep(0.3f, 1.5f, speed));
            // Carve amount is the signed edge through a smoothstep up to carveFullEdge, or lean
            // over maximum lean when carveFullEdge is not set.
            float carveTarget = t.carveFullEdge > 0f
                ? Mathf.Sign(edge) * RigMath.Smoothstep(0f, t.carveFullEdge, Mathf.Abs(edge))
                : phi / leanMax;
            float carve = carveS.Step(carveTarget, Mathf.Max(t.carveBlendResponse, 0f), dt,
                snap || !(t.carveBlendResponse > 0f), hold);
            // Toe or heel carve is picked by the sign of carve times the stance toe sign.
            PoseMath.LerpWeights(rideW, carve * toeSign >= 0f ? sCarveToe : sCarveHeel, Mathf.Abs(carve));
            PoseMath.LerpWeights(rideW, sBrake, input.brake * RigMath.Smoothstep(1f, 4f, speed));
            PoseMath.ClearWeights(airW);
            airW[sAir] = 1f;
            PoseMath.LerpWeights(airW, GrabSlots[input.grabId], grabW);
            // Air board lift is the weighted lift of the air mix; a forced pose uses its own lift.
            airLiftTarget = 0f;
            for (int i = 0; i < SlotCount; i++)
            {
                if (airW[i] != 0f && slotPose[i] != null)
                    airLiftTarget += airW[i] * slotPose[i].boardLift;
            }
            if (forcedSlot >= 0 && slotPose[forcedSlot] != null)
                airLiftTarget = slotPose[forcedSlot].boardLift;
            // Normalized state weights distribute: index 0 scales the ride mix, 1 the air mix, and
            // 2, 3 and 4 go to the slide, butter and bail slots.
            PoseMath.ClearWeights(targetW);
            PoseMath.AddWeights(targetW, rideW, stateN[0]);
            PoseMath.AddWeights(targetW, airW, stateN[1]);
            targetW[sButter] += stateN[3];
            targetW[sSlide] += stateN[2];
            targetW[sBail] += stateN[4];
            // Pop and push overlays fade linearly: with popOverlayTime 0.3 s and 0.1 s since pop,
            // the pop slot blends in by 0.67.
            if (sincePop < t.popOverlayTime)
                PoseMath.LerpWeights(targetW, sPop, 1f - sincePop / Mathf.Max(t.popOverlayTime, 1e-4f));
            if (sincePush < t.pushOverlayTime)
                PoseMath.LerpWeights(targetW, sPush, 1f - sincePush / Mathf.Max(t.pushOverlayTime, 1e-4f));
            // A forced pose replaces every other weight.
            if (forcedSlot >= 0 && slotPose[forcedSlot] != null)
            {
                PoseMath.ClearWeights(targetW);
                targetW[forcedSlot] = 1f;
            }
            PoseMath.ClearBody(P);
            float sum = 0f;
            // When a form sets its own pose response, the body blends from separately smoothed
            // weights while the arms keep using w.
            float[] bodyW = bodyOwn ? wBody : w;
            for (int i = 0; i < SlotCount; i++)
            {
                w[i] = wS[i].Step(targetW[i], t.poseResponse, dt, snap, hold);
                wBody[i] = wBodyS[i].Step(targetW[i], bodyOwn ? bodyResponse : t.poseResponse, dt, snap, hold);
            }
            // grabBodyHold keeps grab body weight at least that fraction of the arm weight, so the
            // body pose does not trail a grabbing arm.
            if (bodyOwn && t.grabBodyHold > 0f)
            {
                for (int i = 0; i < GrabSlots.Length; i++)
                {
                    int slot = GrabSlots[i];
                    if (slot >= 0)
                        wBody[slot] = Mathf.Max(wBody[slot], w[slot] * Mathf.Clamp01(t.grabBodyHold));
                }
            }
            for (int i = 0; i < SlotCount; i++)
            {
                if (slotPose[i] != null) sum += bodyW[i];
            }
            grabArmW = 0f;
            for (int i = 0; i < GrabSlots.Length; i++)
            {
                if (GrabSlots[i] >= 0) grabArmW += Mathf.Max(0f, w[GrabSlots[i]]);
            }
            grabArmW = Mathf.Clamp01(grabArmW) * Mathf.Clamp01(stateN[1]);
            envHeld = env;
            // While the arm grab is nearly full, envelope and air lift are held so the board stays
            // up at the hand; a forced pose disables this.
            if (t.grabEnvHoldArm > 0f && forcedSlot < 0)
            {
                float armHold = Mathf.Clamp01(t.grabEnvHoldArm) * RigMath.Smoothstep(0.9f, 0.99f, grabArmW);
                int grabSlot = GrabSlots[input.grabId];
                if (armHold > grabW && grabSlot >= 0 && slotPose[grabSlot] != null && slotPose[sAir] != null)
                    airLiftTarget = Mathf.Lerp(slotPose[sAir].boardLift, slotPose[grabSlot].boardLift, armHold);
                envHeld = Mathf.Max(env, armHold * envTuck);
            }
            grabPoseW = 0f;
            // Body poses blend with weights normalized over slots that have a pose; with no weight
            // at all the neutral pose is used.
            if (sum > 1e-4f)
            {
                float inv = 1f / sum;
                for (int i = 0; i < SlotCount; i++)
                {
                    if (Mathf.Abs(bodyW[i]) > 1e-5f && slotPose[i] != null)
                        PoseMath.AddBody(P, slotPose[i], bodyW[i] * inv);
                }
                for (int i = 0; i < GrabSlots.Length; i++)
                {
                    if (GrabSlots[i] >= 0 && slotPose[GrabSlots[i]] != null)
                        grabPoseW += Mathf.Max(0f, bodyW[GrabSlots[i]]) * inv;
                }
                grabPoseW = Mathf.Clamp01(grabPoseW) * Mathf.Clamp01(stateN[1]);
            }
            else
            {
                PoseMath.AddBody(P, slotPose[sNeutral], 1f);
            }
        }

        private void Solve(ref RigInput input, float dt, bool snap, float toeSign)
        {
            RigTuning t = tuning;
            // The chest-lag jump is consumed once per frame.
            float lagJump = chestLagJump;
            chestLagJump = 0f;
            Transform[] bones = skel.bones;
            Vector3 root = input.rootPosition;
            if (formActive && RigMath.IsFinite(fctx.rootShift)) root += fctx.rootShift;
            Vector3 fFwd = fRot * Vector3.forward;
            Vector3 fUp = fRot * Vector3.up;
            float air = stateN[1];
            bodyYaw = formActive && RigMath.IsFinite(fctx.bodyYawAdd) ? fctx.bodyYawAdd : 0f;
            Vector3 bodyFwd = Mathf.Abs(bodyYaw) > 1e-4f ? Quaternion.AngleAxis(bodyYaw, fUp) * fFwd : fFwd;
            // Ollie pitch is a half sine over ollieTime, peaking at half that time.
            float ollie = sincePop < t.ollieTime
                ? t.olliePitch * Mathf.Sin(Mathf.PI * sincePop / Mathf.Max(t.ollieTime, 1e-4f)) : 0f;
            // Yaw and roll follow the stance toe sign; the edge angle adds to the board roll.
            float yaw = P.boardYaw * toeSign;
            float pitch = P.boardPitch + ollie;
            float roll = P.boardRoll * toeSign + edge;
            // Board lift blends the pose lift toward the air lift target by airLiftDirect and
            // scales it by the envelope, or by the held envelope when the grab hold is tuned on.
            float lift = Mathf.Lerp(P.boardLift, airLiftTarget, Mathf.Clamp01(t.airLiftDirect))
                * (t.grabEnvHoldArm > 0f ? envHeld : env);
            if (formActive)
            {
                yaw += fctx.boardYawAdd;
                pitch = P.boardPitch + ollie * fctx.ollieScale + fctx.boardPitchAdd;
                roll += fctx.boardRollAdd;
                lift += fctx.boardLiftAdd;
            }
            Quaternion rb = RigMath.Normalized(PoseMath.BoardRotation(fRot, yaw, pitch, roll));
            Vector3 contact = PoseMath.BoardContactOffset(fRot, yaw, pitch, roll, t.boardWidth * 0.5f, t.boardContactHalfLength);
            // The contact offset fades out with the air weight, so in the air the board hangs from
            // the root by lift alone.
            Vector3 bpos = root + contact * (1f - air) + fUp * lift;

            ButterGapNow = float.NaN;
            HasButterLow = false;
            ButterContactWeight = 0f;
            float butter = stateN[3];
            // Butter contact strength ramps with the butter state weight and fades out in the air.
            float butterW = Mathf.Clamp01(t.butterContact)
                * (t.butterContactFull > 1e-3f ? RigMath.Smoothstep(0f, t.butterContactFull, butter) : butter)
                * (1f - air);
            if (butterW > 1e-4f && board.HasBaseProfile)
            {
                // Ground is the root, moved along frame up to a snow sample when one lies within
                // butterSnowReach.
                Vector3 ground = root;
                if (input.hasSnowUnderBoard && RigMath.IsFinite(input.snowUnderBoard))
                {
                    float snowUp = Vector3.Dot(input.snowUnderBoard - root, fUp);
                    if (Mathf.Abs(snowUp) <= t.butterSnowReach) ground = root + fUp * snowUp;
                }
                Vector3 lowPoint;
                float gap = board.LowestBase(bpos, rb, P.flexNose, P.flexTail, ground, fUp, out lowPoint);
                if (RigMath.IsFinite(gap))
                {
                    ButterGapNow = gap;
                    Vector3 boardFwd = rb * Vector3.forward;
                    Vector3 boardRight = rb * Vector3.right;
                    ButterContactFromCentre = Vector3.Dot(lowPoint - bpos, boardFwd);
                    // The contact point is the low point moved onto the board centreline and then
                    // dropped onto the ground plane.
                    Vector3 onLine = lowPoint - boardRight * Vector3.Dot(lowPoint - bpos, boardRight);
                    // Lowers the board so its lowest point sits butterContactDepth below ground at
                    // full weight: gap 0.05 and depth 0.01 move it down 0.06 m.
                    bpos += fUp * (butterW * (-t.butterContactDepth - gap));
                    ButterLowOffset = lowPoint - input.rootPosition;
                    HasButterLow = true;
                    ButterContactPoint = onLine - fUp * Vector3.Dot(onLine - ground, fUp);
                    ButterContactAlong = boardFwd;
                    ButterContactWeight = butterW;
                }
            }

            bool bridged = StepGrindBridge(ref input, dt, snap, air, ref bpos, ref rb, out Vector3 bUp, out Vector3 bFwd);
            RailGapNow = float.NaN;
            // Rail contact share is zero while rail hopping.
            float railShare = RailContactShare(input.slide, input.grindSnow) * (input.railHopping ? 0f : 1f);
            railShareS = snap || !(t.railContactResponse > 1e-4f)
                ? railShare
                : Mathf.Lerp(railShareS, railShare, 1f - Mathf.Exp(-dt / t.railContactResponse));
            float railW = Mathf.Clamp01(t.railContact) * stateN[2] * railShareS * (1f - air);
            RailContactWeight = railW;
            if (railW > 1e-4f && board.HasBaseProfile)
            {
                float gap = float.NaN;
                // A nose or tail slide counts as sideways when the board is more than 60° off the
                // rail.
                bool sideways = (input.slide == RigSlide.Noseslide || input.slide == RigSlide.Tailslide)
                    && Mathf.Abs(Vector3.Dot(rb * Vector3.forward, input.railDirection)) < 0.5f;
                // Sideways, the gap is measured in a band along the rail; otherwise, or when that
                // finds nothing, across the whole base from the shifted root.
                if (sideways && t.railContactBand > 0f && input.railDirection.sqrMagnitude > 0.5f)
                    gap = board.LowestBase(bpos, rb, P.flexNose, P.flexTail, input.rootPosition, fUp,
                        input.railDirection, t.railContactBand, out Vector3 _);
                if (!RigMath.IsFinite(gap))
                    gap = board.LowestBase(bpos, rb, P.flexNose, P.flexTail, root, fUp);
                // With the bridge on and the board not sideways, the gap blends toward the gap
                // over the profile by the bridge weight.
                if (bridged && !sideways && RigMath.IsFinite(gap))
                {
                    float overProfile = board.LowestOverProfile(bpos, rb, P.flexNose, P.flexTail,
                        bridgeOrigin, bFwd, bUp, bridgeX, bridgeY, bridgeN, out Vector3 _);
                    if (RigMath.IsFinite(overProfile)) gap = Mathf.Lerp(gap, overProfile, GrindBridgeWeight);
                }
                if (RigMath.IsFinite(gap))
                {
                    RailGapNow = gap;
                    bpos += fUp * (railW * (-(input.grindSnow ? t.railContactDepthSnow : t.railContactDepth) - gap));
                }
            }
            // The board is written before the feet because binding locators are read back from it.
            board.Apply(bpos, rb, P.flexNose, P.flexTail);

            for (int i = 0; i < 2; i++)
            {
                bool front = i == 0;
                int side = RigSkeleton.SideIndex(StanceMap.IsLeft(stance, front));
                // A missing binding locator falls back to the board centre and rotation.
                if (!board.TryGetLocator(front ? "Loc_Binding_Front" : "Loc_Binding_Rear", out Vector3 locPos, out Quaternion locRot))
                {
                    locPos = bpos;
                    locRot = rb;
                }
                StanceMap.BindingFrame(stance, locPos, locRot, bpos, rb, out Vector3 footPos, out Quaternion footRot);
                footTarget[side] = footRot;
                // The ankle target sits ankleHeight above the foot target along the foot's up.
                ankleTarget[side] = footPos + footRot * Vector3.up * skel.ankleHeight;
            }

            Quaternion kRot = PoseMath.BalanceFrame(fRot, phi);
            if (Mathf.Abs(bodyYaw) > 1e-4f)
                kRot = RigMath.Normalized(kRot * Quaternion.AngleAxis(bodyYaw, Vector3.up));
            Vector3 pelvisRoot = root;
            float chestBridge = 0f;
            Vector3 bridgeAxis = Vector3.zero;
            // The hips pitch by hipsShare of the plank's world pitch minus the frame's; the chest
            // is then turned by the difference of the hips and chest shares, e.g. shares 1 and 0.5
            // on a 10° plank give 5° at full weight.
            if (bridged && GrindBridgeWeight > 1e-4f)
            {
                float bridgeW = GrindBridgeWeight;
                float hipsShare = Mathf.Clamp01(t.grindBridgeHipsPitch);
                float chestShare = Mathf.Clamp01(t.grindBridgeChestPitch);
                bridgeAxis = Vector3.Cross(bUp, bFwd).normalized;
                pelvisRoot += bUp * (Mathf.Clamp01(t.grindBridgeHipsLift) * GrindBridgeLift);
                kRot = RigMath.Normalized(Quaternion.AngleAxis(-(hipsShare * bridgePlankWorld - bridgeFrameWorld) * bridgeW, bridgeAxis) * kRot);
                chestBridge = (hipsShare - chestShare) * bridgePlankWorld * bridgeW;
            }
            float susp = suspY;
            if (formActive)
            {
                FormBeforePelvis(pelvisRoot, kRot, toeSign, bpos, rb);
                susp += fctx.suspOffset;
            }
            PlacePelvis(pelvisRoot, kRot, toeSign, susp, legSoftMax, out Vector3 hipsMid, out Quaternion gHips);
            // The rail-capture carry yaw turns the hips about frame up.
            if (Mathf.Abs(carryS.value) > 1e-4f)
                gHips = RigMath.Normalized(Quaternion.AngleAxis(carryS.value, fUp) * gHips);
            // The hips bone sits at the hip midpoint minus the rotated rest offset to that
            // midpoint; a non-finite result leaves the bone as it was and is flagged.
            Vector3 hipsPos = hipsMid - gHips * skel.hipMidOffset;
            if (RigMath.IsFinite(hipsPos) && RigMath.IsFinite(gHips))
                bones[RigSkeleton.Hips].SetPositionAndRotation(hipsPos, RigMath.Normalized(gHips * skel.restRot[RigSkeleton.Hips]));
            else
                badValue = true;

            // After a sketchy landing the chest rolls with a sine decaying quadratically; halfway
            // through the wobble time the amplitude is a quarter.
            float wobble = landSketchy && sinceLand < t.landingWobbleTime
                ? t.landingWobbleDeg * Mathf.Sin(TwoPi * t.landingWobbleHz * sinceLand)
                    * Sq(1f - sinceLand / Mathf.Max(t.landingWobbleTime, 1e-4f))
                : 0f;
            // Chest twist sums the travel-based pose twist, pop windup, spin lead and any form
            // twist.
            float twist = -toeSign * travel * P.chestTwist + windup + spinLead;
            if (formActive) twist += fctx.twistWorld;
            float breathe = t.breatheDeg * Mathf.Sin(breathPhase);
            Quaternion chestOffset = PoseMath.ChestOffset(twist, P.chestPitch + breathe, P.chestRoll + wobble, toeSign);
            // Counter-lean grows with lean, with an extra amount when leaning toward the toe side.
            float counter = (t.chestCounterLean + (phi * toeSign > 0f ? t.chestCounterToeExtra : 0f)) * phi;
            float counterAngle = formActive && !float.IsNaN(fctx.chestCounterAngle) ? fctx.chestCounterAngle : counter;
            Quaternion chest = RigMath.Normalized(PoseMath.ChestRotation(fFwd, counterAngle, gHips, chestOffset));
            // With a form chest lag, only the base chest (without windup, spin lead or form twist)
            // is lagged in the frame's local space, and those extra offsets are reapplied
            // afterwards so they act immediately. A heading jump first rotates the lag state about
            // local up so it is not read as motion.
            if (formActive && !float.IsNaN(fctx.chestFollowLag))
            {
                Quaternion baseOffset = PoseMath.ChestOffset(-toeSign * travel * P.chestTwist,
                    P.chestPitch + breathe, P.chestRoll + wobble, toeSign);
                Quaternion baseChest = RigMath.Normalized(PoseMath.ChestRotation(fFwd, counterAngle, gHips, baseOffset));
                Quaternion chestLocal = Quaternion.Inverse(fRot) * baseChest;
                bool lagSnap = snap || !chestLagValid;
                float lag = Mathf.Max(0f, fctx.chestFollowLag);
                if (!lagSnap && Mathf.Abs(lagJump) > 1e-4f)
                {
                    Quaternion undo = Quaternion.AngleAxis(-lagJump, Vector3.up);
                    chestLagFwd.value = undo * chestLagFwd.value;
                    chestLagFwd.target = undo * chestLagFwd.target;
                    chestLagFwd.velocity = undo * chestLagFwd.velocity;
                    chestLagUp.value = undo * chestLagUp.value;
                    chestLagUp.target = undo * chestLagUp.target;
                    chestLagUp.velocity = undo * chestLagUp.velocity;
                }
                Vector3 lagFwd = chestLagFwd.Step(chestLocal * Vector3.forward, lag, dt, lagSnap, hold);
                Vector3 lagUp = chestLagUp.Step(chestLocal * Vector3.up, lag, dt, lagSnap, hold);
                chestLagValid = true;
                chest = RigMath.Normalized(fRot * RigMath.SafeLookRotation(lagFwd, lagUp, chestLocal)
                    * (Quaternion.Inverse(baseOffset) * chestOffset));
            }
            else
            {
                chestLagValid = false;
            }
            if (Mathf.Abs(chestBridge) > 1e-5f)
                chest = RigMath.Normalized(Quaternion.AngleAxis(chestBridge, bridgeAxis) * chest);
            Quaternion gUC = chest;
            // Bones 2 and 3 take 25% and 60% of the way from hips to chest; bone 4 takes the full
            // chest rotation.
            WriteRot(2, Quaternion.Slerp(gHips, chest, 0.25f));
            WriteRot(3, Quaternion.Slerp(gHips, chest, 0.6f));
            WriteRot(4, gUC);
            // The head is solved after the chest and before the arms, since its eye point starts
            // from the neck position.
            SolveHead(ref input, dt, snap, toeSign, gUC, fFwd, fUp);
            WriteRot(RigSkeleton.SideBone(RigSkeleton.Shoulder, true), gUC);
            WriteRot(RigSkeleton.SideBone(RigSkeleton.Shoulder, false), gUC);

            // Spin tuck grows with air yaw rate, full at 360°/s, and pulls chest-space arm goals
            // toward the body.
            float tuckTarget = input.state == RigState.Airborne
                ? t.spinArmTuck * Mathf.Clamp01(Mathf.Abs(input.airYawRate) / 360f) : 0f;
            float spinTuck = spinTuckS.Step(tuckTarget, t.spinLeadResponse, dt, snap, hold);
            // Both arm goals are resolved before form overrides and shoulder deltas, and the arms
            // are solved last so they start from the adjusted shoulders.
            for (int arm = 0; arm < 2; arm++)
                ResolveArmGoal(arm, toeSign, gUC, gHips, bpos, rb, spinTuck);
            if (formActive) FormArmGoals(toeSign);
            if (formActive) ApplyShoulderDeltas();
            for (int arm = 0; arm < 2; arm++)
                SolveArm(arm, ref input, dt, snap, toeSign, gUC, fUp);
            // Kicks are now queued in the arm pulses, so the request is cleared; acceleration is
            // kept for next frame's arm inertia.
            pendingKick = 0;
            prevAccel = input.acceleration;

            for (int leg = 0; leg < 2; leg++)
            {
                bool front = leg == 0;
                bool left = StanceMap.IsLeft(stance, front);
                int side = RigSkeleton.SideIndex(left);
                Vector3 hip = bones[RigSkeleton.SideBone(RigSkeleton.UpperLeg, left)].position;
                Vector3 toeDir = footTarget[side] * Vector3.forward;
                Vector3 hipsFwd = gHips * Vector3.forward;
                Vector3 spreadDir = front ? bodyFwd : -bodyFwd;
                // The knee pole spreads toward the nose for the front leg and toward the tail for
                // the rear one.
                Vector3 pole = PoseMath.LegPole(toeDir, hipsFwd, spreadDir,
                    front ? P.kneeSpreadFront : P.kneeSpreadRear, hipsFwd);
                RigMath.SolveTwoBone(hip, ankleTarget[side], pole, skel.upperLeg[side], skel.lowerLeg[side],
                    t.maxLegReach, out Vector3 knee, out Vector3 ankle, out Vector3 bend, out float reach);
                // Reach is kept for metrics.
                legReach[side] = reach;
                Quaternion upper = RigMath.SafeLookRotation(knee - hip, bend, skel.upperLegFrame[side]);
                Quaternion lower = RigMath.SafeLookRotation(ankle - knee, bend, skel.lowerLegFrame[side]);
                Quaternion foot = PoseMath.RestToPosed(footTarget[side], skel.footFrame[side]);
                WriteRot(RigSkeleton.SideBone(RigSkeleton.UpperLeg, left), PoseMath.RestToPosed(upper, skel.upperLegFrame[side]));
                WriteRot(RigSkeleton.SideBone(RigSkeleton.LowerLeg, left), PoseMath.RestToPosed(lower, skel.lowerLegFrame[side]));
                WriteRot(RigSkeleton.SideBone(RigSkeleton.Foot, left), foot);
                // Toes take the same rotation as the foot.
                WriteRot(RigSkeleton.SideBone(RigSkeleton.Toes, left), foot);
            }
            if (formActive) form.Run(FormStage.AfterSolve, fctx);
        }

        private void PlacePelvis(Vector3 root, Quaternion kRot, float toeSign, float susp, float[] softMaxOut,
            out Vector3 hipsMid, out Quaternion gHips)
        {
            RigTuning t = tuning;
            // Hip midpoint from pose offsets, leg length, binding plus ankle height, and
            // suspension.
            hipsMid = PoseMath.HipsMid(root, kRot, P.pelvisShiftToe, P.pelvisShiftNose, P.pelvisHeight, toeSign,
                skel.legLength, bindingHeight + skel.ankleHeight, susp);
            gHips = RigMath.Normalized(PoseMath.HipsRotation(kRot, toeSign, travel, P.pelvisOpen, P.pelvisPitch, P.pelvisRoll));
            float reachMax = t.maxLegReach - 1e-4f;
            for (int i = 0; i < 2; i++)
            {
                Vector3 hip = hipsMid + gHips * (skel.hipOffset[i] - skel.hipMidOffset);
                float len = skel.legLengths[i];
                // Soft reach limit per leg, floored at softReachStart (capped by reachMax) times
                // leg length.
                softMaxOut[i] = Mathf.Max(
                    RigMath.SoftReach((ankleTarget[i] - hip).magnitude / Mathf.Max(len, 1e-4f), t.softReachStart, reachMax),
                    Mathf.Min(t.softReachStart, reachMax)) * len;
            }
            // Three passes move the hips toward an ankle that is too far or away from one that is
            // too close; correcting one leg can disturb the other, hence repeats. For a limit of
            // 0.88 and a distance of 0.98 the hips move 0.10 toward that ankle.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < 2; i++)
                {
                    Vector3 hip = hipsMid + gHips * (skel.hipOffset[i] - skel.hipMidOffset);
                    Vector3 toAnkle = ankleTarget[i] - hip;
                    float dist = toAnkle.magnitude;
                    float len = skel.legLengths[i];
                    if (dist > 1e-6f)
                    {
                        // Minimum reach eases toward grabMinLegReach as the grab pose weight
                        // rises.
                        float maxDist = Mathf.Min(softMaxOut[i], reachMax * len);
                        float minDist = (t.grabMinLegReach > 0f
                            ? Mathf.Lerp(t.minLegReach, t.grabMinLegReach, grabPoseW)
                            : t.minLegReach) * len;
                        if (dist > maxDist)
                            hipsMid = hipsMid + toAnkle * ((dist - maxDist) / dist);
                        else if (dist < minDist)
                            hipsMid = hipsMid - toAnkle * ((minDist - dist) / dist);
                    }
                }
            }
        }

        private void BeginForm(ref RigInput input, float dt, bool snap, float toeSign)
        {
            Form.FormContext ctx = fctx;
            // Copies input and frame settings into the context and clears its outputs before any
            // stage runs.
            ctx.input = input;
            ctx.dt = dt;
            ctx.snap = snap;
            ctx.hold = hold;
            ctx.poseForced = forcedSlot >= 0;
            ctx.stance = stance;
            ctx.toeSign = toeSign;
            ctx.tuning = tuning;
            ctx.library = library;
            ctx.pose = P;
            ctx.ResetOutputs();
            predictValid = false;
            // Snap frames reset active extensions before they run.
            if (snap) form.ResetActive(ctx);
            form.Run(FormStage.BeforeSignals, ctx);
        }

        private void FormAfterSignals()
        {
            Form.FormContext ctx = fctx;
            ctx.baseFrame = fRot;
            ctx.fForward = fRot * Vector3.forward;
            ctx.fRight = fRot * Vector3.right;
            ctx.fUp = fRot * Vector3.up;
            ctx.travel = travel;
            ctx.travelSign = travelSign;
            ctx.aLat = lastALat;
            ctx.aN = lastAN;
            ctx.speed = ctx.input.velocity.magnitude;
            ctx.sincePop = sincePop;
            ctx.sincePush = sincePush;
            ctx.sinceLand = sinceLand;
            ctx.sinceTakeoff = sinceTakeoff;
            ctx.sinceBail = sinceBail;
            ctx.landSketchy = landSketchy;
            ctx.phi = phi;
            ctx.phiRate = phiS.velocity;
            ctx.edge = edge;
            ctx.suspY = suspY;
            ctx.suspV = suspV;
            ctx.env = env;
            ctx.grabWeight = grabW;
            ctx.windup = windup;
            ctx.spinLead = spinLead;
            // Extensions may rewrite these signals, so they are read back before weights and solve
            // use them.
            form.Run(FormStage.AfterSignals, ctx);
            phi = ctx.phi;
            edge = ctx.edge;
            suspY = ctx.suspY;
            suspV = ctx.suspV;
            env = ctx.env;
            grabW = ctx.grabWeight;
            windup = ctx.windup;
            spinLead = ctx.spinLead;
        }

        private void FormAfterPoseBlend()
        {
            Form.FormContext ctx = fctx;
            // Publishes the normalized state weights; the three pose stages then run in this
            // order.
            for (int i = 0; i < StateCount; i++) ctx.stateWeight[i] = stateN[i];
            form.Run(FormStage.AfterPoseBlend, ctx);
            form.Run(FormStage.BodySmoothing, ctx);
            form.Run(FormStage.AfterBodySmoothing, ctx);
        }

        private void FormBeforePelvis(Vector3 root, Quaternion kRot, float toeSign, Vector3 bpos, Quaternion rb)
        {
            Form.FormContext ctx = fctx;
            ctx.balanceFrame = kRot;
            ctx.boardPosition = bpos;
            ctx.boardRotation = rb;
            for (int i = 0; i < 2; i++)
            {
                ctx.ankleTarget[i] = ankleTarget[i];
                ctx.footTarget[i] = footTarget[i];
            }
            // Prediction state is valid only while BeforePelvis runs, so PredictLegs called at any
            // other time returns false.
            predictRoot = root;
            predictK = kRot;
            predictToeSign = toeSign;
            predictValid = true;
            if (form.Runs(FormStage.BeforePelvis)) form.Run(FormStage.BeforePelvis, ctx);
            predictValid = false;
        }

        private bool PredictLegs(float[] kneeFlex, float[] shankLean)
        {
            // Output arrays need two entries and are indexed by body side, not by front or rear.
            if (!predictValid || kneeFlex == null || shankLean == null || kneeFlex.Length < 2 || shankLean.Length < 2)
                return false;
            predictSusp = suspY + fctx.suspOffset;
            // Uses predictSoftMax so the prediction does not overwrite legSoftMax used by the real
            // pelvis placement.
            PlacePelvis(predictRoot, predictK, predictToeSign, predictSusp, predictSoftMax,
                out Vector3 hipsMid, out Quaternion gHips);
            fctx.predictedHipsMid = hipsMid;
            Vector3 fwd = fRot * Vector3.forward;
            if (Mathf.Abs(bodyYaw) > 1e-4f)
                fwd = Quaternion.AngleAxis(bodyYaw, fRot * Vector3.up) * fwd;
            for (int i = 0; i < 2; i++)
            {
                bool front = i == 0;
                int side = RigSkeleton.SideIndex(StanceMap.IsLeft(stance, front));
                Vector3 hip = hipsMid + gHips * (skel.hipOffset[side] - skel.hipMidOffset);
                Vector3 toeDir = footTarget[side] * Vector3.forward;
                Vector3 hipsFwd = gHips * Vector3.forward;
                Vector3 pole = PoseMath.LegPole(toeDir, hipsFwd, front ? fwd : -fwd,
                    front ? P.kneeSpreadFront : P.kneeSpreadRear, hipsFwd);
                RigMath.SolveTwoBone(hip, ankleTarget[side], pole, skel.upperLeg[side], skel.lowerLeg[side],
                    tuning.maxLegReach, out Vector3 knee, out Vector3 ankle, out Vector3 _, out float _);
                kneeFlex[side] = RigMath.Flexion(hip, knee, ankle);
                Vector3 shank = knee - ankle;
                Vector3 footUp = footTarget[side] * Vector3.up;
                // Shank lean in degrees, positive when the knee is ahead of the ankle along the
                // toe direction.
                shankLean[side] = Mathf.Atan2(Vector3.Dot(shank, toeDir), Vector3.Dot(shank, footUp)) * Mathf.Rad2Deg;
            }
            return true;
        }

        private void FormArmGoals(float toeSign)
        {
            Form.FormContext ctx = fctx;
            // Skipped unless an extension runs the ArmGoals stage; ApplyShoulderDeltas uses the
            // same check.
            if (!form.Runs(FormStage.ArmGoals)) return;
            for (int i = 0; i < 2; i++)
            {
                bool left = StanceMap.IsLeft(stance, i == 0);
                ctx.armGoal[i] = armWrist[i];
                ctx.armFollow[i] = armFollow[i];
                ctx.armOnLocator[i] = grabActive[i];
                ctx.armLocatorPoint[i] = grabPoint[i];
                ctx.shoulder[i] = skel.bones[RigSkeleton.SideBone(RigSkeleton.UpperArm, left)].position;
                ctx.armGrabW[i] = armLocW[i];
            }
            form.Run(FormStage.ArmGoals, ctx);
            for (int i = 0; i < 2; i++)
            {
                armWrist[i] = ctx.armGoal[i];
                armFollow[i] = Mathf.Clamp01(ctx.armFollow[i]);
                armLocW[i] = Mathf.Clamp01(ctx.armGrabW[i]);
                // A form can start a locator grab here but not end one; armFollow and armGrabW are
                // clamped to 0..1.
                if (ctx.armOnLocator[i] && !grabActive[i] && RigMath.IsFinite(ctx.armLocatorPoint[i]))
                {
                    grabActive[i] = true;
                    grabPoint[i] = ctx.armLocatorPoint[i];
                }
            }
        }

        private void ApplyShoulderDeltas()
        {
            if (!form.Runs(FormStage.ArmGoals)) return;
            for (int i = 0; i < 2; i++)
            {
                Quaternion delta = fctx.shoulderDelta[i];
                // Deltas that are not finite or lie within 1e-4° of identity are skipped.
                if (RigMath.IsFinite(delta) && !(Quaternion.Angle(delta, Quaternion.identity) < 1e-4f))
                {
                    Transform shoulder = skel.bones[RigSkeleton.SideBone(RigSkeleton.Shoulder, StanceMap.IsLeft(stance, i == 0))];
                    shoulder.rotation = RigMath.Normalized(delta * shoulder.rotation);
                }
            }
        }

        private static float Sq(float x)
        {
            return x * x;
        }

        private void WriteRot(int bone, Quaternion g)
        {
            Quaternion rot = g * skel.restRot[bone];
            // A non-finite rotation is flagged and the bone keeps its previous rotation.
            if (!RigMath.IsFinite(rot))
            {
                badValue = true;
                return;
            }
            skel.bones[bone].rotation = RigMath.Normalized(rot);
        }

        private void SolveHead(ref RigInput input, float dt, bool snap, float toeSign, Quaternion gUC, Vector3 fFwd, Vector3 fUp)
        {
            RigTuning t = tuning;
            Vector3 root = input.rootPosition;
            // The eye point is the neck bone plus the chest-rotated rest offset to the head bone, so
            // gaze is aimed before the head is written.
            Vector3 eye = skel.bones[RigSkeleton.Neck].position + gUC * (skel.restPos[RigSkeleton.Head] - skel.restPos[RigSkeleton.Neck]);
            Vector3 gaze;
            // Gaze priority: a form gaze point, the ballistic landing point in the air, a point
            // along the rail, then a ground point ahead.
            if (formActive && fctx.useGaze && RigMath.IsFinite(fctx.gazePoint))
            {
                gaze = fctx.gazePoint;
            }
            else if (input.state == RigState.Airborne && RigMath.IsFinite(input.timeToImpact))
            {
                float tti = input.timeToImpact;
                Vector3 gravity = Physics.gravity;
                if (!(gravity.sqrMagnitude > 1f)) gravity = new Vector3(0f, -9.81f, 0f);
                // Ballistic point: velocity (5, 0, 0) and 0.5 s to impact give root + (2.5, -1.23,
                // 0); weak or zero physics gravity is replaced by -9.81.
                gaze = root + input.velocity * tti + 0.5f * tti * tti * gravity;
                if (t.airGazeAhead > 0f)
                {
                    Vector3 flat = new Vector3(input.velocity.x, 0f, input.velocity.z);
                    if (flat.sqrMagnitude > 0.25f)
                        gaze += flat.normalized * (t.gazeDistance * t.airGazeAhead);
                }
                if (t.airSpinTravelLook > 0f)
                {
                    Vector3 flat = new Vector3(input.velocity.x, 0f, input.velocity.z);
                    float look = Mathf.Clamp01(t.airSpinTravelLook) * RigMath.Smoothstep(30f, 120f, Mathf.Abs(input.airYawRate));
                    if (flat.sqrMagnitude > 1f && look > 0f)
                        gaze = Vector3.Lerp(gaze, PoseMath.GroundGazePoint(root, flat.normalized, t.gazeDistance), look);
                }
            }
            else if (input.state == RigState.Grinding)
            {
                gaze = root + input.railDirection * t.railGazeDistance;
            }
            else
            {
                float speed = input.velocity.magnitude;
                Vector3 dir = speed > t.gazeMinSpeed ? input.velocity / speed : RigMath.SafeNormalize(input.heading * travel, fFwd);
                gaze = PoseMath.GroundGazePoint(root, dir, t.gazeDistance);
            }
            PoseMath.GazeAngles(gUC, gaze - eye, out float gazeYaw, out float gazePitch);
            // Yaw toward targets behind the chest fades out between 110° and 170°, so the head
            // does not swing across.
            gazeYaw *= 1f - RigMath.Smoothstep(110f, 170f, Mathf.Abs(gazeYaw));
            float yawGoal = gazeYaw - toeSign * P.headYaw;
            if (input.state == RigState.Airborne)
            {
                // In the air the head leads the spin, reduced as the spin travel look takes over.
                yawGoal += Mathf.Sign(input.airYawRate) * t.spinLeadHead
                    * Mathf.Clamp01(Mathf.Abs(input.airYawRate) / 360f)
                    * (1f - Mathf.Clamp01(t.airSpinTravelLook) * RigMath.Smoothstep(30f, 120f, Mathf.Abs(input.airYawRate)));
            }
            if (formActive) yawGoal += fctx.headYawAdd;
            // The yaw limit blends to the grab limit as the grab pose weight rises.
            float yawLimit = t.grabHeadYawLimit > 0f ? Mathf.Lerp(t.headYawLimit, t.grabHeadYawLimit, grabPoseW) : t.headYawLimit;
            yawGoal = Mathf.Clamp(yawGoal, -yawLimit, yawLimit);
            float pitchRaw = gazePitch + P.headPitch;
            if (formActive) pitchRaw += fctx.headPitchAdd;
            float pitchGoal = PoseMath.ClampHeadPitch(pitchRaw, t.headPitchUpLimit, t.headPitchLimit);
            float gazeW = Mathf.Clamp01(P.gazeWeight);
            float headYaw = headYawS.Step(yawGoal, t.gazeResponse, dt, snap, hold) * gazeW;
            float worldHold = Mathf.Clamp01(t.headWorldPitchHold);
            float headPitch;
            // With world pitch hold, smoothing runs in world pitch by adding the chest's pitch and
            // subtracting it afterwards, so chest pitching is not followed by the head.
            if (worldHold > 0f)
            {
                float chestPitch = Mathf.Asin(Mathf.Clamp(-(gUC * Vector3.forward).y, -1f, 1f)) * Mathf.Rad2Deg * worldHold;
                headPitch = PoseMath.ClampHeadPitch(headPitchS.Step(pitchGoal + chestPitch, t.gazeResponse, dt, snap, hold) - chestPitch,
                    t.headPitchUpLimit, t.headPitchLimit) * gazeW;
            }
            else
            {
                headPitch = headPitchS.Step(pitchGoal, t.gazeResponse, dt, snap, hold) * gazeW;
            }
            // The neck takes a share of head pitch that differs up and down, optionally capped
            // downward.
            float neckPitch = (headPitch < 0f ? t.neckShareUp : t.neckShareDown) * headPitch;
            if (t.neckPitchDownLimit < 89.9f) neckPitch = Mathf.Min(neckPitch, t.neckPitchDownLimit);
            // Bone 5 gets 40% of the head yaw with the neck pitch; bone 6 gets the full head
            // angles.
            WriteRot(5, PoseMath.GazeRotation(gUC, 0.4f * headYaw, neckPitch));
            WriteRot(6, PoseMath.GazeRotation(gUC, headYaw, headPitch));
        }

        private void ResolveArmGoal(int arm, float toeSign, Quaternion gUC, Quaternion gHips, Vector3 bpos, Quaternion rb, float spinTuck)
        {
            Transform[] bones = skel.bones;
            bool front = arm == 0;
            bool left = StanceMap.IsLeft(stance, front);
            int side = RigSkeleton.SideIndex(left);
            float armLen = skel.armLengths[side];
            Vector3 shoulder = bones[RigSkeleton.SideBone(RigSkeleton.UpperArm, left)].position;
            Vector3 hip = bones[RigSkeleton.SideBone(RigSkeleton.UpperLeg, left)].position;
            Vector3 chestUp = gUC * Vector3.up;
            float total = 0f;
            float swivel = 0f;
            float follow = 0f;
            float curl = 0f;
            float natW = 0f;
            float spaceW = 0f;
            float locW = 0f;
            Vector3 wrist = Vector3.zero;
            Vector3 natEuler = Vector3.zero;
            Vector4 qSum = Vector4.zero;
            Quaternion qRef = Quaternion.identity;
            bool haveRef = false;
            // grabActive is rebuilt each frame from this arm's weighted slots.
            grabActive[arm] = false;
            for (int slot = 0; slot < SlotCount; slot++)
            {
                float weight = w[slot];
                if (Mathf.Abs(weight) < 1e-4f) continue;
                RiderPose pose = slotPose[slot];
                if (pose == null) continue;
                ArmGoal goal = front ? pose.frontArm : pose.rearArm;
                if (goal == null) continue;
                Vector3 pos;
                Quaternion spaceRot;
                bool onLocator = false;
                Vector3 locPos = Vector3.zero;
                // Board goals use the slot's resolved locator when present, else a stance-mapped
                // offset from the board centre.
                if (string.Equals(goal.space, "Board", StringComparison.Ordinal))
                {
                    string loc = front ? frontLoc[slot] : rearLoc[slot];
                    if (!string.IsNullOrEmpty(loc) && board.TryGetLocator(loc, out locPos, out Quaternion locRot))
                    {
                        pos = locPos + locRot * goal.position;
                        spaceRot = locRot;
                        onLocator = true;
                    }
                    else
                    {
                        pos = bpos + rb * PoseMath.StanceToBoard(goal.position, toeSign);
                        spaceRot = rb;
                    }
                }
                else if (string.Equals(goal.space, "Pelvis", StringComparison.Ordinal))
                {
                    // Pelvis and chest goals are offsets measured in arm lengths from the hip or
                    // the shoulder.
                    pos = hip + gHips * PoseMath.StanceToBody(goal.position, toeSign) * armLen;
                    spaceRot = gHips;
                }
                else
                {
                    // Spin tuck shrinks the chest-space goal's x and y, drawing the hand in toward
                    // the body.
                    Vector3 tucked = goal.position;
                    tucked.x *= 1f - spinTuck;
                    tucked.y *= 1f - spinTuck;
                    pos = shoulder + gUC * PoseMath.StanceToBody(tucked, toeSign) * armLen;
                    spaceRot = gUC;
                }
                if (string.Equals(goal.orient, "Space", StringComparison.Ordinal))
                {
                    // Space-oriented hands fix the hand rotation in that space and offset the
                    // wrist so the palm lands on the goal; their rotations are summed against the
                    // first one as reference.
                    Quaternion hand = spaceRot * Quaternion.Euler(goal.handEuler);
                    wrist += (pos - hand * skel.palmOffset[side]) * weight;
                    if (!haveRef)
                    {
                        qRef = hand;
                        haveRef = true;
                    }
                    RigMath.AccumulateRotation(ref qSum, hand, weight, qRef);
                    spaceW += weight;
                }
                else
                {
                    wrist += pos * weight;
                    natEuler += goal.handEuler * weight;
                    natW += weight;
                }
                total += weight;
                swivel += goal.elbowSwivel * weight;
                follow += goal.follow * weight;
                curl += goal.fingerCurl * weight;
                if (onLocator) locW += weight;
                // A locator goal at near-full weight marks the arm as grabbing that locator.
                if (onLocator && weight >= 0.99f)
                {
                    grabActive[arm] = true;
                    grabPoint[arm] = locPos;
                }
            }
            // Weighted sums become averages over the total weight.
            if (total > 0.001f)
            {
                float inv = 1f / total;
                wrist *= inv;
                swivel *= inv;
                follow = Mathf.Clamp01(follow * inv);
                curl = Mathf.Clamp01(curl * inv);
                spaceW = Mathf.Clamp01(spaceW * inv);
                locW = Mathf.Clamp01(locW * inv);
            }
            else
            {
                locW = 0f;
                // Without any weight, the wrist hangs 0.85 arm lengths below the shoulder along
                // chest up.
                wrist = shoulder - chestUp * (0.85f * armLen);
                swivel = 0f;
                follow = 0.4f;
                curl = 0.3f;
                spaceW = 0f;
            }
            armWrist[arm] = wrist;
            armSwivel[arm] = swivel;
            armFollow[arm] = follow;
            armCurl[arm] = curl;
            armSpaceW[arm] = spaceW;
            armQSum[arm] = qSum;
            armNatEuler[arm] = natEuler;
            armNatW[arm] = natW;
            armLocW[arm] = locW;
        }

        private void SolveArm(int arm, ref RigInput input, float dt, bool snap, float toeSign, Quaternion gUC, Vector3 fUp)
        {
            RigTuning t = tuning;
            Transform[] bones = skel.bones;
            bool front = arm == 0;
            bool left = StanceMap.IsLeft(stance, front);
            int side = RigSkeleton.SideIndex(left);
            Vector3 shoulder = bones[RigSkeleton.SideBone(RigSkeleton.UpperArm, left)].position;
            Vector3 chestFwd = gUC * Vector3.forward;
            Vector3 chestUp = gUC * Vector3.up;
            // Noseward is chest -x for a toe sign of 1; the front arm reaches noseward and the
            // rear arm the other way.
            Vector3 noseward = gUC * new Vector3(-toeSign, 0f, 0f);
            Vector3 outward = front ? noseward : -noseward;
            Vector3 wristGoal = armWrist[arm];
            float swivel = armSwivel[arm];
            float follow = armFollow[arm];
            float curl = armCurl[arm];
            float spaceW = armSpaceW[arm];
            float natW = armNatW[arm];
            Vector4 qSum = armQSum[arm];
            Vector3 natSum = armNatEuler[arm];
            Vector3 natEuler = Mathf.Abs(natW) > 1e-4f ? natSum / natW : Vector3.zero;
            Vector3 goalRel = wristGoal - input.rootPosition;
            Vector3 goalLocal = Quaternion.Inverse(fRot) * goalRel;
            // Hand spring state is root-relative; a snap or non-finite state restarts it at the
            // goal.
            if (snap || !RigMath.IsFinite(handX[arm]) || !RigMath.IsFinite(handV[arm]))
            {
                handX[arm] = goalRel;
                handV[arm] = Vector3.zero;
                handGoalPrevLocal[arm] = goalLocal;
                followPrev[arm] = follow;
            }
            // Pin strength rises as follow goes from 0.9 to 0.99; with armPinFadeTime it rises no
            // faster than 1 per that time but drops at once.
            float pinTarget = RigMath.Smoothstep(0.9f, 0.99f, follow);
            float pin = pinTarget;
            if (t.armPinFadeTime > 0f)
            {
                pinFade[arm] = snap ? pinTarget : Mathf.Min(pinTarget, pinFade[arm] + dt / t.armPinFadeTime);
                pin = pinFade[arm];
            }
            // Fully pinned, the hand sits on the goal and a release velocity is recorded; with
            // armPinTangent it is the frame's turn velocity (ω×r) plus the goal's own motion,
            // capped at 15 m/s.
            if (follow >= 0.99f && pin >= 0.999f)
            {
                Vector3 vel = (goalRel - handX[arm]) / dt;
                if (!snap && t.armPinTangent > 0.5f)
                {
                    Quaternion turn = fRot * Quaternion.Inverse(fRotPrev);
                    turn.ToAngleAxis(out float turnDeg, out Vector3 turnAxis);
                    if (turnDeg > 180f) turnDeg -= 360f;
                    vel = Vector3.Cross(RigMath.IsFinite(turnAxis) ? turnAxis * (turnDeg * Mathf.Deg2Rad / dt) : Vector3.zero, goalRel)
                        + fRot * ((goalLocal - handGoalPrevLocal[arm]) / dt);
                }
                handV[arm] = snap ? Vector3.zero : Vector3.ClampMagnitude(vel, 15f);
                handX[arm] = goalRel;
            }
            else if (!snap)
            {
                // Otherwise the hand spring is substepped toward a target interpolated between
                // last and current frame, pushed opposite to root acceleration.
                Vector3 accPrev = prevAccel;
                Vector3 accNow = input.acceleration;
                if (t.armAccelClamp > 0f)
                {
                    accPrev = Vector3.ClampMagnitude(accPrev, t.armAccelClamp);
                    accNow = Vector3.ClampMagnitude(accNow, t.armAccelClamp);
                }
                float spinHz = t.spinArmTuck > 1e-4f ? t.armSpinFrequency * Mathf.Clamp01(spinTuckS.value / t.spinArmTuck) : 0f;
                int steps = RigMath.Substeps(dt);
                float h = dt / steps;
                Vector3 x = handX[arm];
                Vector3 v = handV[arm];
                float followNow = follow;
                if (t.armReleaseHold > 0f)
                    followNow = Mathf.Max(follow, followHzS[arm].Step(follow, t.armReleaseHold, dt, false, hold));
                float followThen = t.armReleaseHold > 0f ? followHzPrev[arm] : followPrev[arm];
                float maxLag = t.armMaxLag * skel.armLength;
                for (int s = 0; s < steps; s++)
                {
                    float blend = (s + 1f) / steps;
                    Vector3 target = Quaternion.Slerp(fRotPrev, fRot, blend) * Vector3.Lerp(handGoalPrevLocal[arm], goalLocal, blend);
                    Vector3 inertia = -t.armInertia * Vector3.Lerp(accPrev, accNow, blend);
                    // Spring frequency blends from armFrequency to armMaxFrequency with follow;
                    // spinning raises it, capped at armMaxFrequency.
                    float hz = Mathf.Lerp(t.armFrequency, t.armMaxFrequency, Mathf.Lerp(followThen, followNow, blend));
                    if (spinHz > 0f) hz = Mathf.Max(hz, Mathf.Min(hz + spinHz, t.armMaxFrequency));
                    RigMath.SpringStep(ref x, ref v, target, TwoPi * hz, t.armDamping, inertia, h);
                    if (armPulseLeft[arm] > 0f)
                    {
                        float pulse = Mathf.Min(h, armPulseLeft[arm]);
                        v += armPulseAcc[arm] * pulse;
                        armPulseLeft[arm] -= pulse;
                    }
                    // The hand may trail its target by at most armMaxLag arm lengths; velocity
                    // carrying it further out is removed.
                    Vector3 lagVec = x - target;
                    float lagLen = lagVec.magnitude;
                    if (lagLen > maxLag && lagLen > 1e-6f)
                    {
                        Vector3 dir = lagVec / lagLen;
                        x = target + dir * maxLag;
                        float away = Vector3.Dot(v, dir);
                        if (away > 0f) v -= dir * away;
                    }
                }
                handX[arm] = x;
                handV[arm] = v;
                followHzPrev[arm] = followNow;
            }
            // At full follow or on snap, release smoothing resets to the current follow and
            // pending pulses are dropped.
            if (snap || follow >= 0.99f)
            {
                followHzS[arm].Snap(follow);
                followHzPrev[arm] = follow;
            }
            handGoalPrevLocal[arm] = goalLocal;
            followPrev[arm] = follow;
            if (snap || follow >= 0.99f) armPulseLeft[arm] = 0f;
            Vector3 kick = Vector3.zero;
            // Landing kicks apply only to free hands: sketchy throws outward and up by
            // sketchyHandKick, clean drops by cleanHandDrop, spread over armKickTime.
            if (pendingKick == 1 && follow < 0.99f)
                kick = RigMath.SafeNormalize(outward + fUp, fUp) * t.sketchyHandKick;
            else if (pendingKick == 2 && follow < 0.99f)
                kick = -fUp * t.cleanHandDrop;
            if (pendingKick != 0 && follow < 0.99f)
            {
                if (t.armKickTime > 1e-4f)
                {
                    armPulseLeft[arm] = t.armKickTime;
                    armPulseAcc[arm] = kick / t.armKickTime;
                }
                else
                {
                    handV[arm] += kick;
                }
            }
            // The wrist is the spring hand blended onto the goal by pin.
            Vector3 wrist = input.rootPosition + Vector3.Lerp(handX[arm], goalRel, pin);
            if (formActive && fctx.handCeilingW[arm] > 1e-4f && RigMath.IsFinite(fctx.handCeiling[arm]))
            {
                // A form ceiling pulls the wrist down toward a height above the shoulder by its
                // weight.
                float ceiling = shoulder.y + fctx.handCeiling[arm];
                if (wrist.y > ceiling)
                    wrist.y = Mathf.Lerp(wrist.y, ceiling, Mathf.Clamp01(fctx.handCeilingW[arm]));
            }
            float soft = armSoftS[arm].Step(armLocW[arm], Mathf.Max(t.grabSoftReachResponse, 0f), dt, snap, hold);
            float softStart = t.grabSoftReachStartArm > 0f
                ? Mathf.Lerp(t.softReachStartArm, t.grabSoftReachStartArm, Mathf.Clamp01(soft))
                : t.softReachStartArm;
            // Soft reach start eases toward the grab value while on a locator; then the wrist is
            // softly limited to the arm's length.
            wrist = RigMath.SoftLimitTarget(shoulder, wrist, skel.upperArm[side] + skel.lowerArm[side], softStart, t.maxArmReach - 1e-4f);
            Vector3 pole = PoseMath.ArmPole(chestFwd, chestUp, outward, wrist - shoulder, left ? -swivel : swivel);
            RigMath.SolveTwoBone(shoulder, wrist, pole, skel.upperArm[side], skel.lowerArm[side], t.maxArmReach,
                out Vector3 elbow, out Vector3 hand, out Vector3 bend, out float _);
            Quaternion upper = RigMath.SafeLookRotation(elbow - shoulder, bend, skel.upperArmFrame[side]);
            Quaternion lower = PoseMath.RestToPosed(RigMath.SafeLookRotation(hand - elbow, bend, skel.lowerArmFrame[side]), skel.lowerArmFrame[side]);
            WriteRot(RigSkeleton.SideBone(RigSkeleton.UpperArm, left), PoseMath.RestToPosed(upper, skel.upperArmFrame[side]));
            WriteRot(RigSkeleton.SideBone(RigSkeleton.LowerArm, left), lower);
            Quaternion natural = lower * skel.handFrame[side] * Quaternion.Euler(natEuler);
            Quaternion handRot = natural;
            // Hand rotation starts from the forearm with averaged euler offsets, blends toward the
            // space-fixed average, then toward any form hand frame.
            if (spaceW > 0.001f)
            {
                Quaternion spaced = RigMath.FromSum(qSum, natural);
                handRot = spaceW >= 0.999f ? spaced : Quaternion.Slerp(natural, spaced, spaceW);
            }
            if (formActive && fctx.handFrameW[arm] > 1e-4f && RigMath.IsFinite(fctx.handFrame[arm]))
                handRot = Quaternion.Slerp(handRot, RigMath.Normalized(fctx.handFrame[arm]), Mathf.Clamp01(fctx.handFrameW[arm]));
            WriteRot(RigSkeleton.SideBone(RigSkeleton.Hand, left), PoseMath.RestToPosed(handRot, skel.handFrame[side]));
            WriteFingers(skel, left, curl);
        }

        public static void WriteFingers(RigSkeleton skel, bool left, float curl)
        {
            Transform[] bones = skel.bones;
            for (int finger = 0; finger < 5; finger++)
            {
                // The thumb curls half as far; each joint turns by its CurlDegrees entry times
                // curl about its bone's finger axis.
                float scale = finger == 0 ? 0.5f : 1f;
                for (int joint = 1; joint <= 3; joint++)
                {
                    int bone = RigSkeleton.FingerBone(finger, joint, left);
                    float deg = curl * scale * RigSkeleton.CurlDegrees[joint - 1];
                    bones[bone].localRotation = skel.restLocalRot[bone] * Quaternion.AngleAxis(deg, skel.fingerAxisLocal[bone]);
                }
            }
        }

        public static float ReadFingerCurl(RigSkeleton skel, bool left)
        {
            int bone = RigSkeleton.FingerBone(1, 1, left);
            Transform tr = skel.bones[bone];
            if (tr == null) return 0f;
            // Reads curl back from finger 1, joint 1 as a fraction of CurlDegrees[0], the inverse
            // of WriteFingers for that bone; rotation about the opposite axis gives negative curl.
            Quaternion delta = Quaternion.Inverse(skel.restLocalRot[bone]) * tr.localRotation;
            delta.ToAngleAxis(out float deg, out Vector3 axis);
            if (deg > 180f) deg -= 360f;
            if (Vector3.Dot(axis, skel.fingerAxisLocal[bone]) < 0f) deg = -deg;
            return deg / RigSkeleton.CurlDegrees[0];
        }

        public static void StepSprings(SpringChains springs, RigTuning tuning, Vector3 relativeWind, Vector3 velocity,
            bool air, Vector3 acceleration, float sinceTakeoff, float dt)
        {
            springs.SetWind(relativeWind, velocity);
            springs.gravityHold = tuning.chainGravityHold;
            springs.airborne = air;
            springs.rootAcceleration = acceleration;
            springs.hairAirHold = Mathf.Clamp01(tuning.chainAirHold);
            // Relative velocity scaling applies only while airborne within chainPopTime after
            // takeoff.
            springs.relativeVelocityScale = air && sinceTakeoff < tuning.chainPopTime ? Mathf.Clamp01(tuning.chainPopScale) : 1f;
            springs.Simulate(dt);
        }

        private void Measure(float dt, bool snap)
        {
            Transform[] bones = skel.bones;
            RigMetrics m = default(RigMetrics);
            // minKneeFlex starts at MaxValue so the first leg sets it.
            m.minKneeFlex = float.MaxValue;
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                Transform foot = bones[RigSkeleton.SideBone(RigSkeleton.Foot, left)];
                Vector3 hip = bones[RigSkeleton.SideBone(RigSkeleton.UpperLeg, left)].position;
                Vector3 knee = bones[RigSkeleton.SideBone(RigSkeleton.LowerLeg, left)].position;
                Vector3 ankle = foot.position;
                m.footPosError = Mathf.Max(m.footPosError, (ankle - ankleTarget[i]).magnitude);
                // Foot rotation error compares the posed foot frame with the target.
                Quaternion footRot = foot.rotation * Quaternion.Inverse(skel.restRot[RigSkeleton.SideBone(RigSkeleton.Foot, left)]) * skel.footFrame[i];
                m.footRotError = Mathf.Max(m.footRotError, Quaternion.Angle(footRot, footTarget[i]));
                m.minKneeFlex = Mathf.Min(m.minKneeFlex, RigMath.Flexion(hip, knee, ankle));
                m.maxLegReach = Mathf.Max(m.maxLegReach, legReach[i]);
                if (!RigMath.IsFinite(ankle) || !RigMath.IsFinite(knee)) badValue = true;
            }
            for (int i = 0; i < 2; i++)
            {
                if (!grabActive[i]) continue;
                bool left = StanceMap.IsLeft(stance, i == 0);
                int side = RigSkeleton.SideIndex(left);
                int handBone = RigSkeleton.SideBone(RigSkeleton.Hand, left);
                Transform hand = bones[handBone];
                Quaternion handRot = hand.rotation * Quaternion.Inverse(skel.restRot[handBone]) * skel.handFrame[side];
                Vector3 palm = hand.position + handRot * skel.palmOffset[side];
                m.grabError = Mathf.Max(m.grabError, (palm - grabPoint[i]).magnitude);
            }
            for (int i = 0; i < 23; i++)
            {
                Quaternion local = bones[i].localRotation;
                if (!RigMath.IsUnit(local, 0.001f)) badValue = true;
                // Angular speed is skipped on snap, since the pose jumped.
                if (!snap)
                    m.maxBoneAngularSpeed = Mathf.Max(m.maxBoneAngularSpeed, Quaternion.Angle(prevLocal[i], local) / dt);
                prevLocal[i] = local;
            }
            if (!RigMath.IsFinite(bones[RigSkeleton.Hips].position)) badValue = true;
            // hasNaN also covers non-finite measures.
            m.hasNaN = badValue || !RigMath.IsFinite(m.footPosError) || !RigMath.IsFinite(m.maxBoneAngularSpeed);
            metrics = m;
        }

        private readonly float[] bridgeX = new float[BridgeMax];
        private readonly float[] bridgeY = new float[BridgeMax];
        private readonly float[] bridgeGX = new float[BridgeMax];
        private readonly float[] bridgeGY = new float[BridgeMax];
        private readonly int[] bridgeHull = new int[BridgeMax];
        private readonly RigSkeleton skel = new RigSkeleton();
        private RigTuning tuning = new RigTuning();
        /// <summary>
        /// The first Simulate after construction is a snap.
        /// </summary>
        private bool snapNext = true;
        private float bindingHeight = 0.03f;
        /// <summary>
        /// Slot arrays hold one entry per required pose plus the extra slot used by ForcePose.
        /// </summary>
        private readonly RiderPose[] slotPose = new RiderPose[SlotCount];
        private readonly string[] frontLoc = new string[SlotCount];
        private readonly string[] rearLoc = new string[SlotCount];
        private int forcedSlot = -1;
        private readonly float[] targetW = new float[SlotCount];
        private readonly float[] w = new float[SlotCount];
        private readonly CritFloat[] wS = new CritFloat[SlotCount];
        /// <summary>
        /// Separately smoothed body weights, used when a form sets its own pose response.
        /// </summary>
        private readonly float[] wBody = new float[SlotCount];
        private readonly CritFloat[] wBodyS = new CritFloat[SlotCount];
        private readonly float[] rideW = new float[SlotCount];
        private readonly float[] airW = new float[SlotCount];
        private readonly RiderPose P = new RiderPose();
        private readonly CritFloat[] stateS = new CritFloat[StateCount];
        private readonly float[] stateN = new float[StateCount];
        private Quaternion fRot = Quaternion.identity;
        private Vector3 lastHeading = Vector3.forward;
        private float travelSign = 1f;
        private float travel = 1f;
        /// <summary>
        /// Timers start large so overlays stay off before any event.
        /// </summary>
        private float sincePop = 1000f, sincePush = 1000f, sinceLand = 1000f;
        private int lastForced = -1;
        private readonly Vector3[] handX = new Vector3[2];
        private readonly Vector3[] handV = new Vector3[2];
        private readonly Vector3[] handGoalPrevLocal = new Vector3[2];
        private Quaternion fRotPrev = Quaternion.identity;
        private readonly float[] followPrev = new float[2];
        private readonly bool[] grabActive = new bool[2];
        private readonly Vector3[] grabPoint = new Vector3[2];
        private readonly Vector3[] ankleTarget = new Vector3[2];
        private readonly Quaternion[] footTarget = new Quaternion[2];
        private readonly float[] legReach = new float[2];
        private readonly float[] legSoftMax = new float[2];
        private readonly Quaternion[] prevLocal = new Quaternion[23];
        private readonly Form.FormRegistry form = new Form.FormRegistry();
        private readonly Form.FormContext fctx = new Form.FormContext();
        private float sinceTakeoff = 1000f, sinceBail = 1000f;
        private readonly Vector3[] armWrist = new Vector3[2];
        private readonly Vector3[] armNatEuler = new Vector3[2];
        private readonly Vector4[] armQSum = new Vector4[2];
        private readonly float[] armSwivel = new float[2];
        private readonly float[] armFollow = new float[2];
        private readonly float[] armCurl = new float[2];
        private readonly float[] armSpaceW = new float[2];
        private readonly float[] armNatW = new float[2];
        private readonly float[] predictSoftMax = new float[2];
        private readonly float[] armPulseLeft = new float[2];
        private readonly Vector3[] armPulseAcc = new Vector3[2];
        private readonly float[] armLocW = new float[2];
        private readonly CritFloat[] armSoftS = new CritFloat[2];
        private readonly CritFloat[] followHzS = new CritFloat[2];
        private readonly float[] followHzPrev = new float[2];
        private readonly float[] pinFade = new float[2];

        /// <summary>
        /// Public and static, so a change affects every rig.
        /// </summary>
        public static float GrindBridgePitchTau = 0.015f;
        private static readonly string[] Required = PoseLibrary.RequiredPoses;
        /// <summary>
        /// Static initializers run in order, so Required is set before SlotCount, ExtraSlot and the
        /// slot indices that look names up in it; GrabSlots comes last because it calls Slot.
        /// </summary>
        private static readonly int SlotCount = Required.Length + 1;
        private static readonly int ExtraSlot = Required.Length;
        private static readonly int sNeutral = Slot("Ride_Neutral");
        private static readonly int sCrouch = Slot("Ride_Crouch");
        private static readonly int sTuck = Slot("Ride_Tuck");
        private static readonly int sIdle = Slot("Idle_Stand");
        private static readonly int sCarveToe = Slot("Carve_Toe");
        private static readonly int sCarveHeel = Slot("Carve_Heel");
        private static readonly int sBrake = Slot("Brake_Heel");
        private static readonly int sPop = Slot("Pop_Extend");
        private static readonly int sAir = Slot("Air_Neutral");
        private static readonly int sPush = Slot("Push");
        private static readonly int sButter = Slot("Butter_Tail");
        private static readonly int sSlide = Slot("Rail_Boardslide");
        private static readonly int sBail = Slot("Bail_Slide");
        private static readonly int[] GrabSlots = BuildGrabSlots();
    }
}
