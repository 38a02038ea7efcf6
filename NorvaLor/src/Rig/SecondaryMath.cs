/*
 * Advances garment bones by one time step on top of a spring chain. StepSwing moves a chain of
 * points with Verlet integration, then restores each segment's length and keeps its direction
 * inside an elliptic cone; StepLift moves one point and keeps only its travel along an axis. The
 * cone work converts a direction into two swing angles, measures them against the cone, softens
 * the radius and converts back, with Limit chaining these steps. State that must survive between
 * steps, such as each bone's previous soft radius and the largest one seen, lives in
 * GarmentChainState and is updated in place. GrindBridge separately builds a monotone profile from
 * offsets and derives a plank slope and height from it.
 */
using System;
using UnityEngine;

namespace NorvaLor.Rig
{
    // Secondary-motion math for garments: swing chains with soft cone limits, single-point
    // lift along an axis, air drag and wind gusts. Pure math on the chain state, no allocation
    // once the chain arrays exist.
    public static class GarmentMath
    {
        /// <summary>
        /// SoftStart is the cone radius where softening begins; a radius at or below it is never
        /// compressed.
        /// </summary>
        public const float SoftStart = 0.8f;
        public const float NormalCoefficient = 1.2f;

        // Swing angles of direction d in the cone frame (axis r, u, v): au along u, av along v.
        public static void Swing(Vector3 d, Vector3 r, Vector3 u, Vector3 v, out float au, out float av)
        {
            // The angle from r comes from Atan2 of the perpendicular and axial parts, so it lies
            // between 0 and π, and it is split between u and v in proportion to pu and pv.
            // Example: d = u gives t = 0 and pu = 1, so au = π/2 and av = 0. This assumes r, u and
            // v are orthonormal.
            float t = Vector3.Dot(d, r);
            float pu = Vector3.Dot(d, u);
            float pv = Vector3.Dot(d, v);
            float perp = Mathf.Sqrt(pu * pu + pv * pv);
            // A direction along ±r has no defined split, so both angles become 0, including for d
            // = -r, whose angle would be π.
            if (!(perp > 1e-9f))
            {
                au = av = 0f;
                return;
            }
            float angle = Mathf.Atan2(perp, t);
            au = angle * pu / perp;
            av = angle * pv / perp;
        }

        // Radius of a swing in the elliptic limit cone (1 on the boundary); the half-axis on
        // each side is picked by the sign of the angle.
        public static float Rho(float au, float av, float uPos, float uNeg, float vPos, float vNeg)
        {
            // Example: uPos 0.5 and au 0.25 with av 0 give 0.5, halfway to the boundary; a
            // negative au would be measured against uNeg instead.
            float su = au >= 0f ? uPos : uNeg;
            float sv = av >= 0f ? vPos : vNeg;
            float ru = au / su;
            float rv = av / sv;
            return Mathf.Sqrt(ru * ru + rv * rv);
        }

        public static Vector3 FromSwing(float au, float av, Vector3 r, Vector3 u, Vector3 v)
        {
            // Inverse of Swing for orthonormal r, u and v: au = π/2 with av = 0 gives r·cos(π/2) +
            // u·(π/2)·(2/π) = u.
            float a = Mathf.Sqrt(au * au + av * av);
            if (!(a > 1e-9f))
            {
                return r;
            }
            float cos = Mathf.Cos(a);
            float sc = Mathf.Sin(a) / a;
            return r * cos + (u * au + v * av) * sc;
        }

        // Past SoftStart a growing radius is compressed beyond the larger of the previous
        // radius and SoftStart; the result never exceeds 1.
        public static float SoftRadius(float rho, float rhoPrev)
        {
            // Only growth into the soft band is compressed; a radius at or below the previous one
            // passes through except for the final clamp to 1.
            if (rho > SoftStart && rho > rhoPrev)
            {
                float start = Mathf.Max(rhoPrev, SoftStart);
                if (rho > start)
                {
                    // The compression grows as the previous radius nears 1. Example: rhoPrev 0.9
                    // and rho 1.0 give start 0.9 and factor 0.1 / 0.2 = 0.5, so the result is
                    // 0.95; from rhoPrev 0 the factor is 1 and 0.9 stays 0.9.
                    rho = start + (rho - start) * Mathf.Clamp01((1f - start) / (1f - SoftStart));
                }
            }
            return Mathf.Min(rho, 1f);
        }

