/*
 * Computes the camera's framing as data: a tuning struct with defaults, a small state that
 * persists between frames, and pure static functions. Step is called once per read of the rider
 * with a TrickCamInput. It damps one weight per framing (speed, slide, butter, hop, bail and the
 * results orbit), advances the landing punch and opening-move clocks, and returns the weights as a
 * TrickCamFrame. Offset, LookAheadScale and FovAdd combine those weights with AirSwingTuning into
 * a camera offset, a look-ahead share and extra field of view. ToPolar, FromPolar and BlendPolar
 * let two offsets blend as yaw, level distance and height.
 */
using System;
using UnityEngine;

namespace NorvaLor
{
    /// The camera's own tuning.
    [Serializable]
    public struct TrickCamTuning
    {
        [Tooltip("Speed at which the camera starts to draw back (m/s).")] public float speedFrom;
        [Tooltip("Speed at which the draw-back is full (m/s).")] public float speedTo;
        [Tooltip("Extra distance at full speed (m).")] public float speedDistance;
        [Tooltip("Extra field of view at full speed (deg).")] public float speedFov;
        [Tooltip("Smoothing of the speed framing (s).")] public float speedSmooth;
        [Tooltip("Degrees off directly behind on a slide, toward the rider's chest.")] public float slideAngle;
        [Tooltip("On a slide, the camera's distance as a share of the chase camera's.")] public float slideDistanceScale;
        [Tooltip("On a slide, the camera's height above the look target as a share of the chase camera's.")] public float slideRiseScale;
        [Tooltip("No move on a slide that can last less than this (s): the line left ahead over the speed at lock-on.")] public float slideShortest;
        [Tooltip("The full move on a slide that can last this long or longer (s).")] public float slideFull;
        [Tooltip("Smoothing of the move onto a slide (s).")] public float slideInSmooth;
        [Tooltip("Smoothing of the way home after a slide (s).")] public float slideOutSmooth;
        [Tooltip("The camera stays this long after the slide ends before it goes home (s).")] public float slideHold;
        [Tooltip("Degrees off directly behind in a butter, toward the rider's chest.")] public float butterAngle;
        [Tooltip("In a butter, the distance as a share of the chase camera's.")] public float butterDistanceScale;
        [Tooltip("In a butter, the height above the look target as a share of the chase camera's.")] public float butterRiseScale;
        [Tooltip("In a butter, the look-ahead as a share of the chase camera's (the turning board nearer the middle).")] public float butterLookAheadScale;
        [Tooltip("A butter must last this long before the camera moves (s).")] public float butterDelay;
        [Tooltip("Smoothing of the move into a butter (s).")] public float butterInSmooth;
        [Tooltip("Smoothing of the way home after a butter (s).")] public float butterOutSmooth;
        [Tooltip("In a flight too short to swing, the distance as a share of the chase camera's.")] public float hopDistanceScale;
        [Tooltip("In a flight too short to swing, the height above the look target as a share.")] public float hopRiseScale;
        [Tooltip("The pull-in starts this long into a flight (s).")] public float hopDelay;
        [Tooltip("Smoothing of the pull-in (s).")] public float hopSmooth;
        [Tooltip("In the air, the side is chosen when a grab goes down or this long into the flight, whichever comes first (s).")] public float sideDecideBy;
        [Tooltip("Smoothing of the swing's move to its side (s).")] public float sideSmooth;
        [Tooltip("No punch for a landing this hard or softer (m/s into the snow).")] public float landSoft;
        [Tooltip("The full punch for a landing this hard (m/s).")] public float landHard;
        [Tooltip("How far the view dips at the full punch (m).")] public float landDip;
        [Tooltip("How much wider the view opens at the full punch (deg).")] public float landFov;
        [Tooltip("How long the punch lasts (s).")] public float landTime;
        [Tooltip("How soon in the punch is at its deepest (s).")] public float landAttack;
        [Tooltip("In a bail, the distance as a share of the chase camera's.")] public float bailDistanceScale;
        [Tooltip("In a bail, the height above the look target as a share.")] public float bailRiseScale;
        [Tooltip("In a bail, extra field of view (deg).")] public float bailFov;
        [Tooltip("In a bail, the follow smoothing (s): steadier than riding.")] public float bailFollowSmooth;
        [Tooltip("In a bail, how fast the camera turns with the slide (1/s).")] public float bailTurnSharpness;
        [Tooltip("Smoothing of the move into the bail framing (s).")] public float bailSmooth;
        [Tooltip("The start of a run: the front view is held this long (s).")] public float startHold;
        [Tooltip("Then the move to the chase camera takes this long (s).")] public float startMove;
        [Tooltip("The front view, degrees round from directly behind on the chest side (180 = straight in front).")] public float startAngle;
        [Tooltip("The front view's distance from the rider (m, level).")] public float startDistance;
        [Tooltip("The front view's height above the board (m).")] public float startHeight;
        [Tooltip("The front view looks at this height on the rider (m).")] public float startLookHeight;
        [Tooltip("Any input cuts the move short over this long (s).")] public float startCut;
        [Tooltip("The results: the orbit starts this far round from the chase camera, toward the chest (deg), so the front comes into view sooner.")] public float orbitLead;
        [Tooltip("The results: the orbit round the rider (deg/s).")] public float orbitRate;
        [Tooltip("The results: the orbit's distance from the rider (m, level).")] public float orbitDistance;
        [Tooltip("The results: the orbit's height above the board (m).")] public float orbitHeight;
        [Tooltip("The results: the orbit looks at this height on the rider (m).")] public float orbitLookHeight;
        [Tooltip("The results: where the rider sits across the screen (0 = middle, 1 = right edge), so the panel on the left leaves him clear.")] public float orbitScreenX;
        [Tooltip("The results: smoothing of the move into the orbit (s).")] public float orbitSmooth;

