using UnityEngine;

namespace NorvaLor
{
    /// <summary>How the camera swings off from behind the rider over a long flight.
    /// Every angle is in degrees and every distance in the ride's own units.</summary>
    [System.Serializable]
    public struct AirSwingTuning
    {
        /// Off directly behind at full swing.
        [Tooltip("Degrees off directly behind at full swing.")]
        public float angle;
        /// Only after this much air, so that the takeoff is seen from behind.
        [Tooltip("Seconds in the air before the swing may start, so the takeoff is seen from behind.")]
        public float delay;
        /// No swing at all for a flight predicted to be shorter than this.
        [Tooltip("No swing in a flight predicted to be shorter than this (s): hops and curbs leave the camera alone.")]
        public float minFlight;
        /// Way out. About 90 % of the way in after twice this.
        [Tooltip("Smoothing time of the swing out (s); it is about 90 % of the way after twice this.")]
        public float outSmooth;
        /// Way home.
        [Tooltip("Smoothing time of the way home (s).")]
        public float backSmooth;
        /// The way home starts this long before the predicted touchdown.
        [Tooltip("The way home starts this long before the predicted touchdown (s).")]
        public float backLead;
        /// At full swing, shares of the chase camera's distance, height and look-ahead.
        [Tooltip("At full swing, the camera's distance as a share of the chase camera's.")]
        public float distanceScale;
        [Tooltip("At full swing, the camera's height above the look target as a share of the chase camera's.")]
        public float riseScale;
        [Tooltip("At full swing, the look-ahead as a share of the chase camera's, so the rider sits nearer the middle of the frame.")]
        public float lookAheadScale;

        /// <summary>
        /// With these values, a flight must last 0.8 s in all, and the swing can begin only after
        /// 0.12 s of it.
        /// </summary>
        public static AirSwingTuning Default
        {
            get
            {
                AirSwingTuning t = new AirSwingTuning();
                t.angle = 65f;
                t.delay = 0.12f;
                t.minFlight = 0.8f;
                t.outSmooth = 0.22f;
                t.backSmooth = 0.18f;
                t.backLead = 0.45f;
                t.distanceScale = 0.85f;
                t.riseScale = 0.5f;
                t.lookAheadScale = 0.4f;
                return t;
            }
        }

        /// <summary>The nine tunables in field order, comma separated. A value that is missing or
        /// does not parse keeps the fallback's.</summary>
        public static AirSwingTuning Parse(string csv, AirSwingTuning fallback)
        {
            AirSwingTuning t = fallback;
            // Null or empty keeps the whole fallback. "70,,0.9" sets angle and minFlight but keeps
            // the fallback delay. Fields past the ninth are ignored.
            if (string.IsNullOrEmpty(csv)) return t;
            string[] v = csv.Split(',');
            Read(v, 0, ref t.angle); Read(v, 1, ref t.delay); Read(v, 2, ref t.minFlight);
            Read(v, 3, ref t.outSmooth); Read(v, 4, ref t.backSmooth); Read(v, 5, ref t.backLead);
            Read(v, 6, ref t.distanceScale); Read(v, 7, ref t.riseScale); Read(v, 8, ref t.lookAheadScale);
            return t;
        }

        static void Read(string[] v, int i, ref float field)
        {
            float f;
            // Invariant culture means "0.5" parses the same on every machine.
            if (i < v.Length && float.TryParse(v[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out f)) field = f;
        }
    }

    /// <summary>The motion of the air swing and the camera offset it gives.</summary>
    public static class AirSwingMath
    {
        /// <summary>Advances the state one render frame and returns the amount of swing: 0 steady,
        /// 1 fully behind. hold sends the swing home. A dt of 0 leaves the amount as it is.</summary>
        public static float Step(ref AirSwingState s, in AirSwingTuning t, bool airborne,
            float remaining, bool hold, float dt)
        {
            if (!airborne)
            {
                // on the ground the flight is over
                s.airTime = 0f;
                // Landing ends the flight: the next takeoff must qualify again from zero air time.
                s.qualified = s.returning = false;
            }
            else
            {
                // A negative dt never rewinds the air time.
                s.airTime += Mathf.Max(dt, 0f);
                // Checked every airborne frame until it passes. With the defaults, 0.12 s airborne
                // and 0.5 s predicted left makes 0.62 < 0.8, so no swing yet.
                if (!s.qualified && !s.returning && s.airTime >= t.delay
                    && s.airTime + remaining >= t.minFlight)
                {
                    s.qualified = true;
                }
                // 'returning' starts the way home ahead of the predicted touchdown
                if (s.qualified && remaining <= t.backLead) s.returning = true;
            }
            bool behind = airborne && s.qualified && !s.returning && !hold;
            // SmoothDamp is skipped for a zero dt, so both amount and velocity stay as they were.
            if (dt > 0f)
            {
                // No speed cap. Clamp01 keeps any overshoot inside 0..1.
                s.amount = Mathf.Clamp01(Mathf.SmoothDamp(s.amount, behind ? 1f : 0f,
                    ref s.velocity, behind ? t.outSmooth : t.backSmooth, float.PositiveInfinity, dt));
            }
            return s.amount;
        }

        /// <summary>1 when the heading's right side agrees with the travel's in the world's plane, else -1.</summary>
        public static float ChestSide(Vector3 travelDir, Vector3 heading)
        {
            // Both crosses drop the vertical part. A direction straight up gives a zero vector,
            // the dot is 0, and the result is 1.
            Vector3 right = Vector3.Cross(Vector3.up, travelDir);
            Vector3 chest = Vector3.Cross(Vector3.up, heading);
            return Vector3.Dot(right, chest) >= 0f ? 1f : -1f;
        }

        /// <summary>The chest side after the heading has turned at yawRate (degrees per second)
        /// for the given seconds.</summary>
        public static float ChestSideAt(Vector3 travelDir, Vector3 heading, float yawRate, float seconds)
        {
            // E.g. heading equal to travel at 180 deg/s for 1 s turns it around, giving -1.
            return ChestSide(travelDir,
                Quaternion.AngleAxis(yawRate * seconds, Vector3.up) * heading);
        }

        /// <summary>The camera offset: behind the travel and swung by airSide * angle * amount,
        /// pulled in and lowered toward the tuning's shares, with the side offset fading out by
        /// amount, then pitched about the side axis.</summary>
        public static Vector3 Offset(Vector3 dir, float yawOffset, float pitchOffset,
            float distance, float rise, float heelSide, float sideOffset, float airSide,
            in AirSwingTuning t, float amount)
        {
            // airSide picks which way the camera swings. At amount 0 only yawOffset applies.
            Vector3 behind = Quaternion.AngleAxis(yawOffset - airSide * t.angle * amount, Vector3.up) * dir;
            Vector3 side = Vector3.Cross(Vector3.up, behind).normalized;
            // E.g. distance 6 with scale 0.85: 5.1 at amount 1, 5.55 at amount 0.5.
            float pulled = distance * Mathf.Lerp(1f, t.distanceScale, amount);
            float up = rise * Mathf.Lerp(1f, t.riseScale, amount);
            // The heel-side offset is full at amount 0 and gone at amount 1.
            Vector3 offset = -behind * pulled + Vector3.up * up - side * heelSide * sideOffset * (1f - amount);
            // The pitch is applied last, about the swung side axis, so it tilts the whole offset.
            return Quaternion.AngleAxis(pitchOffset, side) * offset;
        }
    }
}
