using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    /// One grind line: the polyline it is built from, with its kind, surface and
    /// capture radius. <c>points</c> is serialized; the rest caches the piece
    /// directions and lengths, built by <c>Init</c>.
    [Serializable]
    public class GrindLine
    {
        /// <summary>
        /// The kind a line gets when none is given; IsRail compares against it.
        /// </summary>
        public const string RailKind = "rail";

        public int id;
        public string kind = RailKind;
        public Vector3[] points = new Vector3[0];
        public float captureRadius = 0.6f;
        public GrindSurface surface;
        public Transform owner;

        /// <summary>
        /// There is one entry more than pieces, and cum[0] is 0.
        /// </summary>
        [NonSerialized] float[] cum;       // cumulative length at each point
        [NonSerialized] Vector3[] dirs;    // unit direction of each piece
        [NonSerialized] float[] lens;

        /// Pieces of a line with fewer than two points count as none, so
        /// `points.Length - 1` never goes negative.
        public int PieceCount => points == null || points.Length <= 1 ? 0 : points.Length - 1;
        /// <summary>
        /// Before Init this is 0. After Init a line with no pieces also has length 0.
        /// </summary>
        public float Length => cum == null ? 0f : cum[cum.Length - 1];
        public bool IsRail => kind == RailKind;

        /// <summary>
        /// Lines built this way or deserialized need Init before any length or direction is read.
        /// </summary>
        public GrindLine() { }

        public GrindLine(int id, string kind, GrindSurface surface, Transform owner,
                         IList<Vector3> pts, float captureRadius = 0.6f)
        {
            this.id = id;
            this.kind = kind;
            this.surface = surface;
            this.owner = owner;
            // The points are copied, so later edits to pts do not move the line.
            points = new Vector3[pts.Count];
            for (int i = 0; i < pts.Count; i++) points[i] = pts[i];
            this.captureRadius = captureRadius;
            Init();
        }

        public GrindLine Init()
        {
            int n = PieceCount;
            cum = new float[n + 1];
            dirs = new Vector3[n];
            lens = new float[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 a = points[i], b = points[i + 1];
                // Two equal consecutive points give a zero direction and a zero length.
                dirs[i] = (b - a).normalized;
                lens[i] = Vector3.Distance(a, b);
                cum[i + 1] = cum[i] + lens[i];
            }
            return this;
        }

        // ---- read-only accessors ----

        public Vector3 PieceStart(int i) => points[i];
        public Vector3 PieceEnd(int i) => points[i + 1];
        public Vector3 PieceDirection(int i) => dirs[i];
        public float PieceLength(int i) => lens[i];
        public float PieceS(int i) => cum[i];

        /// Index of the piece containing arclength s.
        public int PieceAt(float s)
        {
            int n = PieceCount;
            // A position at or before 0, or a single piece, maps to piece 0. A position past the
            // end maps to the last piece.
            if (n <= 1 || s <= 0f) return 0;
            // Linear scan. With cum {0, 2, 5}, s = 3 falls in piece 1.
            for (int i = 1; i < n; i++)
                if (s < cum[i]) return i - 1;
            return n - 1;
        }

        public Vector3 PointAt(float s)
        {
            int i = PieceAt(s);
            // Positions outside 0..Length extend along the first or last piece. With s = -1 the
            // point is 1 m before points[0].
            return points[i] + dirs[i] * (s - cum[i]);
        }

        public Vector3 DirectionAt(float s) => dirs[PieceAt(s)];

        /// "rail" → "Rail" for the HUD label; "" when there is no kind.
        public static string KindName(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return "";
            return char.ToUpperInvariant(kind[0]) + kind.Substring(1);
        }
    }

    /// One bonk point: its kind and position, with the transform that owns it.
    [Serializable]
    public class BonkPoint
    {
        public int id;
        public string kind = "hydrant";
        public Vector3 point;
        public Transform owner;
    }
}