        public static Vector3 Limit(Vector3 head, Vector3 tip, float len,
            Vector3 r, Vector3 u, Vector3 v, float uPos, float uNeg, float vPos, float vNeg,
            ref float rhoPrev)
        {
            Vector3 e = tip - head;
            float m = e.magnitude;
            if (!(m > 1e-9f))
            {
                return tip;
            }
            Swing(e / m, r, u, v, out float au, out float av);
            float rho = Rho(au, av, uPos, uNeg, vPos, vNeg);
            float soft = SoftRadius(rho, rhoPrev);
            // The softened radius is written back through rhoPrev, so each bone's value carries
            // over to its next call.
            rhoPrev = soft;
            // When softening did not shrink the radius, only the length changes: the tip is placed
            // at len along its own direction.
            if (soft >= rho - 1e-7f)
            {
                return head + (e / m) * len;
            }
            // Scaling both angles by soft / rho keeps the swing's bearing and moves it onto the
            // softened radius.
            float k = rho > 1e-9f ? soft / rho : 0f;
            return head + FromSwing(au * k, av * k, r, u, v) * len;
        }

        public static float Tanh(float z)
        {
            // Exp(2z) would overflow to infinity for large z, and infinity over infinity gives
            // NaN; at z = 9, tanh already rounds to 1 in float. For very negative z, e2 tends to 0
            // and the result tends to -1.
            if (z > 9f)
            {
                return 1f;
            }
            float e2 = Mathf.Exp(2f * z);
            return (e2 - 1f) / (e2 + 1f);
        }

        // Cone frame: u is uHint made perpendicular to r, v completes the frame and is flipped
        // so its dot with vHint is non-negative.
        public static void Frame(Vector3 r, Vector3 uHint, Vector3 vHint,
            out Vector3 u, out Vector3 v)
        {
            // Removes the part of uHint along r, which must be unit. When uHint is nearly parallel
            // to r, the remainder is under 1e-6 and SpringMath.AnyPerpendicular supplies u
            // instead.
            u = uHint - r * Vector3.Dot(uHint, r);
            float m = u.magnitude;
            u = m > 1e-6f ? u / m : SpringMath.AnyPerpendicular(r);
            // With r and u unit and perpendicular, their cross product is already unit, so v needs
            // no normalising.
            v = Vector3.Cross(r, u);
            if (Vector3.Dot(v, vHint) < 0f)
            {
                v = -v;
            }
        }

        public static Vector3 Air(Vector3 airRel, Vector3 boneDir, Vector3 normal, bool panel,
            float k, float h, float suction = 0f)
        {
            // A zero, negative or NaN coefficient returns no force at all, suction included.
            if (!(k > 0f))
            {
                return Vector3.zero;
            }
            Vector3 plus = Vector3.zero;
            if (panel && suction > 0f)
            {
                // Suction pushes along the panel normal. 1 - vn² is the squared sine between the
                // flow and the normal, so suction is strongest for air sliding along the panel and
                // zero for head-on flow; speed is capped at 60, as for drag.
                float sq = airRel.sqrMagnitude;
                if (sq > 1e-8f)
                {
                    float speed = Mathf.Sqrt(Mathf.Min(sq, 3600f));
                    float vn = -Vector3.Dot(normal, airRel) / Mathf.Sqrt(sq);
                    float a = Mathf.Min(k * suction * speed * speed * Mathf.Max(0f, 1f - vn * vn),
                        speed / h);
                    plus = normal * a;
                }
            }
            Vector3 w;
            // Panels respond only to the air component along their normal; other bones respond to
            // the component perpendicular to their own direction, so air along a bone does not
            // push it.
            if (panel)
            {
                w = normal * Vector3.Dot(airRel, normal);
            }
            else
            {
                w = airRel - boneDir * Vector3.Dot(airRel, boneDir);
            }
            float mag = w.magnitude;
            if (!(mag > 1e-6f))
            {
                return plus;
            }
            if (mag > 60f)
            {
                w *= 60f / mag;
                mag = 60f;
            }
            // Example: k 0.01, |w| 10 and h 1/60 give k|w|² = 1 against |w|/h = 600, so the result
            // has length 1 along w. The return value is an acceleration, which callers multiply by
            // h².
            float cap = Mathf.Min(k * mag * mag, mag / h);   // |a| <= |w|/h keeps the drag stable
            return w * (cap / mag) + plus;
        }

