// Stand-in for UnityEngine.CapsuleCollider: a capsule along local axis direction (0 x, 1 y, 2 z), scaled.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal override bool Round(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float along = Math.Abs(s[direction]);
            float across = Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            r = radius * across;
            float half = Math.Max(0f, height * along * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.rotation * axis;
            a = c - w * half; b = c + w * half;
            return true;
        }
        internal override Bounds WorldBounds()
        {
            Round(out Vector3 a, out Vector3 b, out float r);
            var bb = new Bounds(a, Vector3.zero);
            bb.Encapsulate(b);
            bb.Expand(2f * r);
            return bb;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            Round(out Vector3 a, out Vector3 b, out float r);
            Vector3 s = Geometry.ClosestOnSegment(p, a, b), d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
        internal override bool Ray(Vector3 o, Vector3 dir, float max, out RaycastHit hit) => Sweep(o, 0f, dir, max, out hit);
        internal override bool Sweep(Vector3 o, float rad, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Round(out Vector3 a, out Vector3 b, out float r);
            if (!Geometry.RayCapsule(o, d, a, b, r + rad, out float t) || t > max) return false;
            Vector3 p = o + d * t, s = Geometry.ClosestOnSegment(p, a, b), n = (p - s).normalized;
            hit = Hit(t, s + n * r, n);
            return true;
        }
    }
}
