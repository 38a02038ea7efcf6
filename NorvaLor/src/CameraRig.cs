using System;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// Chase camera. It follows the rider's root, looks ahead along the travel
    /// direction, and stays clear of the terrain with a sphere cast along its
    /// arm. Look input orbits it.
    ///
    /// Airborne, the jump camera swings the arm to one side. When the trick
    /// camera is on, it also frames grinds, butters, the start and orbit dwells,
    /// landings and bails. <see cref="Driven"/> hands the view to a scripted
    /// framing.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class CameraRig : MonoBehaviour
    {
        public RiderController rider;
        public RiderInput input;

        /// <summary>
        /// The run whose results mode the trick camera watches. When unset,
        /// RunManager.Instance is used.
        /// </summary>
        public RunManager localRun;
        public LayerMask collisionMask;
        public float distance = 3f;
        public float height = 1.7f;
        [Tooltip("Sideways offset toward the rider's heel side so the board reads from behind.")]
        public float sideOffset = 0.8f;
        public float targetHeight = 1.2f;
        public float lookAhead = 3f;
        public float positionSmoothTime = 0.12f;
        public float directionSharpness = 4f;
        public float lookYawRange = 120f;
        public float lookPitchRange = 30f;
        public float collisionRadius = 0.3f;
        public float fieldOfView = 60f;
        [Tooltip("How far below the look target the camera aims (m).")]
        public float lookDrop = 0.4f;

        [Tooltip("The jump camera (Docs/DECISIONS.md, 2026-11-17). Off, or -airCam off, gives the chase camera as it was. -airCamParams overrides the numbers (tuning only).")]
        public bool airSwing = true;
        public AirSwingTuning air = AirSwingTuning.Default;

        [Tooltip("The trick camera (Docs/CAMERA_SPEC.md). Off, or -trickCam off, gives the plain chase camera with its jump swing.")]
        public bool trickCamera = true;
        public TrickCamTuning trick = TrickCamTuning.Default;

        [Tooltip("Recordings only (-recordCam close): the desired position leads by the rider's velocity x positionSmoothTime, which cancels the smoothing's steady lag (v x smooth time: 1.8 m at 15 m/s) without changing its response.")]
        public bool leadVelocity;

        [Tooltip("The view opens with speed (B01, Docs/lanes/bails/CONTROL.md): from speedViewFrom to speedViewTo m/s the camera goes back and up, looks further ahead and widens a little, eased over speedViewSmooth s, so a fast rider sees what is coming. Off, or -speedView off, gives the camera as it was. Never in a recording's framing.")]
        public bool speedView = true;
        public float speedViewFrom = 8.3f;        // 30 km/h
        public float speedViewTo = 22.2f;         // 80 km/h
        public float speedViewDistance = 0.9f;
        public float speedViewHeight = 0.25f;
        public float speedViewLookAhead = 4f;
        public float speedViewFov = 6f;
        public float speedViewSmooth = 1.2f;

        float speedViewK;                          // 0 at slow, 1 at fast, eased
        /// <summary>
        /// Smoothstep of the eased amount, 3k² − 2k³. It has zero slope at both ends, so the view
        /// starts and stops opening gently. At k = 0.25 it gives 0.156, and at k = 0.5 it gives
        /// 0.5.
        /// </summary>
        public float SpeedViewAmount => speedViewK * speedViewK * (3 - 2 * speedViewK);

        Vector3 dir = Vector3.forward;
        Vector3 smoothVelocity;
        float yawOffset;
        float pitchOffset;
        Camera cam;

        AirSwingState airState;
        float airSide = 1f;               // the current swing side
        float airSideTarget = 1f;         // the trick camera's chosen side (0 centres), eased toward
        float airSideVel;
        bool airSideDecided;              // the jump camera has latched a side

        TrickCamState trickState = TrickCamState.Start;
        TrickCamFrame frame;
        float slideSide = 1f, butterSide = 1f;   // chest-biased side, called on entry
        float startSide = 1f;                    // chest side at the snap, for the start move
        float slideCanLast;               // s of rail left, measured at entry
        float orbitStart, orbitDir = 1f;  // held orbit angle and direction; chest side, flipped if blocked
        RideState lastState;
        bool landedThisFrame;
        bool orbitStarted;
        float landedImpact;               // m/s into the ground, this frame's landing

        /// <summary>Set while a scripted framing drives the camera; the chase then does nothing.</summary>
        [NonSerialized] public bool Driven;

        // Per-phase state for the follow path (BeginFollow / StepFollow),
        // separate from the chase path's state and not gated by Driven.
        //
        //  followVel is SmoothDamp's carried velocity, like smoothVelocity:
        //  BeginFollow zeroes it, so the first move after a switch does not
        //  inherit the last one's momentum. The held look direction and the
        //  speed weight are seeded there the same way.
        Vector3 followDir = Vector3.forward;
        Vector3 followVel;
        float followSpeedW, followSpeedV;

        void Awake()
        {
            // -recordCam close|hero picks one of the two recording framings.
            var args = Environment.GetCommandLineArgs();
            int ci = Array.IndexOf(args, "-recordCam");
            if (ci >= 0 && ci + 1 < args.Length && args[ci + 1] == "hero")
            {
                distance = 2.9f;
                height = 1.15f;
                targetHeight = 0.95f;
                sideOffset = 1.3f;
                lookAhead = 1.2f;
            }
            if (ci >= 0 && ci + 1 < args.Length && args[ci + 1] == "close")
            {
                distance = 1.95f;
                height = 1.05f;
                targetHeight = 0.8f;
                sideOffset = 1.05f;
                lookAhead = 0.3f;
                lookDrop = 0.12f;
                leadVelocity = true;
                // -recordCamParams overrides the six framing numbers above, so a
                // framing can be dialled on a live run without a build per try.
                int pi = Array.IndexOf(args, "-recordCamParams");
                if (pi >= 0 && pi + 1 < args.Length)
                {
                    var p = args[pi + 1].Split(',');
                    var inv = System.Globalization.CultureInfo.InvariantCulture;
                    if (p.Length >= 6)
                    {
                        // Values are parsed with the invariant culture, so the decimal point is
                        // always '.'. A non-numeric value makes float.Parse throw. With fewer than
                        // six values, none are applied.
                        distance = float.Parse(p[0], inv);
                        height = float.Parse(p[1], inv);
                        targetHeight = float.Parse(p[2], inv);
                        sideOffset = float.Parse(p[3], inv);
                        lookAhead = float.Parse(p[4], inv);
                        lookDrop = float.Parse(p[5], inv);
                    }
                }
            }
            int ti = Array.IndexOf(args, "-trickCam");
            if (ti >= 0 && ti + 1 < args.Length)
            {
                // Any value other than "off" turns it on.
                trickCamera = args[ti + 1] != "off";
            }
            // A named recording framing keeps the trick camera and the speed
            // opening off, so neither moves its frame.
            if (ci >= 0)
            {
                trickCamera = false;
            }
            int si = Array.IndexOf(args, "-speedView");
            if (si >= 0 && si + 1 < args.Length)
            {
                speedView = args[si + 1] != "off";
            }
            // This runs after the -speedView switch for the same reason.
            if (ci >= 0)
            {
                speedView = false;
            }
            int ai = Array.IndexOf(args, "-airCam");
            if (ai >= 0 && ai + 1 < args.Length)
            {
                airSwing = args[ai + 1] != "off";
            }
            int ap = Array.IndexOf(args, "-airCamParams");
            if (ap >= 0 && ap + 1 < args.Length)
            {
                air = AirSwingTuning.Parse(args[ap + 1], air);
            }
            cam = GetComponent<Camera>();
            if (cam != null)
            {
                cam.fieldOfView = fieldOfView;
            }
        }

        void OnEnable()
        {
            if (rider != null)
            {
                // The Landed subscription is made only here. A rider assigned after enabling is
                // not subscribed until the next OnEnable.
                rider.Landed += OnLanded;
            }
        }

        void OnDisable()
        {
            if (rider != null)
            {
                rider.Landed -= OnLanded;
            }
        }

        void OnLanded(LandingQuality q)
        {
            landedThisFrame = true;
            landedImpact = rider.LastLandingImpact;
        }

        void LateUpdate()
        {
            if (Driven) { return; }
            if (!speedView || rider == null) { Chase(); return; }
            // With a capture rate set, the game clock advances by one fixed step per frame, so the
            // easing keeps in step with recorded frames. Otherwise the unscaled clock keeps it at
            // real-time speed under slow motion.
            float dt = Time.captureDeltaTime > 0f ? Time.deltaTime : Time.unscaledDeltaTime;
            // Paused (scale 0), the eased amount holds; it is stepped only while
            // the run is running.
            float target = rider.State == RideState.Bailed ? 0f
                : Mathf.InverseLerp(speedViewFrom, speedViewTo, rider.Speed);
            if (Time.timeScale > 0f)
            {
                // Frame-rate independent easing. At 60 fps with 1.2 s, about 1.4% of the gap
                // closes per frame. The 0.01 floor stops a zero smoothing time from dividing by
                // zero.
                speedViewK = Mathf.Lerp(speedViewK, target, 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, speedViewSmooth)));
            }
            float k = SpeedViewAmount;
            // The tuning fields are raised for this one chase and restored in finally, so the
            // additions never build up frame over frame and Snap, ResumeOnRider and the follow
            // path always read the unraised values. At full amount, distance is 3 + 0.9 = 3.9 m
            // and the field of view is 60 + 6 = 66°.
            float d0 = distance, h0 = height, la0 = lookAhead, fov0 = fieldOfView;
            distance += speedViewDistance * k;
            height += speedViewHeight * k;
            lookAhead += speedViewLookAhead * k;
            fieldOfView += speedViewFov * k;
            try { Chase(); }
            finally { distance = d0; height = h0; lookAhead = la0; fieldOfView = fov0; }
        }

        void Chase()
        {
            // The capture period when capturing, else the unscaled clock.
            float dt = Time.captureDeltaTime > 0f ? Time.deltaTime : Time.unscaledDeltaTime;
            // dt comes from the unscaled clock, so without this return the camera would keep
            // easing while the game is paused.
            if (Time.timeScale == 0f) { return; }

            // The target is the rider's root plus the bail view offset.
            Vector3 target = rider.transform.position + NorvaLor.Bails.BailView.Offset(rider) + Vector3.up * targetHeight;

            // In a bail the trick camera turns with its own sharpness.
            float sharpness = trickCamera
                ? Mathf.Lerp(directionSharpness, trick.bailTurnSharpness, frame.bailW)
                : directionSharpness;
            dir = Vector3.Slerp(dir, DesiredDirection(), 1f - Mathf.Exp(-sharpness * dt));

            Vector2 look = input != null ? input.Look : Vector2.zero;
            if (input != null && input.RecenterPressed) { yawOffset = pitchOffset = 0f; }
            float recenter = 1f - Mathf.Exp(-6f * dt);
            // A full stick gives 120° of yaw. Pushing up gives a negative pitch offset. At 60 fps,
            // the offsets close about 9.5% of the gap per frame.
            yawOffset = Mathf.Lerp(yawOffset, look.x * lookYawRange, recenter);
            pitchOffset = Mathf.Lerp(pitchOffset, -look.y * lookPitchRange, recenter);

            // This must run before UpdateTrick and Offset, because both read airState and airSide
            // as this step leaves them.
            UpdateAirSwing(target, look, dt);
            if (trickCamera) { UpdateTrick(target, dt); }
            else { frame = default; }

            Vector3 desiredOffset = Offset(dir, yawOffset, pitchOffset);
            Vector3 look0 = Quaternion.AngleAxis(yawOffset, Vector3.up) * dir;
            float ahead = trickCamera
                ? TrickCamMath.LookAheadScale(air, airState.amount, trick, frame)
                : Mathf.Lerp(1f, air.lookAheadScale, airState.amount);
            Vector3 lookAt = target + look0 * (lookAhead * ahead) - Vector3.up * lookDrop;
            float screenYaw = 0f;
            if (trickCamera) { HeroBlend(ref desiredOffset, ref lookAt, ref screenYaw); }
            // The dip is subtracted from both the position and the look point, so the whole view
            // drops on a landing without tilting.
            Vector3 punch = Vector3.up * (trick.landDip * frame.punch);
            Vector3 desired = target + desiredOffset - punch;
            if (leadVelocity) { desired += rider.Velocity * positionSmoothTime; }
            float smoothTime = positionSmoothTime;
            if (trickCamera)
            {
                // A bail blends to its own follow smoothing; the start and
                // orbit dwells tighten it to a fixed 0.03 s.
                smoothTime = Mathf.Lerp(positionSmoothTime, trick.bailFollowSmooth, frame.bailW);
                // Applied after the bail blend, so during a dwell the 0.03 s wins over the bail
                // smoothing. The larger of the two dwell weights is used.
                smoothTime = Mathf.Lerp(smoothTime, 0.03f, Mathf.Max(frame.start, frame.orbit));
            }
            Vector3 pos = Vector3.SmoothDamp(transform.position, desired, ref smoothVelocity, smoothTime, Mathf.Infinity, dt);
            // The collision clamp is applied after smoothing, so the camera moves in front of an
            // obstacle at once rather than easing into it.
            pos = ResolveCollision(target, pos);
            transform.position = pos;

            Quaternion rot = Quaternion.LookRotation(lookAt - punch - pos, Vector3.up);
            // This turns about world up after aiming, which slides the rider sideways on screen
            // without moving the camera.
            if (screenYaw != 0f) { rot = Quaternion.AngleAxis(-screenYaw, Vector3.up) * rot; }
            transform.rotation = rot;
            if (cam != null)
            {
                cam.fieldOfView = fieldOfView + (trickCamera ? TrickCamMath.FovAdd(trick, frame) : 0f);
            }
        }

        /// <summary>
        /// The start and orbit dwells, blended over the chase framing in polar
        /// form. The start sits on the chest side taken at the snap; the orbit
        /// holds the angle it was entered at, turns toward the chest side and
        /// flips if that side is blocked. Weights blend, never switch. The
        /// result is lifted clear of the ground below.
        /// </summary>
        void HeroBlend(ref Vector3 offset, ref Vector3 lookAt, ref float screenYaw)
        {
            if (frame.start <= 0f && frame.orbit <= 0f) { return; }
            Vector3 polar = TrickCamMath.ToPolar(dir, offset);
            Vector3 root = rider.transform.position + NorvaLor.Bails.BailView.Offset(rider);
            if (frame.start > 0f)
            {
                var st = new Vector3(startSide * trick.startAngle, trick.startDistance, trick.startHeight - targetHeight);
                polar = TrickCamMath.BlendPolar(polar, st, frame.start);
                lookAt = Vector3.Lerp(lookAt, root + Vector3.up * trick.startLookHeight, frame.start);
            }
            if (frame.orbit > 0f)
            {
                // The orbit's start angle and turning direction are taken once, on the first frame
                // with orbit weight, and then held.
                if (!orbitStarted)
                {
                    orbitStarted = true;
                    orbitStart = polar.x;
                    orbitDir = ChestSideNow();
                    // The test angle is 30° past the lead. The side is flipped only when the chest
                    // side is blocked and the other side is clear. When both are blocked, the
                    // chest side is kept.
                    float lead = trick.orbitLead + 30f;
                    if (!OrbitClear(root, orbitStart + orbitDir * lead)
                        && OrbitClear(root, orbitStart - orbitDir * lead))
                    {
                        orbitDir = -orbitDir;
                    }
                }
                var oc = new Vector3(orbitStart + orbitDir * (trick.orbitLead + trickState.orbitAngle),
                    trick.orbitDistance, trick.orbitHeight - targetHeight);
                polar = TrickCamMath.BlendPolar(polar, oc, frame.orbit);
                lookAt = Vector3.Lerp(lookAt, root + Vector3.up * trick.orbitLookHeight, frame.orbit);
                // In batch mode the aspect is fixed at 16:9 instead of being read from the camera.
                float aspect = cam != null && !Application.isBatchMode ? cam.aspect : 16f / 9f;
                screenYaw = TrickCamMath.ScreenOffsetYaw(trick.orbitScreenX, fieldOfView, aspect) * frame.orbit;
            }
            offset = TrickCamMath.FromPolar(dir, polar);
            Vector3 spot = root + Vector3.up * targetHeight + offset;
            // The ray starts 2 m above the spot and runs 4 m down, so ground up to 2 m above or
            // below the spot is found. The camera is kept at least 0.35 m above it. For example,
            // ground at 0.1 m above the spot lifts the camera by 0.25 m.
            if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 4f,
                (int)rider.groundMask, QueryTriggerInteraction.Ignore)
                && spot.y < ground.point.y + 0.35f)
            {
                offset.y += ground.point.y + 0.35f - spot.y;
            }
        }

        /// <summary>
        /// The held orbit clears at this angle: the swept arm from the orbit's
        /// look point to the camera, against the collision mask.
        /// </summary>
        bool OrbitClear(Vector3 root, float angle)
        {
            var look = root + Vector3.up * trick.orbitLookHeight;
            Vector3 off = TrickCamMath.FromPolar(dir,
                new Vector3(angle, trick.orbitDistance, trick.orbitHeight - trick.orbitLookHeight));
            float len = off.magnitude;
            // A near-zero arm counts as clear and avoids dividing by zero.
            return len < 0.001f
                || !Physics.SphereCast(look, collisionRadius, off / len, out _, len, collisionMask,
                    QueryTriggerInteraction.Ignore);
        }

        float ChestSideNow() => AirSwingMath.ChestSide(dir, rider.Heading);

        /// <summary>
        /// The trick camera's per-frame work: the events and the step. The
        /// slide's and butter's sides are called here on entry.
        /// </summary>
        void UpdateTrick(Vector3 target, float dt)
        {
            RideState state = rider.State;

            // Entry is detected against lastState, which is updated only here and in Snap.
            if (state == RideState.Grinding && lastState != RideState.Grinding)
            {
                slideCanLast = SlideCanLast();
                // The rail direction is flattened onto the ground. A near-vertical rail flattens
                // to almost nothing, and normalizing that yields zero, so the chase direction is
                // used instead.
                Vector3 rail = rider.rail != null && rider.rail.Active ? rider.rail.TravelDir : dir;
                Vector3 flat = Vector3.ProjectOnPlane(rail, Vector3.up);
                rail = flat.normalized;
                if (rail.sqrMagnitude < 0.5f) { rail = dir; }
                // The chest side at entry, from the rail's direction and the
                // board's yaw on it; the other side is taken only when the
                // chest side is blocked and the other is clear.
                float chest = AirSwingMath.ChestSide(rail, Quaternion.AngleAxis(rider.BoardYaw, Vector3.up) * rail);
                bool b0 = SideClear(target, chest, trick.slideAngle, trick.slideDistanceScale, trick.slideRiseScale);
                bool b1 = SideClear(target, -chest, trick.slideAngle, trick.slideDistanceScale, trick.slideRiseScale);
                // The chest side is swapped only when it is blocked and the other side is clear.
                // When both are blocked, the chest side is kept.
                slideSide = !b0 && b1 ? -chest : chest;
                if (Autopilot.Active)
                {
                    Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "[TrickCam] slide yaw {0:0} chest {1:+0;-0} clear {2}/{3} side {4:+0;-0} canLast {5:0.00} s weight {6:0.00}",
                        rider.BoardYaw, chest, b0, b1, slideSide, slideCanLast,
                        TrickCamMath.SlideWeight(trick, slideCanLast)));
                }
            }
            if (state == RideState.Buttering && lastState != RideState.Buttering)
            {
                float chest = ChestSideNow();
                bool b0 = SideClear(target, chest, trick.butterAngle, trick.butterDistanceScale, trick.butterRiseScale);
                bool b1 = SideClear(target, -chest, trick.butterAngle, trick.butterDistanceScale, trick.butterRiseScale);
                butterSide = !b0 && b1 ? -chest : chest;
                if (Autopilot.Active)
                {
                    Debug.Log(string.Format("[TrickCam] butter chest {0:+0;-0} clear {1}/{2} side {3:+0;-0}",
                        chest, b0, b1, butterSide));
                }
            }
            lastState = state;

            RunManager run = localRun != null ? localRun : RunManager.Instance;
            var input_ = new TrickCamInput
            {
                state = state,
                speed = rider.Speed,
                slideCanLast = slideCanLast,
                butterTime = rider.ButterTime,
                airTime = airState.airTime,
                airSwings = airState.qualified,
                landed = landedThisFrame,
                landingImpact = landedImpact,
                // The autopilot is not the player.
                anyInput = input != null && !Autopilot.Active && input.AnyRideInput,
                results = run != null && run.Mode == RunMode.Results,
            };
            if (landedThisFrame && Autopilot.Active)
            {
                Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[TrickCam] landing impact {0:0.00} m/s punch {1:0.00}",
                    landedImpact, TrickCamMath.PunchStrength(trick, landedImpact)));
            }
            // The landing flag is consumed here, so each landing reaches the step exactly once. A
            // landing raised between frames is held until this point.
            landedThisFrame = false;
            frame = TrickCamMath.Step(ref trickState, trick, input_, dt);
        }

        /// <summary>Seconds of rail left in the direction of travel, at entry.</summary>
        float SlideCanLast()
        {
            RailMotor rail = rider.rail;
            // With no active rail, the slide counts as full length.
            if (rail == null || !rail.Active || rail.Current == null) { return trick.slideFull; }
            GrindLine line = rail.Current;
            float along = Vector3.Dot(rail.TravelDir, line.DirectionAt(rail.S));
            // The sign of along decides which end of the line lies ahead. On a 12 m line at S = 4,
            // moving with the line at 8 m/s, 8 m are left, which is 1 s. The 0.5 m/s floor caps
            // the result: 10 m at 0.2 m/s gives 20 s, not 50.
            float left = Mathf.Max(along >= 0f ? line.Length - rail.S : rail.S, 0f);
            return left / Mathf.Max(rail.Speed, 0.5f);
        }

        /// <summary>
        /// The camera's arm at this angle from behind, fully let out, against
        /// the collision mask.
        /// </summary>
        bool SideClear(Vector3 target, float side, float angle, float distanceScale, float riseScale)
        {
            var lift = Quaternion.AngleAxis(-side * angle, Vector3.up);
            // The side is turned about world up by −side × angle. The arm is let out to distance ×
            // distanceScale and raised by the scaled rise.
            Vector3 off = -(lift * dir) * distance * distanceScale + Vector3.up * (height - targetHeight) * riseScale;
            float len = off.magnitude;
            return len < 0.001f
                || !Physics.SphereCast(target, collisionRadius, off / len, out _, len, collisionMask,
                    QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Snap behind the rider and reset all carried state. With the trick
        /// camera on, the start dwell begins on the current chest side.
        /// </summary>
        public void Snap()
        {
            dir = Vector3.ProjectOnPlane(rider.Heading, Vector3.up).normalized;
            // A heading with no flat part falls back to world forward.
            if (dir.sqrMagnitude < 0.5f) { dir = Vector3.forward; }
            yawOffset = pitchOffset = 0f;
            smoothVelocity = Vector3.zero;
            airState = default;
            airSideDecided = false;
            airSideVel = 0f;
            trickState = TrickCamState.Start;
            frame = default;
            // Taking the current state stops a snap during a grind or butter from counting as a
            // fresh entry.
            lastState = rider.State;
            landedThisFrame = orbitStarted = false;
            Vector3 target = rider.transform.position + Vector3.up * targetHeight;
            Vector3 lookAt = target + dir * lookAhead - Vector3.up * lookDrop;
            Vector3 desired = Offset(dir, 0f, 0f);
            if (trickCamera)
            {
                startSide = ChestSideNow();
                // A full start weight makes HeroBlend place the camera entirely at the start
                // framing.
                frame.start = 1f;
                float screenYaw = 0f;
                HeroBlend(ref desired, ref lookAt, ref screenYaw);
            }
            transform.position = ResolveCollision(target, target + desired);
            transform.rotation = Quaternion.LookRotation(lookAt - transform.position, Vector3.up);
            if (cam != null) { cam.fieldOfView = fieldOfView; }
        }

        /// <summary>
        /// End the start dwell and settle on the chase position.
        /// trickState.startT is pushed past the dwell so a later step cannot
        /// bring it back.
        /// </summary>
        public void SkipStartMove()
        {
            // 1000 s lies far past any dwell, so the start weight cannot come back on a later
            // step.
            trickState.startT = 1000f;
            frame.start = 0f;
            Vector3 target = rider.transform.position + Vector3.up * targetHeight;
            Vector3 lookAt = target + dir * lookAhead - Vector3.up * lookDrop;
            transform.position = ResolveCollision(target, target + Offset(dir, 0f, 0f));
            transform.rotation = Quaternion.LookRotation(lookAt - transform.position, Vector3.up);
        }

        Vector3 DesiredDirection()
        {
            Vector3 vel = Vector3.ProjectOnPlane(rider.Velocity, Vector3.up);
            // Below 1.5 m/s of flat speed, the velocity's direction is not used. The heading is
            // used instead, and with no flat heading the current direction is kept.
            if (vel.magnitude > 1.5f) { return vel.normalized; }
            Vector3 heading = Vector3.ProjectOnPlane(rider.Heading, Vector3.up);
            return heading.sqrMagnitude > 0.0001f ? heading.normalized : dir;
        }

        Vector3 Offset(Vector3 direction, float yaw, float pitch)
        {
            if (!trickCamera)
            {
                return AirSwingMath.Offset(direction, yaw, pitch,
                    distance, height - targetHeight, HeelSide(), sideOffset, airSide, air, airState.amount);
            }
            return TrickCamMath.Offset(
                direction, yaw, pitch,
                distance, height - targetHeight, HeelSide(), sideOffset,
                airSide, air, airState.amount, trick, frame, slideSide, butterSide);
        }

        void UpdateAirSwing(Vector3 target, Vector2 look, float dt)
        {
            bool wanted = airSwing && rider.State == RideState.Airborne;
            // 0.04 is the squared stick length, so a look counts as held above 0.2 deflection.
            bool lookHeld = look.sqrMagnitude > 0.04f;
            // The flight prediction casts against physics, so it runs only while the swing is
            // wanted.
            float remaining = wanted ? RemainingFlight() : 0f;
            bool wasQualified = airState.qualified;
            AirSwingMath.Step(ref airState, air, wanted, remaining, lookHeld, dt);
            if (!trickCamera)
            {
                // Without the trick camera the side latches when the swing qualifies.
                if (airState.qualified && !wasQualified) { airSide = AirSideNow(target, remaining, false); }
                return;
            }
            if (airState.qualified && !wasQualified)
            {
                // On each new qualification the side is undecided again and the target centres. A
                // swing that has barely opened also snaps the side to the centre instead of easing
                // from the last jump's side.
                airSideDecided = false;
                if (airState.amount < 0.05f)
                {
                    airSide = 0f;
                    airSideVel = 0f;
                }
                airSideTarget = 0f;
            }
            if (airState.qualified && !airSideDecided)
            {
                // The side is decided once a grab is held, else after
                // sideDecideBy seconds of air.
                if (rider.GrabHeld || airState.airTime >= trick.sideDecideBy)
                {
                    airSideDecided = true;
                    airSideTarget = AirSideNow(target, remaining, true);
                }
            }
            // The side eases toward its target; 0 centres the camera.
            if (dt > 0f)
            {
                // SmoothDamp can overshoot its target, so the side is clamped to −1..1.
                airSide = Mathf.Clamp(
                    Mathf.SmoothDamp(airSide, airSideTarget, ref airSideVel, Mathf.Max(trick.sideSmooth, 0.001f), Mathf.Infinity, dt),
                    -1f, 1f);
            }
        }

        /// <summary>The swing side now: the chest side expected halfway through
        /// the flight, turned by a held grab when byGrab is set, then flipped if
        /// only the other side's arm is clear.</summary>
        float AirSideNow(Vector3 target, float remaining, bool byGrab)
        {
            // This is the time from now to the middle of the whole flight. After 0.4 s of air with
            // 1.0 s remaining, the middle is at 0.7 s, so the look-ahead is 0.3 s. Once past the
            // middle, it is 0.
            float future = Mathf.Max(0.5f * (airState.airTime + remaining) - airState.airTime, 0f);
            float chest = AirSwingMath.ChestSideAt(dir, rider.Heading, rider.AirYawRate, future);
            float side = chest;
            if (byGrab) { side = TrickCamMath.GrabSide(side, rider.GrabHeld, rider.GrabId); }
            float wantedSide = side;
            if (!SwingSideClear(target, side) && SwingSideClear(target, -side))
            {
                side = -side;
            }
            if (byGrab && Autopilot.Active)
            {
                Debug.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[TrickCam] air at {0:0.00} s chest at middle {1:+0;-0} grab {2} side {3:+0;-0} (wanted {4:+0;-0})",
                    airState.airTime, chest, rider.GrabHeld ? ((GrabKind)rider.GrabId).ToString() : "none",
                    side, wantedSide));
            }
            return side;
        }

        /// <summary>The camera's arm at this swing, fully swung, against the
        /// collision mask.</summary>
        bool SwingSideClear(Vector3 target, float side)
        {
            // The clearance test uses the fully swung arm, with no heel offset or side offset.
            Vector3 off = AirSwingMath.Offset(dir, 0f, 0f, distance, height - targetHeight, 0f, 0f, side, air, 1f);
            float len = off.magnitude;
            return len < 0.001f || !Physics.SphereCast(
                target, collisionRadius, off / len, out _, len, collisionMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Seconds of flight ahead: the ballistic path is stepped at
        /// 0.1 s until it meets the ground or an obstacle, for at most 3 s.</summary>
        float RemainingFlight()
        {
            const float step = 0.1f;
            // The path starts 0.25 m above the root, so the first segment does not begin inside
            // the ground.
            Vector3 pos = rider.transform.position + Vector3.up * 0.25f;
            Vector3 vel = rider.Velocity;
            Vector3 gravity = Physics.gravity;
            int mask = (int)rider.groundMask | (int)collisionMask;
            // These are obstacle layers that are not ground. They are swept with a 0.5 m sphere
            // from the root, so a thin riser the line misses still ends the flight.
            int risers = (int)rider.obstacleMask & ~(int)rider.groundMask;
            for (int i = 0; i < 30; i++)
            {
                // Constant-acceleration position update, exact for constant gravity within each
                // step.
                Vector3 next = pos + vel * step + gravity * (0.5f * step * step);
                float len = Mathf.Max((next - pos).magnitude, 0.0001f);
                if (Physics.Linecast(pos, next, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
                {
                    // Time includes the fraction of the step reached. A hit halfway through step 4
                    // gives (4 + 0.5) × 0.1 = 0.45 s.
                    return (i + Mathf.Clamp01(hit.distance / len)) * step;
                }
                if (risers != 0 && Physics.SphereCast(pos - Vector3.up * 0.25f, 0.5f, (next - pos) / len,
                    out hit, len, risers, QueryTriggerInteraction.Ignore))
                {
                    return (i + Mathf.Clamp01(hit.distance / len)) * step;
                }
                vel += gravity * step;
                pos = next;
            }
            // 30 steps of 0.1 s give 3 s, reported when nothing is hit.
            return 3f;
        }

        // The follow path for scripted phases and replay shots. The held
        // travel direction and speed weight ease like the chase camera's, but
        // are seeded on every switch so one shot cannot carry into the next.

        /// <summary>
        /// Seed the follow state and, when snapping, the camera itself: the
        /// first StepFollow then aims at the same root, velocity, heading and
        /// speed with an undamped frame.
        /// </summary>
        public void BeginFollow(Vector3 root, Vector3 velocity, Vector3 heading, float speed, bool snap)
        {
            Vector3 v = Vector3.ProjectOnPlane(velocity, Vector3.up);
            Vector3 h = Vector3.ProjectOnPlane(heading, Vector3.up);
            followDir = v.magnitude > 1.5f ? v.normalized
                : (h.sqrMagnitude > 0.0001f ? h.normalized : dir);
            // From the start, not eased up from zero: the first shot after a
            // switch must not inherit the previous camera's retreat.
            followSpeedW = TrickCamMath.Smooth(trick.speedFrom, trick.speedTo, speed);
            followSpeedV = 0f;
            followVel = Vector3.zero;   // the per-phase rule: no carried SmoothDamp velocity
            // A zero dt and a zero smoothTime set the direction and speed weight straight to their
            // targets and place the camera directly.
            if (snap) { StepFollow(root, velocity, heading, speed, 0f, 0f, 0f); }
        }

        /// <summary>
        /// Frame the target for this frame from its position, travel direction
        /// and speed at a given dt. Pass smoothTime = 0 or dt = 0 for an
        /// undamped step.
        /// </summary>
        /// <param name="root">The rider's root position.</param>
        /// <param name="rise">Height added to the root before targetHeight.</param>
        /// <param name="smoothTime">Chase speed; 0 lands this frame.</param>
        public void StepFollow(Vector3 root, Vector3 velocity, Vector3 heading, float speed,
            float rise, float smoothTime, float dt)
        {
            Vector3 target = root + Vector3.up * (targetHeight + rise);
            Vector3 v = Vector3.ProjectOnPlane(velocity, Vector3.up);
            Vector3 h = Vector3.ProjectOnPlane(heading, Vector3.up);
            Vector3 wanted = v.magnitude > 1.5f ? v.normalized
                : (h.sqrMagnitude > 0.0001f ? h.normalized : followDir);
            followDir = dt > 0f
                ? Vector3.Slerp(followDir, wanted, 1f - Mathf.Exp(-directionSharpness * dt))
                : wanted;
            float wantedW = TrickCamMath.Smooth(trick.speedFrom, trick.speedTo, speed);
            followSpeedW = dt > 0f
                ? Mathf.SmoothDamp(followSpeedW, wantedW, ref followSpeedV, Mathf.Max(trick.speedSmooth, 0.001f), Mathf.Infinity, dt)
                : wantedW;
            // This local frame carries only the speed weight. The chase's frame field is left
            // untouched.
            var frame = new TrickCamFrame { speedW = followSpeedW };

            // Heel side: -1 when moving against the heading, else 1.
            float heel = h.sqrMagnitude > 0.0001f && Vector3.Dot(v, h) < -0.5f ? -1f : 1f;
            Vector3 desiredOffset = TrickCamMath.Offset(
                followDir, 0f, 0f, distance, height - targetHeight, heel, sideOffset, 0f,
                air, 0f, trick, frame, 1f, 1f);
            Vector3 desired = target + desiredOffset;
            Vector3 pos = smoothTime <= 0f || dt <= 0f
                ? desired
                : Vector3.SmoothDamp(transform.position, desired, ref followVel, smoothTime, Mathf.Infinity, dt);
            // A zero smoothTime drops the carried velocity, so the next damped step starts from
            // rest. A zero dt with a positive smoothTime keeps it.
            if (smoothTime <= 0f) { followVel = Vector3.zero; }
            pos = ResolveCollision(target, pos);
            transform.position = pos;
            Vector3 lookAt = target + followDir * lookAhead - Vector3.up * lookDrop;
            transform.rotation = Quaternion.LookRotation(lookAt - pos, Vector3.up);
            if (cam != null)
            {
                cam.fieldOfView = fieldOfView + (trickCamera ? TrickCamMath.FovAdd(trick, frame) : 0f);
            }
        }

        /// <summary>Put the camera back on its chase position, dropping the carried velocity.</summary>
        public void ResumeOnRider()
        {
            smoothVelocity = Vector3.zero;
            Vector3 target = rider.transform.position + Vector3.up * targetHeight;
            Vector3 lookAt = target + dir * lookAhead - Vector3.up * lookDrop;
            // Unlike Snap, this keeps the current look offsets.
            transform.position = ResolveCollision(target, target + Offset(dir, yawOffset, pitchOffset));
            transform.rotation = Quaternion.LookRotation(lookAt - transform.position, Vector3.up);
        }

        public float ChaseSmoothTime => positionSmoothTime;

        float HeelSide()
        {
            // Riding backward faster than 0.5 m/s flips the heel side.
            return rider.ForwardSpeed < -0.5f ? -1f : 1f;
        }

        Vector3 ResolveCollision(Vector3 target, Vector3 pos)
        {
            Vector3 arm = pos - target;
            float length = arm.magnitude;
            if (length < 0.001f) { return pos; }
            if (Physics.SphereCast(target, collisionRadius, arm / length, out RaycastHit hit,
                length, collisionMask, QueryTriggerInteraction.Ignore))
            {
                // The camera is never pulled closer than 0.5 m along the arm, even when the hit is
                // nearer.
                float clamped = Mathf.Max(hit.distance, 0.5f);
                return target + arm / length * clamped;
            }
            return pos;
        }
    }
}
