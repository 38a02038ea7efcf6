// Part of the Unity stand-in's physics: ray, sweep and distance tests on spheres, capsules, boxes and triangles.
using System;

namespace UnityEngine.StandIn
{
    internal static class Geometry
    {
        // Nearest t >= 0 where origin + dir t (dir unit) meets the sphere; false when it starts inside or misses.
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            t = 0f;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc <= 0f) return false;
            if (b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - MathF.Sqrt(disc);
            return t >= 0f;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        // Ray against a capsule (segment a-b, radius r): the cylinder's side, then the end spheres.
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.MaxValue;
            bool hit = false;
            if ((ClosestOnSegment(o, a, b) - o).sqrMagnitude <= r * r) { t = 0f; return false; }
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 n = axis / len;
                Vector3 od = o - a;
                Vector3 dp = d - n * Vector3.Dot(d, n), op = od - n * Vector3.Dot(od, n);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - MathF.Sqrt(disc)) / (2f * A);
                    if (tc >= 0f)
                    {
                        float s = Vector3.Dot(o + d * tc - a, n);
                        if (s >= 0f && s <= len) { t = tc; hit = true; }
                    }
                }
            }
            if (RaySphere(o, d, a, r, out float ta) && ta < t) { t = ta; hit = true; }
            if (RaySphere(o, d, b, r, out float tb) && tb < t) { t = tb; hit = true; }
            return hit;
        }

        // Ray against a triangle (front side only when oneSided); t along the ray.
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 v0, Vector3 v1, Vector3 v2, bool oneSided, out float t)
        {
            t = 0f;
            Vector3 e1 = v1 - v0, e2 = v2 - v0;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (oneSided ? det < 1e-12f : MathF.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - v0;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        // The point of segment a-b nearest to a convex set given by its closest-point function (distance along a
        // line to a convex set is convex, so a ternary search finds it).
        internal static float SegmentToConvex(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest, out Vector3 onSegment, out Vector3 onShape)
        {
            float lo = 0f, hi = 1f;
            if ((b - a).sqrMagnitude > 1e-12f)
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    Vector3 p1 = Vector3.LerpUnclamped(a, b, m1), p2 = Vector3.LerpUnclamped(a, b, m2);
                    if ((closest(p1) - p1).sqrMagnitude < (closest(p2) - p2).sqrMagnitude) hi = m2; else lo = m1;
                }
            onSegment = Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
            onShape = closest(onSegment);
            return (onShape - onSegment).magnitude;
        }

        // A sphere (radius r) moving from o along unit d meets a triangle: the nearest t, with the contact point
        // on the triangle. Starts that already touch are not hits.
        internal static bool SweepSphereTriangle(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, out float t, out Vector3 point)
        {
            t = float.MaxValue; point = Vector3.zero;
            if ((ClosestOnTriangle(o, a, b, c) - o).sqrMagnitude <= r * r) return false;
            bool hit = false;
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            if (Vector3.Dot(n, o - a) < 0f) n = -n;
            Vector3 off = n * r;
            if (RayTriangle(o, d, a + off, b + off, c + off, false, out float tf)) { t = tf; point = o + d * tf - off; hit = true; }
            Vector3[] v = { a, b, c };
            for (int i = 0; i < 3; i++)
            {
                Vector3 p = v[i], q = v[(i + 1) % 3];
                if (RayCapsule(o, d, p, q, r, out float te) && te < t)
                {
                    t = te;
                    point = ClosestOnSegment(o + d * te, p, q);
                    hit = true;
                }
            }
            return hit;
        }

        // Separating-axis overlap of two convex point sets given by centre, axes and half extents (box) or
        // vertices: the smallest push (depth along normal, normal pointing from B to A).
        internal static bool SatBoxBox(Vector3 ca, Vector3[] ua, Vector3 ea, Vector3 cb, Vector3[] ub, Vector3 eb, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero; depth = float.MaxValue;
            var axes = new System.Collections.Generic.List<Vector3>(15);
            axes.AddRange(ua); axes.AddRange(ub);
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) axes.Add(Vector3.Cross(ua[i], ub[j]));
            Vector3 dcen = ca - cb;
            foreach (Vector3 ax0 in axes)
            {
                if (ax0.sqrMagnitude < 1e-8f) continue;
                Vector3 ax = ax0.normalized;
                float ra = ea.x * MathF.Abs(Vector3.Dot(ua[0], ax)) + ea.y * MathF.Abs(Vector3.Dot(ua[1], ax)) + ea.z * MathF.Abs(Vector3.Dot(ua[2], ax));
                float rb = eb.x * MathF.Abs(Vector3.Dot(ub[0], ax)) + eb.y * MathF.Abs(Vector3.Dot(ub[1], ax)) + eb.z * MathF.Abs(Vector3.Dot(ub[2], ax));
                float dist = Vector3.Dot(dcen, ax);
                float overlap = ra + rb - MathF.Abs(dist);
                if (overlap < 0f) return false;
                if (overlap < depth) { depth = overlap; normal = dist >= 0f ? ax : -ax; }
            }
            return true;
        }

        internal static bool SatBoxTriangle(Vector3 cb, Vector3[] ub, Vector3 eb, Vector3 a, Vector3 b, Vector3 c, out Vector3 normal, out float depth)
        {
            normal = Vector3.zero; depth = float.MaxValue;
            Vector3[] tri = { a, b, c };
            Vector3[] edges = { b - a, c - b, a - c };
            var axes = new System.Collections.Generic.List<Vector3>(13) { Vector3.Cross(edges[0], edges[1]) };
            axes.AddRange(ub);
            foreach (Vector3 e in edges) foreach (Vector3 u in ub) axes.Add(Vector3.Cross(e, u));
            Vector3 tc = (a + b + c) / 3f;
            foreach (Vector3 ax0 in axes)
            {
                if (ax0.sqrMagnitude < 1e-10f) continue;
                Vector3 ax = ax0.normalized;
                float r = eb.x * MathF.Abs(Vector3.Dot(ub[0], ax)) + eb.y * MathF.Abs(Vector3.Dot(ub[1], ax)) + eb.z * MathF.Abs(Vector3.Dot(ub[2], ax));
                float pc = Vector3.Dot(cb, ax);
                float tmin = float.MaxValue, tmax = float.MinValue;
                foreach (Vector3 p in tri) { float s = Vector3.Dot(p, ax); tmin = MathF.Min(tmin, s); tmax = MathF.Max(tmax, s); }
                float o1 = pc + r - tmin, o2 = tmax - (pc - r);
                if (o1 < 0f || o2 < 0f) return false;
                float overlap = MathF.Min(o1, o2);
                if (overlap < depth) { depth = overlap; normal = o2 < o1 ? ax : -ax; }
            }
            _ = tc;
            return true;
        }
    }
}
