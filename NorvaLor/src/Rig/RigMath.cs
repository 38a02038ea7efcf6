using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// A float eased toward a target with a critically damped spring whose target
    /// ramps from the previous target to the new one over each step.
    /// </summary>
    public struct CritFloat
    {
        public float value;
        public float velocity;
        public float target;

        /// <summary>
        /// Velocity is cleared and target is set too, so the next Step ramps from t instead of an
        /// old target.
        /// </summary>
        public void Snap(float t)
        {
            value = target = t;
            velocity = 0.0f;
        }

        /// <summary>
        /// The spring ramps from the stored target to newTarget. With hold, this step keeps easing
        /// toward the old target, but target is still updated, so the next step ramps from
        /// newTarget.
        /// </summary>
        public float Step(float newTarget, float response, float dt, bool snap, bool hold = false)
        {
            if (snap)
            {
                Snap(newTarget);
            }
            else
            {
                value = RigMath.SmoothCritRamp(value, ref velocity, target, hold ? target : newTarget, response, dt);
            }
            // This must come after the smoothing call, which reads the previous target as the ramp
            // start.
            target = newTarget;
            return value;
        }
    }

    /// <summary>
    /// Vector counterpart of CritFloat with the same snap, hold and ramp rules.
    /// </summary>
    public struct CritVector3
    {
        public Vector3 value;
        public Vector3 velocity;
        public Vector3 target;

        public void Snap(Vector3 t)
        {
            value = target = t;
            velocity = Vector3.zero;
        }

        public Vector3 Step(Vector3 newTarget, float response, float dt, bool snap, bool hold = false)
        {
            if (snap)
            {
                Snap(newTarget);
            }
            else
            {
                value = RigMath.SmoothCritRamp(value, ref velocity, target, hold ? target : newTarget, response, dt);
            }
            target = newTarget;
            return value;
        }
    }

    /// <summary>
    /// Math helpers: NaN guards, two-bone IK and springs.
    /// </summary>
    public static class RigMath
    {
        /// <summary>
        /// At 60 fps this gives 2 substeps per frame.
        /// </summary>
        public const float MaxSubstep = 1.0f / 120.0f;
        public const float Gravity = 9.81f;

        public static float Clamp01(float x) { return Mathf.Clamp01(x); }

        // ---- NaN/Inf guards ------------------------------------------------

        public static bool IsFinite(float f)
        {
            return !float.IsNaN(f) && !float.IsInfinity(f);
        }

        public static bool IsFinite(Vector3 v)
        {
            return IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        }

        public static bool IsFinite(Quaternion q)
        {
            return IsFinite(q.x) && IsFinite(q.y) && IsFinite(q.z) && IsFinite(q.w);
        }

        public static bool IsUnit(Quaternion q, float tolerance = 1e-3f)
        {
            if (!IsFinite(q))
            {
                return false;
            }
            // The tolerance applies to the squared norm; a length of 1.0005 squares to about
            // 1.001, right at the default limit.
            return Mathf.Abs(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1.0f) <= tolerance;
        }

        /// <summary>Normalize with a magnitude floor and a non-finite check: returns fallback instead of NaN.</summary>
        public static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
        {
            float mag = Mathf.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            // Written as !(mag > limit) so a NaN magnitude also fails, since every comparison with
            // NaN is false.
            if (!(mag > 1e-7f) || !IsFinite(mag))
            {
                return fallback;
            }
            return v / mag;
        }

        /// <summary>Vector perpendicular to v; always finite for any finite v.</summary>
        public static Vector3 AnyPerpendicular(Vector3 v)
        {
            Vector3 dir = SafeNormalize(v, Vector3.forward);
            // Near-vertical dir switches the helper to right, so the cross product never shrinks
            // toward zero.
            Vector3 helper = Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right;
            return SafeNormalize(Vector3.Cross(dir, helper), Vector3.right);
        }

        /// <summary>LookRotation that cannot emit NaN: falls back on a degenerate forward / up pair.</summary>
        public static Quaternion SafeLookRotation(Vector3 forward, Vector3 up, Quaternion fallback)
        {
            float mag = forward.magnitude;
            if (!(mag > 1e-7f) || !IsFinite(mag))
            {
                return fallback;
            }
            Vector3 fwd = forward / mag;
            // Removes up's component along forward. If up is parallel to forward, any
            // perpendicular is used, so LookRotation always gets a valid pair.
            Vector3 upProj = up - fwd * Vector3.Dot(up, fwd);
            if (!(upProj.sqrMagnitude > 1e-12f))
            {
                upProj = AnyPerpendicular(fwd);
            }
            return Quaternion.LookRotation(fwd, upProj);
        }

        public static Quaternion SafeLookRotation(Vector3 forward, Vector3 up)
        {
            return SafeLookRotation(forward, up, Quaternion.identity);
        }

        public static Quaternion Normalized(Quaternion q)
        {
            float mag = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (!(mag > 1e-7f) || !IsFinite(mag))
            {
                // Degenerate input gives identity here, not a caller-chosen fallback.
                return Quaternion.identity;
            }
            float inv = 1.0f / mag;
            return new Quaternion(q.x * inv, q.y * inv, q.z * inv, q.w * inv);
        }

        /// <summary>Hermite ease between edges, clamped; degenerate range still finite.</summary>
        public static float Smoothstep(float edge0, float edge1, float x)
        {
            float span = edge1 - edge0;
            if (!(Mathf.Abs(span) > 1e-7f))
            {
                // A zero-width range acts as a step at edge0; x equal to edge0 returns 1.
                return x < edge0 ? 0.0f : 1.0f;
            }
            float t = Mathf.Clamp01((x - edge0) / span);
            return t * t * (3.0f - 2.0f * t);
        }

        // ---- Render-rate to fixed-rate substeps ----------------------------

        /// <summary>Number of ticks of at most <see cref="MaxSubstep"/> that cover dt. At least one.</summary>
        public static int Substeps(float dt)
        {
            if (!(dt > 0.0f))
            {
                return 1;
            }
            // The 1e-3 offset stops float error from adding a tick: dt = 1/60 gives 2 and dt =
            // 0.02 gives 3. Non-positive or NaN dt gives 1. The cap of 64 means dt above about
            // 0.533 s gets ticks longer than MaxSubstep.
            return Mathf.Clamp(Mathf.CeilToInt(dt / MaxSubstep - 1e-3f), 1, 64);
        }

        // ---- Two-bone IK ----------------------------------------------------

        /// <summary>
        /// Two-bone solve. Distance is clamped inside maxReach so the chain never
        /// locks straight, which keeps the elbow / knee bend alive. poleDir defines
        /// the bend plane.
        /// </summary>
        public static void SolveTwoBone(Vector3 root, Vector3 target, Vector3 poleDir, float l1, float l2,
            float maxReach, out Vector3 mid, out float reachRatio)
        {
            SolveTwoBone(root, target, poleDir, l1, l2, maxReach, out mid,
                out Vector3 _, out Vector3 _, out reachRatio);
        }

        /// <summary>Same as SolveTwoBone, but also returns the post-clamp end and the unit
        /// bend direction.</summary>
        public static void SolveTwoBone(Vector3 root, Vector3 target, Vector3 poleDir, float l1, float l2,
            float maxReach, out Vector3 mid, out Vector3 end, out Vector3 bendDir, out float reachRatio)
        {
            // Non-finite guards.
            l1 = IsFinite(l1) ? Mathf.Max(l1, 1e-5f) : 1e-5f;
            // Lengths are floored at 1e-5 so the divisions by l1, dist and l1 + l2 stay finite.
            l2 = IsFinite(l2) ? Mathf.Max(l2, 1e-5f) : 1e-5f;
            if (!IsFinite(maxReach))
            {
                // A non-finite maxReach is treated as the full chain length.
                maxReach = 1.0f;
            }

            Vector3 toTarget = target - root;
            float rawDist = toTarget.magnitude;
            if (!IsFinite(rawDist))
            {
                rawDist = 0.0f;
                toTarget = Vector3.zero;
            }
            // This uses the unclamped distance, so it can exceed 1. With l1 = l2 = 0.4 and a
            // target 1.0 m away it is 1.25.
            reachRatio = rawDist / (l1 + l2);

            Vector3 poleUnit = SafeNormalize(poleDir, Vector3.forward);
            // A target on the root falls back to a direction perpendicular to the pole.
            Vector3 dir = SafeNormalize(toTarget, AnyPerpendicular(poleUnit));
            // lo stays just above |l1 - l2| so the chain never folds flat. hi is not allowed below
            // lo. With l1 = 0.45, l2 = 0.4 and maxReach 0.98, hi = 0.833.
            float lo = Mathf.Abs(l1 - l2) + 1e-4f;
            float hi = Mathf.Max((l1 + l2) * maxReach, lo);
            float dist = Mathf.Clamp(rawDist, lo, hi);

            // Bend direction: pole, made perpendicular to the leg line.
            Vector3 bend = poleUnit - dir * Vector3.Dot(poleUnit, dir);
            bend = SafeNormalize(bend, AnyPerpendicular(dir));

            // Law of cosines for the elbow/knee position along the leg line.
            float mr = Mathf.Clamp((l1 * l1 + dist * dist - l2 * l2) / (2.0f * l1 * dist), -1.0f, 1.0f);
            float mperp = Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - mr * mr));

            mid = root + dir * (l1 * mr) + bend * (l1 * mperp);
            // end lies at the clamped distance, so it can stop short of, or beyond, the target.
            end = root + dir * dist;
            bendDir = bend;
        }

        /// <summary>
        /// 距离比的软饱和：r 不超过 r0 时原样返回，超过后按指数缓近 rMax。
        /// </summary>
        public static float SoftReach(float r, float r0, float rMax)
        {
            if (!IsFinite(r))
            {
                // A non-finite ratio returns r0, but never more than rMax.
                return Mathf.Min(r0, rMax);
            }
            float span = rMax - r0;
            if (!(span > 1e-6f))
            {
                // When rMax is not above r0 there is no room to ease, so this becomes a hard cap.
                return Mathf.Min(r, rMax);
            }
            if (!(r > r0))
            {
                return r;
            }
            // The slope is 1 at r0, so the curve joins smoothly. For r0 = 0.9, rMax = 1.0 and r =
            // 1.0, the result is 0.9 + 0.1 * (1 - e^-1) ≈ 0.963.
            return Mathf.Min(r0 + span * (1.0f - Mathf.Exp(-(r - r0) / span)), rMax);
        }

        /// <summary>
        /// 链界限制目标点，保持 target-root 方向不变。
        /// </summary>
        public static Vector3 SoftLimitTarget(Vector3 root, Vector3 target, float chainLength,
            float r0, float rMax)
        {
            Vector3 delta = target - root;
            float distance = delta.magnitude;
            // A zero distance, a zero chain length or a non-finite distance returns the target
            // unchanged.
            if (!(distance > 1e-6f) || !(chainLength > 1e-6f) || !IsFinite(distance))
            {
                return target;
            }
            float r = distance / chainLength;
            float soft = SoftReach(r, r0, rMax);
            // Targets are only ever pulled in, never pushed out; at or below r0 the target is
            // returned as is.
            if (!(soft < r))
            {
                return target;
            }
            return root + delta * (soft / r);
        }

        /// <summary>Bend at mid in degrees: 0 when root, mid and end are in a straight line.</summary>
        public static float Flexion(Vector3 root, Vector3 mid, Vector3 end)
        {
            Vector3 a = mid - root;
            Vector3 b = end - mid;
            if (!(a.sqrMagnitude > 1e-12f) || !(b.sqrMagnitude > 1e-12f))
            {
                return 0.0f;
            }
            // 0 means straight and 180 means fully folded back.
            return Vector3.Angle(a, b);
        }

        // ---- Second-order smooth (critically damped) -----------------------

        /// <summary>
        /// Critically damped approach of x toward target; response is the settle
        /// time in seconds.
        /// </summary>
        public static float SmoothCrit(float x, ref float v, float target, float response, float dt)
        {
            // A bad response or a non-finite state snaps to the target and clears velocity. dt <=
            // 0 leaves both x and v as they are.
            if (!(response > 1e-5f) || !IsFinite(x) || !IsFinite(v))
            {
                v = 0.0f;
                return target;
            }
            if (!(dt > 0.0f))
            {
                return x;
            }
            // The step is exact for any dt. Starting at rest, error(t) = err * (1 + ωt) * e^(-ωt),
            // so after one response time about 41% of the error remains.
            float omega = 2.0f / response;
            float err = x - target;
            float temp = v + omega * err;
            float back = Mathf.Exp(-omega * dt);
            v = (v - omega * temp * dt) * back;
            return target + (err + temp * dt) * back;
        }

        public static Vector3 SmoothCrit(Vector3 x, ref Vector3 v, Vector3 target, float response, float dt)
        {
            if (!(response > 1e-5f) || !IsFinite(x) || !IsFinite(v))
            {
                v = Vector3.zero;
                return target;
            }
            if (!(dt > 0.0f))
            {
                return x;
            }
            float omega = 2.0f / response;
            Vector3 err = x - target;
            Vector3 temp = v + omega * err;
            float back = Mathf.Exp(-omega * dt);
            v = (v - omega * dt * temp) * back;
            return target + (err + temp * dt) * back;
        }

        /// <summary>Same model, but the target ramps linearly from target0 to target1 over the step,
        /// so a target moving at constant rate is tracked without ringing.</summary>
        public static float SmoothCritRamp(float x, ref float v, float target0, float target1, float response, float dt)
        {
            if (!(response > 1e-5f) || !IsFinite(x) || !IsFinite(v) || !IsFinite(target0))
            {
                v = 0.0f;
                return target1;
            }
            if (!(dt > 0.0f))
            {
                return x;
            }
            float omega = 2.0f / response;
            // dt > 0 is guaranteed above. A target moving at a steady rate qv is tracked with a
            // steady lag of 2 * qv / omega, which equals qv * response; at 1 m/s with response 0.5
            // the lag is 0.5 m.
            float qv = (target1 - target0) / dt;
            float err = x - target0 + 2.0f * qv / omega;
            float temp = v - qv + omega * err;
            float back = Mathf.Exp(-omega * dt);
            v = qv + (temp - omega * (err + temp * dt)) * back;
            return target1 - 2.0f * qv / omega + (err + temp * dt) * back;
        }

        public static Vector3 SmoothCritRamp(Vector3 x, ref Vector3 v, Vector3 target0, Vector3 target1, float response, float dt)
        {
            if (!(response > 1e-5f) || !IsFinite(x) || !IsFinite(v) || !IsFinite(target0))
            {
                v = Vector3.zero;
                return target1;
            }
            if (!(dt > 0.0f))
            {
                return x;
            }
            float omega = 2.0f / response;
            Vector3 qv = (target1 - target0) / dt;
            Vector3 err = x - target0 + qv * (2.0f / omega);
            Vector3 temp = v - qv + omega * err;
            float back = Mathf.Exp(-omega * dt);
            v = qv + (temp - omega * (err + temp * dt)) * back;
            return target1 - qv * (2.0f / omega) + (err + temp * dt) * back;
        }

        // ---- Semi-implicit spring step (with external acceleration) -------

        /// <summary>
        /// One semi-implicit Euler step of a spring toward goal, with an optional extra
        /// external acceleration. Use small steps (see MaxSubstep) for stiff springs.
        /// </summary>
        public static void SpringStep(ref Vector3 x, ref Vector3 v, Vector3 goal, float omega, float zeta,
            Vector3 extraAcc, float h)
        {
            // Velocity is updated before position and position uses the new velocity. Swapping the
            // order turns this into explicit Euler, which adds energy to the spring.
            Vector3 a = -omega * omega * (x - goal) - 2.0f * zeta * omega * v + extraAcc;
            v = v + a * h;
            x = x + v * h;
        }

        // ---- Quaternion accumulation ---------------------------------------

        /// <summary>
        /// Add q*w into sum, sign-flipping q first so it lies on the reference
        /// side (q and -q are the same rotation; accumulation must pick one).
        /// </summary>
        public static void AccumulateRotation(ref Vector4 sum, Quaternion q, float w, Quaternion reference)
        {
            // Flipping the weight has the same effect as adding -q.
            if (Quaternion.Dot(q, reference) < 0.0f)
            {
                w = -w;
            }
            sum.x += q.x * w;
            sum.y += q.y * w;
            sum.z += q.z * w;
            sum.w += q.w * w;
        }

        /// <summary>Normalize an accumulated sum back to a unit rotation; fallback when degenerate.</summary>
        public static Quaternion FromSum(Vector4 sum, Quaternion fallback)
        {
            float mag = Mathf.Sqrt(sum.x * sum.x + sum.y * sum.y + sum.z * sum.z + sum.w * sum.w);
            // A zero sum, for example when no weights were added, returns fallback.
            if (!(mag > 1e-6f) || !IsFinite(mag))
            {
                return fallback;
            }
            return new Quaternion(sum.x / mag, sum.y / mag, sum.z / mag, sum.w / mag);
        }
    }
}
