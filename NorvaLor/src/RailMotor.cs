using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// Result of TryCapture, passed unchanged to Begin.
    /// </summary>
    public struct RailCapture
    {
        public GrindLine line;
        public int piece;
        public float s;
        public float dirSign;
        public float speed;

        public Vector3 TravelDir => line.PieceDirection(piece) * dirSign;
    }

    public class RailMotor : MonoBehaviour
    {
        public RideTuning tuning;
        public LayerMask obstacleMask; // walls that end a rail

        /// <summary>
        /// Seconds before the same bonk point can fire again.
        /// </summary>
        public const float BonkRepeatTime = 0.5f;

        // --- lines: one flat table over every piece of every line, z-bucketed for the capture logic.

        private readonly List<GrindLine> lines = new List<GrindLine>();
        /// <summary>
        /// Parallel to pieceTable ids: id k maps to lines[pieceLine[k]] and piece pieceIndex[k].
        /// All three must be filled in the same order.
        /// </summary>
        private readonly List<int> pieceLine = new List<int>();
        private readonly List<int> pieceIndex = new List<int>();
        private readonly ZTable pieceTable = new ZTable();

        private readonly List<BonkPoint> bonks = new List<BonkPoint>();
        private readonly ZTable bonkTable = new ZTable();

        /// <summary>
        /// Per line, the fixedTime before which recapture is refused. It applies to all of the
        /// line's pieces.
        /// </summary>
        private readonly Dictionary<GrindLine, float> lockoutUntil = new Dictionary<GrindLine, float>();
        private readonly Dictionary<int, float> bonkUntil = new Dictionary<int, float>();

        /// <summary>
        /// Static, so shared by every RailMotor. Casts store at most 32 hits.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[32];

        public IReadOnlyList<GrindLine> Lines => lines;
        public IReadOnlyList<BonkPoint> Bonks => bonks;

        private Rigidbody body;
        private GrindLine current;
        private float s;           // arc length along current
        private float dirSign;     // +1 along path direction, -1 against it
        private float speed;
        private float duration;
        private float snapTimer;   // decays the gap between rider and line over the snap window
        private Vector3 snapOffset;
        private CollisionDetectionMode savedCcd;

        public GrindLine Current => current;
        public float S => s;
        public float Speed => speed;
        public float Duration => duration;
        public bool Active => current != null;
        public Vector3 TravelDir => current != null ? current.DirectionAt(s) * dirSign : Vector3.zero;
        public Vector3 Velocity => TravelDir * speed;

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
            // Rails sorted by railId and worlds by name, so capture evaluates in the same
            // order every run.
            RailPath[] paths = Object.FindObjectsByType<RailPath>();
            System.Array.Sort(paths, (a, b) => a.railId.CompareTo(b.railId));
            var foundLines = new List<GrindLine>();
            foreach (RailPath r in paths)
                if (r != null && r.start != null && r.end != null) foundLines.Add(r.ToLine());

            GrindWorld[] worlds = Object.FindObjectsByType<GrindWorld>();
            System.Array.Sort(worlds, (a, b) => string.CompareOrdinal(a.name, b.name));
            var foundBonks = new List<BonkPoint>();
            foreach (GrindWorld w in worlds)
            {
                foreach (GrindLine l in w.lines)
                    if (l != null && l.points != null && l.points.Length > 1) foundLines.Add(l.Init());
                foreach (BonkPoint b in w.bonks)
                    if (b != null) foundBonks.Add(b);
            }
            SetLines(foundLines, foundBonks);
        }

        // Replace the whole rail set.
        public void SetLines(IEnumerable<GrindLine> newLines, IEnumerable<BonkPoint> newBonks)
        {
            // All tables are rebuilt together so table ids stay aligned with pieceLine, pieceIndex
            // and bonks.
            lines.Clear();
            pieceLine.Clear();
            pieceIndex.Clear();
            bonks.Clear();
            pieceTable.Clear();
            bonkTable.Clear();

            foreach (GrindLine l in newLines)
            {
                // Lines without pieces are never indexed.
                if (l == null || l.PieceCount == 0) continue;
                int li = lines.Count;
                lines.Add(l);
                for (int p = 0; p < l.PieceCount; p++)
                {
                    // Pad by the capture radius so a z-bucket query sees every capturable piece.
                    float pad = l.captureRadius;
                    Vector3 a = l.PieceStart(p), b = l.PieceEnd(p);
                    // Example: a piece spanning z 10 to 14 with radius 0.6 is filed over
                    // [9.4,14.6], buckets 2 and 3.
                    pieceTable.Add(Mathf.Min(a.z, b.z) - pad, Mathf.Max(a.z, b.z) + pad);
                    pieceLine.Add(li);
                    pieceIndex.Add(p);
                }
            }
            // newBonks may be null; newLines may not.
            if (newBonks != null)
                foreach (BonkPoint b in newBonks)
                {
                    if (b == null) continue;
                    bonks.Add(b);
                    // FindBonk widens its own query by reach, so this fixed 1 m pad is the only
                    // margin on the item side.
                    bonkTable.Add(b.point.z - 1f, b.point.z + 1f);
                }
        }

        // Capture test for one FixedUpdate step: prev and pos are the rider body positions
        // either side of it, so a point crossed mid-step is still found.
        // A piece is capturable only if nothing solid lies between the rider and it.
        public bool TryCapture(Vector3 prevPos, Vector3 pos, Vector3 vel, bool intentHeld, out RailCapture capture)
        {
            capture = default;
            if (!intentHeld || lines.Count == 0) return false;
            // Full 3D speed, so falling counts toward the minimum.
            if (vel.magnitude < tuning.railMinSpeed) return false;
            if (vel.y > tuning.railMaxVerticalSpeed) return false; // launching off a rock or ramp
            Vector3 flatVel = Vector3.ProjectOnPlane(vel, Vector3.up);
            // Nearly vertical motion has no heading to compare with the piece.
            if (flatVel.sqrMagnitude < 1e-4f) return false;

            float best = float.MaxValue;
            bool found = false;
            foreach (int k in pieceTable.Query(Mathf.Min(prevPos.z, pos.z), Mathf.Max(prevPos.z, pos.z)))
            {
                GrindLine l = lines[pieceLine[k]];
                int p = pieceIndex[k];
                if (lockoutUntil.TryGetValue(l, out float lockAt) && Time.fixedTime < lockAt) continue;
                Vector3 a = l.PieceStart(p), b = l.PieceEnd(p);
                Vector3 ab = Vector3.ProjectOnPlane(b - a, Vector3.up).normalized;
                float ang = Vector3.Angle(flatVel, ab);
                // Either direction along the piece is accepted. 170° counts as 10°.
                if (Mathf.Min(ang, 180f - ang) > tuning.railMaxAngle) continue;

                ClosestPointsSegmentSegment(prevPos, pos, a, b, out Vector3 onPath, out Vector3 onSeg, out float s01);
                float dist = Vector3.Distance(onPath, onSeg);
                if (dist > l.captureRadius) continue;
                // Above the line is fine; a line more than 0.25 m above the rider's path is not.
                if (onPath.y < onSeg.y - 0.25f) continue;

                // Obstruction test: the line must be in clear view from just above the rider.
                if (Blocked(prevPos + Vector3.up * 0.1f, onSeg + Vector3.up * 0.1f, l.owner)) continue;

                // A strictly smaller distance is needed to replace, so ties keep the lowest id,
                // which means the earliest-added piece.
                if (dist >= best) continue;
                best = dist;
                found = true;
                capture.line = l;
                capture.piece = p;
                // Arc length at the piece start plus a fraction of the piece. Example: PieceS 12,
                // s01 0.25, length 4 gives 13.
                capture.s = l.PieceS(p) + s01 * l.PieceLength(p);
                capture.dirSign = Vector3.Dot(flatVel, ab) >= 0f ? 1f : -1f;
                // Only the component along the piece is kept; dirSign carries the direction.
                capture.speed = Mathf.Abs(Vector3.Dot(vel, l.PieceDirection(p)));
            }
            return found;
        }

        // The obstruction test: nothing solid strictly between from and to. Colliders owned by
        // the line's own owner never block. Pooled: the hit array is reused rather than
        // allocated per call.
        private bool Blocked(Vector3 from, Vector3 to, Transform owner)
        {
            // With no owner there is nothing to exempt, so a single Linecast answers.
            if (owner == null)
                return Physics.Linecast(from, to, obstacleMask, QueryTriggerInteraction.Ignore);
            Vector3 delta = to - from;
            float len = delta.magnitude;
            // A zero-length sight line is never blocked.
            if (len < 1e-6f) return false;
            int count = Physics.RaycastNonAlloc(from, delta / len, hits, len,
                obstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (!OwnedBy(hits[i].collider, owner)) return true;
            return false;
        }

        private static bool OwnedBy(Collider c, Transform owner)
        {
            // IsChildOf is also true for owner itself.
            return owner != null && c != null && c.transform.IsChildOf(owner);
        }

        // Rider enters: kinematic on, snap to the captured point, seed speed.
        public void Begin(RailCapture c)
        {
            if (body == null) body = GetComponent<Rigidbody>();
            current = c.line;
            s = c.s;
            dirSign = c.dirSign;
            // Speed is floored so a shallow entry still moves.
            speed = Mathf.Max(c.speed, tuning.railMinSpeed);
            duration = 0f;
            // The rider's offset from the line at capture. Tick fades it to zero over railSnapTime
            // so there is no visible jump.
            snapOffset = body.position - current.PointAt(s);
            snapTimer = tuning.railSnapTime;

            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            // Restored by Release.
            savedCcd = body.collisionDetectionMode;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            // Velocities are zeroed first. From here on, only MovePosition in Tick moves the body.
            body.isKinematic = true;
        }

        // Advance one FixedUpdate step along the line. popReleased comes from the state
        // machine (drop-hop held this tick); this decides geometric exits only.
        // lift: world height the driver holds above the line.
        public RailTickResult Tick(float dt, bool popReleased, float lift = 0f)
        {
            duration += dt;

            // Gravity along the travel direction only: uphill eats, downhill adds.
            Vector3 dir = TravelDir;
            // Example: a 30° downhill slope with gravity 9.81 adds 4.9 m/s² before friction.
            speed += Vector3.Dot(Physics.gravity, dir) * dt;
            speed -= tuning.railFriction * dt;
            // Below 0.5 m/s the ride ends rather than stalling on the line.
            if (speed < 0.5f) return RailTickResult.ExitEnd;

            float len = current.Length;
            float prevS = s;
            // candidate is left unclamped, so an overshoot past either end survives into s and
            // triggers ExitEnd.
            float candidate = s + speed * dirSign * dt;

            // The snap offset decays over the snap window.
            snapTimer -= dt;
            // Example: railSnapTime 0.1, 0.05 s in, gives tAlign 0.5 and half the offset remains.
            // Once the timer has run out, no division happens.
            float tAlign = snapTimer > 0f ? snapTimer / tuning.railSnapTime : 0f;

            // Swept obstruction (the body is kinematic, so its own trigger never fires): the
            // head sweeps the same path the origin will move.
            Vector3 origin = body.position,
                target = current.PointAt(Mathf.Clamp(candidate, 0f, len)) + snapOffset * tAlign
                         + (lift != 0f ? Vector3.up * lift : Vector3.zero);
            Vector3 move = target - origin;
            // On Blocked, neither s nor the body moves this step.
            if (move.sqrMagnitude > 1e-6f && SweepBlocked(origin + Vector3.up * 0.6f, move, current.owner))
                return RailTickResult.Blocked;

            body.MovePosition(target);
            s = candidate;

            // Checked after the move, so this step's motion still applies.
            if (popReleased) return RailTickResult.ExitPop;
            if (s < 0f || s > len) return RailTickResult.ExitEnd;
            return RailTickResult.Continue;
        }

        // True if any solid collider not owned by the line's owner lies along a 0.25 m sphere
        // sweep. Hits at distance 0 with a zero point (the sweep started inside a collider)
        // are skipped.
        private bool SweepBlocked(Vector3 origin, Vector3 delta, Transform owner)
        {
            if (owner == null)
                return Physics.SphereCast(origin, 0.25f, delta.normalized,
                    out _, delta.magnitude, obstacleMask, QueryTriggerInteraction.Ignore);
            // Pooled - see Blocked.
            int count = Physics.SphereCastNonAlloc(origin, 0.25f,
                delta.normalized, hits, delta.magnitude,
                obstacleMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit h = hits[i];
                if (h.distance <= 0f && h.point == Vector3.zero) continue;
                if (!OwnedBy(h.collider, owner)) return true;
            }
            return false;
        }

        // Rider leaves: dynamic again. Returns carried world velocity.
        public Vector3 Release()
        {
            // Read before current is cleared; Velocity is zero once current is null.
            Vector3 v = Velocity;
            // Guarded so the collision mode is only restored when Begin set it.
            if (body.isKinematic)
            {
                body.isKinematic = false;
                body.collisionDetectionMode = savedCcd;
            }
            // The lockout starts at release, so TryCapture ignores the line just left for
            // railRecaptureLockout seconds.
            if (current != null) lockoutUntil[current] = Time.fixedTime + tuning.railRecaptureLockout;
            current = null;
            body.linearVelocity = v;
            return v;
        }

        public void ClearLockouts()
        {
            lockoutUntil.Clear();
            bonkUntil.Clear();
        }

        // True when the segment prev->pos has passed a bonk point (deduplicated per point).
        public bool FindBonk(Vector3 prevPos, Vector3 pos, float reach, float below, out BonkPoint bonk)
        {
            bonk = null;
            if (bonks.Count == 0) return false;
            // Scan every point the step crosses (z-bucketed), take the nearest
            // cleanly-passed point, and debounce repeats per point.
            float best = float.MaxValue;
            foreach (int k in bonkTable.Query(Mathf.Min(prevPos.z, pos.z) - reach, Mathf.Max(prevPos.z, pos.z) + reach))
            {
                BonkPoint p = bonks[k];
                // Debounce is keyed by id, so points sharing an id share one timer.
                if (bonkUntil.TryGetValue(p.id, out float until) && Time.fixedTime < until) continue;
                if (GrindGeometry.Bonks(prevPos, pos, p.point, reach, below, out float d) && d < best)
                {
                    best = d;
                    bonk = p;
                }
            }
            // Only the chosen point is debounced; others crossed in the same step stay eligible
            // next step.
            if (bonk != null) bonkUntil[bonk.id] = Time.fixedTime + BonkRepeatTime;
            return bonk != null;
        }

        // Closest points on two segments (Ericson), one copy for the whole game.
        // t is the parameter along segment 2 (the rail piece).
        public static void ClosestPointsSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2,
            out Vector3 c1, out Vector3 c2, out float t)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float si, ti;
            const float eps = 1e-6f;
            // Both segments are points, so the closest points are their starts.
            if (a <= eps && e <= eps)
            {
                si = ti = 0f;
            }
            else if (a <= eps)
            {
                si = 0f;
                ti = Mathf.Clamp01(f / e);
            }
            else
            {
                float c0 = Vector3.Dot(d1, r);
                if (e <= eps)
                {
                    ti = 0f;
                    si = Mathf.Clamp01(-c0 / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    // Parallel segments give denom 0; si starts at 0 and ti follows from it.
                    si = denom != 0f ? Mathf.Clamp01((b * f - c0 * e) / denom) : 0f;
                    ti = (b * si + f) / e;
                    // A ti outside [0,1] is clamped and si is recomputed against that endpoint.
                    if (ti < 0f) { ti = 0f; si = Mathf.Clamp01(-c0 / a); }
                    else if (ti > 1f) { ti = 1f; si = Mathf.Clamp01((b - c0) / a); }
                }
            }
            t = ti;
            c1 = p1 + d1 * si;
            c2 = p2 + d2 * ti;
        }
    }
}
