using System;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Position-Based-Dynamics chain math, shared by the dread, hood, hem and cord
    /// controllers. Fixed-step Verlet integration, then a single root-to-tip projection
    /// sweep: distance to the parent, optional lift cap, swing cone and overhead cap,
    /// then sphere/capsule collision per link in order.
    /// </summary>
    public static class SpringMath
    {
        /// <summary>Nominal physics step (120 Hz).</summary>
        public const float SubstepSeconds = 1f / 120f;

        public const int MaxSubstepsPerCall = 16;

        public const float Gravity = 9.81f;

        /// <summary>
        /// Maps the author-facing drag knob onto the Verlet velocity retention: every
        /// substep, the velocity relative to the anchor is scaled by exp(-drag * DragRate * h).
        /// </summary>
        public const float DragRate = 20f;

        /// <summary>
        /// Maps the author-facing stiffness onto the pull towards the rest pose: every
        /// substep, the rest pull is clamp01(stiffness * StiffnessRate * h * h).
        /// </summary>
        public const float StiffnessRate = 60f;

        /// <summary>
        /// Wind-drag parameters shared by all chains: standard-atmosphere air density
        /// and the normal-drag coefficient of a narrow cylinder.
        /// </summary>
        public const float AirDensity = 1.27f;     // kg/m³
        public const float NormalDragCoefficient = 1.1f;

        /// <summary>Default link diameter and mass for wind drag: 12 mm at 36 g.</summary>
        public const float LocDiameter = 0.012f;   // m
        public const float LocMass = 0.036f;       // kg

        public const float WindSpeedCap = 60f;     // m/s safety cap

        /// <summary>
        /// Calibrated defaults when the host did not author parameters, keyed by
        /// chain name prefix.
        /// </summary>
        public static SpringParams PresetFor(string chainName)
        {
            // A null name and any unknown prefix fall through to the default. Matching is ordinal,
            // so case counts.
            if (chainName != null && chainName.StartsWith("Dread", StringComparison.Ordinal))
                return new SpringParams(0.35f, 0.25f, 1f, 0.018f);
            if (chainName != null && chainName.StartsWith("Hood", StringComparison.Ordinal))
                return new SpringParams(0.8f, 0.4f, 0.5f, 0.03f, 0.45f,
                    LocDiameter, LocMass);
            if (chainName != null && chainName.StartsWith("Hem", StringComparison.Ordinal))
                return new SpringParams(0.7f, 0.25f, 1f, 0.03f, 0f,
                    LocDiameter, LocMass);
            if (chainName != null && chainName.StartsWith("Gather", StringComparison.Ordinal))
                return new SpringParams(12.7f, 1.4f, 0.5f, 0.02f, 0f,
                    LocDiameter, LocMass);
            if (chainName != null && chainName.StartsWith("Cord", StringComparison.Ordinal))
                return new SpringParams(0.1f, 0.3f, 1f, 0.006f, 1f,
                    0.004f, 0.0062f);
            if (chainName != null && chainName.StartsWith("ZipPull", StringComparison.Ordinal))
                return new SpringParams(0.5f, 0.3f, 1f, 0.006f, 1f,
                    0.015f, 0.004f);
            return new SpringParams(0.5f, 0.3f, 0.8f, 0.02f);
        }

        /// <summary>Consume a frame delta into fixed substeps, capped.</summary>
        // Frame-rate independence: damping and the rest pull are exponential rates per second
        // (SpringMath.DragRate/StiffnessRate), so each fixed step decays by exp(-rate * h) rather
        // than by a pose-retention constant calibrated at one frame rate.
        public static int ConsumeSubsteps(ref float accumulator, float dt, float h, int maxSteps)
        {
            // Non-positive deltas are ignored; positive deltas accumulate.
            if (dt > 0f) accumulator += dt;
            int steps = (int)((accumulator + 1e-5f) / h);  // epsilon: a delta just below a whole step still yields that step
            // Past the cap the leftover time is dropped, not carried, so a long hitch never turns
            // into catch-up bursts. Example: h = 1/120, maxSteps 16, dt 0.5 gives 60 steps; 16 run
            // and the rest is discarded.
            if (steps > maxSteps) { accumulator = 0f; return maxSteps; }
            accumulator -= steps * h;
            if (accumulator < 0f) accumulator = 0f;        // the epsilon may overshoot slightly
            return steps;
        }

        /// <summary>
        /// restTips must hold at least s.count entries. Link lengths come from the rest pose, with
        /// link 0 measured from the anchor.
        /// </summary>
        public static void InitFromRest(SpringChainState s, Vector3 anchor, Vector3[] restTips, SpringParams p)
        {
            s.anchor = anchor;
            s.param = p;
            for (int i = 0; i < s.count; i++)
            {
                s.rest[i] = restTips[i];
                Vector3 parent = (i == 0) ? anchor : restTips[i - 1];
                s.length[i] = (restTips[i] - parent).magnitude;
            }
            SnapToRest(s);
        }

        public static void SnapToRest(SpringChainState s)
        {
            // Setting anchorPrev equal to anchor makes the first Step see no anchor motion.
            s.anchorPrev = s.anchor;
            for (int i = 0; i < s.count; i++)
            {
                s.pos[i] = s.rest[i];
                s.prev[i] = s.rest[i];  // zero initial velocity
            }
        }

        public static void Step(SpringChainState s, float h, SpringSphere[] spheres, int sphereCount,
                                 SpringCapsule[] capsules, int capsuleCount)
        {
            // A default SpringWind is inactive, so this overload never applies wind.
            Step(s, h, spheres, sphereCount, capsules, capsuleCount, default, default, 1f);
        }

        /// <summary>
        /// One fixed substep of the chain: Verlet damping, rest pull, gravity, extra
        /// acceleration and wind per tip, then a root-to-tip projection sweep (distance
        /// to parent, optional lift cap, optional swing cone, optional overhead cap,
        /// sphere/capsule separation).
        /// </summary>
        public static void Step(SpringChainState s, float h, SpringSphere[] spheres, int sphereCount,
                                 SpringCapsule[] capsules, int capsuleCount, SpringWind wind,
                                 Vector3 extraAccel = default, float relScale = 1f)
        {
            SpringParams p = s.param;
            // Exponential form of the author knobs: retention per substep, rest pull per substep.
            float damp = Mathf.Exp(-p.drag * DragRate * h);
            // Example: stiffness 0.5 at h = 1/120 gives 0.5 * 60 / 14400, about 0.0021 of the gap
            // to rest per substep. The clamp keeps huge stiffness from overshooting the rest tip.
            float pull = Mathf.Clamp01(p.stiffness * StiffnessRate * h * h);
            // Per-link splits, precomputed on the cache and recomputed only when the
            // authored shape or the substep length changes.
            bool perLink = p.rootStiffness != 0f || p.rootWindCut != 0f || p.tipDrag != 0f;
            bool coneOn = p.swingLimit > 0f && p.swingLimit < 180f;
            if (perLink | coneOn)
            {
                // The cache is keyed by exact float equality on h and the shape fields. Any change
                // to them rebuilds the per-link arrays and cone values.
                if (s.gH != h || !SameShape(s.gP, p)) Precompute(s, p, h);
            }
            // relScale scales the retained velocity.
            if (!(relScale >= 0f) || relScale > 1f) relScale = 1f; // NaN/negative/above 1: no scaling
            // Gravity enters as a displacement per substep, a * h². Example: p.gravity 1 at h =
            // 1/120 moves a tip about 0.00068 m.
            Vector3 gravity = new Vector3(0f, -Gravity * p.gravity * h * h, 0f) + extraAccel * (h * h);
            bool doWind = wind.active && wind.scale > 0f
                && p.windScale > 0f && p.windMass > 1e-6f && p.windDiameter > 0f;
            // 0.6985 = 0.5 * NormalDragCoefficient * AirDensity.
            float windFactor = doWind
                ? 0.6985f * (p.windDiameter / p.windMass) * (wind.scale * p.windScale) * s.count : 0f;
            Vector3 windVel = doWind ? wind.rootVelocity + wind.relativeWind : Vector3.zero;
            Vector3 prevAnchor = s.anchorPrev;
            Vector3 anchorDelta = s.anchor - s.anchorPrev;
            // The anchor's motion since the last Step is consumed here. Moving s.anchor once and
            // calling Step several times applies the whole move on the first call only.
            s.anchorPrev = s.anchor;
            Vector3 wHead = prevAnchor;    // head position/velocity of the current link for wind
            // The anchor's velocity serves as the head velocity of the first link.
            Vector3 wTipV = anchorDelta / h;
            for (int i = 0; i < s.count; i++)
            {
                Vector3 cur = s.pos[i];
                float dampI = damp;
                float pullI = pull;
                float windI = 1f;
                if (perLink)
                {
                    dampI = s.gDamp[i];
                    pullI = s.gPull[i];
                    windI = s.gWind[i];
                }
                // Only the motion relative to the anchor is damped; the anchor's own displacement
                // is added back in full. A chain moving rigidly with the anchor has cur - prev
                // equal to anchorDelta, so it loses nothing to drag.
                Vector3 vel = (cur - s.prev[i] - anchorDelta) * (dampI * relScale) + anchorDelta;
                // With carryPull, this substep's anchor displacement is removed from the rest
                // pull, since vel already carries it.
                Vector3 next = cur + vel + gravity + (s.rest[i] - cur - (p.carryPull ? anchorDelta : Vector3.zero)) * pullI;
                if (doWind)
                {
                    Vector3 tipVel = (cur - s.prev[i]) / h;
                    next += WindAcceleration(wHead, cur, wTipV, tipVel,
                                             s.length[i], windVel, windFactor, h) * (h * h * windI);
                    // wHead and wTipV advance only while wind is on. They use the tip's position
                    // before this substep's move, matching tipVel.
                    wHead = cur;   // the tip just placed anchors the next link
                    wTipV = tipVel;
                }
                s.prev[i] = cur;
                s.pos[i] = next;
            }
            for (int i = 0; i < s.count; i++)
            {
                Vector3 head = (i == 0) ? s.anchor : s.pos[i - 1];
                float len = s.length[i];
                Vector3 result = HoldLength(head, s.pos[i], len, s.rest[i]);
                // Values of 89.9° and above turn the lift cap off.
                if (p.liftLimit < 89.9f)
                    result = LimitLift(head, result, len, p.liftLimit, s.rest[i]);
                // Swing cone around the link's rest direction.
                // Sign test first, full projection only past it.
                if (coneOn)
                {
                    Vector3 restDir = s.rest[i] - ((i == 0) ? s.anchor : s.rest[i - 1]);
                    Vector3 d = result - head;
                    float c = restDir.x * d.x + restDir.y * d.y + restDir.z * d.z;
                    float cc = s.gCosSwing;
                    // Squared form of cos(angle) < cos(limit) without a square root. For a limit
                    // up to 90° (cc >= 0) the link is outside when it points backward (c < 0) or
                    // its cosine is too small. Past 90° (cc < 0) it is outside only when it points
                    // backward and that cosine is more negative than cc.
                    if (cc >= 0f ? (c < 0f || c * c < cc * cc * restDir.sqrMagnitude * d.sqrMagnitude)
                                : (c < 0f && c * c > cc * cc * restDir.sqrMagnitude * d.sqrMagnitude))
                        result = ClampToCone(head, d, len, restDir, cc, s.gSinSwing);
                }
                if (p.capAboveRoot)
                    result = CapHeight(head, result, len, Mathf.Max(s.anchor.y, s.rest[i].y), s.rest[i]);
                // Collisions, up to two passes so pushing out of one collider and into
                // another can settle. Colliders the rest tip already lies in are skipped
                // unless marked as always active.
                Vector3 restTip = s.rest[i];
                // Pushing out of one collider can push into another. A second pass lets that
                // settle; a pass that moves nothing ends early.
                for (int pass = 0; pass < 2; pass++)
                {
                    bool moved = false;
                    for (int j = 0; j < sphereCount; j++)
                    {
                        float rsum = spheres[j].radius + p.radius;
                        // A sphere the rest tip already overlaps is ignored, so a rest pose inside
                        // a collider is not shoved out every substep. Spheres marked always still
                        // apply.
                        if (!spheres[j].always &&
                            (restTip - spheres[j].center).sqrMagnitude < rsum * rsum) continue;
                        moved |= PushOut(head, ref result, len, spheres[j].center, rsum);
                    }
                    for (int j = 0; j < capsuleCount; j++)
                    {
                        float rsum = capsules[j].radius + p.radius;
                        // Capsules have no always flag: one overlapping the rest tip is always
                        // skipped.
                        if ((restTip - ClosestOnSegment(capsules[j].a, capsules[j].b, restTip)).sqrMagnitude < rsum * rsum) continue;
                        Vector3 c = ClosestOnSegment(capsules[j].a, capsules[j].b, result);
                        moved |= PushOut(head, ref result, len, c, rsum);
                    }
                    if (!moved) break;
                }
                s.pos[i] = result;
            }
        }

        /// <summary>
        /// Wind acceleration on one link: quadratic drag on the component of the
        /// apparent wind normal to the link. head/tip are current positions,
        /// headVel/tipVel point velocities, length the link length, airVelocity the
        /// air's velocity, k the precomputed drag factor. The change in velocity per
        /// substep never exceeds the relative speed. Returns zero when the apparent
        /// wind is negligible or along the link.
        /// </summary>
        public static Vector3 WindAcceleration(Vector3 headPos, Vector3 tipPos, Vector3 headVel, Vector3 tipVel,
                                               float length, Vector3 airVelocity, float k, float h)
        {
            Vector3 axis = tipPos - headPos;
            float linkLen = axis.magnitude;
            // The negated test also rejects NaN lengths.
            if (!(linkLen > 1e-7f)) return Vector3.zero;
            axis /= linkLen;
            Vector3 vBar = (headVel + tipVel) * 0.5f;
            Vector3 rel = vBar - airVelocity;
            rel -= axis * Vector3.Dot(rel, axis);   // normal direction only
            float relMag = rel.magnitude;
            if (!(relMag > 1e-6f)) return Vector3.zero;
            if (relMag > WindSpeedCap)              // safety cap
            {
                rel *= WindSpeedCap / relMag;
                relMag = WindSpeedCap;
            }
            float factor = k * length * relMag * relMag;
            // Limits the velocity change to relative speed / h per substep, so drag never reverses
            // the link past the air's velocity.
            factor = Mathf.Min(factor, relMag / h); // delta-v <= relative speed: never amplify past tracking air
            return rel * (-factor / relMag);
        }

        /// <summary>
        /// Global elevation cap: the tip keeps its azimuth around the head and rises
        /// at most to sin(limit) * length. When the tip points straight up, the rest
        /// direction's azimuth is used, then forward.
        /// </summary>
        public static Vector3 LimitLift(Vector3 head, Vector3 tip, float len, float limitDeg, Vector3 restTip)
        {
            Vector3 o = tip - head;
            // The clamp to ±89° keeps cosMax above zero, so the tip keeps a horizontal direction.
            // Example: a 30° limit lets the tip rise at most 0.5 * len above the head.
            float sinMax = Mathf.Sin(Mathf.Clamp(limitDeg, -89f, 89f) * Mathf.Deg2Rad);
            if (!(len > 1e-7f) || o.y <= sinMax * len) return tip;
            Vector3 az = new Vector3(o.x, 0f, o.z);
            float m = az.magnitude;
            if (!(m > 1e-6f))
            {
                Vector3 r = restTip - head;
                az = new Vector3(r.x, 0f, r.z);
                m = az.magnitude;
                if (!(m > 1e-6f)) { az = Vector3.forward; m = 1f; }
            }
            float cosMax = Mathf.Sqrt(Mathf.Max(0f, 1f - sinMax * sinMax));
            // cosMax² + sinMax² = 1, so the result stays exactly len from the head.
            return head + az * (cosMax * len / m) + Vector3.up * (sinMax * len);
        }

        // The per-link splits and cone values are cached, tagged with the parameters that built them.
        private static bool SameShape(SpringParams a, SpringParams b)
        {
            return a.stiffness == b.stiffness && a.drag == b.drag && a.rootStiffness == b.rootStiffness
                && a.rootWindCut == b.rootWindCut && a.tipDrag == b.tipDrag && a.swingLimit == b.swingLimit;
        }

        private static void Precompute(SpringChainState s, SpringParams p, float h)
        {
            // dist runs 0 at the root to 1 at the tip. Example: 5 links give 0, 0.25, 0.5, 0.75,
            // 1. A single link gets 0 and is treated as root.
            float span = (s.count > 1) ? 1f / (s.count - 1) : 0f;
            for (int i = 0; i < s.count; i++)
            {
                float dist = i * span;
                // Drag rises toward the tip by tipDrag, stiffness rises linearly toward
                // the root by rootStiffness, and wind is cut toward the root by rootWindCut.
                s.gDamp[i] = Mathf.Exp(-p.drag * (1f + p.tipDrag * dist) * DragRate * h);
                s.gPull[i] = Mathf.Clamp01(p.stiffness * (1f + p.rootStiffness * (1f - dist)) * StiffnessRate * h * h);
                s.gWind[i] = Mathf.Clamp01(1f - p.rootWindCut * (1f - dist));
            }
            // -2 is outside any cosine and marks the cone as off.
            s.gCosSwing = (p.swingLimit > 0f && p.swingLimit < 180f) ? Mathf.Cos(p.swingLimit * Mathf.Deg2Rad) : -2f;
            s.gSinSwing = (p.swingLimit > 0f && p.swingLimit < 180f) ? Mathf.Sin(p.swingLimit * Mathf.Deg2Rad) : 0f;
            s.gH = h;
            s.gP = p;
        }

        /// <summary>
        /// Caller knows d = tip - head lies outside the cone. Places the tip on the
        /// cone surface at the limit angle around the rest direction, keeping the
        /// tangential direction of d (any perpendicular when d lies on the rest line).
        /// </summary>
        private static Vector3 ClampToCone(Vector3 head, Vector3 d, float len,
                                           Vector3 restDir, float cosL, float sinL)
        {
            float sq = restDir.sqrMagnitude;
            // A degenerate rest direction has no cone axis, so the tip is left unchanged.
            if (!(sq > 1e-14f)) return head + d;
            Vector3 axis = restDir / Mathf.Sqrt(sq);
            Vector3 tangent = d - axis * Vector3.Dot(d, axis);
            float q = tangent.sqrMagnitude;
            Vector3 tdir = q > 1e-14f ? tangent / Mathf.Sqrt(q) : AnyPerpendicular(axis);
            return head + (axis * cosL + tdir * sinL) * len;
        }

        /// <summary>
        /// Angular cap between the rest direction (child rest - parent rest)
        /// and the swung direction.
        /// </summary>
        public static Vector3 LimitSwing(Vector3 head, Vector3 tip, float len, Vector3 restDir, float limitDeg)
        {
            Vector3 d = tip - head;
            float lenNow = d.magnitude;
            float lenRest = restDir.magnitude;
            if (!(lenNow > 1e-7f) || !(lenRest > 1e-7f)) return tip;
            Vector3 swung = d / lenNow;
            Vector3 rest = restDir / lenRest;
            if (Vector3.Angle(rest, swung) <= limitDeg) return tip;
            Vector3 outDir = Vector3.RotateTowards(rest, swung, limitDeg * Mathf.Deg2Rad, 0f);
            // The result is placed at the link length len, not the current distance.
            return head + outDir.normalized * len;
        }

        /// <summary>
        /// Overhead cap: a tip above capY is moved onto the plane y = capY at link
        /// length from the head, keeping its azimuth (the rest tip's azimuth when it
        /// points straight up, then forward).
        /// </summary>
        public static Vector3 CapHeight(Vector3 head, Vector3 tip, float len, float capY, Vector3 restTip)
        {
            if (tip.y <= capY || !(len > 1e-7f)) return tip;
            float dy = capY - head.y;
            if (dy >= len) return tip;                 // cap beyond the link's reach
            if (dy <= -len) return head + Vector3.down * len; // cap below the whole reach: hang straight down
            Vector3 horiz = new Vector3(tip.x - head.x, 0f, tip.z - head.z);
            float hm = horiz.magnitude;
            if (!(hm > 1e-6f))                         // straight up now: rest azimuth, then any
            {
                horiz = new Vector3(restTip.x - head.x, 0f, restTip.z - head.z);
                hm = horiz.magnitude;
                if (!(hm > 1e-6f)) { horiz = Vector3.forward; hm = 1f; }
            }
            // Horizontal reach on the cap plane. Example: len 0.1 and dy 0.06 give 0.08.
            float rLevel = Mathf.Sqrt(Mathf.Max(0f, len * len - dy * dy));
            return head + horiz * (rLevel / hm) + Vector3.up * dy;
        }

        /// <summary>
        /// Shift the tip radially from the head to restore link length.
        /// </summary>
        public static Vector3 HoldLength(Vector3 head, Vector3 tip, float len, Vector3 fallbackTip)
        {
            Vector3 d = tip - head;
            float m = d.magnitude;
            if (m < 1e-7f)
            {
                d = fallbackTip - head;
                m = d.magnitude;
                if (m < 1e-7f) { d = Vector3.down; m = 1f; }
            }
            // Rescales to exactly len. A zero-length link falls back to the rest direction, then
            // straight down.
            return head + d * (len / m);
        }

        /// <summary>
        /// Soft collision: rotate the tip around the head (keeping head distance len)
        /// onto radius r of center c. Returns whether the tip actually moved, so the
        /// caller's repeat passes stop once nothing moves (see Step).
        /// </summary>
        public static bool PushOut(Vector3 head, ref Vector3 tip, float len, Vector3 c, float r)
        {
            if ((tip - c).sqrMagnitude >= r * r) return false;
            if (len < 1e-7f) return false;
            Vector3 toCenter = head - c;
            float hd = toCenter.magnitude;
            if (hd < 1e-6f) return false;                  // head at the center: no direction
            Vector3 cDir = toCenter / hd;
            Vector3 o = tip - head;
            float oLen = o.magnitude;
            Vector3 oDir = oLen > 1e-7f ? o / oLen : cDir;
            // Law of cosines: the tip at distance len from the head meets radius r around c when
            // the angle to the head-from-center direction has this cosine. A value of 1 or more
            // means even pointing straight away stays inside, so that direction is used.
            float cosT = (r * r - hd * hd - len * len) / (2f * len * hd);
            if (cosT <= -1f) return false;                 // no tip position on the sphere is reachable
            Vector3 dir;
            if (cosT >= 1f)
            {
                dir = cDir;
            }
            else
            {
                float dot = Vector3.Dot(oDir, cDir);
                // The tip already sits at least as far out as the surface angle allows, so there
                // is nothing to rotate.
                if (dot >= cosT) return false;
                Vector3 lat = oDir - cDir * dot;
                float m = lat.magnitude;
                lat = m > 1e-5f ? lat / m : AnyPerpendicular(cDir);
                // Keeps the tip's sideways direction, so the link turns the least angle needed to
                // reach the surface.
                dir = cDir * cosT + lat * Mathf.Sqrt(Mathf.Max(0f, 1f - cosT * cosT));
            }
            tip = head + dir * len;
            return true;
        }

        /// <summary>
        /// Closest point on segment ab to p.
        /// </summary>
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            // The floor avoids dividing by zero when a equals b; t then clamps so a is returned.
            float t = Vector3.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-12f);
            return a + ab * Mathf.Clamp01(t);
        }

        public static Vector3 AnyPerpendicular(Vector3 v)
        {
            // Crossing with an axis far from v keeps the cross product from vanishing. This
            // assumes v is roughly unit length.
            Vector3 axis = Mathf.Abs(v.x) < 0.9f ? Vector3.right : Vector3.up;
            return Vector3.Cross(v, axis).normalized;
        }
    }
}
