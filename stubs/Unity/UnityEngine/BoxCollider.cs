// Stand-in for UnityEngine.BoxCollider: an oriented box (center and size in local space, scaled by the transform).
using System;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Box(out Vector3 c, out Vector3[] axes, out Vector3 half)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            c = t.TransformPoint(center);
            Quaternion q = t.rotation;
            axes = new[] { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
            half = new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)) * 0.5f;
            return true;
        }

        internal override Bounds WorldBounds()
        {
            Box(out Vector3 c, out Vector3[] u, out Vector3 h);
            Vector3 e = new Vector3(
                Math.Abs(u[0].x) * h.x + Math.Abs(u[1].x) * h.y + Math.Abs(u[2].x) * h.z,
                Math.Abs(u[0].y) * h.x + Math.Abs(u[1].y) * h.y + Math.Abs(u[2].y) * h.z,
                Math.Abs(u[0].z) * h.x + Math.Abs(u[1].z) * h.y + Math.Abs(u[2].z) * h.z);
            return new Bounds(c, e * 2f);
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Box(out Vector3 c, out Vector3[] u, out Vector3 h);
            Vector3 d = p - c, r = c;
            for (int i = 0; i < 3; i++) r += u[i] * Mathf.Clamp(Vector3.Dot(d, u[i]), -h[i], h[i]);
            return r;
        }

        internal override bool Ray(Vector3 o, Vector3 dir, float max, out RaycastHit hit)
        {
            hit = default;
            Box(out Vector3 c, out Vector3[] u, out Vector3 h);
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float e = Vector3.Dot(u[i], c - o), f = Vector3.Dot(u[i], dir);
                if (Math.Abs(f) > 1e-9f)
                {
                    float t1 = (e + h[i]) / f, t2 = (e - h[i]) / f;
                    float s = -1f;
                    if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                    if (t1 > tmin) { tmin = t1; axis = i; sign = f > 0 ? -1f : 1f; }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax || tmax < 0f) return false;
                    _ = s;
                }
                else if (-e - h[i] > 0f || -e + h[i] < 0f) return false;
            }
            if (tmin < 0f || tmin > max || axis < 0) return false;
            hit = Hit(tmin, o + dir * tmin, u[axis] * sign);
            return true;
        }

        internal override Vector3[] Triangles()
        {
            Box(out Vector3 c, out Vector3[] u, out Vector3 h);
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = c + u[0] * ((i & 1) != 0 ? h.x : -h.x) + u[1] * ((i & 2) != 0 ? h.y : -h.y) + u[2] * ((i & 4) != 0 ? h.z : -h.z);
            int[] f = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            var tris = new Vector3[f.Length];
            for (int i = 0; i < f.Length; i++) tris[i] = corners[f[i]];
            return tris;
        }

        internal override bool Sweep(Vector3 o, float r, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            if ((Closest(o) - o).sqrMagnitude <= r * r) return false;
            return SweepTriangles(o, r, d, max, out hit);
        }
    }
}