        // Deterministic wind gust multiplier in [-1, 1]; each cloth bone gets its own phase and
        // rate so gusts ripple along the cloth instead of pulsing it together.
        public static float Gust(double t, int index)
        {
            // The amplitudes 1, 0.7 and 0.5 sum to 2.2, the divisor below. The rate offsets repeat
            // over index with periods 5, 7 and 3, while the phase index × 1.618 keeps changing.
            float f1 = 2.3f + 0.37f * (index % 5);
            float f2 = 3.7f + 0.29f * (index % 7);
            float f3 = 5.3f + 0.11f * (index % 3);
            double p = index * 1.618;
            return (float)((Math.Sin(Math.PI * 2.0 * f1 * t + p)
                + 0.7 * Math.Sin(Math.PI * 2.0 * f2 * t + 2.1 * p)
                + 0.5 * Math.Sin(Math.PI * 2.0 * f3 * t + 3.3 * p)) / 2.2);
        }

        // Verlet step of a swinging chain: drag, gravity and a capped pull toward the rest
        // targets, optional air, then length hold and soft cone limits from root to tip.
        public static void StepSwing(SpringChainState s, GarmentChainState g, float h,
            Quaternion parentRot, Vector3 accel, Vector3 airVelocity, bool airOn)
        {
            GarmentPreset P = g.preset;
            // a0 is the fraction of relative velocity kept per step, and a1 the fraction of the
            // goal displacement applied. Example: drag 0.5 at h = 1/60 gives a0 = exp(-1/6) ≈
            // 0.85, and stiffness 1 gives a1 = 60 / 3600 ≈ 0.017.
            float a0 = Mathf.Exp(-P.drag * 20f * h);
            float a1 = Mathf.Clamp01(P.stiffness * 60f * h * h);
            Vector3 grav = accel * (h * h);
            Vector3 prevAnchor = s.anchorPrev;
            // motion is the anchor's displacement since the last step; anchorPrev is advanced at
            // once, so a second call with an unchanged anchor sees zero motion.
            Vector3 motion = s.anchor - s.anchorPrev;
            s.anchorPrev = s.anchor;
            bool panel = g.kind == GarmentKind.Panel;
            int n = s.count;
            // When a previous rest pose exists, targets come from it; otherwise the current rest
            // is shifted back by the anchor motion to stand in for it.
            bool sim = g.restPrev != null;
            Quaternion deltaPrev = Quaternion.identity;   // previous segment's rest rotation, for the pull
            float pull = Mathf.Clamp01(P.bodyCarry);
            // restPrev2 is allocated once, the first time body carry is on, and seeded from
            // restPrev, so the first blended rest velocity is zero.
            if (pull > 0f && sim && g.restPrev2 == null)
            {
                g.restPrev2 = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    g.restPrev2[i] = g.restPrev[i];
                }
            }
            for (int i = 0; i < n; i++)
            {
                Vector3 restCur = sim ? g.restPrev[i] : s.rest[i] - motion;
                // The root, or every bone when localPull is off, aims at its rest position.
                // Otherwise the goal is blended toward the parent's current position plus the rest
                // offset turned by deltaPrev, so children follow the parent's actual swing.
                if (i == 0 || P.localPull <= 0f)
                {
                    g.target[i] = restCur;
                }
                else
                {
                    Vector3 restParent = sim ? g.restPrev[i - 1] : s.rest[i - 1] - motion;
                    Vector3 r = s.pos[i - 1] + deltaPrev * (restCur - restParent);   // parent rest motion, re-based
                    g.target[i] = Vector3.LerpUnclamped(restCur, r, P.localPull);    // goal
                }
                // deltaPrev is the rotation from this segment's rest direction to its current
                // direction, used by the next bone. It stays unchanged when either vector is near
                // zero, and the last bone skips it because no child reads it.
                if (P.localPull > 0f && i < n - 1)
                {
                    Vector3 tailRest = i == 0 ? prevAnchor : (sim ? g.restPrev[i - 1] : s.rest[i - 1] - motion);
                    Vector3 tailPrev = i == 0 ? prevAnchor : s.pos[i - 1];
                    Vector3 vRest = restCur - tailRest;
                    Vector3 vPos = s.pos[i] - tailPrev;
                    if (vRest.sqrMagnitude > 1e-12f && vPos.sqrMagnitude > 1e-12f)
                    {
                        deltaPrev = Quaternion.FromToRotation(vRest, vPos);
                    }
                }
            }
            for (int i = 0; i < n; i++)
            {
                float a0i = a0, a1i = a1;
                if (i > 0)
                {
                    // Bones after the root apply tipDrag and tipStiffness as multipliers; when a
                    // multiplier is exactly 1, the root value is reused.
                    if (P.tipDrag != 1f) a0i = Mathf.Exp(-P.drag * P.tipDrag * 20f * h);
                    if (P.tipStiffness != 1f) a1i = Mathf.Clamp01(P.stiffness * P.tipStiffness * 60f * h * h);
                }
                Vector3 pos = s.pos[i];
                // The carried velocity is subtracted before damping and added back afterward, so
                // only motion relative to the rest pose is damped.
                Vector3 velRaw = sim ? s.rest[i] - g.restPrev[i] : motion;   // rest motion; anchor motion while sleeping
                Vector3 vel = velRaw;
                if (pull > 0f && g.restPrev2 != null)
                {
                    // bodyCarry blends the reference that is damped against between this step's
                    // rest motion and the previous step's.
                    vel = Vector3.LerpUnclamped(velRaw, g.restPrev[i] - g.restPrev2[i], pull);
                }
                Vector3 next = (pos - s.prev[i] - vel) * a0i + velRaw;
                Vector3 d = g.target[i] - pos;            // goal displacement
                if (P.pullCap > 0f)
                {
                    float k1 = i > 0 ? P.tipStiffness : 1f;
                    float cap1 = i > 0 ? (P.tipCap > 0f ? P.tipCap : k1) : 1f;
                    // The goal displacement is scaled by tanh(lam)/lam, which is near 1 for small
                    // lam and bounds the pulled length for large lam. Example: lam 2 scales d by
                    // tanh(2)/2 ≈ 0.48.
                    float lam = P.stiffness * k1 * 60f * d.magnitude / (P.pullCap * Mathf.Max(0.05f, cap1));
                    if (lam > 0.0001f) d *= Tanh(lam) / lam;
                }
                Vector3 nextPos = pos + next + grav + d * a1i;
                if (airOn && g.airK[i] > 0f)
                {
                    Vector3 head = i == 0 ? s.anchor : s.pos[i - 1];
                    Vector3 dir = pos - head;
                    float m = dir.magnitude;
                    dir = m > 1e-7f ? dir / m : Vector3.down;
                    Vector3 plane = Vector3.zero;
                    if (panel)
                    {
                        // The panel normal is the chain's u axis turned with the parent, made
                        // perpendicular to the segment and flipped to agree with that axis.
                        Vector3 uj = parentRot * g.uLocal;
                        plane = uj - dir * Vector3.Dot(uj, dir);
                        float mp = plane.magnitude;
                        plane = mp > 1e-6f ? plane / mp : uj;
                        if (Vector3.Dot(plane, uj) < 0f)
                        {
                            plane = -plane;
                        }
                    }
                    // Segment velocity from the Verlet history; air acts on the difference between
                    // the wind and this velocity.
                    Vector3 segVel = (pos - s.prev[i]) / h;
                    nextPos += Air(airVelocity - segVel, dir, plane, panel, g.airK[i] * P.airScale, h, P.suction)
                        * (h * h);
                }
                s.prev[i] = pos;
                s.pos[i] = nextPos;
            }
            // Keeps this step's restPrev so the next step can form its blended rest velocity.
            if (pull > 0f && g.restPrev2 != null)
            {
                for (int i = 0; i < n; i++)
                {
                    g.restPrev2[i] = g.restPrev[i];
                }
            }

