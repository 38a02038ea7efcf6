using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    // Pure geometry for the line pipeline. No Unity scene or physics dependency,
    // so it is unit-testable from a plain test framework.
    public static class GrindGeometry
    {
        // Collapse zero-length pieces and split wherever the direction changes by more than
        // maxTurnDeg. One corner becomes one grindable piece: nothing stitches across a bend,
        // so a wall and the ground under it are separate pieces by construction.
        // Returns runs that share an endpoint with their neighbours.
        public static List<List<Vector3>> SplitAtCorners(IList<Vector3> pts, float maxTurnDeg)
        {
            var unique = new List<Vector3>();
            foreach (var p in pts)
            {
                // Points within 1 mm of the previous kept point (squared distance 1e-6) are
                // dropped, so no direction vector below is zero length.
                if (unique.Count == 0 || (p - unique[unique.Count - 1]).sqrMagnitude > 1e-6f) unique.Add(p);
            }

            var runs = new List<List<Vector3>>();
            // Fewer than two distinct points gives an empty list, never a one-point run.
            if (unique.Count < 2) return runs;

            var current = new List<Vector3> { unique[0], unique[1] };
            for (int i = 2; i < unique.Count; i++)
            {
                Vector3 prev = unique[i - 1] - unique[i - 2];
                Vector3 next = unique[i] - unique[i - 1];
                if (Vector3.Angle(prev, next) > maxTurnDeg)
                {
                    runs.Add(current);
                    // The new run starts at the corner point, so neighbours share it. Example:
                    // (0,0,0),(1,0,0),(1,1,0) with maxTurnDeg 45 turns 90°, giving
                    // [(0,0,0),(1,0,0)] and [(1,0,0),(1,1,0)].
                    current = new List<Vector3> { unique[i - 1] };
                }
                current.Add(unique[i]);
            }
            runs.Add(current);
            return runs;
        }

        // Largest bend, in degrees, between consecutive unit directions along the polyline.
        public static float MaxTurn(IList<Vector3> pts)
        {
            float worst = 0f;
            // Fewer than three points has no bend and returns 0.
            for (int i = 2; i < pts.Count; i++)
                worst = Mathf.Max(worst, Vector3.Angle(pts[i - 1] - pts[i - 2], pts[i] - pts[i - 1]));
            return worst;
        }

        // Cut a scan's extent [z0,z1] at the given boundaries, leaving a gap at each one.
        // Returns [z-low, z-high] pieces in ascending order.
        // minLength drops tiny end slivers so the rider never gets stranded on a stub.
        public static List<Vector2> CutAt(float z0, float z1, IList<float> boundaries, float gap, float minLength)
        {
            var inner = new List<float>();
            foreach (var h in boundaries)
                if (h > z0 && h < z1) inner.Add(h);
            inner.Sort();

            var pieces = new List<Vector2>();
            float zLow = z0;
            foreach (var h in inner)
            {
                // Example: z0 0, z1 10, boundary 5, gap 1, minLength 0.5 gives [0,4.5] and
                // [5.5,10].
                float zHigh = h - gap * 0.5f;
                if (zHigh - zLow >= minLength) pieces.Add(new Vector2(zLow, zHigh));
                zLow = h + gap * 0.5f;
            }
            if (z1 - zLow >= minLength) pieces.Add(new Vector2(zLow, z1));
            return pieces;
        }

        // Regular cut positions strictly inside (z0, z1), every `step` metres up from z0.
        public static List<float> EverySteps(float z0, float z1, float step)
        {
            var h = new List<float>();
            // z1 itself is never a cut. Example: z0 0, z1 10, step 3 gives 3, 6, 9.
            for (float v = z0 + step; v < z1; v += step) h.Add(v);
            return h;
        }

        // True when the segment p0->p1 passes within `reach` of the point and its nearest point
        // on the segment lies no more than `below` under the point. dist is the straight
        // distance from the segment to the point.
        public static bool Bonks(Vector3 p0, Vector3 p1, Vector3 point, float reach, float below, out float dist)
        {
            Vector3 d = p1 - p0;
            float sq = d.sqrMagnitude;
            // A zero-length segment is treated as the single point p0.
            float t = sq > 1e-10f ? Mathf.Clamp01(Vector3.Dot(point - p0, d) / sq) : 0f;
            Vector3 nearest = p0 + d * t;
            dist = Vector3.Distance(nearest, point);
            // The point may sit at most `below` above the nearest segment point.
            return dist <= reach && nearest.y >= point.y - below;
        }
    }

}
