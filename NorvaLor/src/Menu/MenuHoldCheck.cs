using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// The hold measured on the meshes themselves: every skinned and static renderer's current vertices
    /// against the board's mesh. Three checks.
    ///
    /// Triangle crossings: every rider triangle near the board is tested against the board triangles
    /// in the same 3 cm grid cells.
    ///
    /// Gap: the right mitten's distance to the nearest board triangle within 6 cm.
    ///
    /// Through: in the board's own frame, lengthwise bins of the deck's cross-section, and how far the
    /// right mitten sits past the top or the underside of the deck in the bin it is over.
    public sealed class MenuHoldCheck
    {
        /// <summary>
        /// Rider or board vertices may sit up to 3 mm below the ground before BoardOk or FeetOk
        /// fail.
        /// </summary>
        public const float MaxUnder = 0.003f;

        public const float MaxBoardGap = 0.015f;

        public const float MaxFootGap = 0.015f;

        public const float MaxHandGap = 0.02f;

        /// The deepest the right mitten is allowed to be past the deck for the contact to read as a hold.
        public const float MaxThrough = 0.003f;

        /// The mitten material name.
        public const string MittenMaterial = "Rider_Mittens";

        /// How many rider triangles cross a board triangle. Zero is the requirement.
        public int Crossings;

        /// Which renderer and material they are on, and where on average, in the board's own frame of reference.
        public string CrossingsBy = "";

        /// The board vertex that sits lowest above the ground.
        public Vector3 BoardLowAt;

        /// <summary>
        /// Negative means below the ground. It stays NaN when no qualifying vertex had ground under
        /// it, and NaN fails BoardOk because every comparison with NaN is false.
        /// </summary>
        public float BoardLow = float.NaN;

        public float BoardTop = float.NaN;

        /// <summary>
        /// Measured in boardRoot's local space, so it follows that transform's scale, unlike the
        /// slab bins, which use rotation only.
        /// </summary>
        public float BoardLength = float.NaN;

        /// The lowest rider vertex's height above the ground, left and right of the hips.
        public readonly float[] FootLow = { float.NaN, float.NaN };

        /// The right mitten's nearest distance to a board triangle.
        public float HandGap = float.NaN;

        public int RiderTriangles;

        public int BoardTriangles;

        public int NearTriangles;

        /// The board's cross-section, lengthwise bins this far apart.
        const float SlabBin = 0.01f;

        public bool BoardOk => BoardLow >= -MaxUnder && BoardLow <= MaxBoardGap;

        public bool FeetOk => FootOk(0) && FootOk(1);

        bool FootOk(int s) => FootLow[s] >= -MaxUnder && FootLow[s] <= MaxFootGap;

        /// The right mitten no more than MaxHandGap from the board and no more than MaxThrough past the deck.
        public bool HandOk => HandGap <= MaxHandGap && HandThrough <= MaxThrough;

        /// How far the right mitten is past the deck, read only when a mitten triangle crosses the board.
        /// Zero otherwise.
        public float HandThrough;

        /// The right mitten's greatest depth above the deck's top and below its underside, over the bins it crosses.
        public float HandDeckSide;

        public float HandBaseSide;

        /// <summary>
        /// Millimetre fields are metres times 1000; top and length stay in metres. The invariant
        /// culture keeps '.' as the decimal point.
        /// </summary>
        public string Line()
            => string.Format(CultureInfo.InvariantCulture,
                "{0}: crossings {1}{2}; board low {3:0.0} mm (top {4:0.000} m, length {5:0.000} m); "
                + "feet L {6:0.0} R {7:0.0} mm; right mitten to board {8:0.0} mm, through {9:0.0} mm (deck side {10:0.0}, base side {11:0.0}); "
                + "triangles rider {12} board {13} near {14}",
                Pass ? "PASS" : "FAIL", Crossings, Crossings > 0 ? " (" + CrossingsBy + ")" : "", BoardLow * 1000f, BoardTop, BoardLength,
                FootLow[0] * 1000f, FootLow[1] * 1000f, HandGap * 1000f, HandThrough * 1000f, HandDeckSide * 1000f, HandBaseSide * 1000f,
                RiderTriangles, BoardTriangles, NearTriangles);

        public bool Pass => Crossings == 0 && BoardOk && FeetOk && HandOk;

        /// <summary>
        /// world holds world-space vertices, tris holds flat index triples, and triMaterial holds
        /// one name per triangle, so triangle i/3 maps to triMaterial[i/3].
        /// </summary>
        sealed class Drawn
        {
            public string name;
            public Vector3[] world;
            public int[] tris;
            public string[] triMaterial;
        }

        /// Every visible renderer's mesh as it is, in the world.
        static List<Drawn> Bake(Transform root)
        {
            var list = new List<Drawn>();
            if (root == null) return list;
            Mesh tmp = new Mesh();
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                // Disabled renderers and those named "..._LOD1" are left out of every check.
                if (!r.enabled || r.name.EndsWith("_LOD1", StringComparison.Ordinal)) continue;
                Mesh mesh;
                Matrix4x4 bake;
                if (r is SkinnedMeshRenderer s)
                {
                    if (s.sharedMesh == null) continue;
                    // Baking with scale lets the matrix carry only position and rotation. Adding
                    // scale again would apply it twice.
                    s.BakeMesh(tmp, true);
                    mesh = tmp;
                    bake = Matrix4x4.TRS(s.transform.position, s.transform.rotation, Vector3.one);
                }
                else if (r is MeshRenderer)
                {
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    // Vertices of a non-readable mesh can't be read at runtime, so such renderers
                    // are skipped.
                    if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) continue;
                    mesh = mf.sharedMesh;
                    bake = r.transform.localToWorldMatrix;
                }
                else continue;
                // vertices hands back a fresh array, so baking the next skinned renderer into tmp
                // leaves this one's array intact.
                var world = mesh.vertices;
                for (int i = 0; i < world.Length; i++) world[i] = bake.MultiplyPoint3x4(world[i]);
                var tris = new List<int>();
                var triMat = new List<string>();
                Material[] mats = r.sharedMaterials;
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    if (mesh.GetTopology(sm) != MeshTopology.Triangles) continue;
                    int[] t = mesh.GetTriangles(sm);
                    tris.AddRange(t);
                    // Falls back to the renderer name when there are fewer materials than
                    // submeshes or the slot is null.
                    string name = sm < mats.Length && mats[sm] != null ? mats[sm].name : r.name;
                    for (int i = 0; i < t.Length / 3; i++) triMat.Add(name);
                }
                list.Add(new Drawn { name = r.name, world = world, tris = tris.ToArray(), triMaterial = triMat.ToArray() });
            }
            Destroy(tmp);
            return list;
        }

        static void Destroy(UnityEngine.Object o)
        {
            // Destroy is not allowed outside play mode.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o); else UnityEngine.Object.DestroyImmediate(o);
        }

        public delegate bool Ground(Vector3 at, out float y);

        /// <summary>
        /// boardRoot must not be null, because its rotation is read unconditionally. ground returns
        /// false where no ground lies under a point, and such points are skipped.
        /// </summary>
        public static MenuHoldCheck Measure(Transform characterRoot, Transform boardRoot, Quaternion facing, Transform rightHand, Transform hips, Ground ground)
        {
            var c = new MenuHoldCheck();
            List<Drawn> rider = Bake(characterRoot);
            List<Drawn> board = Bake(boardRoot);

            Vector3 right = facing * Vector3.right;

            // The board itself: its lowest point above the ground within 12 cm of its bottom, its top
            // measured from the ground there, its length and its bounds.
            float low = float.MaxValue;
            float seat = float.MaxValue, top0 = float.MinValue;
            float zMin = float.MaxValue, zMax = float.MinValue;
            Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
            foreach (Drawn d in board)
                foreach (Vector3 p in d.world)
                {
                    seat = Mathf.Min(seat, p.y);
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
            // A second pass is needed because the 12 cm filter needs seat, the board's lowest y,
            // from the first pass.
            foreach (Drawn d in board)
                foreach (Vector3 p in d.world)
                {
                    top0 = Mathf.Max(top0, p.y);
                    float z = boardRoot.InverseTransformPoint(p).z;
                    zMin = Mathf.Min(zMin, z);
                    zMax = Mathf.Max(zMax, z);
                    if (p.y > seat + 0.12f || !ground(p, out float ty)) continue;
                    if (p.y - ty < low) { low = p.y - ty; c.BoardLowAt = p; }
                }
            c.BoardLow = low == float.MaxValue ? float.NaN : low;
            c.BoardLength = zMax - zMin;
            // The top height is measured against the ground under BoardLowAt.
            c.BoardTop = ground(c.BoardLowAt, out float topGround) ? top0 - topGround : float.NaN;

            // The feet: the rider's vertices within 12 cm of its lowest, split left and right of the hips.
            float standLow = float.MaxValue;
            foreach (Drawn d in rider) foreach (Vector3 p in d.world) standLow = Mathf.Min(standLow, p.y);
            // Without a hips bone, the character root splits left from right.
            Vector3 hipPos = hips != null ? hips.position : characterRoot.position;
            var foot = new[] { float.MaxValue, float.MaxValue };
            foreach (Drawn d in rider)
                foreach (Vector3 p in d.world)
                {
                    if (p.y > standLow + 0.12f) continue;
                    // Side 0 is left of the hips along facing's right axis; side 1 is right.
                    int side = Vector3.Dot(p - hipPos, right) < 0f ? 0 : 1;
                    if (ground(p, out float gt)) foot[side] = Mathf.Min(foot[side], p.y - gt);
                }
            for (int s = 0; s < 2; s++) c.FootLow[s] = foot[s] == float.MaxValue ? float.NaN : foot[s];

            // The board's own triangles, in a grid for the crossing tests.
            const float cell = 0.03f;
            var grid = new Dictionary<long, List<int>>();
            var boardTris = new List<Vector3>();
            var isBoard = new List<bool>();
            foreach (Drawn d in board)
                for (int i = 0; i < d.tris.Length; i += 3)
                {
                    Vector3 a = d.world[d.tris[i]], b = d.world[d.tris[i + 1]], e = d.world[d.tris[i + 2]];
                    int id = boardTris.Count / 3;
                    boardTris.Add(a); boardTris.Add(b); boardTris.Add(e);
                    bool deck = d.triMaterial[i / 3].StartsWith("Board_", StringComparison.Ordinal);
                    isBoard.Add(deck);
                    Vector3 mn = Vector3.Min(a, Vector3.Min(b, e)), mx = Vector3.Max(a, Vector3.Max(b, e));
                    // A triangle is filed in every cell its bounding box touches. Two triangles
                    // can only cross if their boxes share a cell.
                    ForCells(mn, mx, cell, key =>
                    {
                        if (!grid.TryGetValue(key, out var l)) grid[key] = l = new List<int>();
                        l.Add(id);
                    });
                }
            c.BoardTriangles = boardTris.Count / 3;

            // Sorted keys keep CrossingsBy in a stable order.
            var by = new SortedDictionary<string, int>();
            var at = new Dictionary<string, Vector3>();
            int handCrossings = 0;
            // Marks the board triangles already tested against the current rider triangle.
            var stamp = new int[c.BoardTriangles];
            int tick = 0;

            // Only rider triangles within 5 cm of the board's bounds are tested.
            Vector3 near = lo - Vector3.one * 0.05f, farNear = hi + Vector3.one * 0.05f;

            foreach (Drawn rd in rider)
            {
                c.RiderTriangles += rd.tris.Length / 3;
                for (int i = 0; i < rd.tris.Length; i += 3)
                {
                    Vector3 a = rd.world[rd.tris[i]], b = rd.world[rd.tris[i + 1]], e = rd.world[rd.tris[i + 2]];
                    Vector3 mn = Vector3.Min(a, Vector3.Min(b, e)), mx = Vector3.Max(a, Vector3.Max(b, e));
                    if (mx.x < near.x || mx.y < near.y || mx.z < near.z || mn.x > farNear.x || mn.y > farNear.y || mn.z > farNear.z) continue;
                    c.NearTriangles++;
                    // A fresh tick per rider triangle means stamp never needs clearing. A board
                    // triangle listed in several cells is still tested only once.
                    int stampAt = ++tick;
                    bool crossed = false;
                    ForCells(mn, mx, cell, key =>
                    {
                        // After the first hit, the remaining cells are skipped. A rider triangle
                        // counts once however many board triangles it cuts.
                        if (crossed || !grid.TryGetValue(key, out var l)) return;
                        foreach (int j in l)
                        {
                            if (stamp[j] == stampAt) continue;
                            stamp[j] = stampAt;
                            if (!TrianglesCross(a, b, e, boardTris[j * 3], boardTris[j * 3 + 1], boardTris[j * 3 + 2])) continue;
                            crossed = true;
                            break;
                        }
                    });
                    if (!crossed) continue;
                    c.Crossings++;
                    string k = rd.name + "/" + rd.triMaterial[i / 3];
                    by.TryGetValue(k, out int n); by[k] = n + 1;
                    // Centroids are summed in the board's frame and divided by the count when
                    // printed, which gives an average position.
                    at.TryGetValue(k, out Vector3 sum); at[k] = sum + boardRoot.InverseTransformPoint((a + b + e) / 3f);
                    // Only the renderer name is checked here, not the submesh material.
                    if (rd.name.StartsWith(MittenMaterial, StringComparison.Ordinal)) handCrossings++;
                }
            }

            var sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in by)
                sb.Append(sb.Length > 0 ? ", " : "").Append(kv.Key).Append(' ').Append(kv.Value).Append(" at board ")
                  .Append((at[kv.Key] / kv.Value).ToString("F3", CultureInfo.InvariantCulture));
            c.CrossingsBy = sb.ToString();

            // The right mitten's distance to the board: each mitten vertex near the board against the
            // nearest board triangle, and its depth above the deck's top or below its underside in the
            // lengthwise bin it is over.
            float handMin = float.MaxValue, handCriticalMax = 0f, handCriticalMin = 0f;
            Quaternion iB = Quaternion.Inverse(boardRoot.rotation);
            Slab(board, boardRoot, out float z0, out float[] binMin, out float[] binMax, out float[] underMin, out float[] underMax);

            foreach (Drawn rd in rider)
                for (int i = 0; i < rd.tris.Length; i += 3)
                    if (!rd.name.StartsWith(MittenMaterial, StringComparison.Ordinal) && !rd.triMaterial[i / 3].StartsWith(MittenMaterial, StringComparison.Ordinal))
                        continue;
                    else
                        for (int j = 0; j < 3; j++)
                        {
                            Vector3 v = rd.world[rd.tris[i + j]];
                            // 0.09 is 0.3 m squared, so only mitten vertices within 30 cm of
                            // rightHand count. With no rightHand, every mitten vertex counts.
                            if (rightHand != null && (v - rightHand.position).sqrMagnitude > 0.09f) continue;
                            if (v.x < near.x || v.y < near.y || v.z < near.z || v.x > farNear.x || v.y > farNear.y || v.z > farNear.z) continue;
                            // Passing the best distance so far shrinks the search box, which is
                            // capped at 6 cm, and can only tighten the result.
                            handMin = Mathf.Min(handMin, Nearest(v, grid, boardTris, cell, handMin));
                            Vector3 q = iB * (v - boardRoot.position);
                            int bin = Mathf.FloorToInt((q.z - z0) / SlabBin);
                            // Empty bins (max <= min) and points outside the bin's width, or past
                            // either end of the deck, are skipped.
                            if (bin < 0 || bin >= binMin.Length || binMax[bin] <= binMin[bin] || q.x < binMin[bin] || q.x > binMax[bin]) continue;
                            // Above the top counts as the deck side and below the underside as the
                            // base side. A point inside the slab marks both sides with 0.1 mm.
                            if (q.y > underMax[bin]) handCriticalMax = Mathf.Max(handCriticalMax, q.y - underMax[bin]);
                            else if (q.y < underMin[bin]) handCriticalMin = Mathf.Max(handCriticalMin, underMin[bin] - q.y);
                            else { handCriticalMax = Mathf.Max(handCriticalMax, 0.0001f); handCriticalMin = Mathf.Max(handCriticalMin, 0.0001f); }
                        }
            // Infinity when no mitten vertex was near the board, which fails HandOk.
            c.HandGap = handMin == float.MaxValue ? float.PositiveInfinity : handMin;
            c.HandDeckSide = handCriticalMax;
            c.HandBaseSide = handCriticalMin;
            // The smaller side is nonzero only when the mitten reaches both past the top and past
            // the underside, or sits inside. Any mitten crossing reads at least 1 mm, which is
            // under MaxThrough's 3 mm.
            c.HandThrough = handCrossings > 0 ? Mathf.Max(Mathf.Min(handCriticalMax, handCriticalMin), 0.001f) : 0f;
            return c;
        }

        /// The deck's own cross-section against the board's own frame: for each lengthwise bin, the
        /// widest span its triangles cover at that section, and the top and the underside at it. Bins
        /// with no triangles keep min > max and are skipped.
        static void Slab(List<Drawn> board, Transform boardRoot, out float z0, out float[] xMin, out float[] xMax, out float[] yMin, out float[] yMax)
        {
            Quaternion inv = Quaternion.Inverse(boardRoot.rotation);
            var tris = new List<Vector3>();
            foreach (Drawn d in board)
                for (int i = 0; i < d.tris.Length; i += 3)
                    if (d.triMaterial[i / 3].StartsWith("Board_", StringComparison.Ordinal))
                        for (int j = 0; j < 3; j++) tris.Add(inv * (d.world[d.tris[i + j]] - boardRoot.position));
            z0 = float.MaxValue; float z1 = float.MinValue;
            foreach (Vector3 p in tris) { z0 = Mathf.Min(z0, p.z); z1 = Mathf.Max(z1, p.z); }
            // For a 1.45 m deck, ceil(145) + 1 = 146 bins. Past 1000 bins (about 10 m), the far
            // end folds into the last bin.
            int n = tris.Count == 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt((z1 - z0) / SlabBin) + 1, 1, 1000);
            xMin = new float[n]; xMax = new float[n]; yMin = new float[n]; yMax = new float[n];
            for (int i = 0; i < n; i++) { xMin[i] = yMin[i] = float.MaxValue; xMax[i] = yMax[i] = float.MinValue; }
            foreach (Vector3 p in tris)
            {
                int bin = Mathf.Clamp(Mathf.FloorToInt((p.z - z0) / SlabBin), 0, n - 1);
                xMin[bin] = Mathf.Min(xMin[bin], p.x); xMax[bin] = Mathf.Max(xMax[bin], p.x);
                yMin[bin] = Mathf.Min(yMin[bin], p.y); yMax[bin] = Mathf.Max(yMax[bin], p.y);
            }
        }

        /// Every cell a box touches.
        static void ForCells(Vector3 mn, Vector3 mx, float cell, Action<long> f)
        {
            // FloorToInt keeps negative coordinates in their own cell; for example, -0.01 / 0.03
            // gives cell -1.
            int x0 = Mathf.FloorToInt(mn.x / cell), y0 = Mathf.FloorToInt(mn.y / cell), z0 = Mathf.FloorToInt(mn.z / cell);
            int x1 = Mathf.FloorToInt(mx.x / cell), y1 = Mathf.FloorToInt(mx.y / cell), z1 = Mathf.FloorToInt(mx.z / cell);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                        f(Key(x, y, z));
        }

        /// <summary>
        /// Each axis keeps its low 21 bits, so negative cells wrap. Cells 2^21 apart (about 62.9 km
        /// at 3 cm) share a key. That only adds candidates, because every pair is still tested
        /// exactly.
        /// </summary>
        static long Key(int x, int y, int z) => ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (long)(z & 0x1FFFFF);

        /// The distance from a point to the nearest board triangle within a few grid cells, or float.MaxValue.
        static float Nearest(Vector3 p, Dictionary<long, List<int>> grid, List<Vector3> bt, float cell, float limit)
        {
            // Search no farther than 6 cm or the caller's limit. Beyond that the result is
            // float.MaxValue.
            float near = Mathf.Min(limit, 0.06f);
            float best = float.MaxValue;
            ForCells(p - Vector3.one * near, p + Vector3.one * near, cell, key =>
            {
                if (!grid.TryGetValue(key, out var l)) return;
                foreach (int j in l)
                {
                    float d = (ClosestOnTriangle(p, bt[j * 3], bt[j * 3 + 1], bt[j * 3 + 2]) - p).magnitude;
                    if (d < best) best = d;
                }
            });
            return best;
        }

        /// Every edge of each triangle tested against the other triangle.
        public static bool TrianglesCross(Vector3 a0, Vector3 a1, Vector3 a2, Vector3 b0, Vector3 b1, Vector3 b2)
            => SegmentCrosses(a0, a1, b0, b1, b2) || SegmentCrosses(a1, a2, b0, b1, b2) || SegmentCrosses(a2, a0, b0, b1, b2)
            || SegmentCrosses(b0, b1, a0, a1, a2) || SegmentCrosses(b1, b2, a0, a1, a2) || SegmentCrosses(b2, b0, a0, a1, a2);

        /// <summary>
        /// Segment p→q against triangle abc. u1 and v are barycentric coordinates, and t is the
        /// position along the segment in [0, 1].
        /// </summary>
        public static bool SegmentCrosses(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 d = q - p, e = b - a, f = c - a;
            Vector3 pvec = Vector3.Cross(d, f);
            float det = Vector3.Dot(e, pvec);
            // Near-parallel segments report no crossing, so coplanar overlapping triangles never
            // count.
            if (Mathf.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 u = p - a;
            float u1 = inv * Vector3.Dot(u, pvec);
            if (u1 < 0f || u1 > 1f) return false;
            Vector3 qv = Vector3.Cross(u, e);
            float v = inv * Vector3.Dot(d, qv);
            if (v < 0f || u1 + v > 1f) return false;
            float t = inv * Vector3.Dot(f, qv);
            return t >= 0f && t <= 1f;
        }

        /// The closest point of a triangle to a point.
        public static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0 && d2 <= 0) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float de = 1f / (va + vb + vc);
            float bb = vb * de, clw = vc * de;
            return a + ab * bb + ac * clw;
        }
    }
}
