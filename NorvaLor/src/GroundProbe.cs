using UnityEngine;

namespace NorvaLor
{
    // Contact with the terrain under the rider.
    public class GroundProbe : MonoBehaviour
    {
        public bool HasGround { get; private set; }
        public Vector3 Normal { get; private set; } = Vector3.up;
        public Vector3 Point { get; private set; }
        public float Gap { get; private set; }

        private Vector3 lastOrigin;
        private float lastMaxDistance;

        // Height of the cast origin above the rider, and the offset of the nose and tail rays
        // along the heading.
        private const float Lift = 0.5f;
        private const float NoseOffset = 0.6f;

        // Sweeps the probe sphere straight down from Lift above the rider. Returns true when
        // walkable ground lies within groundTolerance of sphere contact. The normal is refined
        // by a centre ray and smoothed with a nose and a tail ray; Gap is the distance the
        // sphere travelled past contact height.
        public bool Probe(Vector3 position, Vector3 heading, RideTuning t, LayerMask mask)
        {
            // Cosine of the limit, compared against normal.y. 45° gives 0.707, and a normal with a
            // lower y is too steep.
            float maxAngle = Mathf.Cos(t.maxGroundAngle * Mathf.Deg2Rad);
            Vector3 origin = position + Vector3.up * Lift;
            // The sphere reaches rider height after travelling Lift - radius. Tolerance extends
            // that: Lift 0.5, radius 0.2, tolerance 0.1 gives 0.4.
            float maxDistance = Lift - t.probeRadius + t.groundTolerance;
            lastOrigin = origin;
            lastMaxDistance = maxDistance;
            // Cleared before any early return so a failed probe never reports contact. Point,
            // Normal and Gap keep their previous values.
            HasGround = false;

            // Solid only: a trigger volume must not become the terrain.
            if (!Physics.SphereCast(origin, t.probeRadius, Vector3.down, out RaycastHit hit,
                    maxDistance, mask, QueryTriggerInteraction.Ignore))
                return false;

            Vector3 n = hit.normal;
            // The centre ray replaces the sphere normal only if it is walkable and within 30° of
            // it.
            if (Physics.Raycast(origin, Vector3.down, out RaycastHit rayHit,
                    Lift + t.groundTolerance + 0.3f, mask, QueryTriggerInteraction.Ignore)
                && rayHit.normal.y >= maxAngle && Vector3.Angle(rayHit.normal, n) < 30f)
                n = rayHit.normal;
            // The slope test runs after refinement, so a steep centre ray is ignored, but a steep
            // sphere normal still fails.
            if (n.y < maxAngle) return false;

            // Nose and tail rays along the heading, averaged into the normal when they agree
            // with it.
            Vector3 fwd = Vector3.ProjectOnPlane(heading, Vector3.up);
            // A heading nearly parallel to up has no usable direction, so nose and tail are
            // skipped.
            if (fwd.sqrMagnitude > 1e-4f)
            {
                fwd.Normalize();
                Vector3 acc = n;
                // sign -1 is the tail ray and +1 the nose ray.
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    if (Physics.Raycast(origin + fwd * (NoseOffset * sign), Vector3.down,
                            out RaycastHit np, Lift + t.groundTolerance + 0.5f, mask, QueryTriggerInteraction.Ignore)
                        && np.normal.y >= maxAngle
                        && Vector3.Angle(np.normal, n) < 20f)
                        acc += np.normal;
                }
                n = acc.normalized;
            }

            HasGround = true;
            Normal = n;
            Point = hit.point;
            // 0 means contact exactly at rider height. Example: hit.distance 0.35, Lift 0.5,
            // radius 0.2 gives 0.05.
            Gap = hit.distance - (Lift - t.probeRadius);
            return true;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = HasGround ? Color.green : Color.red;
            Gizmos.DrawWireSphere(lastOrigin, 0.18f);
            Gizmos.DrawLine(lastOrigin, lastOrigin + Vector3.down * lastMaxDistance);
            if (HasGround)
            {
                Gizmos.color = Color.cyan;
                Gizmos.DrawLine(Point, Point + Normal);
            }
        }
    }
}