            // Length hold then cone limits, root to tip; each correction rotates the frames of
            // later segments, and the largest soft radius is recorded.
            Quaternion rotation = Quaternion.identity;
            // rotation accumulates every correction made so far, so each later segment's rest
            // direction and cone axes follow the corrected parent rather than the raw rest pose.
            Vector3 uG = parentRot * g.uLocal, vG = parentRot * g.vLocal;
            for (int i = 0; i < n; i++)
            {
                Vector3 head = i == 0 ? s.anchor : s.pos[i - 1];
                float len = s.length[i];
                Vector3 np = SpringMath.HoldLength(head, s.pos[i], len, s.rest[i]);
                Vector3 restDir = i == 0 ? s.rest[0] - s.anchor : s.rest[i] - s.rest[i - 1];
                Vector3 e = rotation * restDir;
                float me = e.magnitude;
                if (me > 1e-7f)
                {
                    e /= me;
                    Frame(e, rotation * uG, rotation * vG, out Vector3 cu, out Vector3 cv);
                    // rho[i] carries the previous soft radius into and out of Limit; maxRho and
                    // maxRhoBone are only ever raised here.
                    float rp = g.rho[i];
                    np = Limit(head, np, len, e, cu, cv,
                        g.limUPos[i], g.limUNeg[i], g.limVPos[i], g.limVNeg[i], ref rp);
                    g.rho[i] = rp;
                    if (rp > g.maxRho)
                    {
                        g.maxRho = rp;
                        g.maxRhoBone = i;
                    }
                    Vector3 d2 = np - head;
                    // A segment collapsed onto its head adds no rotation.
                    if (d2.sqrMagnitude > 1e-14f)
                    {
                        rotation = Quaternion.FromToRotation(e, d2.normalized) * rotation;
                    }
                }
                s.pos[i] = np;
            }
        }

