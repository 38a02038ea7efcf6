// Stand-in for UnityEngine.SphereCollider: a sphere (center in local space, radius scaled by the largest scale).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override bool Round(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            a = b = transform.TransformPoint(center);
            r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return true;
        }
        internal override Bounds WorldBounds() { Round(out Vector3 c, out _, out float r); return new Bounds(c, Vector3.one * 2f * r); }
        internal override Vector3 Closest(Vector3 p)
        {
            Round(out Vector3 c, out _, out float r);
            Vector3 d = p - c;
            return d.magnitude <= r ? p : c + d.normalized * r;
        }
        internal override bool Ray(Vector3 o, Vector3 dir, float max, out RaycastHit hit) => Sweep(o, 0f, dir, max, out hit);
        internal override bool Sweep(Vector3 o, float rad, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Round(out Vector3 c, out _, out float r);
            if (!Geometry.RaySphere(o, d, c, r + rad, out float t) || t > max) return false;
            Vector3 n = (o + d * t - c).normalized;
            hit = Hit(t, c + n * r, n);
            return true;
        }
    }
}