        /// <summary>
        /// Read through Smooth, these defaults mean the speed framing starts at 8 and is full at
        /// 16. A slide that can last under 0.3 s gets no move, and one of 1 s or more gets the full
        /// move.
        /// </summary>
        public static TrickCamTuning Default => new TrickCamTuning
        {
            speedFrom = 8f, speedTo = 16f, speedDistance = 0.35f, speedFov = 4f, speedSmooth = 0.8f,
            slideAngle = 60f, slideDistanceScale = 0.92f, slideRiseScale = 0.35f,
            slideShortest = 0.3f, slideFull = 1f,
            slideInSmooth = 0.4f, slideOutSmooth = 0.4f, slideHold = 0.15f,
            butterAngle = 25f, butterDistanceScale = 0.95f, butterRiseScale = 0.45f,
            butterLookAheadScale = 0.7f, butterDelay = 0.15f, butterInSmooth = 0.3f, butterOutSmooth = 0.35f,
            hopDistanceScale = 0.88f, hopRiseScale = 0.85f, hopDelay = 0.06f, hopSmooth = 0.15f,
            sideDecideBy = 0.4f, sideSmooth = 0.25f,
            landSoft = 4f, landHard = 8f, landDip = 0.05f, landFov = 2f, landTime = 0.25f, landAttack = 0.07f,
            bailDistanceScale = 1.2f, bailRiseScale = 1.15f, bailFov = 4f,
            bailFollowSmooth = 0.3f, bailTurnSharpness = 2f, bailSmooth = 0.4f,
            startHold = 0.4f, startMove = 1.8f, startAngle = 130f, startDistance = 2.4f,
            startHeight = 1.25f, startLookHeight = 1f, startCut = 0.4f,
            orbitLead = 60f, orbitRate = 12f, orbitDistance = 2.6f, orbitHeight = 1.3f,
            orbitLookHeight = 0.95f, orbitScreenX = 0.3f, orbitSmooth = 1.5f,
        };
    }

    /// The few numbers the framing keeps between two reads of the rider: each one's
    /// own blend, where it is heading, its speed, and the clock a held one watches.
    public struct TrickCamState
    {
        /// <summary>
        /// Each W is a blend weight that Damp keeps in 0..1, and each V is the SmoothDamp velocity
        /// paired with it. Both must persist from frame to frame.
        /// </summary>
        public float speedW, speedV;
        /// <summary>
        /// slideTarget is the weight the current slide aims for. slideHoldLeft counts down the hold
        /// once the slide has ended.
        /// </summary>
        public float slideW, slideV, slideTarget, slideHoldLeft;
        public float butterW, butterV;
        public float hopW, hopV;
        public float bailW, bailV;
        /// <summary>
        /// landT is the time since the punch began, or -1 when no punch is running. landK is the
        /// punch's strength.
        /// </summary>
        public float landT, landK;
        /// <summary>
        /// startT times the run's opening. startCutAt is the startT at which input cut the opening
        /// short (-1 while uncut), and startAtCut is the start weight at that moment.
        /// </summary>
        public float startT, startCutAt, startAtCut;
        public float orbitW, orbitV, orbitAngle;

        /// <summary>
        /// Starting at -1 marks no punch and no cut. A zero instead would read as a punch just
        /// begun and a cut at time 0.
        /// </summary>
        public static TrickCamState Start => new TrickCamState { landT = -1f, startCutAt = -1f };
    }