        // Single point sliding along axisWorld from the anchor; its travel is soft-limited
        // separately on each side.
        public static void StepLift(SpringChainState s, GarmentChainState g, float h,
            Vector3 axisWorld, Vector3 accel, Vector3 airVelocity, bool airOn)
        {
            GarmentPreset P = g.preset;
            float a0 = Mathf.Exp(-P.drag * 20f * h);
            float a1 = Mathf.Clamp01(P.stiffness * 60f * h * h);
            Vector3 motion = s.anchor - s.anchorPrev;
            s.anchorPrev = s.anchor;
            Vector3 pos0 = s.pos[0];
            // Uses the same Verlet scheme as StepSwing, with the anchor's motion as the carried
            // velocity. The spring pulls toward anchor minus motion, which is the anchor's
            // position at the previous step.
            Vector3 next = (pos0 - s.prev[0] - motion) * a0 + motion;
            Vector3 np = pos0 + next
                + accel * (h * h) + (s.anchor - pos0 - motion) * a1;
            if (airOn && g.airK[0] > 0f)
            {
                Vector3 vel = (pos0 - s.prev[0]) / h;
                // Passing the axis as both bone direction and normal with panel set means only the
                // axial part of the relative air counts, and no suction is applied.
                np += Air(airVelocity - vel, axisWorld, axisWorld, true, g.airK[0] * P.airScale, h) * (h * h);
            }
            s.prev[0] = pos0;
            // t is the signed travel along the axis; everything off the axis is dropped when the
            // point is rebuilt below.
            float t = Vector3.Dot(np - s.anchor, axisWorld);
            float travel = t >= 0f ? g.travelPos * P.TravelScalePos : g.travelNeg * P.TravelScaleNeg;
            // Example: travel 0.1, t 0.12 and previous offsetRho 0.9 give rho 1.2, softened to
            // 1.05 and clamped to 1, so t becomes 0.1. A zero travel gives rho 0 and no limit.
            float rho = travel > 1e-6f ? Mathf.Abs(t) / travel : 0f;
            float soft = SoftRadius(rho, g.offsetRho);
            g.offsetRho = soft;
            if (soft < rho)
            {
                t = Mathf.Sign(t) * soft * travel;
            }
            if (soft > g.maxRho)
            {
                g.maxRho = soft;
            }
            g.offset = t;
            s.pos[0] = s.anchor + axisWorld * t;
        }
    }

    // Body profile from offsets: x along fwd, y along up. Non-finite samples and samples whose
    // x does not increase past the previous kept one are dropped.
    public static class GrindBridge
    {
        /// <summary>
        /// Returns how many points were written to the front of xs and ys, with count cut to the
        /// shortest array. Example: x values 0, 0.5, 0.4 and 1 keep 0, 0.5 and 1, so LineY can rely
        /// on strictly increasing xs.
        /// </summary>
        public static int ToProfile(Vector3[] offsets, int count, Vector3 fwd, Vector3 up,
            float[] xs, float[] ys)
        {
            int n = 0;
            if (offsets == null || xs == null || ys == null)
            {
                return 0;
            }
            count = Mathf.Min(count, Mathf.Min(offsets.Length, Mathf.Min(xs.Length, ys.Length)));
            for (int i = 0; i < count; i++)
            {
                float x = Vector3.Dot(offsets[i], fwd), y = Vector3.Dot(offsets[i], up);
                if (!RigMath.IsFinite(x) || !RigMath.IsFinite(y))
                {
                    continue;
                }
                if (n > 0 && x <= xs[n - 1] + 1e-5f)
                {
                    continue;
                }
                xs[n] = x;
                ys[n] = y;
                n++;
            }
            return n;
        }

        // Linear y(x), extrapolated from the end segments outside [xs[0], xs[n-1]], binary interval lookup.
        public static float LineY(float[] xs, float[] ys, int n, float x)
        {
            // With fewer than two points there is no segment: one point gives a constant, and none
            // gives 0.
            if (n < 2)
            {
                return n == 1 ? ys[0] : 0f;
            }
            int i;
            if (x <= xs[0])
            {
                i = 0;
            }
            else if (x >= xs[n - 1])
            {
                i = n - 2;
            }
            else
            {
                // The search keeps xs[lo] <= x < xs[hi]. Example: xs 0, 1, 2 with ys 0, 2, 2 give
                // 1 at x = 0.5, 2 at x = 3, and -2 at x = -1 by extending the first segment.
                int lo = 0, hi = n - 1;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) >> 1;
                    if (xs[mid] <= x) lo = mid; else hi = mid;
                }
                i = lo;
            }
            float dx = xs[i + 1] - xs[i];
            if (!(dx > 1e-6f))
            {
                return ys[i];
            }
            return ys[i] + (ys[i + 1] - ys[i]) * ((x - xs[i]) / dx);
        }

        private static float Relief(float[] ru, float[] rb, int rn, float u)
        {
            // Unlike LineY, the relief holds its end values outside ru; ru must be ascending, with
            // rn at least 2.
            if (u <= ru[0])
            {
                return rb[0];
            }
            if (u >= ru[rn - 1])
            {
                return rb[rn - 1];
            }
            int lo = 0, hi = rn - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (ru[mid] <= u) lo = mid; else hi = mid;
            }
            float du = ru[lo + 1] - ru[lo];
            if (!(du > 1e-6f))
            {
                return rb[lo];
            }
            return rb[lo] + (rb[lo + 1] - rb[lo]) * ((u - ru[lo]) / du);
        }

        // Plank slope at xc from the hull of the profile lowered by the belt relief, sampled
        // across the belt's span; height is the hull's offset above the profile at xc.
        // No belt: finite difference of the raw curve.
        public static float PlankSlope(float[] xs, float[] ys, int n, float xc,
            float uScale, float[] ru, float[] rb, int rn, float smooth, float step,
            float[] gx, float[] gy, int[] hull, out float height)
        {
            height = 0f;
            if (n < 2)
            {
                return 0f;
            }
            float s = Mathf.Max(smooth, 0.001f);
            // Without a usable belt, with a belt scale below 0.2 in size, or with scratch arrays
            // of fewer than 3 entries, the slope is a central difference over ±s and height stays
            // 0.
            if (ru == null || rb == null || rn < 2 || Mathf.Abs(uScale) < 0.2f ||
                gx == null || gy == null || hull == null || gx.Length < 3)
            {
                return (LineY(xs, ys, n, xc + s) - LineY(xs, ys, n, xc - s)) / (2f * s);
            }
            // These are the belt's ends in profile units; a negative uScale mirrors them, so Min
            // and Max put the ends in order.
            float u0 = ru[0] * uScale, u1 = ru[rn - 1] * uScale;
            float x0 = xc + Mathf.Min(u0, u1), x1 = xc + Mathf.Max(u0, u1);
            int cap = Mathf.Min(gx.Length, Mathf.Min(gy.Length, hull.Length));
            // The sample count is one per step across the span plus one, kept between 3 and the
            // shortest scratch array. Example: span 0.25 with step 0.1 gives 4.
            int m = Mathf.Clamp(
                Mathf.CeilToInt((x1 - x0) / Mathf.Max(step, 0.001f)) + 1, 3, cap);
            for (int i = 0; i < m; i++)
            {
                float x = x0 + (x1 - x0) * i / (m - 1);
                gx[i] = x;
                // Dividing by uScale maps the profile position back to belt coordinates before the
                // relief lookup.
                gy[i] = LineY(xs, ys, n, x) - Relief(ru, rb, rn, (x - xc) / uScale);
            }

            // Andrew monotone chain into the first h entries of hull.
            int h = 0;
            for (int i = 0; i < m; i++)
            {
                // The cross product is non-negative when point i lies on or above the line through
                // the last two hull points, so the middle point is dropped and the upper hull
                // remains.
                while (h >= 2 && (gx[hull[h - 1]] - gx[hull[h - 2]]) * (gy[i] - gy[hull[h - 2]])
                    - (gy[hull[h - 1]] - gy[hull[h - 2]]) * (gx[i] - gx[hull[h - 2]]) >= 0f)
                {
                    h--;
                }
                hull[h++] = i;
            }

            // s is shrunk so the ±s window never spans more than 0.9 of the sampled range.
            s = Mathf.Min(s, 0.45f * (x1 - x0));
            float ya = HullY(gx, gy, hull, h, xc - s);
            float yb = HullY(gx, gy, hull, h, xc + s);
            float yc = HullY(gx, gy, hull, h, xc);
            // height compares the hull with the raw profile, not with the lowered samples.
            height = yc - LineY(xs, ys, n, xc);
            return (yb - ya) / (2f * s);
        }

        // Hull edge value at x; outside the hull the end edges are extended.
        private static float HullY(float[] gx, float[] gy, int[] hull, int h, float x)
        {
            // A single hull point gives a flat line.
            if (h == 1)
            {
                return gy[hull[0]];
            }
            int i = 0;
            // Walks linearly to the edge containing x. Stopping at h - 2 lets the last edge extend
            // past the right end, while edge 0 extends past the left.
            while (i < h - 2 && gx[hull[i + 1]] < x)
            {
                i++;
            }
            int a = hull[i], b = hull[i + 1];
            float dx = gx[b] - gx[a];
            return !(dx > 1e-6f) ? gy[a] : gy[a] + (gy[b] - gy[a]) * ((x - gx[a]) / dx);
        }
    }
}
