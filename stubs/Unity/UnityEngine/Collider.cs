// Stand-in for UnityEngine.Collider: the base of colliders: a shape in world space that Physics queries and
// the contact response use; trigger flag, material, attached body.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Gives sharedMaterial itself and makes a new material only when none is set; Unity's
        /// material getter instead gives this collider its own copy of a shared material.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => WorldBounds();

        internal override void StandInAdded() => Physics.colliders.Add(this);
        internal override void StandInDestroyed() => Physics.colliders.Remove(this);

        internal bool Live => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;

        public Vector3 ClosestPoint(Vector3 position) => Closest(position);

        // The shape, overridden by each kind.
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);
        internal virtual bool Ray(Vector3 origin, Vector3 dir, float max, out RaycastHit hit) { hit = default; return false; }
        internal virtual bool Sweep(Vector3 origin, float radius, Vector3 dir, float max, out RaycastHit hit) { hit = default; return false; }
        internal virtual Vector3 Closest(Vector3 p) => transform.position;
        // A sphere or capsule: its core segment and radius.
        internal virtual bool Round(out Vector3 a, out Vector3 b, out float r) { a = b = Vector3.zero; r = 0f; return false; }
        // A box: centre, unit axes and half extents.
        internal virtual bool Box(out Vector3 c, out Vector3[] axes, out Vector3 half) { c = Vector3.zero; axes = null; half = Vector3.zero; return false; }
        // Triangles in world space (boxes give their twelve).
        internal virtual Vector3[] Triangles() => null;

        internal RaycastHit Hit(float t, Vector3 point, Vector3 normal) =>
            new RaycastHit { m_Collider = this, m_Distance = t, m_Point = point, m_Normal = normal };

        internal bool SweepTriangles(Vector3 o, float r, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3[] tris = Triangles();
            if (tris == null) return false;
            Bounds sweep = new Bounds(o, Vector3.zero);
            sweep.Encapsulate(o + d * Math.Min(max, 1e6f));
            sweep.Expand(2f * r + 0.01f);
            float best = float.MaxValue;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = tris[i], b = tris[i + 1], c = tris[i + 2];
                if (!Intersects(sweep, a, b, c)) continue;
                if (Geometry.SweepSphereTriangle(o, d, r, a, b, c, out float t, out Vector3 p) && t <= max && t < best)
                {
                    best = t;
                    Vector3 center = o + d * t;
                    Vector3 n = (center - p).sqrMagnitude > 1e-12f ? (center - p).normalized : -d;
                    hit = Hit(t, p, n);
                }
            }
            return best < float.MaxValue;
        }

        internal static bool Intersects(Bounds box, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 lo = Vector3.Min(a, Vector3.Min(b, c)), hi = Vector3.Max(a, Vector3.Max(b, c));
            Vector3 bl = box.min, bh = box.max;
            return lo.x <= bh.x && hi.x >= bl.x && lo.y <= bh.y && hi.y >= bl.y && lo.z <= bh.z && hi.z >= bl.z;
        }
    }
}
