using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// The single reader of <see cref="RiderController"/> that feeds the procedural rig (RIG_SPEC
    /// §8.1, §10.3, §16.1). Authoritative sim first — every missing rig input is computed or
    /// specified here; the solver reads <see cref="Sample"/> and draws, never ticking physics.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public class RiderMotionSampler : MonoBehaviour, IRigInputSource
    {
        /// <summary>
        /// Both are only ever set together, so a zero-length `heading` cannot appear after the
        /// first tick has seeded them.
        /// </summary>
        private const float ProbeLift = 0.5f;

        [Header("Filters")]
        [Tooltip("Low-pass time constant for acceleration and yaw rate.")] public float filterTau = 0.08f;
        [Tooltip("Per-component clamp on acceleration, m/s².")] public float accelLimit = 40f;
        [Tooltip("Clamp on yaw rate, deg/s.")] public float yawRateLimit = 720f;
        [Tooltip("Clamp on inclination, deg (RIG_SPEC §12.4 signals).")] public float inclinationLimit = 60f;
        [Tooltip("m, a move between two fixed ticks longer than max(this, 3 × speed × dt + 0.5) is a teleport and resets the rig.")]
        public float teleportDistance = 3f;

        [Header("Landing prediction")]
        public float predictMaxTime = 3f;
        public float predictStep = 0.05f;

        [Header("Lip prediction (RIG_SPEC §12.4 timeToLip)")]
        [Tooltip("Seconds ahead along the velocity searched for snow falling away.")] public float lipLookAhead = 0.5f;
        [Tooltip("m the snow must fall below the extrapolated surface plane to count as a lip.")] public float lipDrop = 0.5f;

        private Vector3 prevHeading = Vector3.forward;

        public RiderController rider;
        // Previous-tick state for the filters and signals (RIG_SPEC §16.1).
        private RiderRig rig;             // snow-under-board low probe (RIG_SPEC §5.3 Buttering CONTACT)
        private Vector3 prevVelocity;
        private Vector3 accel;
        private bool havePrev;
        private float yawRate;
        private float airTime;
        private float timeToImpact = float.PositiveInfinity;
        private float timeToLip = float.PositiveInfinity;
        private float lastFixedTime;
        // The current fixed tick, shifted to the previous one — the interpolation pair, so the rider
        // is drawn where physics actually left it. The critically damped solver lags against the
        // board, and during rotation the root drifted into it (see RiderBody.DrawSolve).
        private Vector3 drawPrevHeading = Vector3.forward;
        private Vector3 drawHeading = Vector3.forward;
        private float drawPrevAirYaw;
        private float drawAirYaw;
        private bool drawHave;
        private RideState drawState;
        // Results showcase clock — restarts on entering Results so each ÜberPipe run begins at
        // the top of its choreography (RIG_SPEC §13.4).
        private bool wasResults;
        private float resultsClock;
        private Vector3 predictedNormal = Vector3.zero;
        private Vector3 prevPosition;
        private RideState prevState;
        private bool bridgeNext;          // a Bail or Land since the last fixed tick
        private float leanInclination;
        private float leanLoadFactor;

        // One-shot events, latched in handlers, consumed and cleared in Sample.
        private bool evReset, evTakeoff, evPopped, evLanded, evPushed, evBailed;
        private float landingImpact;
        private bool landingSketchy;

        /// <summary>
        /// Awake runs before OnEnable, so a rider found in the parents here is the one OnEnable
        /// subscribes to.
        /// </summary>
        void Awake()
        {
            if (rider == null) rider = GetComponentInParent<RiderController>();
        }

        void OnEnable()
        {
            // With no rider at enable time nothing is subscribed, and OnDisable returns on the
            // same test, so the pairs stay balanced.
            if (rider == null) return;
            rider.Takeoff += OnTakeoff;
            rider.Popped += OnPopped;
            rider.Landed += OnLanded;
            rider.RailEnded += OnRailEnded;
            rider.Pushed += OnPushed;
            rider.Bailed += OnBailed;
            rider.ResetPerformed += OnReset;
        }

        void OnDisable()
        {
            if (rider == null) return;
            rider.Takeoff -= OnTakeoff;
            rider.Popped -= OnPopped;
            rider.Landed -= OnLanded;
            rider.RailEnded -= OnRailEnded;
            rider.Pushed -= OnPushed;
            rider.Bailed -= OnBailed;
            rider.ResetPerformed -= OnReset;
        }

        void OnTakeoff(int _)
        {
            evTakeoff = true;
            airTime = 0f;
        }

        void OnPopped() => evPopped = true;

        // The takeoff→landing chain of a modifier ramp (RIG_SPEC §16.2). The rider leaves one
        // surface and re-lands on the next still fixed in triple position: a logic jump of
        // Rail → Airborne → Rail a moment later. The matcher's plant gate would
        // reject it as mid-air and force a whole ride pose; the chain corridor on the sampler
        // keeps the grind pose instead (RiderBody.DrawSolve).
        private float jointUntil = float.NegativeInfinity;
        private Vector3 jointDir;

        /// <summary>True while the brief airborne between the two grinds of a modifier chain is in
        /// its grace window — the body keeps the grind pose instead of relaxing into free fall.
        /// Read on the rule side too, where the flight clock must hold within §6.1's discontinuity
        /// tolerance (RiderBody.IsDiscontinuity).</summary>
        public bool InJoint => rider != null && rider.State == RideState.Airborne && lastFixedTime <= jointUntil;

        /// <summary>Time a detached rider stays in the joint, in seconds.</summary>
        public const float JointHold = 0.08f;

        /// <summary>Horizontal distance from the board to the new line's nearer end, in metres.</summary>
        public const float JointReach = 1.2f;

        /// <summary>Height difference counted as the same event; longer lips are over two feet (RIG_SPEC §16.2).</summary>
        public const float JointRise = 0.15f;

        /// <summary>Direction alignment demanded between the departing and arriving lines' tangents.</summary>
        public const float JointAlign = 0.95f;

        private void OnRailEnded(RailSlide ended)
        {
            // Cleared before any early return, so a non-natural exit, a missing line or a slow
            // rider never leaves an old chain window open.
            jointUntil = float.NegativeInfinity;           // a voluntary exit never chains
            if (ended.exit != RailExit.End) return;
            if (ended.line == null || rider.rail == null) return;
            var v = rider.Velocity;
            // Below 1 m/s there is no reliable travel direction to chain along.
            if (v.sqrMagnitude < 1f) return;
            Vector3 dir = v.normalized;
            if (JointAhead(rider.rail.Lines, ended.line, rider.transform.position, dir))
            {
                // 0.08 s is about four fixed ticks at a 50 Hz step; the direction is captured now
                // because the heading goes stale mid-joint.
                jointUntil = Time.fixedTime + JointHold;
                jointDir = dir;
            }
        }

        /// <summary>
        /// Whether a run end at <paramref name="at"/> sits where <paramref name="dir"/> leads to
        /// another grind line of the same kind — the line that was ridden is not counted.
        /// Pure, shared by the sampler and the recorder (tools/RailLineTest.cs).
        /// </summary>
        public static bool JointAhead(IReadOnlyList<GrindLine> lines, GrindLine left,
                                      Vector3 at, Vector3 dir)
        {
            if (lines == null || left == null) return false;
            foreach (var line in lines)
            {
                // Lines of another kind never chain, and the line just left is skipped by
                // reference.
                if (line == null || line == left || line.kind != left.kind) continue;
                var pts = line.points;
                if (pts == null || pts.Length < 2) continue;
                // Both ends are tried; the tangent at each end points into the line, so an aligned
                // tangent means the rider would enter it travelling inward.
                for (int e = 0; e < 2; e++)
                {
                    var end = e == 0 ? pts[0] : pts[pts.Length - 1];
                    var tangent = e == 0 ? pts[1] - pts[0] : pts[pts.Length - 2] - pts[pts.Length - 1];
                    var d = end - at;
                    // Ends more than 0.15 m above or below the run end are a separate jump, not a
                    // chain.
                    if (Mathf.Abs(d.y) > JointRise) continue;
                    var hz = new Vector3(d.x, 0f, d.z);
                    if (hz.magnitude > JointReach) continue;
                    // hz is not normalised, so this rejects only ends clearly behind; an end
                    // slightly behind the board still passes.
                    if (Vector3.Dot(hz, new Vector3(dir.x, 0f, dir.z)) < -0.2f) continue;  // behind us
                    // 0.95 is roughly an 18° cone; the test uses the full 3-D direction, so a
                    // steep vertical component can fail it on its own.
                    if (Vector3.Dot(tangent.normalized, dir) < JointAlign) continue;
                    return true;
                }
            }
            return false;
        }

        void OnPushed() => evPushed = true;

        void OnBailed(BailReason reason)
        {
            bridgeNext = true;
            evBailed = true;
        }

        void OnLanded(LandingQuality quality)
        {
            bridgeNext = true;
            evLanded = true;
            // The impact is copied when the event fires; Sample reports it only alongside
            // evLanded.
            landingImpact = rider.LastLandingImpact;
            landingSketchy = quality == LandingQuality.Sketchy;
        }

        /// <summary>
        /// Also reached from the teleport test in FixedUpdate. Clearing havePrev makes the next
        /// block reseed the previous-tick state within the same tick.
        /// </summary>
        void OnReset()
        {
            evTakeoff = evPopped = evLanded = evPushed = evBailed = false;
            landingImpact = 0f;
            landingSketchy = false;
            // Read in FixedUpdate as a seam and passed on by Sample, then cleared there.
            evReset = true;
            havePrev = false;
            lastGrindLine = null;
            accel = Vector3.zero;
            yawRate = 0f;
            airTime = 0f;
            timeToImpact = float.PositiveInfinity;
            timeToLip = float.PositiveInfinity;
            predictedNormal = Vector3.zero;
            bridgeNext = false;
            leanInclination = leanLoadFactor = 0f;
        }

        void FixedUpdate()
        {
            if (rider == null) return;
            float dt = Time.fixedDeltaTime;
            lastFixedTime = Time.fixedTime;

            Vector3 v = rider.Velocity;
            Vector3 h = rider.Heading;
            RideState state = rider.State;
            // Mid-jump: the rider has left the new line but has not re-landed yet. The posed chain
            // is held for the brief window (RIG_SPEC §16.2), so the signals run on grind numbers.
            if (state == RideState.Airborne && Time.fixedTime <= jointUntil) state = RideState.Grinding;
            Vector3 position = rider.transform.position;

            // Example: at 20 m/s with dt 0.02 the speed term is 3·20·0.02 + 0.5 = 1.7 m, so the 3
            // m floor applies; at 60 m/s it is 4.1 m.
            if (havePrev && (position - prevPosition).magnitude >
                Mathf.Max(teleportDistance, 3f * v.magnitude * dt + 0.5f)) OnReset();

            // First tick after enable or reset: there is no earlier sample yet, so acceleration
            // and yaw rate are not updated and any pending bridge is dropped.
            if (!havePrev)
            {
                prevVelocity = v;
                prevHeading = h;
                prevPosition = position;
                prevState = state;
                havePrev = true;
                bridgeNext = false;
            }
            else
            {
                // A Bail or Land latched since the last tick breaks continuity even when the state
                // is unchanged.
                bool discontinuity = bridgeNext || RigMotionFilters.IsDiscontinuity(prevState, state);
                bridgeNext = false;
                accel = RigMotionFilters.FilterAcceleration(accel, prevVelocity, v, dt,
                    filterTau, accelLimit, discontinuity);

                // Across a discontinuity yawRate keeps its previous value instead of taking a
                // spike from the jump.
                if (!discontinuity)
                {
                    // In the air, yaw is measured about world up, because the last surface normal
                    // no longer applies.
                    Vector3 planeNormal = state == RideState.Airborne ? Vector3.up : rider.SurfaceNormal;
                    Vector3 a = Vector3.ProjectOnPlane(prevHeading, planeNormal);
                    Vector3 b = Vector3.ProjectOnPlane(h, planeNormal);
                    float raw = 0f;
                    // With dt near 0, or a heading parallel to the normal, raw stays 0 and the
                    // filter decays toward zero. Example: 5° in 0.02 s gives 250 deg/s, inside the
                    // 720 clamp.
                    if (dt > 1e-6f && a.sqrMagnitude > 1e-6f && b.sqrMagnitude > 1e-6f)
                        raw = Mathf.Clamp(Vector3.SignedAngle(a, b, planeNormal) / dt,
                            -yawRateLimit, yawRateLimit);
                    // The filtered value is clamped again, so the limit holds even when the
                    // previous yawRate came from a larger limit.
                    yawRate = Mathf.Clamp(RigMotionFilters.LowPass(yawRate, raw, dt, filterTau),
                        -yawRateLimit, yawRateLimit);
                }
                prevVelocity = v;
                prevHeading = h;
                prevPosition = position;
                prevState = state;
            }

            UpdateLean(state, h);

            // Shift the new tick into the interpolation pair before the solver draws it. A seam —
            // the first tick, a reset, or a logic jump — reports no previous tick, so the solver
            // falls back to the exact physics tick.
            bool seam = !drawHave || !havePrev || evReset || RigMotionFilters.IsDiscontinuity(drawState, state);
            var drawNow = h.sqrMagnitude > 1e-6f ? h.normalized : Vector3.forward;
            drawPrevHeading = seam ? drawNow : drawHeading;
            drawPrevAirYaw = seam ? rider.AirYaw : drawAirYaw;
            drawHeading = drawNow;
            drawAirYaw = rider.AirYaw;
            drawState = state;
            drawHave = true;

            if (state == RideState.Airborne)
            {
                // Accumulated on the fixed step. A takeoff or reset also zeroes it.
                airTime += dt;
                timeToImpact = PredictImpact(position, v, out predictedNormal);
            }
            else
            {
                airTime = 0f;
                timeToImpact = float.PositiveInfinity;
                predictedNormal = Vector3.zero;
            }

            // timeToLip is for the speed-check idles (RIG_SPEC §12.4): a lip looming on snow.
            timeToLip = rider.PublishSignals && (state == RideState.Grounded || state == RideState.Buttering)
                ? PredictLip(position, v, rider.SurfaceNormal)
                : float.PositiveInfinity;
        }

        /// <summary>
        /// Ride.View orientation contract (RIG_SPEC §16.1): inclination is where the
        /// acceleration settles relative to gravity about the surface normal, signed so that
        /// positive is rightward; Sample clamps it to the inclination limit. loadFactor is
        /// |accel − g| / 9.81. Inclination is held against measured load, since
        /// under centripetal acceleration the heading alone points the wrong way.
        /// </summary>
        void UpdateLean(RideState state, Vector3 heading)
        {
            Vector3 normal = rider.SurfaceNormal;
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            Vector3 headingInPlane = Vector3.ProjectOnPlane(heading, normal);
            headingInPlane = headingInPlane.sqrMagnitude > 1e-6f
                ? headingInPlane.normalized
                : Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
            // In Unity's left-handed cross product, Cross(up, forward) is +x, so this is the
            // rider's right.
            Vector3 right = Vector3.Cross(normal, headingInPlane).normalized;

            // In the air the load is zero, so loadFactor is 0. Standing still on flat snow, accel
            // − g is (0, 9.81, 0), giving loadFactor 1.
            Vector3 normalLoad = state == RideState.Airborne
                ? Vector3.zero
                : accel - Physics.gravity;
            leanLoadFactor = normalLoad.magnitude / 9.81f;
            leanInclination = RigMotionFilters.Inclination(normalLoad, right, normal, 180f);
        }

        /// <summary>
        /// Seconds until the rider reaches flat ground where the snow falls away from the surface
        /// in the travel direction — the lip RIG_SPEC §8.1 pumps for. The extrapolated surface
        /// plane is sampled along the travel direction over the look-ahead window; infinity while
        /// the run stays flat.
        /// </summary>
        float PredictLip(Vector3 position, Vector3 velocity, Vector3 normal)
        {
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            // The normal component is removed, so probes follow the slope's plane rather than the
            // velocity's dip.
            Vector3 forward = velocity - Vector3.Dot(velocity, normal) * normal;
            if (forward.sqrMagnitude < 1f) return float.PositiveInfinity;   // barely moving: no lip incoming

            float step = Mathf.Max(0.01f, predictStep);
            int mask = rider.groundMask.value;
            // d is in seconds, because forward is a velocity. The 1e-4 lets accumulated float
            // error still reach the last step; defaults give ten probes.
            for (float d = step; d <= lipLookAhead + 1e-4f; d += step)
            {
                var p = position + forward * d;
                // With defaults the ray starts 1.5 m above the plane point and ends 1.5 m below
                // it. A miss, or snow more than lipDrop below the plane, counts as the lip.
                if (!Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out var hit,
                        1.5f + lipDrop + 1f, mask, QueryTriggerInteraction.Ignore)
                    || hit.point.y < p.y - lipDrop)
                    return d;
            }
            return float.PositiveInfinity;
        }

        /// <summary>
        /// Forward-simulates free fall: seconds until the rider reaches walkable ground, and the
        /// landing surface normal. The sim uses gravity only — equal under every gravity modifier
        /// (RIG_SPEC §12.4).
        /// </summary>
        float PredictImpact(Vector3 position, Vector3 velocity, out Vector3 normal)
        {
            normal = Vector3.zero;
            float step = Mathf.Max(0.01f, predictStep);
            float tol = rider.tuning != null ? rider.tuning.groundTolerance : 0.25f;
            float cosMax = Mathf.Cos((rider.tuning != null ? rider.tuning.maxGroundAngle : 55f) * Mathf.Deg2Rad);
            int mask = rider.groundMask.value;
            Vector3 g = Physics.gravity;
            // Rays start a ground tolerance below the body, so contact registers as soon as the
            // rider is within that tolerance of the surface.
            Vector3 probe = Vector3.down * tol;
            Vector3 p = position, v = velocity;

            // At most predictMaxTime / step raycasts per tick, 60 with defaults; if nothing is hit
            // the result is infinity.
            for (float t = 0f; t < predictMaxTime; t += step)
            {
                // Exact ballistic displacement over one step under constant gravity; v is advanced
                // only after the segment is cast.
                Vector3 seg = v * step + g * (0.5f * step * step);
                float len = seg.magnitude;
                if (len > 1e-5f &&
                    Physics.Raycast(p + probe, seg / len, out var hit, len, mask, QueryTriggerInteraction.Ignore) &&
                    hit.normal.y >= cosMax)
                {
                    normal = hit.normal.normalized;
                    // Interpolates within the step. Example: t 0.40, step 0.05, hit at 60% of the
                    // segment gives 0.43 s.
                    return Mathf.Max(0f, t + step * (hit.distance / len));
                }
                p += seg;
                v += g * step;
            }
            return float.PositiveInfinity;
        }

        static RigState MapState(RideState s)
        {
            switch (s)
            {
                case RideState.Grounded: return RigState.Grounded;
                case RideState.Airborne: return RigState.Airborne;
                case RideState.Grinding: return RigState.Grinding;
                case RideState.Buttering: return RigState.Buttering;
                case RideState.Bailed: return RigState.Bailed;
                // Any other RideState is drawn as Grounded.
                default: return RigState.Grounded;
            }
        }

        /// <summary>
        /// World position of curve parameter <paramref name="s"/> — the line's own polyline when
        /// <paramref name="s"/> is inside it, its end lines extrapolated along their end tangents
        /// beyond (s is the endpoint-anchored chain coordinate, so it runs past Length).
        /// </summary>
        public static Vector3 GrindLinePoint(GrindLine line, float s)
        {
            float len = line.Length;
            // s is negative here, so this walks backward from the first point along the first
            // piece.
            if (s < 0f) return line.PieceStart(0) + line.PieceDirection(0) * s;
            if (s > len)
            {
                int last = line.PieceCount - 1;
                return line.PieceEnd(last) + line.PieceDirection(last) * (s - len);
            }
            return line.PointAt(s);
        }

        /// <summary>
        /// Fills <paramref name="buf"/> with the rail line's local profile around <paramref name="s"/>
        /// in the rider's travel frame: buf[i] is the line point at s + sign × (i − half) × step,
        /// minus the rider's line point, so buf[half] is the origin. <paramref name="sign"/> reverses
        /// the axis for opposite-axial riding (RIG_SPEC §16.2). Returns false when the line is too
        /// short or straight to profile. Pure, shared by the sampler and the recorder
        /// (tools/RailLineTest.cs).
        /// </summary>
        public static bool FillGrindProfile(GrindLine line, float s, float sign,
                                            Vector3[] buf, int half, float step)
        {
            if (line == null || line.PieceCount == 0 || buf == null || buf.Length < 2 * half + 1)
                return false;
            float len = line.Length;
            Vector3 rider = GrindLinePoint(line, s);
            for (int i = 0; i <= 2 * half; i++)
                buf[i] = GrindLinePoint(line, s + sign * (i - half) * step) - rider;
            // The buffer is filled even on a straight line, but false tells the caller to ignore
            // it.
            return LineBends(line);
        }

        /// <summary>True when the line turns anywhere — the profile adds nothing to a straight.</summary>
        public static bool LineBends(GrindLine line)
        {
            if (line == null) return false;
            Vector3 first = line.PieceDirection(0);
            for (int i = 1; i < line.PieceCount; i++)
                if (Vector3.Dot(line.PieceDirection(i), first) < 0.9999985f)   // > 0.1°
                    return true;
            return false;
        }

        /// <summary>
        /// The rail's own frame for the rig: its up is the reference-up component normal to the
        /// travel direction, so a wall ride folds the rider against the wall (RIG_SPEC §16.1).
        /// </summary>
        public static Vector3 RailFrameNormal(Vector3 railDir)
        {
            if (railDir.sqrMagnitude <= 1e-6f) return Vector3.up;
            var n = Vector3.ProjectOnPlane(Vector3.up, railDir.normalized);
            // Rails within about 0.6° of vertical leave too little of world up to normalise, so
            // they fall back to world up.
            return n.sqrMagnitude > 1e-4f ? n.normalized : Vector3.up;
        }

        // Rail-profile buffers, allocated once — Sample runs every render frame and a grind spans
        // several fixed ticks. lastGrindLine is the line just ridden, kept through its brief repeat
        // windows (HOVER / DETACHED-wallride), where its height, direction and sign are all still
        // right, and dropped once sinceGrind reaches GrindProfileHold. lastGrindSign is the sign
        // that line was walked with — rider.rail.ForwardSign is 0 in a repeat window, so the
        // profile frame must not be keyed off it.
        private readonly Vector3[] grindProfile = new Vector3[GrindProfileHalf * 2 + 1];
        private GrindLine lastGrindLine;
        private float lastGrindS, lastGrindSign = 1f, sinceGrind;

        /// <summary>
        /// Rail-profile samples either side of the rider at each end of the window, in metres
        /// (RIG_SPEC §16.1): 24 × 0.05 m = 1.2 m, past the ±0.5 m balance clamp and the ~0.66 m half
        /// nose detection used to live at — further out the arc is below the measured residual.
        /// </summary>
        public const int GrindProfileHalf = 24;

        /// <summary>Sample spacing along the curve, in metres — 80 Hz against a 50 Hz physics tick.</summary>
        public const float GrindProfileStep = 0.05f;

        /// <summary>Seconds the last grind's profile is held across the late-tick repeat — the HOVER
        /// and DETACHED-wallride windows are a quarter of a second; past this the rail is off.</summary>
        public const float GrindProfileHold = 0.6f;

        /// <summary>
        /// Stance foot dips this low (world units) at most into snow below the root — the
        /// small-extent envelopes contract to the root when ground is squeezed out, the big ones
        /// to their soles, so the foot can meet snow but not punch through it
        /// (RIG_ANIMATION_GUIDE §7.5; the old master-site floor lifted the grind root 12.5 cm).
        /// </summary>
        public const float MaxRootLift = 0.1f;

        public RigInput Sample(float dt)
        {
            if (rider == null) return RigInput.Idle(transform.position);

            RideState state = rider.State;
            bool joint = InJoint;
            // The brief airborne inside a joint is not reported as a takeoff.
            if (joint) { state = RideState.Grinding; evTakeoff = false; }
            bool airborne = state == RideState.Airborne;
            // State-transition events (Takeoff/Landed) latched in FixedUpdate may fire up to one
            // fixed tick before the matching render draw — falling back to non-interpolated
            // sampling for a freshly-airborne rider snaps the solver back to the grab-ready
            // baseline and causes a band flash (RIG_SPEC §12.4, §16.1). Use the tick→draw offset too.
            float airOffset = Mathf.Max(0f, Time.time - lastFixedTime);
            Vector3 heading0 = rider.Heading;
            Vector3 heading = heading0.sqrMagnitude > 1e-6f ? heading0.normalized : Vector3.forward;

            // Interpolate the sim's last two fixed ticks to the draw instant. Without this the
            // rider is drawn where physics was 0…dt/2 ago, and on a roller — where the pump rate
            // is the chop frequency — the root stands a board's length or more away from the
            // board, which reads as a detached object rather than lag.
            float blend = Time.fixedDeltaTime > 1e-6f ? Mathf.Clamp01(airOffset / Time.fixedDeltaTime) : 1f;
            float drawAirYaw = rider.AirYaw;
            // Interpolation applies only while the live heading is within 0.5° of the last tick;
            // otherwise the live heading is drawn as-is.
            if (drawHave && Vector3.Angle(heading, drawHeading) < 0.5f)
            {
                var blendedHeading = Vector3.Slerp(drawPrevHeading, drawHeading, blend);
                heading = blendedHeading.normalized;
                drawAirYaw = Mathf.LerpUnclamped(drawPrevAirYaw, this.drawAirYaw, blend);
            }

            Vector3 surfaceNormal = rider.SurfaceNormal;
            surfaceNormal = surfaceNormal.sqrMagnitude > 1e-6f ? surfaceNormal.normalized : Vector3.up;
            Vector3 railDir = heading;
            if (state == RideState.Grinding && rider.rail != null)
            {
                // Mid-joint, the direction captured at the rail end stands in for the stale rail
                // travel direction.
                var axis = joint ? jointDir : rider.rail.TravelDir;   // mid-joint heading is stale
                if (axis.sqrMagnitude > 1e-6f) railDir = axis.normalized;
                surfaceNormal = RailFrameNormal(railDir);
            }

            var input = new RigInput
            {
                state = MapState(state),
                rootPosition = rider.transform.position,
                heading = heading,
                surfaceNormal = surfaceNormal,
                velocity = rider.Velocity,
                acceleration = accel,
                yawRate = yawRate,
                forwardSpeed = rider.ForwardSpeed,
                steer = rider.Steer,
                brake = rider.Brake,
                popCharge = rider.PopCharge01,
                grab = rider.GrabHeld,
                grabId = rider.GrabId,
                airTime = airborne ? airTime + airOffset : 0f,
                timeToImpact = airborne && !float.IsInfinity(timeToImpact)
                    ? Mathf.Max(0f, timeToImpact - airOffset) : float.PositiveInfinity,
                landingNormal = airborne && !float.IsInfinity(timeToImpact)
                    ? predictedNormal : Vector3.zero,
                airYaw = airborne ? drawAirYaw : 0f,
                airYawRate = airborne ? rider.AirYawRate : 0f,
                butterTime = state == RideState.Buttering ? rider.ButterTime : 0f,
                railDirection = railDir,

                evReset = evReset,
                evTakeoff = evTakeoff,
                evPopped = evPopped,
                evLanded = evLanded,
                evPushed = evPushed,
                evBailed = evBailed,
                landingImpact = evLanded ? landingImpact : 0f,
                landingSketchy = evLanded && landingSketchy,
            };

            // RideController.Signals → RIG_SPEC §12.4 signals block.
            var rs = rider.Signals;
            // Every signal is copied from Ride.View first; only the values below are overridden.
            input.hasRideSignals = true;
            input.inclination = rs.inclination;
            input.edgeAngle = rs.edgeAngle;
            input.loadFactor = rs.loadFactor;
            // Posed-mechanics gate (RIG_SPEC §9.4): while the rider publishes its signals, lean and
            // load read the rig's own numbers. On snow a lean that differs from Ride.View's also
            // sets the edge, capped at 46°, and a skid pours extra over it. Otherwise Ride.View's
            // inclination is only clamped.
            if (rider.PublishSignals)
            {
                // The edge is taken over only when the rig's lean differs from Ride.View's.
                // Example: lean 40° while skidding gives 50°, clamped to 46°.
                if (Mathf.Abs(leanInclination - rs.inclination) > 0.01f)
                {
                    if (state == RideState.Grounded || state == RideState.Buttering)
                    {
                        bool skid = rs.skidState == RideSkidState.Skid || rs.skidState == RideSkidState.Brake;
                        float over = leanInclination + (skid ? Mathf.Sign(leanInclination) * 10f : 0f);
                        input.edgeAngle = Mathf.Clamp(over, -46f, 46f);
                    }
                }
                // Whenever the rider publishes signals, lean and load come from UpdateLean,
                // whether or not the edge was overridden.
                input.inclination = Mathf.Clamp(leanInclination, -inclinationLimit, inclinationLimit);
                input.loadFactor = leanLoadFactor;
            }
            else
            {
                input.inclination = Mathf.Clamp(rs.inclination, -inclinationLimit, inclinationLimit);
            }
            input.slipAngle = rs.slipAngle;
            input.sideSlipSpeed = rs.sideSlipSpeed;
            input.bootDrag = rs.bootDrag;
            input.skidState = (SkidState)rs.skidState;
            input.contactState = (ContactState)rs.contactState;
            // During a butter, Ride.View's contact is replaced by the pressed block.
            if (state == RideState.Buttering)      // spin-in: the nose or tail block presses down
                input.contactState = rider.ButterNose ? ContactState.BlockNose : ContactState.BlockTail;
            input.boardFlexNose = rs.boardFlexNose;
            input.boardFlexTail = rs.boardFlexTail;
            input.tuck01 = rs.tuck01;
            input.relativeWind = rs.relativeWind;
            input.landingVPerp = rs.landingVPerp;
            input.landingYawError = rs.landingAlignError;

            // Lip approach (RIG_SPEC §8.1, §12.4): only the speed-check idles pump at a lip.
            input.timeToLip = state == RideState.Grounded || state == RideState.Buttering
                ? Mathf.Max(0f, timeToLip - airOffset) : float.PositiveInfinity;

            // RideController seam fields → RIG_SPEC §12.4 trick state.
            input.railEntryYaw = rider.RailEntryYaw;
            input.bailReason = (int)rider.LastBailReason;
            input.bailTumbleRate = rs.bailTumbleRate;
            input.bailAxis = rs.bailAxis;
            input.hasTrickSignals = true;
            input.boardYaw = rider.BoardYaw;
            input.slide = (RigSlide)rider.SlideKind;
            // Linger hop: the rider holds their pose and the board rolls under them (RIG_SPEC §16.1).
            input.railHopping = state == RideState.Grinding && rider.RailHopping;
            input.railHop01 = input.railHopping ? rider.RailHop01 : 0f;
            input.grindSnow = rider.GrindSurface == GrindSurface.Snow;

            // The rail line's interior bends, for the recovery carve — where the still-sliding
            // board visibly bends into the turning rail (RIG_SPEC §5.3 GRINDING CONTACT). The
            // profile is sampled in the travel-direction frame: profile[i] is the line point at
            // s + sign × (i − half) × step, minus the rider's line point, so profile[half] is the
            // origin. sign is the walk sign while this line's rider drives, and kept through the
            // late-tick repeat windows — HOVER and DETACHED-wallride re-fire grinding[0], where
            // s and dt break down but the line and its height are unchanged (RIG_SPEC §16.1).
            input.hasGrindProfile = false;
            GrindLine profRail = null;
            float profS = 0f, profSign = 1f;
            if (state == RideState.Grinding && rider.rail != null
                && rider.rail.Active && rider.rail.Current != null)
            {
                profRail = rider.rail.Current;
                profS = rider.rail.S;
                // Railed backward (1-footed — RiderController.TryEngageRail) walks the body back, so
                // the profile runs behind the rider; the point stays as rider.rail.DirectionAt
                // reports it, un-flipped.
                profSign = Vector3.Dot(rider.rail.TravelDir, profRail.DirectionAt(profS)) < 0f ? -1f : 1f;
                lastGrindLine = profRail;
                lastGrindS = profS;
                lastGrindSign = profSign;
                sinceGrind = 0f;
            }
            else if (lastGrindLine != null && (sinceGrind += Mathf.Max(0f, dt)) < GrindProfileHold)
            {
                profRail = lastGrindLine;
                profS = lastGrindS;
                profSign = lastGrindSign;
            }
            else
            {
                lastGrindLine = null;
            }
            if (profRail != null)
            {
                // World height of the line under the rider. A falling edge re-lands on short rail
                // rather than snapping back to the start (RiderController), so the rider strays to
                // the line's side — measured around 50 cm — and s, which secant-prefers the nearer
                // piece, points no closer to the rider than the neighbouring one; the solver would
                // reconstruct that neighbour's height and the board would dive. The piece's 3-D
                // tangent is just as wrong on a bent line — its point stays on the line at s, and
                // the ride direction at s covers both ends (RIG_SPEC §16.1, §16.3 M11's branch);
                // walked forward it then stands the rider up toward the line — levelled along the
                // surface normal, or along the world-up fold for a wallride, where the normal has
                // no lateral component (TryEngageRail: wallTravelFrame).
                Vector3 tangent = profRail.DirectionAt(Mathf.Clamp(profS, 0f, profRail.Length)) * profSign;
                // One projection step re-anchors s to the root. Example: a root 0.3 m ahead along
                // the travel tangent moves s by 0.3 × sign.
                profS += profSign * Vector3.Dot(input.rootPosition - GrindLinePoint(profRail, profS), tangent);
                input.grindRootOffset = input.rootPosition - GrindLinePoint(profRail, profS);

                // grindProfile is one shared array, overwritten on every Sample, so consumers must
                // read it before the next call.
                if (FillGrindProfile(profRail, profS, profSign, grindProfile,
                                     GrindProfileHalf, GrindProfileStep))
                {
                    input.hasGrindProfile = true;
                    input.grindProfile = grindProfile;
                    input.grindProfileCount = grindProfile.Length;
                    input.grindProfileStep = GrindProfileStep;
                }
            }

            // 180 swing carried through the spin-in (RiderBody.DrawSolve).
            input.butterSpinYaw = state == RideState.Buttering ? rider.ButterSpinYaw : 0f;

            // Results showcase (RIG_SPEC §13.4, §16.5).
            var run = RunManager.Instance;
            bool atResults = run != null && run.Mode == RunMode.Results;
            // Restarts only on the frame Results is entered and advances by render dt after that.
            if (atResults && !wasResults) resultsClock = 0f;
            else if (atResults) resultsClock += Mathf.Max(0f, dt);
            wasResults = atResults;
            input.showcase = atResults ? 2 : 0;
            input.showcaseTime = atResults ? resultsClock : 0f;
            // Outside Results the mood is 0. In Results a bailed rider gets −1, otherwise 1 if the
            // train was made.
            input.showcaseMood = !atResults ? 0f
                : state == RideState.Bailed ? -1f
                : (run.MadeTrain ? 1f : 0f);

            // Reset every Sample, so it reports only this frame's lift.
            LastRootLift = 0f;
            if (state == RideState.Grounded || state == RideState.Buttering || state == RideState.Bailed)
                input.rootPosition = FloorOnSnow(input.rootPosition, rider.groundMask.value,
                    rider.tuning != null ? rider.tuning.maxGroundAngle : 55f);

            // Snow under the board for the butter catch near-set (RIG_SPEC §5.3, §16.1) — a low
            // probe over the sole, the same clearance the spin-in keeps. No hit, no catch.
            input.hasSnowUnderBoard = false;
            // NaN marks "no snow found" for readers of LastSnowUnderBoard.
            LastSnowUnderBoard = new Vector3(float.NaN, float.NaN, float.NaN);
            if (state == RideState.Buttering)
            {
                // Looked up lazily and cached, so the component lookup happens at most once while
                // found.
                if (rig == null) rig = GetComponent<RiderRig>();
                if (rig != null && rig.HasButterLow)
                {
                    var under = input.rootPosition + rig.ButterLowOffset;
                    if (RigMath.IsFinite(under)
                        && Physics.Raycast(under + Vector3.up * 0.3f, Vector3.down, out var hit,
                            GrindProfileHold, rider.groundMask.value, QueryTriggerInteraction.Ignore))
                    {
                        input.hasSnowUnderBoard = true;
                        input.snowUnderBoard = hit.point;
                        LastSnowUnderBoard = hit.point;
                    }
                }
            }

            // Events are cleared only after being copied. Each latch reaches exactly one Sample,
            // and repeats between two draws merge into one.
            evReset = evTakeoff = evPopped = evLanded = evPushed = evBailed = false;
            landingImpact = 0f;
            landingSketchy = false;
            return input;
        }

        /// <summary>The lift the last Sample applied to the root — 0 when snow did not need it.</summary>
        public float LastRootLift { get; private set; }

        /// <summary>Snow point under the board in the last Buttering Sample — NaN when none.</summary>
        public Vector3 LastSnowUnderBoard { get; private set; }

        /// <summary>
        /// Lifts a grind root (stable on the rail, to ride height) onto the visible snow, whose
        /// heightfield sits a shade above its own mesh, by as much as the stance feet allow. Applied
        /// here rather than at the grind transition so the rail's S never moves — grind control
        /// stability test C holds at 0.0000 m (tools/GrindLineTest.cs).
        /// </summary>
        Vector3 FloorOnSnow(Vector3 root, int mask, float maxGroundAngle)
        {
            // The ray starts 0.3 m above the root and ends 0.15 m below it, so only snow near the
            // root can lift it.
            if (!Physics.Raycast(root + Vector3.up * 0.3f, Vector3.down, out var hit, 0.3f + 0.15f,
                    mask, QueryTriggerInteraction.Ignore))
                return root;
            if (hit.normal.y < Mathf.Cos(maxGroundAngle * Mathf.Deg2Rad))
                return root;                                       // a wall is not the sole's contact
            float lift = hit.point.y - root.y;
            // Only upward moves of up to 0.1 m are made. Example: snow 4 cm above the root lifts
            // it 4 cm; snow 12 cm above leaves it unchanged.
            if (lift <= 0f || lift > MaxRootLift) return root;
            LastRootLift = lift;
            root.y = hit.point.y;
            return root;
        }
    }
}
