/*
 * Drives a physics-body rider through a state machine of Grounded, Buttering, Airborne, Grinding
 * and Bailed, advanced once per fixed step. FixedUpdate builds one input frame in stages: the
 * input component's frame, the override, the enable flag, auto-brake, then the tick filter. It
 * hands that frame to the tick method for the current state. Transitions run through EnterAir,
 * Land, BeginGrind, ExitRail and Bail, and each one raises events carrying result records that
 * summarize the finished segment. After every tick the previous velocity and position are stored
 * for the next step's impact and rail-sweep tests, and then an observational set of ride signals
 * is recomputed. ResetTo returns every field to its starting value.
 */
using System;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The rider state machine. Awake fetches the required Rigidbody and every tick reads or writes
    /// it, so the component must be present.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    [DefaultExecutionOrder(0)]
    public class RiderController : MonoBehaviour
    {
        /// <summary>
        /// Read on nearly every path. Awake copies its mass and push charge count, so it must be
        /// assigned before Awake runs.
        /// </summary>
        public RideTuning tuning;
        /// <summary>
        /// Optional. When null, the step starts from a default frame, and the LookYields update and
        /// ClearLatches call are skipped.
        /// </summary>
        public RiderInput input;
        /// <summary>
        /// Ground test used by the grounded, airborne and bailed ticks; its Normal and HasGround
        /// are read right after a Probe call.
        /// </summary>
        public GroundProbe probe;
        /// <summary>
        /// Handles rail capture, bonk search, grind stepping and release. Only Velocity and
        /// Reanchor test it for null before use.
        /// </summary>
        public RailMotor rail;
        public LayerMask groundMask;
        /// <summary>
        /// Only OnCollisionEnter reads this mask, to decide which hits can count as crashes.
        /// </summary>
        public LayerMask obstacleMask;
        /// <summary>
        /// Null, or bonks switched off, skips the bonk search in the air.
        /// </summary>
        [NonSerialized] public TrickTuning Tricks;
        /// <summary>
        /// Applied after the InputEnabled filter, so it forces full brake even while input is
        /// disabled; ResetTo clears it.
        /// </summary>
        [NonSerialized] public bool AutoBrake;
        /// <summary>
        /// Replaces the whole frame, but the input component's frame is still consumed first that
        /// step.
        /// </summary>
        [NonSerialized] public Func<RideInputFrame> InputOverride;
        /// <summary>
        /// Runs last, so it sees the override, the enable filter and auto-brake already applied,
        /// and its output is final.
        /// </summary>
        [NonSerialized] public Func<RideInputFrame, RideInputFrame> TickInput;
        /// <summary>
        /// Carries the new segmentId, which has already been incremented for this flight.
        /// </summary>
        public event Action<int> Takeoff;
        public event Action<AirResult> AirEnded;
        public event Action<LandingQuality> Landed;
        /// <summary>
        /// Raised when the landing hold expires on the ground, or early if the rider leaves the
        /// ground or pops before it expires.
        /// </summary>
        public event Action<LandingQuality> LandingCommitted;
        public event Action<RailSlide> RailStarted;
        public event Action<RailSlide> RailEnded;
        public event Action<bool> ButterStarted;
        public event Action<ButterResult> ButterEnded;
        public event Action<BailReason> Bailed;
        public event Action<BonkResult> Bonked;
        public event Action Pushed;
        public event Action Popped;
        public event Action ResetPerformed;

        /// <summary>
        /// Seconds after a bonk during which contacts with the bonked object are ignored. TryPush
        /// also uses this value as its along-speed threshold.
        /// </summary>
        public const float BonkGrace = 0.3f;
        private Rigidbody body;
        /// <summary>
        /// Decides whether the next butter counts as eligible. Set again on every takeoff, or after
        /// butterRearmDistance of plain grounded travel.
        /// </summary>
        private bool butterArmed = true;
        /// <summary>
        /// Seconds of pop held, capped at maxCharge; it is cleared whenever a pop, a hop or a rail
        /// exit spends it.
        /// </summary>
        private float popCharge;
        /// <summary>
        /// Set only on an unpopped takeoff. While positive and no pop has happened this air, a pop
        /// release still pops off lastGroundNormal.
        /// </summary>
        private float coyoteTimer;
        /// <summary>
        /// Set when pop is released in the air outside coyote time; if it is still positive at
        /// landing, Land pops at once.
        /// </summary>
        private float releaseBufferTimer;
        /// <summary>
        /// Landing detection waits until this runs out. Takeoff, an air pop and a bonk all set it,
        /// so the probe cannot catch the surface just left.
        /// </summary>
        private float suppressionTimer;
        /// <summary>
        /// Time of the last positive ground probe, compared against contactHysteresis before the
        /// rider is declared airborne.
        /// </summary>
        private float lastGroundTime;
        private bool poppedThisAir;
        /// <summary>
        /// A landing that has happened but not yet been committed; landingHoldTimer counts down the
        /// hold and pendingQuality is what gets reported.
        /// </summary>
        private bool landingPending;
        private float landingHoldTimer;
        private LandingQuality pendingQuality;
        /// <summary>
        /// Incremented on each takeoff and stamped into air and bonk results so listeners can group
        /// events per flight.
        /// </summary>
        private int segmentId;
        /// <summary>
        /// Accumulated steered yaw this flight, in degrees, and its current rate in degrees per
        /// second.
        /// </summary>
        private float airYaw;
        private float airYawVel;
        /// <summary>
        /// Current continuous grab hold and the longest hold this flight.
        /// </summary>
        private float grabHold;
        private float bestGrabHold;
        private float butterTime;
        private bool butterEligible;
        private float distanceSinceButter;
        private int butterCount;
        private int pushCharges;
        private float pushCooldown;
        private float pushRegenTimer;
        /// <summary>
        /// Captured after every tick. Land, rail capture, bonk search and crash bail signals read
        /// these one step later.
        /// </summary>
        private Vector3 prevVelocity;
        private Vector3 prevPosition;
        private Vector3 lastGroundNormal = Vector3.up;
        private float lastLandingImpact;
        private bool lastTakeoffPopped;
        /// <summary>
        /// Recomputed each step by UpdateSignals when PublishSignals is set; ResetTo clears it to
        /// default.
        /// </summary>
        private RideSignals signals;
        private Vector3 sigPrevVelocity;
        private Vector3 sigPrevHeading = Vector3.forward;
        private Vector3 sigAccel;
        private bool sigHavePrev;
        private bool sigSkidding;
        private float sigSinceLand = 1e3f;
        private float sigSinceBail = 1e3f;
        private float sigBailRate;
        private float sigLandVPerp;
        private float sigBailStopSpeed;
        /// <summary>
        /// Seconds held per grab id this flight, indexed by grabId; cleared on every takeoff.
        /// </summary>
        private readonly float[] grabTimes = new float[7];
        private float railEntryYaw;
        private float lastLandingError;
        private float lastLandingAlign;
        /// <summary>
        /// Starts at negative infinity, so before any landing butterSinceLanding comes out
        /// infinite.
        /// </summary>
        private float lastLandTime = float.NegativeInfinity;
        private TakeoffFrom airFrom;
        private TakeoffFrom lastFlightFrom;
        private float airStartYaw;
        /// <summary>
        /// Rail-exit assist: degrees still to turn, and degrees already turned, added into BoardYaw
        /// and the air result.
        /// </summary>
        private float assistRemaining;
        private float assistDone;
        private float flightTime;
        private float grabSpinTime;
        private int grabId;
        private RailSlide slide;
        private int slideIndex;
        private float slideTime;
        private float railYaw;
        private float railYawFrom;
        private float railYawTarget;
        private float railSnapTimer;
        private float lastAlongYaw;
        private bool hopping;
        private bool hopHasTarget;
        private float hopTimer;
        private float hopStartYaw;
        private float hopTarget;
        private bool butterNose;
        private bool butterSpinning;
        private bool groundSplit;
        /// <summary>
        /// While groundSplit is set, motorHeading is steered by the motor and groundYaw is layered
        /// on top to form Heading; groundBaseYaw freezes the travel offset when the split begins.
        /// </summary>
        private Vector3 motorHeading = Vector3.forward;
        private float butterSpinYaw;
        private float groundYaw;
        private float groundBaseYaw;
        private float butterSinceLanding;
        private TakeoffFrom butterLastFlightFrom;
        /// <summary>
        /// Root of the last bonked object and the time until which hits under it are ignored.
        /// </summary>
        private Transform bonkOwner;
        private float bonkGraceUntil = float.NegativeInfinity;
        private int bonkCount;
        /// <summary>
        /// Assigned only in Awake and applied by ResetTo to both body and transform.
        /// </summary>
        private Quaternion restRotation = Quaternion.identity;

        // Rest attitude captured in Awake; resets restore it.
        public Quaternion RestRotation => restRotation;

        public RideState State { get; private set; } = RideState.Grounded;
        public BailReason LastBailReason { get; private set; } = BailReason.None;
        public Vector3 Heading { get; private set; } = Vector3.forward;
        public Vector3 SurfaceNormal { get; private set; } = Vector3.up;
        public float Steer { get; private set; }
        public float Brake { get; private set; }
        public float AirYawRate => airYawVel;
        public float LastLandingImpact => lastLandingImpact;
        public bool LastTakeoffPopped => lastTakeoffPopped;
        public bool WasReset { get; private set; }
        public bool GrabHeld { get; private set; }
        [NonSerialized] public bool InputEnabled = true;
        // When false, this rider's ride signals are not updated.
        [NonSerialized] public bool PublishSignals = true;
        public bool LandingPending => landingPending;
        public int PushCharges => pushCharges;
        // Push only when there's room under the push's own building ceiling. Above it (still
        // carrying bonk/snap speed) the tap is refused outright, no impulse - so a push never
        // drives anyone past the normal-riding ceiling.
        public float PushSpeedLimit => RideMotor.PushSpeedLimit(tuning);
        public bool PushTooFast => Speed >= PushSpeedLimit;
        public int SegmentId => segmentId;
        public int ButterCount => butterCount;
        public float ButterTime => butterTime;
        /// <summary>
        /// Pop charge as a 0-1 fraction; for example maxCharge 0.5 with 0.25 s held gives 0.5. A
        /// zero maxCharge yields 0 rather than dividing by zero.
        /// </summary>
        public float PopCharge01 => tuning.maxCharge > 0f ? popCharge / tuning.maxCharge : 0f;
        public GrindSurface GrindSurface => slide.surface;
        /// <summary>
        /// True only during an eligible butter that has lasted less than butterSuspendCap seconds.
        /// </summary>
        public bool ButterSuspendsCombo => State == RideState.Buttering && butterEligible && butterTime < tuning.butterSuspendCap;
        // While railed this is the rail motor's velocity rather than the body's.
        public Vector3 Velocity => rail != null && rail.Active ? rail.Velocity : body.linearVelocity;
        public float Speed => Velocity.magnitude;
        public float ForwardSpeed => Vector3.Dot(Velocity, Heading);
        public float AirYaw => airYaw;
        public RideSignals Signals => signals;
        public float RailEntryYaw => railEntryYaw;
        public float LastLandingError => lastLandingError;
        /// <summary>
        /// Airborne adds the frozen takeoff yaw, the steered yaw and the assist already applied.
        /// Grinding uses the snapped or hopping rail yaw. Bailed reports 0. On the ground it reads
        /// the split yaw when one is active, and otherwise the travel offset from Heading.
        /// </summary>
        public float BoardYaw => State switch
        {
            RideState.Airborne => airStartYaw + airYaw + assistDone,
            RideState.Grinding => railYaw,
            RideState.Bailed => 0f,
            _ => groundSplit ? groundBaseYaw + groundYaw : TravelYaw(Heading),
        };
        public RailSlide CurrentSlide => slide;
        public SlideKind SlideKind => slide.kind;
        public bool RailHopping => hopping;
        /// <summary>
        /// Hop progress from 0 to 1; it stays 0 when no hop is running or railHopTime is not
        /// positive.
        /// </summary>
        public float RailHop01 => hopping && tuning.railHopTime > 0f ? Mathf.Clamp01(hopTimer / tuning.railHopTime) : 0f;
        public int GrabId => grabId;
        public bool ButterNose => butterNose;
        public float ButterSpinYaw => butterSpinYaw;
        public TakeoffFrom AirFrom => airFrom;

        /// <summary>
        /// Captures the rest rotation before anything moves the body, then copies mass and a full
        /// set of push charges from tuning.
        /// </summary>
        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            restRotation = transform.rotation;   // captured at scene build, before anything settles
            body.mass = tuning.mass;
            pushCharges = tuning.pushCharges;
        }

        /// <summary>
        /// One simulation step. Input is assembled in a fixed order, then exactly one state tick
        /// runs, then the previous-step values and signals are updated.
        /// </summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // The frame is consumed even when an override replaces it, so the input component
            // never sees a stale frame on the next step.
            RideInputFrame inp = input != null ? input.ConsumeFrame() : default;
            if (InputOverride != null) inp = InputOverride();
            if (!InputEnabled) inp = default;
            if (AutoBrake) inp.brake = 1f;
            if (TickInput != null) inp = TickInput(inp);
            Steer = inp.steer;
            Brake = inp.brake;
            // Look control yields while any trick button is held or while airborne or grinding;
            // the state tested is the one from before this step's tick.
            if (input != null) input.LookYields = inp.grabHeld || inp.butterHeld || inp.railHeld
                || State == RideState.Airborne || State == RideState.Grinding;
            // True only for the span between ResetTo and the next FixedUpdate.
            WasReset = false;
            // The push cooldown runs down in every state, not only on the ground.
            if (pushCooldown > 0f) pushCooldown -= dt;

            switch (State)
            {
                case RideState.Bailed: TickBailed(dt); break;
                case RideState.Grinding: TickGrinding(inp, dt); break;
                case RideState.Airborne: TickAirborne(inp, dt); break;
                default: TickGrounded(inp, dt); break;
            }
            // Taken after the tick, so state changes made this step (release from a rail, a pop)
            // are what the next step compares against.
            prevVelocity = Velocity;
            prevPosition = body.position;
            if (PublishSignals) UpdateSignals(dt);
        }

        private void TickGrounded(RideInputFrame inp, float dt)
        {
            // A missed probe is tolerated until contactHysteresis has passed since the last hit.
            // For example, with 0.1 s hysteresis a 0.06 s gap over a seam keeps the rider
            // grounded.
            bool grounded = probe.Probe(body.position, Heading, tuning, groundMask);
            if (grounded)
            {
                lastGroundTime = Time.fixedTime;
                lastGroundNormal = probe.Normal;
                SurfaceNormal = probe.Normal;
            }
            else if (Time.fixedTime - lastGroundTime > tuning.contactHysteresis)
            {
                // Rolling off an edge is an unpopped takeoff, so EnterAir grants coyote time; the
                // rest of the ground step is skipped.
                EnterAir(false);
                return;
            }

            if (inp.popHeld) popCharge = Mathf.Min(popCharge + dt, tuning.maxCharge);
            // The pop uses the current surface normal and ends the step, so this step's motor does
            // not run after takeoff.
            if (inp.popReleased) { Pop(SurfaceNormal); return; }

            // Speed along the surface only, used for the butter speed window and push limits.
            Vector3 vT = RideMotor.Tangential(body.linearVelocity, SurfaceNormal);
            float speed = vT.magnitude;
            // Starting a butter takes priority over a push pressed in the same step.
            if (State == RideState.Grounded)
            {
                if (inp.butterHeld && speed >= tuning.butterMinSpeed && speed <= tuning.butterMaxSpeed)
                    StartButter(inp);
                else if (inp.pushPressed)
                    TryPush(inp, vT);
            }
            else if (State == RideState.Buttering)
            {
                butterTime += dt;
                // With switch-ups on, pushing the trick stick to the opposite end flips
                // which end of the board leads the butter.
                if (FlatRules.SwitchUpsOn(this))
                {
                    // StickEnd returns a signed end, or 0 in the dead zone; a nonzero end opposite
                    // the current nose/tail flips which end leads.
                    int sw = TrickRules.StickEnd(inp.trick, tuning.trickStickThreshold);
                    if (sw != 0 && (sw > 0) != butterNose)
                    {
                        butterNose = sw > 0;
                    }
                }
                // Releasing the button or leaving the speed window ends the butter; the grip and
                // motor below then run as plain Grounded.
                if (!inp.butterHeld || speed < tuning.butterMinSpeed || speed > tuning.butterMaxSpeed)
                    EndButter(false);
            }
            float grip = State == RideState.Buttering ? tuning.butterGripScale : 1f;
            // The butter spin hangs off steer alone.
            if (State == RideState.Buttering && Mathf.Abs(inp.steer) > tuning.butterSpinThreshold)
                butterSpinning = true;
            else if (butterSpinning)
            {
                // The spin ends when steer drops below the threshold or the butter ends. It
                // settles to the nearest multiple of 180: for example groundYaw 200 rounds to 180,
                // leaving 20 degrees off, and with a 15-degree window the skid loss applies.
                butterSpinning = false;
                float settle = Mathf.Round(groundYaw / 180f) * 180f;
                // Releasing off the 180 bleeds speed: the tangential part is scaled down
                // while the normal part is kept.
                if (Mathf.Abs(TrickRules.Wrap180(groundYaw - settle)) > tuning.butterSettleWindow)
                    body.linearVelocity = vT * (1f - tuning.butterSkidSpeedLoss) + SurfaceNormal * Vector3.Dot(body.linearVelocity, SurfaceNormal);
            }
            // Any spin or unfinished settle routes through the split heading path; otherwise the
            // motor steers Heading directly.
            if (butterSpinning || groundSplit)
            {
                TickGroundYaw(inp, grip, dt);
            }
            else
            {
                Heading = RideMotor.ApplyGround(body, Heading, SurfaceNormal, inp.steer, inp.brake, grip, tuning, dt);
            }
            // Only plain grounded travel counts toward rearming, so distance covered while
            // buttering never rearms the next butter.
            if (State == RideState.Grounded) distanceSinceButter += speed * dt;
            if (distanceSinceButter >= tuning.butterRearmDistance) butterArmed = true;

            // Charges regrow one per pushRegen seconds while below the maximum. For example, with
            // pushRegen 2 and 1 of 3 charges, one is added every 2 s. The timer is zeroed when
            // full, so time cannot bank.
            if (pushCharges < tuning.pushCharges)
            {
                pushRegenTimer += dt;
                if (pushRegenTimer >= tuning.pushRegen) { pushCharges++; pushRegenTimer = 0f; }
            }
            else pushRegenTimer = 0f;

            // The hold only counts down on the ground; leaving earlier commits it through
            // EnterAir.
            if (landingPending)
            {
                landingHoldTimer -= dt;
                if (landingHoldTimer <= 0f) CommitLanding();
            }
        }

        /// <summary>
        /// Refused with no charges, during cooldown, with more than a touch of brake, or at or
        /// above the push ceiling.
        /// </summary>
        private void TryPush(RideInputFrame inp, Vector3 vT)
        {
            if (pushCharges <= 0 || pushCooldown > 0f || inp.brake > 0.1f) return;
            // No building past the push's own ceiling. Above it the rider is still carrying
            // bonk/snap speed - a push must never make that worse, so it's refused outright.
            float speed = vT.magnitude;
            if (speed >= RideMotor.PushSpeedLimit(tuning)) return;
            Vector3 fwd = Vector3.ProjectOnPlane(Heading, SurfaceNormal).normalized;
            float along = Vector3.Dot(vT, fwd);
            // Above 0.3 m/s of along-board speed the push follows the current travel sense, so
            // rolling backward pushes backward; slower than that it goes board-forward.
            Vector3 dir = Mathf.Abs(along) > BonkGrace ? fwd * Mathf.Sign(along) : fwd;
            // The boost is trimmed so as not to pass pushSpeedCap; for example pushDeltaV 2, cap 6
            // and speed 5 give 1.
            float dv = Mathf.Min(tuning.pushDeltaV, tuning.pushSpeedCap - speed);
            // Raised before the force is added, so listeners still see the pre-push velocity.
            Pushed?.Invoke();
            body.AddForce(dir * dv, ForceMode.VelocityChange);
            pushCharges--;
            // A successful push starts the cooldown and restarts the regen interval.
            pushCooldown = tuning.pushCooldown;
            pushRegenTimer = 0f;
        }

        /// <summary>
        /// Eligibility consumes the armed flag, so a second butter before rearming reports eligible
        /// false. The count, leading end, time since landing and last flight source are captured
        /// for the end report.
        /// </summary>
        private void StartButter(RideInputFrame inp)
        {
            State = RideState.Buttering;
            butterTime = 0f;
            butterEligible = butterArmed;
            butterArmed = false;
            distanceSinceButter = 0f;
            butterCount++;
            butterNose = TrickRules.StickEnd(inp.trick, tuning.trickStickThreshold) > 0;
            butterSpinYaw = 0f;
            // Infinite before the first landing because lastLandTime starts at negative infinity.
            butterSinceLanding = Time.fixedTime - lastLandTime;
            butterLastFlightFrom = lastFlightFrom;
            ButterStarted?.Invoke(butterNose);
        }

        /// <summary>
        /// Does nothing unless buttering. Otherwise it returns to Grounded and reports the whole
        /// butter in one record.
        /// </summary>
        private void EndButter(bool byPop)
        {
            if (State != RideState.Buttering) return;
            State = RideState.Grounded;
            ButterEnded?.Invoke(new ButterResult
            {
                index = butterCount,
                duration = butterTime,
                eligible = butterEligible,
                nose = butterNose,
                spinYaw = butterSpinYaw,
                spinSteps = TrickRules.ButterSpinSteps(butterSpinYaw, tuning.butterSettleWindow),
                sinceLanding = butterSinceLanding,
                lastFlightFrom = butterLastFlightFrom,
                endedByPop = byPop,
            });
            // Cleared so ButterTime reads 0 between butters.
            butterTime = 0f;
            distanceSinceButter = 0f;
        }

        // motorHeading keeps the motor course; groundYaw is added on top - the butter
        // spin, or a settle toward the nearest 180, which folds back into the plain
        // heading once it reaches it.
        private void TickGroundYaw(RideInputFrame inp, float grip, float dt)
        {
            Vector3 n = SurfaceNormal;
            if (!groundSplit)
            {
                // Entering the split snapshots motorHeading and the travel offset, so BoardYaw
                // stays continuous at the switch.
                groundSplit = true;
                motorHeading = Heading;
                groundYaw = 0f;
                groundBaseYaw = TravelYaw(Heading);
            }
            float yawBefore = groundYaw;
            if (butterSpinning)
            {
                float mag = Mathf.Abs(inp.steer);
                // Spin speed scales from 0 at the threshold to full at full steer. For example,
                // threshold 0.5 and steer 0.75 give InverseLerp 0.5, so half butterSpinRate.
                groundYaw += Mathf.Sign(inp.steer) * tuning.butterSpinRate * Mathf.InverseLerp(tuning.butterSpinThreshold, 1f, mag) * dt;
            }
            else
            {
                // With no spin input, groundYaw eases toward the nearest multiple of 180 at
                // butterSettleRate.
                float settle = Mathf.Round(groundYaw / 180f) * 180f;
                groundYaw = Mathf.MoveTowards(groundYaw, settle, tuning.butterSettleRate * dt);
            }
            // Only yaw turned during the butter counts toward the reported spin; settling after
            // the butter ends is excluded.
            if (State == RideState.Buttering) butterSpinYaw += groundYaw - yawBefore;
            // The motor gets zero steer here, so steer input drives only the spin while the split
            // is active; brake still applies.
            motorHeading = RideMotor.ApplyGround(body, motorHeading, n, 0f, inp.brake, grip, tuning, dt);
            // Heading is the motor course rotated by groundYaw about the surface normal, flattened
            // back onto the surface.
            Quaternion yawRot = Quaternion.AngleAxis(groundYaw, n);
            Vector3 h = yawRot * motorHeading;
            Heading = Vector3.ProjectOnPlane(h, n).normalized;
            // MoveTowards lands exactly on its target, so the exact comparison fires on the step
            // the settle completes; the split then folds away and the motor steers Heading
            // directly again.
            if (!butterSpinning && groundYaw == Mathf.Round(groundYaw / 180f) * 180f)
            {
                groundSplit = false;
                groundYaw = 0f;
            }
        }

        // Current travel direction's yaw offset from the board (0 when stopped).
        private float TravelYaw(Vector3 board)
        {
            // Below 0.5 m/s of horizontal speed (squared magnitude 0.25) there is no reliable
            // travel direction, so the offset reads 0.
            Vector3 vH = Vector3.ProjectOnPlane(Velocity, Vector3.up);
            return vH.sqrMagnitude < 0.25f ? 0f : SignedYaw(vH, board);
        }

        private void EnterAir(bool popped)
        {
            // The source is read before State changes, so the air result records what the rider
            // left from.
            airFrom = State == RideState.Grinding ? TakeoffFrom.Rail
                : State == RideState.Buttering ? TakeoffFrom.Butter : TakeoffFrom.Ground;
            // A butter left by a pop reports endedByPop; rolling off reports false.
            if (State == RideState.Buttering) EndButter(popped);
            // A landing still in its hold is committed before the new flight begins, so
            // LandingCommitted always precedes the next Takeoff.
            if (landingPending) CommitLanding();
            State = RideState.Airborne;
            segmentId++;
            // All per-flight accumulators start from zero for the new segment.
            airYaw = airYawVel = 0f;
            grabHold = bestGrabHold = 0f;
            groundSplit = butterSpinning = false;
            groundYaw = 0f;
            // Mid-air rotation is measured against this frozen yaw.
            airStartYaw = TravelYaw(Heading);
            assistRemaining = assistDone = flightTime = grabSpinTime = 0f;
            Array.Clear(grabTimes, 0, grabTimes.Length);
            suppressionTimer = tuning.takeoffSuppression;
            // Only an unpopped takeoff gets coyote time; a popped one already used its pop.
            coyoteTimer = popped ? 0f : tuning.coyoteTime;
            poppedThisAir = popped;
            lastTakeoffPopped = popped;
            // Any takeoff rearms butter eligibility.
            butterArmed = true;
            Takeoff?.Invoke(segmentId);
        }

        private void Pop(Vector3 n)
        {
            // Pop strength interpolates on charge; for example popMin 3, popMax 7 and half charge
            // give 5.
            float dv = Mathf.Lerp(tuning.popMin, tuning.popMax, PopCharge01);
            Vector3 v = body.linearVelocity;
            float into = Vector3.Dot(v, n);
            // Velocity heading into the surface is removed first, so the pop is not spent
            // cancelling downward motion.
            if (into < 0f) v -= n * into;
            body.linearVelocity = v + n * dv;
            popCharge = 0f;
            releaseBufferTimer = 0f;
            // A coyote pop comes through here while already airborne: it marks the flight popped,
            // closes coyote time and restarts landing suppression without beginning a new segment.
            if (State == RideState.Airborne)
            {
                poppedThisAir = true;
                coyoteTimer = 0f;
                suppressionTimer = tuning.takeoffSuppression;
            }
            else EnterAir(true);
            Popped?.Invoke();
        }

        private void TickAirborne(RideInputFrame inp, float dt)
        {
            suppressionTimer -= dt;
            coyoteTimer -= dt;
            releaseBufferTimer -= dt;

            // Yaw rate moves toward steer times airYawMax. For example airYawMax 360 and steer 0.5
            // give a 180 deg/s target, reached in 0.25 s at 720 deg/s² accel. It decays at
            // airYawDecel once steer drops inside 0.05.
            float target = inp.steer * tuning.airYawMax;
            float acc = Mathf.Abs(inp.steer) > 0.05f ? tuning.airYawAccel : tuning.airYawDecel;
            airYawVel = Mathf.MoveTowards(airYawVel, target, acc * dt);
            float dyaw = airYawVel * dt;
            airYaw += dyaw;
            Heading = Quaternion.AngleAxis(dyaw, Vector3.up) * Heading;
            flightTime += dt;

            // The rail-exit assist turns Heading toward its target only while the rider does not
            // steer; any steer cancels the remainder for the rest of the flight.
            if (assistRemaining != 0f)
            {
                if (Mathf.Abs(inp.steer) > 0.05f) assistRemaining = 0f;
                else
                {
                    // Each step turns at most railExitAssistRate·dt, never overshooting; for
                    // example 30 degrees left at 300 deg/s and dt 0.02 turns 6.
                    float step = Mathf.Sign(assistRemaining) * Mathf.Min(Mathf.Abs(assistRemaining), tuning.railExitAssistRate * dt);
                    Heading = Quaternion.AngleAxis(step, Vector3.up) * Heading;
                    assistRemaining -= step;
                    assistDone += step;
                }
            }

            // The grab id is chosen from the stick only on the press edge, so moving the stick
            // mid-grab keeps the same grab.
            if (inp.grabHeld && !GrabHeld) grabId = (int)TrickRules.GrabFromStick(inp.trick, tuning.trickStickThreshold);
            GrabHeld = inp.grabHeld;
            if (GrabHeld)
            {
                grabHold += dt;
                bestGrabHold = Mathf.Max(bestGrabHold, grabHold);
                grabTimes[grabId] += dt;
                // Time counted only while grabbing and spinning faster than 90 deg/s.
                if (Mathf.Abs(airYawVel) > 90f) grabSpinTime += dt;
            }
            else grabHold = 0f;

            if (inp.popHeld) popCharge = Mathf.Min(popCharge + dt, tuning.maxCharge);
            if (inp.popReleased)
            {
                // A release inside coyote time pops off the last ground normal and ends the step.
                // Otherwise the release is buffered for Land.
                if (coyoteTimer > 0f && !poppedThisAir) { Pop(lastGroundNormal); return; }
                releaseBufferTimer = tuning.releaseBuffer;
            }

            // Capture sweeps from last step's position to this one. It is tested before bonks and
            // landing, so a rail wins over ground.
            if (rail.TryCapture(prevPosition, body.position, body.linearVelocity, inp.railHeld, out RailCapture cap))
            {
                BeginGrind(cap, inp);
                return;
            }

            // The bonk search looks one step ahead of the current position.
            if (Tricks != null && Tricks.bonks && rail.FindBonk(prevPosition, body.position + body.linearVelocity * dt,
                    Tricks.bonkReach, Tricks.bonkBelow, out BonkPoint bp))
                Bonk(bp);

            // A landing needs suppression expired, a probe hit, and at most 0.5 m/s moving away
            // from the surface, so a rising rider skimming a lip is not landed.
            if (suppressionTimer <= 0f
                && probe.Probe(body.position, Heading, tuning, groundMask)
                && Vector3.Dot(body.linearVelocity, probe.Normal) <= 0.5f)
            {
                Land(probe.Normal);
                return;
            }
            // In the air the reported normal eases toward world up; for example dt 0.02 moves it
            // about 7.7% of the way each step.
            SurfaceNormal = Vector3.Slerp(SurfaceNormal, Vector3.up, 1f - Mathf.Exp(-4f * dt));
        }

        private void Bonk(BonkPoint b)
        {
            Vector3 v = body.linearVelocity;
            // Upward speed is floored at 0 before the kick, so a falling rider still leaves with
            // the full bonkKick upward.
            v.y = Mathf.Max(v.y, 0f) + Tricks.bonkKick;
            body.linearVelocity = v;
            // Suppression is raised, never shortened, so the bonk cannot be read as a landing on
            // the next step.
            suppressionTimer = Mathf.Max(suppressionTimer, tuning.takeoffSuppression);
            bonkOwner = b.owner;
            bonkGraceUntil = Time.fixedTime + BonkGrace;
            bonkCount++;
            Bonked?.Invoke(new BonkResult { index = bonkCount, objectId = b.id, kind = b.kind, point = b.point, segmentId = segmentId });
        }

        private void Land(Vector3 n)
        {
            // Any assist not yet turned is applied all at once so it is counted before the landing
            // is judged.
            if (assistRemaining != 0f)
            {
                Heading = Quaternion.AngleAxis(assistRemaining, Vector3.up) * Heading;
                assistDone += assistRemaining;
                assistRemaining = 0f;
            }
            Vector3 v = body.linearVelocity;
            // Impact is the larger of this step's and last step's speed into the surface. For
            // example, 6 m/s down last step and 2 m/s now gives 6.
            float impact = Mathf.Max(-Vector3.Dot(v, n), -Vector3.Dot(prevVelocity, n));
            lastLandingImpact = impact;
            Vector3 vT = RideMotor.Tangential(v, n);
            Vector3 f = Vector3.ProjectOnPlane(Heading, n).normalized;
            // Switch when board-forward opposes the velocity along the surface.
            bool landedSwitch = Vector3.Dot(f, vT) < 0f;
            lastFlightFrom = airFrom;
            lastLandTime = Time.fixedTime;
            float err = 0f;
            // Below landingAngleMinSpeed the direction of travel is too weak to judge, so angle
            // error stays 0 and only impact decides.
            if (vT.magnitude >= tuning.landingAngleMinSpeed) err = TrickMath.LineAngleError(f, vT);
            LatchLandingSignals(impact, err, f, vT, n);
            // Both limits must pass for a tier. For example, an error inside cleanError with
            // impact above cleanImpact but inside sketchyImpact gives Sketchy.
            LandingQuality q = err <= tuning.cleanError && impact <= tuning.cleanImpact ? LandingQuality.Clean
                : err <= tuning.sketchyError && impact <= tuning.sketchyImpact ? LandingQuality.Sketchy
                : LandingQuality.Bail;
            AirResult res = MakeAirResult(false, q);
            res.landedSwitch = landedSwitch;
            if (q == LandingQuality.Bail)
            {
                AirEnded?.Invoke(res);
                // An angle error beyond sketchyError blames the angle; otherwise the impact caused
                // the bail.
                Bail(err > tuning.sketchyError ? BailReason.SidewaysLanding : BailReason.HardImpact);
                return;
            }
            // Heading is pulled toward the travel line, forward or backward whichever is nearer
            // the board, by at most landingAssistMax degrees.
            if (vT.magnitude >= tuning.landingAngleMinSpeed)
            {
                Vector3 vDir = vT.normalized;
                Vector3 assistDir = Vector3.Dot(f, vDir) >= 0f ? vDir : -vDir;
                Heading = Vector3.RotateTowards(f, assistDir, tuning.landingAssistMax * Mathf.Deg2Rad, 0f);
            }
            if (q == LandingQuality.Sketchy)
                body.linearVelocity = vT * (1f - tuning.sketchySpeedLoss) + n * Vector3.Dot(v, n);
            State = RideState.Grounded;
            SurfaceNormal = n;
            lastGroundNormal = n;
            lastGroundTime = Time.fixedTime;
            GrabHeld = false;
            // The landing only becomes committed after landingHold, so a quick pop can still chain
            // from it.
            landingPending = true;
            landingHoldTimer = tuning.landingHold;
            pendingQuality = q;
            AirEnded?.Invoke(res);
            Landed?.Invoke(q);
            // The buffered pop runs last, after AirEnded and Landed, and its EnterAir commits the
            // pending landing immediately.
            if (releaseBufferTimer > 0f) Pop(n);
        }

        /// <summary>
        /// The reported grab is the id with the most total time, with ties going to the lower id;
        /// with no grab it is -1 with 0 s.
        /// </summary>
        private AirResult MakeAirResult(bool onRail, LandingQuality q)
        {
            int best = -1;
            float bt = 0f;
            for (int i = 0; i < grabTimes.Length; i++)
                if (grabTimes[i] > bt) { bt = grabTimes[i]; best = i; }
            return new AirResult
            {
                segmentId = segmentId,
                netYaw = airYaw,
                bestGrabHold = bestGrabHold,
                endedOnRail = onRail,
                landing = q,
                from = airFrom,
                popped = poppedThisAir,
                startYaw = airStartYaw,
                assistYaw = assistDone,
                grabId = best,
                grabTime = bt,
                grabSpinTime = grabSpinTime,
                flightTime = flightTime,
            };
        }

        /// <summary>
        /// Clears the pending flag before raising the event, so a handler sees LandingPending as
        /// false.
        /// </summary>
        private void CommitLanding()
        {
            landingPending = false;
            LandingCommitted?.Invoke(pendingQuality);
        }

        private void BeginGrind(RailCapture cap, RideInputFrame inp)
        {
            // Reaching a rail closes the flight as an on-rail Clean result before the slide
            // starts.
            AirEnded?.Invoke(MakeAirResult(true, LandingQuality.Clean));
            GrabHeld = false;
            // Entry yaw is the signed angle from rail travel to board heading.
            railEntryYaw = SignedYaw(cap.TravelDir, Heading);
            assistRemaining = 0f;
            // The ridden yaw to return to after an across slide is taken from the entry yaw with
            // the steered air yaw removed.
            lastAlongYaw = TrickRules.SnapRidingYaw(railEntryYaw - airYaw);
            TakeoffFrom from = airFrom;
            State = RideState.Grinding;
            // Heading follows the rail from here on and is refreshed from it every grind step.
            rail.Begin(cap);
            Heading = rail.TravelDir;
            SurfaceNormal = Vector3.up;
            hopping = false;
            BeginSlide(railEntryYaw, airYaw, false, from, inp);
        }

        private void BeginSlide(float arrivalYaw, float turn, bool viaHop, TakeoffFrom from, RideInputFrame inp)
        {
            // The board turns from its arrival yaw to the snapped slide yaw over railSnapTime, by
            // the wrapped difference rather than the raw one.
            float snap = TrickRules.SnapSlideYaw(arrivalYaw);
            railYaw = railYawFrom = arrivalYaw;
            railYawTarget = arrivalYaw + TrickRules.Wrap180(snap - arrivalYaw);
            railSnapTimer = tuning.railSnapTime;
            bool across = TrickRules.IsAcross(snap);
            // Only along-rail slides update the yaw that across exits return to.
            if (!across) lastAlongYaw = snap;
            slideTime = 0f;
            // The exit kind defaults to End and is overwritten by StartHop or ExitRail when the
            // slide closes.
            slide = new RailSlide
            {
                index = ++slideIndex,
                line = rail.Current,
                spot = rail.Current != null ? rail.Current.kind : null,
                surface = rail.Current != null ? rail.Current.surface : GrindSurface.Plank,
                kind = TrickRules.Slide(snap, TrickRules.StickEnd(inp.trick, tuning.trickStickThreshold)),
                slideYaw = snap,
                spinOn = turn,
                spinOnDegrees = TrickRules.RailSpinDegrees(turn, across),
                viaHop = viaHop,
                from = from,
                exit = RailExit.End,
            };
            RailStarted?.Invoke(slide);
        }

        private void TickGrinding(RideInputFrame inp, float dt)
        {
            if (inp.popHeld) popCharge = Mathf.Min(popCharge + dt, tuning.maxCharge);
            bool popDown = false;
            // A pop release while already hopping does nothing. With rail held it starts a hop;
            // otherwise the release is passed to the rail motor as a pop-off.
            if (inp.popReleased)
            {
                if (hopping) { }  // already committed
                else if (inp.railHeld) StartHop(inp);
                else popDown = true;
            }

            float hopAdd = 0f;
            if (hopping)
            {
                hopTimer += dt;
                float hg = Physics.gravity.magnitude;
                // The hop lifts the board along a ballistic arc that returns to zero at
                // railHopTime. For example, g 9.81 and hopTime 0.4 give launch speed 1.962 and a
                // 0.196 m peak at 0.2 s.
                float tb = 0.5f * hg * tuning.railHopTime;
                float t = Mathf.Min(hopTimer, tuning.railHopTime);
                hopAdd = Mathf.Max(0f, tb * t - 0.5f * hg * t * t);
                TickHopTurn(inp, dt);
            }
            else
            {
                slideTime += dt;
                // While the snap runs, railYaw lerps from arrival to target; once it is done it
                // holds the target exactly.
                if (railSnapTimer > 0f)
                {
                    railSnapTimer -= dt;
                    float u = tuning.railSnapTime > 0f ? Mathf.Clamp01(1f - railSnapTimer / tuning.railSnapTime) : 1f;
                    railYaw = Mathf.Lerp(railYawFrom, railYawTarget, u);
                }
                else railYaw = railYawTarget;
            }

            RailTickResult res = rail.Tick(dt, popDown, hopAdd);
            if (rail.Active) Heading = rail.TravelDir;
            switch (res)
            {
                // A blocked rail is a crash bail, which also releases the rail.
                case RailTickResult.Blocked: Bail(BailReason.Crash); break;
                case RailTickResult.ExitEnd: ExitRail(0f, inp); break;
                // A pop-off exit launches with the same charge-based strength as a ground pop.
                case RailTickResult.ExitPop: ExitRail(Mathf.Lerp(tuning.popMin, tuning.popMax, PopCharge01), inp); break;
                default:
                    // the hop is over now
                    if (hopping && hopTimer >= tuning.railHopTime)
                    {
                        hopping = false;
                        BeginSlide(railYaw, railYaw - hopStartYaw, true, TakeoffFrom.Rail, inp);
                    }
                    break;
            }
        }

        // Mid-rail pop with the rail held: hop along the rail, turning in quarter steps
        // while the hop lasts.
        private void StartHop(RideInputFrame inp)
        {
            // The segment closes at the pop - slideTime must not keep running
            // through the arc.
            RailSlide done = slide;
            // The closed slide is reported here, so ExitRail later skips RailEnded for a hopped
            // exit.
            done.duration = slideTime;
            done.exit = RailExit.Hop;
            railYaw = railYawTarget;  // any snap in progress finishes here first
            railSnapTimer = 0f;
            hopping = true;
            hopTimer = 0f;
            // The net hop turn is measured from this yaw.
            hopStartYaw = railYaw;
            hopHasTarget = false;
            popCharge = 0f;
            Popped?.Invoke();
            RailEnded?.Invoke(done);
        }

        private void TickHopTurn(RideInputFrame inp, float dt)
        {
            float steer = inp.steer;
            bool turning = Mathf.Abs(steer) > tuning.railHopSteer;
            // The first steer past railHopSteer picks the next quarter in that direction.
            if (!hopHasTarget && turning)
            {
                hopTarget = NextQuarter(railYaw, Mathf.Sign(steer));
                hopHasTarget = true;
            }
            if (!hopHasTarget) return;
            railYaw = Mathf.MoveTowards(railYaw, hopTarget, tuning.railHopTurnRate * dt);
            // Sweeping past your 90 keeps turning while there is hop time left
            // for another quarter.
            if (railYaw == hopTarget && turning && Mathf.Sign(steer) == Mathf.Sign(hopTarget - hopStartYaw)
                && (tuning.railHopTime - hopTimer) * tuning.railHopTurnRate >= 89f)
                hopTarget = NextQuarter(railYaw, Mathf.Sign(steer));
        }

        // The next multiple of 90 past the yaw in the given direction.
        private static float NextQuarter(float yaw, float dir)
        {
            // Small absorber for float error around an exact multiple.
            return dir > 0f ? (Mathf.Floor(yaw / 90f + 0.001f) + 1f) * 90f
                            : (Mathf.Ceil(yaw / 90f - 0.001f) - 1f) * 90f;
        }

        private void ExitRail(float popDv, RideInputFrame inp)
        {
            RailSlide ended = slide;
            ended.duration = slideTime;
            // Exit kind is Pop only when launch strength is positive.
            ended.exit = popDv > 0f ? RailExit.Pop : RailExit.End;
            // RailEnded was already raised by StartHop for a hopped exit.
            bool hoppedExit = hopping;
            float extra = 0f;
            if (hopping)
            {
                float g = Physics.gravity.magnitude;
                // Leaving mid-hop carries the arc's current vertical speed. For example, g 9.81,
                // hopTime 0.4 and 0.3 s in give 1.962 - 2.943 = -0.981, a downward carry.
                extra = 0.5f * g * tuning.railHopTime - g * Mathf.Min(hopTimer, tuning.railHopTime);
                hopping = false;
            }
            Vector3 dir = rail.TravelDir;
            // The rail motor's release returns the velocity the body takes over.
            Vector3 v = rail.Release();
            body.linearVelocity = v + Vector3.up * (popDv + extra);
            popCharge = 0f;
            // Leave at the board's displayed angle.
            float launchYaw = TrickRules.Wrap180(railYaw);
            // The launch heading is the rail direction rotated by the displayed board yaw.
            Heading = launchYaw == 0f
                ? dir : Quaternion.AngleAxis(launchYaw, Vector3.up) * dir;
            // EnterAir measures airStartYaw from this heading and zeroes the assist, so the assist
            // must be set after it.
            EnterAir(popDv > 0f);
            // Off an angle between ridden yaws, the assist swings the board during the
            // flight back to the last along-rail yaw (from across) or the nearest ridden yaw.
            float settled = TrickRules.SnapRidingYaw(launchYaw);
            float off = TrickRules.Wrap180(launchYaw - settled);
            // Within 1 degree of a ridden yaw there is no assist. Leaving from within a degree of
            // 90 off swings back to the last along yaw; other angles go to the nearest ridden yaw.
            if (Mathf.Abs(off) > 1f)
            {
                float along = Mathf.Abs(Mathf.Abs(off) - 90f) < 1f ? lastAlongYaw : settled;
                assistRemaining = TrickRules.Wrap180(along - launchYaw);
            }
            // A popped exit with steer held starts the spin right away, no assist.
            if (popDv > 0f && Mathf.Abs(inp.steer) > 0.05f)
            {
                airYawVel = inp.steer * tuning.airYawMax * tuning.railSpinHeadStart;
                assistRemaining = 0f;
            }
            if (!hoppedExit) RailEnded?.Invoke(ended);
        }

        /// <summary>
        /// Does nothing if already bailed. Otherwise it drops the rail, pending landing, butter,
        /// grab, hop, split and assist, then latches bail signals before raising Bailed.
        /// </summary>
        public void Bail(BailReason reason)
        {
            if (State == RideState.Bailed) return;
            if (rail.Active) rail.Release();
            landingPending = false;
            butterTime = 0f;
            GrabHeld = false;
            hopping = butterSpinning = groundSplit = false;
            groundYaw = 0f;
            assistRemaining = 0f;
            State = RideState.Bailed;
            LastBailReason = reason;
            LatchBailSignals(reason);
            Bailed?.Invoke(reason);
        }

        // Bailed: no rider control. On the ground, friction slows the slide.
        private void TickBailed(float dt)
        {
            if (probe.Probe(body.position, Heading, tuning, groundMask))
            {
                SurfaceNormal = probe.Normal;
                Vector3 vT = RideMotor.Tangential(body.linearVelocity, probe.Normal);
                float spd = vT.magnitude;
                // Friction decelerates at 6 plus current speed, capped at speed/dt. For example
                // speed 2 and dt 0.02 give min(8, 100) = 8 m/s².
                if (spd > 1e-3f)
                {
                    // capped so one step never reverses the slide
                    body.AddForce(-vT / spd * Mathf.Min(6f + spd, spd / dt), ForceMode.Acceleration);
                }
            }
        }

        // Hard side hits on obstacles bail the rider. Right after a bonk, contacts with the
        // bonked object (any child of it) are grace, not a crash.
        private void OnCollisionEnter(Collision c)
        {
            // Crashes are not judged while bailed or grinding.
            if (State == RideState.Bailed || State == RideState.Grinding) return;
            // The hit object's layer must be in obstacleMask.
            if ((obstacleMask.value & (1 << c.gameObject.layer)) == 0) return;
            if (bonkOwner != null && Time.fixedTime <= bonkGraceUntil && c.collider != null
                && c.collider.transform.IsChildOf(bonkOwner)) return;
            for (int i = 0; i < c.contactCount; i++)
            {
                ContactPoint cp = c.GetContact(i);
                // A contact counts as a side hit when its normal is more than 60 degrees from up
                // and the impact speed along it exceeds crashImpactSpeed; the first such contact
                // bails.
                if (cp.normal.y < 0.5f && Mathf.Abs(Vector3.Dot(c.relativeVelocity, cp.normal)) > tuning.crashImpactSpeed)
                {
                    Bail(BailReason.Crash);
                    return;
                }
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Any trigger carrying a KillVolume bails as out of bounds; Bail ignores repeats.
            if (other.GetComponent<KillVolume>() != null) Bail(BailReason.OutOfBounds);
        }

        /// <summary>
        /// Signed degrees about world up between the horizontal parts of two vectors; 0 when either
        /// is near vertical or zero.
        /// </summary>
        private static float SignedYaw(Vector3 from, Vector3 to)
        {
            Vector3 a = Vector3.ProjectOnPlane(from, Vector3.up);
            Vector3 b = Vector3.ProjectOnPlane(to, Vector3.up);
            if (a.sqrMagnitude < 1e-8f || b.sqrMagnitude < 1e-8f) return 0f;
            return Vector3.SignedAngle(a, b, Vector3.up);
        }

        private void LatchLandingSignals(float impact, float error, Vector3 f, Vector3 vT, Vector3 n)
        {
            lastLandingError = error;
            float align = 0f;
            if (error > 0f)
            {
                // The signed error is folded into ±90 so a backward board reads as a small offset;
                // for example 120 becomes -60.
                align = Vector3.SignedAngle(vT, f, n);
                if (align > 90f) align -= 180f;
                else if (align < -90f) align += 180f;
            }
            lastLandingAlign = align;
            sigLandVPerp = impact;
            sigSinceLand = 0f;
            // Bail stop speed is the larger of the impact and the sideways part of surface speed.
            // For example 10 m/s with a 30-degree error gives 5.
            sigBailStopSpeed = Mathf.Max(impact, vT.magnitude * Mathf.Sin(error * Mathf.Deg2Rad));
        }

        private void LatchBailSignals(BailReason reason)
        {
            // A crash uses last step's full speed; landing bails use the speed latched at landing;
            // other reasons use 0.
            float stopSpeed = reason == BailReason.Crash ? prevVelocity.magnitude
                : reason == BailReason.SidewaysLanding || reason == BailReason.HardImpact ? sigBailStopSpeed : 0f;
            // Tumble rate grows with stop speed up to 550; for example stop speed 5 gives 273.5.
            sigBailRate = Mathf.Min(550f, 54.7f * stopSpeed);
            sigSinceBail = 0f;
            Vector3 fwd = Vector3.ProjectOnPlane(Heading, Vector3.up);
            fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            // The tumble axis is board-forward or its reverse, chosen by which side the last
            // velocity pointed.
            signals.bailAxis = Vector3.Dot(prevVelocity, right) >= 0f ? -fwd : fwd;
        }

        // Observational signals: a read-only latch of what the ride model just did with the
        // heading and velocity. They feed nothing back into the rider.
        //
        // Accel/heading rates are raw frame-to-frame differences over the fixed step, in world
        // space; they are NOT dt-invariant.
        private void UpdateSignals(float dt)
        {
            Vector3 v = Velocity;
            // The board frame is the surface normal, heading flattened onto it, and their cross
            // product; each falls back when degenerate.
            Vector3 n = SurfaceNormal.sqrMagnitude > 1e-6f ? SurfaceNormal.normalized : Vector3.up;
            Vector3 longAxis = Vector3.ProjectOnPlane(Heading, n);
            longAxis = longAxis.sqrMagnitude > 1e-6f ? longAxis.normalized : Vector3.ProjectOnPlane(Vector3.forward, n).normalized;
            Vector3 latAxis = Vector3.Cross(n, longAxis).normalized;

            Vector3 gravity = Physics.gravity;
            bool onSurface = State == RideState.Grounded || State == RideState.Buttering;
            bool airborne = State == RideState.Airborne;

            // apparent gravity: the accelerometer's g-force, excluded while flying
            if (!sigHavePrev || dt <= 1e-6f)
            {
                // The first step after a reset, or a zero dt, seeds the history without producing
                // acceleration.
                sigAccel = Vector3.zero;
                sigPrevHeading = longAxis;
                sigHavePrev = true;
            }
            else
            {
                const float clampA = 40f;
                Vector3 raw = (v - sigPrevVelocity) / dt;
                raw = new Vector3(Mathf.Clamp(raw.x, -clampA, clampA), Mathf.Clamp(raw.y, -clampA, clampA), Mathf.Clamp(raw.z, -clampA, clampA));
                // Per-axis clamp to 40 m/s², then a low-pass with 0.08 s time constant; for
                // example dt 0.02 moves 22% of the way.
                sigAccel += (raw - sigAccel) * (1f - Mathf.Exp(-dt / 0.08f));
            }
            sigPrevVelocity = v;

            // Felt acceleration is acceleration minus gravity, reported zero while flying.
            Vector3 accelForG = airborne ? Vector3.zero : sigAccel - gravity;
            // Inclination is the angle of the felt force in the lateral/normal plane, positive
            // toward latAxis.
            float inclination = airborne ? 0f
                : Mathf.Atan2(Vector3.Dot(accelForG, latAxis), Vector3.Dot(accelForG, n)) * Mathf.Rad2Deg;

            // Gravity per kg pressing into the surface; 9.81 on flat ground with default gravity,
            // less on a slope.
            float normalForce = onSurface ? Mathf.Max(0f, Vector3.Dot(-gravity, n)) : 0f;

            // slip angle: lateral velocity over evaluated speed - atan2 keeps it finite at rest
            Vector3 vTan = v - Vector3.Dot(v, n) * n;
            float speed = vTan.magnitude;
            float vAlong = Vector3.Dot(vTan, longAxis);
            float vSide = Vector3.Dot(vTan, latAxis);
            // Taking |vAlong| makes riding backward read the same slip as forward.
            float slipAngle = onSurface && speed > 0.1f ? Mathf.Atan2(vSide, Mathf.Abs(vAlong)) * Mathf.Rad2Deg : 0f;

            Vector3 slipNormal = airborne ? Vector3.up : n;
            Vector3 headingProj = Vector3.ProjectOnPlane(sigPrevHeading, slipNormal);
            Vector3 cur = Vector3.ProjectOnPlane(longAxis, slipNormal);
            // Yaw rate is the heading change since last step about the surface normal, or about
            // world up while airborne.
            float yawRate = dt > 1e-6f && headingProj.sqrMagnitude > 1e-6f && cur.sqrMagnitude > 1e-6f
                ? Vector3.SignedAngle(headingProj, cur, slipNormal) / dt : 0f;
            sigPrevHeading = longAxis;

            float slip = Mathf.Abs(slipAngle);
            // Skidding uses hysteresis: it starts above 6 degrees of slip, stops below 3, and is
            // forced off below 1.5 m/s.
            if (!onSurface || speed < 1.5f) sigSkidding = false;
            else if (slip > 6f) sigSkidding = true;
            else if (slip < 3f) sigSkidding = false;

            RideSkidState skidState = RideSkidState.Carve;
            if (onSurface)
            {
                // Surface states in priority order: brake, skid, pivot at near-standstill, then
                // drift when speed beats a threshold grown from normal force and inclination.
                if (Brake > 0.5f && speed > 1f) skidState = RideSkidState.Brake;
                else if (sigSkidding) skidState = RideSkidState.Skid;
                else if (speed < 0.5f && Mathf.Abs(Steer) > 0.05f) skidState = RideSkidState.Pivot;
                else if (Mathf.Abs(inclination) > 1f
                    && speed > Mathf.Sqrt(Mathf.Abs(normalForce) * 7.8f * Mathf.Sin(Mathf.Abs(inclination) * Mathf.Deg2Rad)))
                    skidState = RideSkidState.Drift;
            }

            // Skid and brake add 10 degrees in the lean direction.
            float boardToWinterTilt = onSurface ? inclination + (skidState == RideSkidState.Skid || skidState == RideSkidState.Brake ? Mathf.Sign(inclination) * 10f : 0f) : 0f;
            float refusalAngle = 46f;
            float edgeAngle = Mathf.Clamp(boardToWinterTilt, -refusalAngle, refusalAngle);

            bool contactNose = false, contactTail = false;
            float gapNose = float.PositiveInfinity, gapTail = float.PositiveInfinity;
            if (onSurface || State == RideState.Bailed)
            {
                // Rays start 0.5 m above the body, 0.6 m ahead and behind along flattened heading.
                // A hit within groundTolerance below the body counts as contact, and a miss within
                // the extra 0.5 m leaves the gap infinite.
                float sample = 0.5f;
                float cap = sample + tuning.groundTolerance;
                Vector3 hFwd = Vector3.ProjectOnPlane(Heading, Vector3.up);
                if (hFwd.sqrMagnitude > 1e-6f)
                {
                    hFwd.Normalize();
                    Vector3 sampleOrigin = body.position + Vector3.up * sample;
                    Vector3 off = hFwd * 0.6f;
                    if (Physics.Raycast(sampleOrigin + off, Vector3.down, out RaycastHit hitN, cap + 0.5f, groundMask, QueryTriggerInteraction.Ignore))
                    {
                        gapNose = hitN.distance - sample;
                        contactNose = hitN.distance <= cap;
                    }
                    if (Physics.Raycast(sampleOrigin - off, Vector3.down, out RaycastHit hitT, cap + 0.5f, groundMask, QueryTriggerInteraction.Ignore))
                    {
                        gapTail = hitT.distance - sample;
                        contactTail = hitT.distance <= cap;
                    }
                }
            }

            // Grinding and flight decide first; a single-ended contact wins next; a bailed rider
            // off the ground with no probe ground reads as Air.
            RideContactState contactState = State == RideState.Grinding ? RideContactState.Rail
                : airborne ? RideContactState.Air
                : contactNose && !contactTail ? RideContactState.NoseOnly
                : contactTail && !contactNose ? RideContactState.TailOnly
                : State == RideState.Bailed && !contactNose && !contactTail && !probe.HasGround ? RideContactState.Air
                : RideContactState.Ground;

            // board flex, degrees
            sigSinceLand += dt;
            float flexNose = 0f, flexTail = 0f;
            if (onSurface)
            {
                // Holding pop bends the tail up to 8 degrees at full charge.
                flexTail += 8f * PopCharge01; // tail compresses before pop
            }
            if (State == RideState.Buttering)
            {
                flexTail += 3f;
            }
            // landing kick: a damped rebound on both ends, scaled by the landing impact
            if (sigSinceLand < 1f)
            {
                // Kick size grows with landing speed and caps at 10 degrees from about 8.3 m/s.
                float kickBattle = Mathf.Min(10f, 1.2f * sigLandVPerp);
                const float omega = 50.265484f; // 2*pi*8 Hz
                const float d = 0.3f;           // damping ratio
                float wd = omega * Mathf.Sqrt(1f - d * d);
                float dpk = Mathf.Atan(Mathf.Sqrt(1f - d * d) / d) / wd;
                // Dividing by the response's first peak makes the rebound peak exactly at the kick
                // size.
                float peakScale = Mathf.Exp(-d * omega * dpk) * Mathf.Sin(wd * dpk) / wd;
                float xu = Mathf.Exp(-d * omega * sigSinceLand) * Mathf.Sin(wd * sigSinceLand) / wd;
                float kickRebound = peakScale > 1e-6f ? kickBattle * xu / peakScale : 0f;
                flexNose += kickRebound;
                flexTail += kickRebound;
            }
            flexNose = Mathf.Clamp(flexNose, -4f, 12f);
            flexTail = Mathf.Clamp(flexTail, -4f, 12f);

            // Grinding reports full body weight; a landing adds mass·vPerp/0.25 for the first 0.25
            // s.
            float chassisNormalForce = tuning.mass * (onSurface ? normalForce : 0f);
            if (State == RideState.Grinding)
            {
                chassisNormalForce = tuning.mass * gravity.magnitude;
            }
            if (sigSinceLand < 0.25f)
            {
                chassisNormalForce += tuning.mass * sigLandVPerp / 0.25f;
            }

            sigSinceBail += dt;
            float tumbleRate = 0f;
            if (State == RideState.Bailed && sigBailRate > 0f)
            {
                // Full tumble lasts as long as a 90-degree turn takes at that rate, then fades
                // linearly over 0.3 s; for example rate 273.5 holds for about 0.33 s.
                float decayStart = 90f / sigBailRate;
                tumbleRate = sigSinceBail <= decayStart ? sigBailRate
                    : sigBailRate * Mathf.Clamp01(1f - (sigSinceBail - decayStart) / 0.3f);
            }

            Vector3 relativeWind = -v;
            float speedMag = v.magnitude;

            signals.inclination = inclination;     // deg
            signals.edgeAngle = edgeAngle;         // deg
            signals.angulation = edgeAngle - inclination;
            signals.slipAngle = slipAngle;         // deg
            signals.sideSlipSpeed = onSurface ? Mathf.Abs(vSide) : 0f; // m/s
            signals.skidState = skidState;
            signals.normalForce = chassisNormalForce; // N
            signals.loadFactor = accelForG.magnitude / 9.81f; // g
            signals.turnCurvature = speed > 0.5f ? yawRate * Mathf.Deg2Rad / speed : 0f; // rad/m
            signals.boardFlexNose = flexNose;      // deg
            signals.boardFlexTail = flexTail;      // deg
            // Ramps from 0 at the refusal angle to 1 at 5 degrees past it; for example 48.5
            // degrees of tilt gives 0.5.
            signals.bootDrag = Mathf.Clamp01((Mathf.Abs(boardToWinterTilt) - refusalAngle) / 5f);
            signals.bailTumbleRate = tumbleRate;
            signals.contactNose = contactNose;
            signals.contactTail = contactTail;
            signals.gapNose = gapNose;             // m
            signals.gapTail = gapTail;             // m
            signals.contactState = contactState;
            signals.landingVPerp = sigLandVPerp;   // m/s
            // For example 4 m/s gives 16/19.62 ≈ 0.82.
            signals.landingEFH = sigLandVPerp * sigLandVPerp / 19.62f;
            signals.landingAlignError = lastLandingAlign; // signed diagnostic
            signals.spinRate = airborne ? airYawVel : 0f; // deg/s
            // Eases from 0 at 13 m/s to 1 at 20 m/s, on a surface only.
            signals.tuck01 = onSurface ? Smooth01(13f, 20f, speedMag) : 0f;
            signals.relativeWind = relativeWind;   // m/s, opposite of rider velocity
            signals.dynamicPressure = 0.635f * relativeWind.sqrMagnitude;
            signals.vParallel = speed;             // m/s
            signals.lateralAccel = Vector3.Dot(sigAccel, latAxis); // m/s^2
            signals.normalGravity = normalForce;   // N/kg
        }

        private static float Smooth01(float a, float b, float x)
        {
            // Smoothstep between a and b; for example x midway gives 0.5, and values outside clamp
            // to 0 or 1.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // Moves the rider without resetting ride state; refused while on a rail or kinematic.
        public bool Reanchor(Vector3 position, Vector3 velocity, bool turn, Vector3 heading, float yawRate)
        {
            // Position and velocity are only set when the rider is free and dynamic; false tells
            // the caller nothing moved.
            if ((rail != null && rail.Active) || body.isKinematic) return false;
            body.position = position;
            body.linearVelocity = velocity;
            // Heading and air yaw rate change only when asked; other ride state is left as it was.
            if (turn)
            {
                Heading = heading;
                airYawVel = yawRate;
            }
            return true;
        }

        public void ResetTo(Vector3 position, Vector3 forward)
        {
            // The rail is released and its lockouts cleared before the body is moved, so a stale
            // capture cannot hold the rider.
            if (rail.Active) rail.Release();
            rail.ClearLockouts();
            body.isKinematic = false;
            // Body and transform are both set and synced, so physics queries this same frame see
            // the new pose.
            body.rotation = restRotation;
            transform.rotation = restRotation;
            body.position = position;
            transform.position = position;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            Vector3 flat = Vector3.ProjectOnPlane(forward, Vector3.up);
            Heading = flat.normalized;
            SurfaceNormal = Vector3.up;
            State = RideState.Grounded;
            LastBailReason = BailReason.None;
            Steer = 0f;
            Brake = 0f;
            GrabHeld = false;
            lastLandingImpact = 0f;
            lastTakeoffPopped = false;
            // Signal history is cleared so the next UpdateSignals reseeds instead of differencing
            // across the jump.
            signals = default;
            sigHavePrev = false;
            sigSkidding = false;
            sigAccel = Vector3.zero;
            sigSinceLand = sigSinceBail = 1e3f;
            sigBailRate = sigLandVPerp = sigBailStopSpeed = 0f;
            railEntryYaw = 0f;
            lastLandingError = 0f;
            lastLandingAlign = 0f;
            popCharge = 0f;
            coyoteTimer = releaseBufferTimer = suppressionTimer = 0f;
            // Counts as grounded now, so the contact hysteresis starts fresh rather than forcing
            // an instant takeoff.
            lastGroundTime = Time.fixedTime;
            poppedThisAir = false;
            landingPending = false;
            landingHoldTimer = 0f;
            airYaw = airYawVel = grabHold = bestGrabHold = 0f;
            airFrom = lastFlightFrom = TakeoffFrom.Ground;
            lastLandTime = float.NegativeInfinity;
            airStartYaw = assistRemaining = assistDone = flightTime = grabSpinTime = 0f;
            Array.Clear(grabTimes, 0, grabTimes.Length);
            grabId = 0;
            slide = default;
            slideIndex = 0;
            slideTime = railYaw = railYawFrom = railYawTarget = railSnapTimer = lastAlongYaw = 0f;
            hopping = hopHasTarget = false;
            hopTimer = hopStartYaw = hopTarget = 0f;
            butterNose = butterSpinning = groundSplit = false;
            butterSpinYaw = groundYaw = groundBaseYaw = butterSinceLanding = 0f;
            butterLastFlightFrom = TakeoffFrom.Ground;
            motorHeading = Heading;
            bonkOwner = null;
            bonkGraceUntil = float.NegativeInfinity;
            bonkCount = 0;
            butterTime = 0f;
            butterEligible = false;
            butterArmed = true;
            distanceSinceButter = 0f;
            pushCharges = tuning.pushCharges;
            pushCooldown = pushRegenTimer = 0f;
            prevVelocity = Vector3.zero;
            prevPosition = position;
            lastGroundNormal = Vector3.up;
            segmentId = 0;
            butterCount = 0;
            pendingQuality = LandingQuality.Clean;
            sigPrevVelocity = Vector3.zero;
            sigPrevHeading = Vector3.forward;
            // Input is re-enabled and auto-brake cleared, and any latched input is dropped.
            InputEnabled = true;
            AutoBrake = false;
            input?.ClearLatches();
            Physics.SyncTransforms();
            // Stays true until the next FixedUpdate clears it.
            WasReset = true;
            ResetPerformed?.Invoke();
        }
    }
}