    public static class TrickCamMath
    {
        public static float Smooth(float a, float b, float x)
        {
            // When b <= a there is no ramp, so the result is a hard step at b.
            if (b <= a) return x >= b ? 1f : 0f;
            float t = Mathf.Clamp01((x - a) / (b - a));
            // This is a smoothstep. For example, Smooth(8, 16, 10) gives t = 0.25 and a result of
            // 0.0625 × 2.5 = 0.15625.
            return t * t * (3f - 2f * t);
        }

        public static float Smoother(float t)
        {
            t = Mathf.Clamp01(t);
            // A quintic with zero slope and zero curvature at both ends, so the opening move
            // starts and stops without a jolt.
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        /// How much of the slide framing a slide gets, from how long it can last.
        public static float SlideWeight(in TrickCamTuning t, float canLast)
            => Smooth(t.slideShortest, t.slideFull, canLast);

        /// How hard a landing kicks the camera in.
        public static float PunchStrength(in TrickCamTuning t, float impact)
            => Smooth(t.landSoft, t.landHard, impact);

        /// The shape a punch follows over its time: in quickly, out smoothly.
        public static float PunchShape(in TrickCamTuning t, float since)
        {
            if (since < 0f || since >= t.landTime) return 0f;
            // The peak is clamped strictly inside the punch's time so both Smooth ranges have
            // width. With the defaults, the punch rises over 0 to 0.07 s and falls back by 0.25 s.
            float attack = Mathf.Clamp(t.landAttack, 0.001f, t.landTime - 0.001f);
            return since < attack ? Smooth(0f, attack, since) : 1f - Smooth(attack, t.landTime, since);
        }

        public static float StartWeight(in TrickCamTuning t, in TrickCamState s)
        {
            // After a cut, the weight falls from its value at the cut down to 0 over startCut.
            if (s.startCutAt >= 0f)
                return s.startAtCut * (1f - Smooth(0f, Mathf.Max(t.startCut, 0.001f), s.startT - s.startCutAt));
            if (s.startT <= t.startHold) return 1f;
            // Without a cut, the weight is 1 for startHold and then eases down. With the defaults,
            // at startT = 1.3 the progress is (1.3 - 0.4) / 1.8 = 0.5, which gives a weight of
            // 0.5.
            return 1f - Smoother((s.startT - t.startHold) / Mathf.Max(t.startMove, 0.001f));
        }

        /// One read of the rider: advances the state and returns the frame's weights.
        /// `dt <= 0` leaves the state as it is.
        public static TrickCamFrame Step(ref TrickCamState s, in TrickCamTuning t, in TrickCamInput i, float dt)
        {
            if (dt > 0f)
            {
                bool bailed = i.state == RideState.Bailed;
                bool airborne = i.state == RideState.Airborne;

                // Bails and the results screen drop the speed framing regardless of speed.
                float speedTarget = bailed || i.results ? 0f : Smooth(t.speedFrom, t.speedTo, i.speed);
                s.speedW = Damp(s.speedW, speedTarget, ref s.speedV, t.speedSmooth, dt);

                // The slide stays framed a moment after it ends, so it cannot flicker.
                // While it is held the target is held too: a weaker new check must not
                // step it down.
                if (i.state == RideState.Grinding)
                {
                    // During a continuous slide the hold is refreshed every frame, so the target
                    // is computed only on the first grinding frame and stays fixed at the lock-on
                    // value.
                    if (s.slideHoldLeft <= 0f || s.slideTarget <= 0f)
                        s.slideTarget = SlideWeight(in t, i.slideCanLast);
                    // The 1e-4 floor keeps the hold positive even when slideHold is 0, so the next
                    // non-grinding frame still enters the hold branch.
                    s.slideHoldLeft = Mathf.Max(t.slideHold, 1e-4f);
                }
                else if (s.slideHoldLeft > 0f)
                {
                    s.slideHoldLeft -= dt;
                    // Starting an air swing or bailing ends the hold at once instead of letting it
                    // run out.
                    if (s.slideHoldLeft <= 0f || i.airSwings || bailed)
                    {
                        s.slideHoldLeft = 0f;
                        s.slideTarget = 0f;
                    }
                }
                else s.slideTarget = 0f;

                bool slideOn = s.slideTarget > 0f && (i.state == RideState.Grinding || s.slideHoldLeft > 0f);
                // Moving toward the slide uses slideInSmooth, and moving away uses slideOutSmooth.
                s.slideW = Damp(s.slideW, slideOn ? s.slideTarget : 0f, ref s.slideV, slideOn ? t.slideInSmooth : t.slideOutSmooth, dt);

                bool butterOn = i.state == RideState.Buttering && i.butterTime >= t.butterDelay;
                s.butterW = Damp(s.butterW, butterOn ? 1f : 0f, ref s.butterV, butterOn ? t.butterInSmooth : t.butterOutSmooth, dt);

                // The hop pull-in applies only to flights that do not swing, once they pass
                // hopDelay.
                bool hopOn = airborne && !i.airSwings && i.airTime >= t.hopDelay;
                s.hopW = Damp(s.hopW, hopOn ? 1f : 0f, ref s.hopV, t.hopSmooth, dt);

                s.bailW = Damp(s.bailW, bailed ? 1f : 0f, ref s.bailV, t.bailSmooth, dt);

                // The running punch advances before a new landing is checked, so a landing this
                // frame starts its own punch at exactly 0.
                if (s.landT >= 0f)
                {
                    s.landT += dt;
                    if (s.landT >= t.landTime) s.landT = -1f;
                }
                if (i.landed)
                {
                    float strength = PunchStrength(in t, i.landingImpact);
                    // A landing at or below landSoft has strength 0 and leaves any running punch
                    // alone. An impact of 6 with the defaults gives strength Smooth(4, 8, 6) =
                    // 0.5.
                    if (strength > 0f) { s.landT = 0f; s.landK = strength; }
                }

                s.startT += dt;
                // Any input cuts the opening move short, from where it stands.
                if (i.anyInput && s.startCutAt < 0f)
                {
                    // The cut freezes the current start weight as the point to fall from. It
                    // happens only once, and only while the weight is still above 0.
                    float w = StartWeight(in t, in s);
                    if (w > 0f) { s.startAtCut = w; s.startCutAt = s.startT; }
                }

                s.orbitW = Damp(s.orbitW, i.results ? 1f : 0f, ref s.orbitV, t.orbitSmooth, dt);
                // The orbit angle grows by orbitRate degrees per second only while the results
                // show.
                if (i.results) s.orbitAngle += t.orbitRate * dt;
            }
            // The frame is built from the state even when dt <= 0, so a paused read returns the
            // last weights.
            return new TrickCamFrame
            {
                slideW = s.slideW, butterW = s.butterW, hopW = s.hopW, bailW = s.bailW, speedW = s.speedW,
                punch = s.landT < 0f ? 0f : s.landK * PunchShape(in t, s.landT),
                start = StartWeight(in t, in s), orbit = s.orbitW,
            };
        }

        private static float Damp(float x, float target, ref float v, float smooth, float dt)
        {
            // No maximum speed is set, and a smoothing time of at least 0.001 keeps SmoothDamp
            // away from a zero time.
            float y = Mathf.SmoothDamp(x, target, ref v, Mathf.Max(smooth, 0.001f), float.PositiveInfinity, dt);
            // When heading to 0, a weight under 1e-5 snaps to exactly 0 and its velocity is
            // cleared, so the blend settles fully instead of creeping.
            if (y <= 1e-5f && target == 0f) { y = 0f; v = 0f; }
            return Mathf.Clamp01(y);
        }

        /// The chest side, or the other one while a grab with id 1, 3 or 4 is held.
        public static float GrabSide(float chestSide, bool grabHeld, int grabId)
            => !grabHeld || (grabId != 1 && grabId != 3 && grabId != 4) ? chestSide : -chestSide;

        /// Where the camera sits, relative to the board: back along the forward
        /// direction, off to one side, up above. The air swing, the slide and the
        /// butter each turn it toward their side and scale its distance and height;
        /// the hop, the bail and the speed framing scale them too.
        public static Vector3 Offset(Vector3 dir, float yawOffset, float pitchOffset,
            float distance, float rise, float heelSide, float sideOffset, float airSide, in AirSwingTuning air,
            float airAmount, in TrickCamTuning t, in TrickCamFrame f, float slideSide, float butterSide)
        {
            // Each framing turns the camera by its angle times its weight. For example, a slide at
            // weight 0.5 on side 1 adds 30° with the defaults.
            float side = airSide * air.angle * airAmount
                       + slideSide * t.slideAngle * f.slideW
                       + butterSide * t.butterAngle * f.butterW;
            // The rotation uses world up, so the back direction turns level about the vertical.
            Vector3 basis = Quaternion.AngleAxis(yawOffset - side, Vector3.up) * dir;
            Vector3 right = Vector3.Cross(Vector3.up, basis).normalized;
            // Distance scales multiply together, and the speed draw-back is then added in metres.
            // Bail alone at full weight gives 1.2 × distance, and at full speed it gives 1.2 ×
            // distance + 0.35.
            float d = distance
                * Mathf.Lerp(1f, air.distanceScale, airAmount)
                * Mathf.Lerp(1f, t.slideDistanceScale, f.slideW)
                * Mathf.Lerp(1f, t.butterDistanceScale, f.butterW)
                * Mathf.Lerp(1f, t.hopDistanceScale, f.hopW)
                * Mathf.Lerp(1f, t.bailDistanceScale, f.bailW)
                + t.speedDistance * f.speedW;
            float up = rise
                * Mathf.Lerp(1f, air.riseScale, airAmount)
                * Mathf.Lerp(1f, t.slideRiseScale, f.slideW)
                * Mathf.Lerp(1f, t.butterRiseScale, f.butterW)
                * Mathf.Lerp(1f, t.hopRiseScale, f.hopW)
                * Mathf.Lerp(1f, t.bailRiseScale, f.bailW);
            // The heel-side offset fades as the strongest of the air swing, the slide and the
            // butter grows, and it is gone when any of them reaches full weight.
            float moving = Mathf.Max(airAmount, Mathf.Max(f.slideW, f.butterW));
            Vector3 behind = -basis * d + Vector3.up * up - right * heelSide * sideOffset * (1f - moving);
            // The pitch offset turns it about the camera's own lateral axis.
            return Quaternion.AngleAxis(pitchOffset, right) * behind;
        }

        /// How far ahead of the rider he is looked at, as a share of the chase
        /// camera's: the air swing's share in the air and the butter's in a butter.
        public static float LookAheadScale(in AirSwingTuning air, float airAmount, in TrickCamTuning t, in TrickCamFrame f)
            => Mathf.Lerp(1f, air.lookAheadScale, airAmount) * Mathf.Lerp(1f, t.butterLookAheadScale, f.butterW);

        /// <summary>
        /// The extra field of view adds up across framings. Full speed with a half-strength punch
        /// gives 4 + 0.5 × 2 = 5°.
        /// </summary>
        public static float FovAdd(in TrickCamTuning t, in TrickCamFrame f)
            => t.speedFov * f.speedW + t.bailFov * f.bailW + t.landFov * f.punch;

        /// An offset in polar terms: x is the yaw from directly behind (deg), y the
        /// level distance, z the height.
        public static Vector3 ToPolar(Vector3 dir, Vector3 offset)
        {
            // Only the level part of the offset sets the yaw and distance. An offset straight up
            // gets yaw 0 because SignedAngle has no direction to measure.
            var onBoard = new Vector3(offset.x, 0f, offset.z);
            // Yaw is measured from directly behind the flattened forward direction, with its sign
            // opposite to SignedAngle's, so FromPolar can undo it by turning through -x.
            Vector3 basis = -new Vector3(dir.x, 0f, dir.z).normalized;
            return new Vector3(
                onBoard.sqrMagnitude > 1e-8f ? -Vector3.SignedAngle(basis, onBoard, Vector3.up) : 0f,
                onBoard.magnitude,
                offset.y);
        }

        public static Vector3 FromPolar(Vector3 dir, Vector3 polar)
        {
            Vector3 basis = -new Vector3(dir.x, 0f, dir.z).normalized;
            // Rebuilds the offset from behind-the-board by yaw, level distance and height, which
            // inverts ToPolar for the same dir.
            return Quaternion.AngleAxis(-polar.x, Vector3.up) * basis * polar.y + Vector3.up * polar.z;
        }

        /// The move between two framings, componentwise.
        public static Vector3 BlendPolar(Vector3 a, Vector3 b, float w)
            => new Vector3(Mathf.Lerp(a.x, b.x, w), Mathf.Lerp(a.y, b.y, w), Mathf.Lerp(a.z, b.z, w));

        /// The yaw that puts a point at a share of the half screen width off the middle.
        public static float ScreenOffsetYaw(float screenX, float verticalFov, float aspect)
        {
            // halfWidth is the tangent of half the horizontal field of view. With a 60° vertical
            // field of view and a 16:9 aspect it is 0.577 × 1.778 ≈ 1.026, so a screenX of 0.3
            // gives atan(0.308) ≈ 17.1°.
            float halfWidth = Mathf.Tan(0.5f * verticalFov * Mathf.Deg2Rad) * aspect;
            return Mathf.Atan(Mathf.Clamp(screenX, -1f, 1f) * halfWidth) * Mathf.Rad2Deg;
        }
    }
}
