/*
 * Reads a binary list of building footprints and turns each into walls, a roof and street-side
 * trim, merging the geometry into one mesh per square tile chosen by the footprint's vertex
 * average. Build parses each record and passes it to House. House picks a kind for each wall and
 * chooses either a pitched roof over the footprint's minimal bounding rectangle or a flat roof
 * inside a parapet, then adds bay windows. Every face goes into the tile's Mesher as its own
 * unshared vertices, and Ears triangulates flat roofs. Once all records are read, each Mesher
 * becomes a GameObject with a renderer and a one-level LODGroup.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Places
{
    public static class PlaceHouses
    {
        /// <summary>
        /// Edge length of the square tiles that group houses; a footprint averaging x=450, y=-10
        /// lands in tile (2, -1).
        /// </summary>
        public const float Tile = 200f;
        /// <summary>
        /// Wall-kind codes that Mesher.Wall stores in the integer part of uv1.y; Roof also compares
        /// the byte house kind against Bay to choose a hipped roof.
        /// </summary>
        const float Side = 0f, Front = 1f, Bay = 2f, Back = 3f, Blank = 4f;

        /// <summary>
        /// Reads fields in exactly the order below, so the stream layout must match it field for
        /// field; returns the triangle count summed over all houses, and every tile object gets the
        /// given layer.
        /// </summary>
        public static int Build(BinaryReader r, Transform parent, Material mat, int layer)
        {
            int n = r.ReadInt32();
            var tiles = new Dictionary<(int, int), Mesher>();

            var trisTotal = 0;

            for (var h = 0; h < n; h++)

            {
                var k = r.ReadInt32();
                var ring = new Vector2[k];
                var c = Vector2.zero;
                for (var i = 0; i < k; i++)
                {
                    ring[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    c += ring[i];
                }
                // c is the plain vertex average, not the area centroid; it is used only to pick
                // the tile.
                c /= k;
                var baseY = r.ReadSingle();
                var floorY = r.ReadSingle();
                var eave = r.ReadSingle();
                var rise = r.ReadSingle();
                // Index of the street edge, running from ring[street] to ring[street + 1]; a
                // negative value means the house has no street edge.
                var street = r.ReadInt32();
                var kind = r.ReadByte();
                // Alpha marks the surface: paint gets 255, trim 128, and House gives snow surfaces
                // 0.
                var paint = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
                var trim = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 128);
                var seed = r.ReadSingle();
                var shadow = r.ReadBoolean();

                var key = (Mathf.FloorToInt(c.x / Tile), Mathf.FloorToInt(c.y / Tile));
                if (!tiles.TryGetValue(key, out var m)) tiles[key] = m = new Mesher();
                // A tile casts shadows if any one of its houses asks for it.
                m.shadow |= shadow;
                var before = m.t.Count;
                House(m, ring, baseY, floorY, eave, rise, street, kind, paint, trim, seed);
                // Triangles are counted from the growth of the index list, three indices each.
                trisTotal += (m.t.Count - before) / 3;
            }

            var root = new GameObject("Houses").transform;
            root.SetParent(parent, false);
            foreach (var kv in tiles)
            {
                var m = kv.Value;
                // 32-bit indices let a tile pass 65535 vertices, which can happen because no
                // vertex is shared between faces.
                var mesh = new Mesh { indexFormat = IndexFormat.UInt32, name = "Houses_" + kv.Key.Item1 + "_" + kv.Key.Item2 };
                mesh.SetVertices(m.v);
                mesh.SetNormals(m.n);
                mesh.SetColors(m.c);
                mesh.SetUVs(0, m.u0);
                mesh.SetUVs(1, m.u1);
                mesh.SetTriangles(m.t, 0);
                mesh.RecalculateBounds();

                var g = new GameObject(mesh.name);
                g.transform.SetParent(root, false);
                g.layer = layer;
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                var rnd = g.AddComponent<MeshRenderer>();
                rnd.sharedMaterial = mat;
                rnd.shadowCastingMode = m.shadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
                rnd.receiveShadows = true;

                var lod = g.AddComponent<LODGroup>();
                // With a single LOD level, the tile renders until its screen height falls below
                // 0.3% and is then culled.
                lod.SetLODs(new[] { new LOD(0.003f, new Renderer[] { rnd }) });
                lod.RecalculateBounds();
            }

            Debug.Log("[Place] houses: " + n + " real buildings near the run, " + trisTotal + " triangles, " + tiles.Count + " tiles");
            return trisTotal;
        }

        /// <summary>
        /// Lifts a footprint point (x, y) to the world point (x, height, y).
        /// </summary>
        static Vector3 X(Vector2 p, float y) => new Vector3(p.x, y, p.y);

        static void House(Mesher m, Vector2[] ring, float baseY, float floorY, float eaveY, float rise,
            int street, byte kind, Color32 paint, Color32 trim, float seed)
        {
            var k = ring.Length;
            var snow = new Color32(236, 240, 246, 0);
            // The generator is seeded from seed times a million, so the same seed repeats the same
            // blank-wall choices.
            var rng = new System.Random(Mathf.FloorToInt(seed * 1e6f));

            var strOut = street >= 0 ? Out(ring[street], ring[(street + 1) % k]) : Vector2.zero;

            Vector2 ctr = Vector2.zero, ax0 = Vector2.right;
            float ha = 0, hb = 0;
            // A pitched roof needs a nonzero kind, a Box rectangle larger than 2 by 2, and a
            // footprint filling more than 85% of it, since the rectangle's area is 4·ha·hb; an
            // L-shape filling 75% gets a flat roof.
            bool boxy = kind != 0 && Box(ring, out ctr, out ax0, out ha, out hb) && Area(ring) > 3.4f * ha * hb;
            // Flat-roofed houses raise their walls 0.7 above the eave to form a parapet.
            var cornice = boxy ? 0f : 0.7f;

            for (var i = 0; i < k; i++)
            {
                var A = ring[i];
                var B = ring[(i + 1) % k];
                var on = Out(A, B);
                // The street edge is Front; an edge whose normal points against the street normal
                // (dot below -0.6, over about 127 degrees apart) is Back; any other edge is Blank
                // with 30% chance, else Side, and only these edges draw from rng.
                var kk = i == street ? Front
                    : street >= 0 && Vector2.Dot(on, strOut) < -0.6f ? Back
                    : rng.NextDouble() < 0.3 ? Blank : Side;
                var top = eaveY + cornice;
                m.Wall(X(A, 0), X(B, 0), baseY, top, baseY, top, floorY, new Vector3(on.x, 0, on.y), paint, kk, seed);
            }

            if (boxy)
            {
                // Without a street edge, the rectangle's long axis stands in for the facade
                // direction.
                Roof(m, ctr, ax0, ha, hb, eaveY, rise, kind, street >= 0 ? strOut : ax0, snow, paint, floorY, seed);
            }
            else
            {
                // The flat roof is the footprint inset by 0.25; ring and roof share indices, so
                // edge i of one matches edge i of the other.
                var roof = Inset(ring, 0.25f);
                var K = new List<Vector3>(k);
                foreach (var Q in roof) K.Add(X(Q, eaveY + 0.05f));
                m.Flat(K, Vector3.up, snow, floorY, seed);
                for (var i = 0; i < k; i++)
                {
                    var A = roof[i];
                    var B = roof[(i + 1) % k];
                    var on = -Out(A, B);
                    // Inner face of the parapet, turned inward with -Out, in trim colour from the
                    // eave to the parapet top.
                    m.Wall(X(A, 0), X(B, 0), eaveY, eaveY + cornice, eaveY, eaveY + cornice, floorY, new Vector3(on.x, 0, on.y), trim, 0f, seed);
                    // Snow-coloured cap across the parapet top, between the outer edge and the
                    // inset edge.
                    m.Quad(X(ring[i], eaveY + cornice), X(A, eaveY + cornice), X(B, eaveY + cornice), X(ring[(i + 1) % k], eaveY + cornice), snow, floorY, seed);
                }

                if (street >= 0)
                {
                    Cornice(m, ring[street], ring[(street + 1) % k], eaveY + 0.12f, eaveY + cornice + 0.05f, trim, floorY, seed);
                }
            }

            // Bay windows need a street edge and more than 5.6 between floor and eave.
            if (street >= 0 && eaveY - floorY > 5.6f)
            {
                var A = ring[street];
                var B = ring[(street + 1) % k];
                var w = Vector2.Distance(A, B);
                if (w >= 4.5f)
                {
                    var top = floorY + 2.9f;
                    var y1 = eaveY - (boxy ? 0.25f : 0.1f);
                    // Walls under 11 wide get one bay at 60% along, 0.42·w wide and capped at 3.6
                    // (w=8 gives 3.36); wider walls get two 3.4-wide bays at 28% and 72%.
                    if (w < 11f)
                    {
                        BayWindow(m, A, B, 0.6f, Mathf.Min(0.42f * w, 3.6f), top, y1, paint, trim, snow, floorY, seed);
                    }
                    else
                    {
                        BayWindow(m, A, B, 0.28f, 3.4f, top, y1, paint, trim, snow, floorY, seed);
                        BayWindow(m, A, B, 0.72f, 3.4f, top, y1, paint, trim, snow, floorY, seed);
                    }
                }
            }
        }

        /// <summary>
        /// Unit right-hand perpendicular of a→b; for a counter-clockwise footprint in (x, y) it
        /// points outward.
        /// </summary>
        static Vector2 Out(Vector2 a, Vector2 b)
        {
            var d = b - a;
            return new Vector2(d.y, -d.x).normalized;
        }

        /// <summary>
        /// Shoelace formula, taken as an absolute value so winding does not matter; a unit square
        /// gives 1.
        /// </summary>
        static float Area(Vector2[] ring)
        {
            float s = 0;
            for (var i = 0; i < ring.Length; i++)
            {
                var p = ring[i];
                var q = ring[(i + 1) % ring.Length];
                s += p.x * q.y - q.x * p.y;
            }
            return Mathf.Abs(0.5f * s);
        }

        /// <summary>
        /// Brute-force minimum-area bounding rectangle: for each edge at least 0.5 long, projects
        /// every point onto the edge direction u and its perpendicular v and keeps the smallest
        /// box. Outputs the centre, the long-axis direction, half-length ha along it and hb across
        /// it. Returns false when no edge is long enough or either side is 2 or shorter.
        /// </summary>
        static bool Box(Vector2[] ring, out Vector2 c, out Vector2 ax, out float ha, out float hb)
        {
            float best = float.MaxValue;
            c = Vector2.zero;
            ax = Vector2.right;
            ha = hb = 0;
            for (var e = 0; e < ring.Length; e++)
            {
                var d = ring[(e + 1) % ring.Length] - ring[e];
                if (d.sqrMagnitude < 0.25f) continue;
                var u = d.normalized;
                var v = new Vector2(-u.y, u.x);
                float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
                foreach (var p in ring)
                {
                    var px = Vector2.Dot(p, u);
                    var py = Vector2.Dot(p, v);
                    x0 = Mathf.Min(x0, px); x1 = Mathf.Max(x1, px);
                    y0 = Mathf.Min(y0, py); y1 = Mathf.Max(y1, py);
                }
                var a = (x1 - x0) * (y1 - y0);
                if (a < best)
                {
                    best = a;
                    var wide = x1 - x0 >= y1 - y0;
                    ax = wide ? u : v;
                    ha = 0.5f * (wide ? x1 - x0 : y1 - y0);
                    hb = 0.5f * (wide ? y1 - y0 : x1 - x0);
                    // Maps the box midpoint in (u, v) back into footprint coordinates.
                    c = u * (0.5f * (x0 + x1)) + v * (0.5f * (y0 + y1));
                }
            }
            return best < float.MaxValue && ha > 1f && hb > 1f;
        }

        /// <summary>
        /// Moves each vertex along the bisector of its two edges' -Out normals so that every edge
        /// shifts by about d.
        /// </summary>
        static Vector2[] Inset(Vector2[] ring, float d)
        {
            var k = ring.Length;
            var o = new Vector2[k];
            for (var i = 0; i < k; i++)
            {
                var a = ring[(i + k - 1) % k];
                var b = ring[i];
                var c = ring[(i + 1) % k];
                var n1 = -Out(a, b);
                var n2 = -Out(b, c);
                var sum = n1 + n2;
                // The distance is d divided by the cosine between the bisector and the edge
                // normal; at a right angle with d=0.25 this is 0.25/0.707 ≈ 0.354. The 0.35 floor
                // and the 3·d cap limit sharp corners, and where the normals cancel the vertex
                // moves by d along the first edge's normal instead.
                var sc = sum.sqrMagnitude < 1e-4f ? 0 : d / Mathf.Max(0.35f, Vector2.Dot(sum.normalized, n1));
                o[i] = b + (sum.sqrMagnitude < 1e-4f ? n1 * d : sum.normalized * Mathf.Min(sc, 3 * d));
            }
            return o;
        }

        /// <summary>
        /// Open-backed box along the street edge, projecting 0.38 outward and 0.15 past each end,
        /// between y0 and y1: front, underside, snow-coloured top and two end faces, each facing
        /// set by its corner order.
        /// </summary>
        static void Cornice(Mesher m, Vector2 a, Vector2 b, float y0, float y1, Color32 trim, float floorY, float seed)
        {
            var n = Out(a, b) * 0.38f;
            var u = (b - a).normalized * 0.15f;
            var A = a - u;
            var B = b + u;
            m.Quad(X(A + n, y0), X(A + n, y1), X(B + n, y1), X(B + n, y0), trim, floorY, seed);
            m.Quad(X(A, y0), X(A + n, y0), X(B + n, y0), X(B, y0), trim, floorY, seed);
            m.Quad(X(A, y1), X(B, y1), X(B + n, y1), X(A + n, y1), new Color32(236, 240, 246, 0), floorY, seed);
            m.Quad(X(A, y0), X(A, y1), X(A + n, y1), X(A + n, y0), trim, floorY, seed);
            m.Quad(X(B + n, y0), X(B + n, y1), X(B, y1), X(B, y0), trim, floorY, seed);
        }

        /// <summary>
        /// Canted bay on wall a→b, centred at fraction at along the wall and bw wide there,
        /// projecting 0.8 with its front corners pulled in by st; for bw 3.4, st is 0.6 and the
        /// front face is 2.2 wide.
        /// </summary>
        static void BayWindow(Mesher m, Vector2 a, Vector2 b, float at, float bw, float y0, float y1,
            Color32 paint, Color32 trim, Color32 snow, float floorY, float seed)
        {
            var u = (b - a).normalized;
            var n = Out(a, b);
            var wall = Vector2.Distance(a, b);
            var st = Mathf.Min(0.6f, bw * 0.25f);
            var proud = 0.8f;
            var c = a + u * (wall * at - 0.5f * bw);
            var d = c + u * bw;
            var e = c + u * st + n * proud;
            var f = d - u * st + n * proud;

            var pts = new[] { c, e, f, d };
            // Carries the running length into u0Start so that texture u continues across all three
            // faces.
            var along = 0f;
            for (var i = 0; i < 3; i++)
            {
                var A = pts[i];
                var B = pts[i + 1];
                var on = Out(A, B);
                m.Wall(X(A, 0), X(B, 0), y0, y1, y0, y1, floorY, new Vector3(on.x, 0, on.y), paint, Bay, seed, along);
                along += Vector2.Distance(A, B);
            }

            // A snow top and a trim underside close the bay.
            m.Quad(X(c, y1), X(d, y1), X(f, y1), X(e, y1), snow, floorY, seed);
            m.Quad(X(c, y0), X(e, y0), X(f, y0), X(d, y0), trim, floorY, seed);

            var eaveW = 0.12f;
            var s = e + n * eaveW - u * 0.06f;
            var t = f + n * eaveW + u * 0.06f;
            var drop = 0.35f;
            // Fascia strip hanging 0.35 below the top, 0.12 ahead of the front corners and 0.06
            // wider on each side.
            m.Quad(X(s, y1 - drop), X(s, y1), X(t, y1), X(t, y1 - drop), trim, floorY, seed);
        }

        /// <summary>
        /// Pitched roof over the rectangle with a 0.3 overhang on every side; along is the axis
        /// more parallel to front, so the ridge runs toward the front and a gable or hip end faces
        /// it.
        /// </summary>
        static void Roof(Mesher m, Vector2 c, Vector2 ax, float ha, float hb, float eaveY, float rise, byte kind,
            Vector2 front, Color32 snow, Color32 paint, float floorY, float seed)
        {
            var an = new Vector2(-ax.y, ax.x);
            var along = Mathf.Abs(Vector2.Dot(ax, front)) >= Mathf.Abs(Vector2.Dot(an, front)) ? ax : an;
            var across = new Vector2(-along.y, along.x);
            var L = (along == ax ? ha : hb) + 0.3f;
            var S = (along == ax ? hb : ha) + 0.3f;
            // Ridge height is rise clamped between 1 and 90% of the half-span.
            var r = Mathf.Clamp(rise, 1f, 0.9f * S);

            var yE = eaveY;
            var yR = eaveY + r;
            var A = c - along * L - across * S;
            var B = c + along * L - across * S;
            var D = c + along * L + across * S;
            var E = c - along * L + across * S;
            // Kind 2 makes a hip: each ridge end moves in by min(S, 0.6·L), so L=6 and S=4 give a
            // ridge from -2.4 to 2.4; other kinds keep the full-length ridge.
            var hip = kind == Bay ? Mathf.Min(S, L * 0.6f) : 0f;
            var peakA = c - along * (L - hip);
            var peakB = c + along * (L - hip);

            m.Quad(X(A, yE), X(peakA, yR), X(peakB, yR), X(B, yE), snow, floorY, seed);
            m.Quad(X(D, yE), X(peakB, yR), X(peakA, yR), X(E, yE), snow, floorY, seed);

            if (kind == Bay)
            {
                m.Triangle(X(A, yE), X(E, yE), X(peakA, yR), snow, floorY, seed);
                m.Triangle(X(D, yE), X(B, yE), X(peakB, yR), snow, floorY, seed);
            }
            else
            {
                // Gable triangles are moved 0.3 inward so they sit back at the wall line under the
                // overhang, in house colour with alpha 128.
                var shadow = new Color32(paint.r, paint.g, paint.b, 128);
                m.Triangle(X(A + along * 0.3f, yE), X(E + along * 0.3f, yE), X(peakA + along * 0.3f, yR), shadow, floorY, seed);
                m.Triangle(X(D - along * 0.3f, yE), X(B - along * 0.3f, yE), X(peakB - along * 0.3f, yR), shadow, floorY, seed);
            }

            // Dark underside across the whole overhang rectangle.
            m.Quad(X(B, yE), X(D, yE), X(E, yE), X(A, yE), new Color32(70, 66, 62, 128), floorY, seed);
        }

        /// <summary>
        /// True only when p lies strictly left of all three edges a→b, b→d and d→a in x and z, so
        /// points on an edge do not count.
        /// </summary>
        static bool Inside(int p, int a, int b, int d, ref RingRef c)
        {
            var s1 = (c.ring[b].x - c.ring[a].x) * (c.ring[p].z - c.ring[a].z) - (c.ring[b].z - c.ring[a].z) * (c.ring[p].x - c.ring[a].x);
            var s2 = (c.ring[d].x - c.ring[b].x) * (c.ring[p].z - c.ring[b].z) - (c.ring[d].z - c.ring[b].z) * (c.ring[p].x - c.ring[b].x);
            var s3 = (c.ring[a].x - c.ring[d].x) * (c.ring[p].z - c.ring[d].z) - (c.ring[a].z - c.ring[d].z) * (c.ring[p].x - c.ring[d].x);
            return s1 > 0 && s2 > 0 && s3 > 0;
        }

        /// <summary>
        /// Ear clipping in x and z: each pass yields the first convex vertex (Turn above 1e-5)
        /// whose triangle holds no other remaining vertex, then removes it. Convexity is positive
        /// only for counter-clockwise turns in (x, z). The loop stops when a pass finds no ear or
        /// after 4096 clips, and the leftover is yielded only if exactly three vertices remain.
        /// </summary>
        static IEnumerable<(int a, int b, int c)> Ears(IList<Vector3> ring)
        {
            var c = new RingRef { ring = ring };
            var V = new List<int>();
            for (var i = 0; i < c.ring.Count; i++) V.Add(i);
            for (var n = 0; V.Count > 3 && n < 4096; n++)
            {
                var ear = false;
                for (var i = 0; i < V.Count; i++)
                {
                    var prev = V[(i + V.Count - 1) % V.Count];
                    var cur = V[i];
                    var next = V[(i + 1) % V.Count];
                    if (Turn(prev, cur, next, ref c) <= 1e-5f) continue;
                    var free = true;
                    foreach (var o in V)
                    {
                        if (o == prev || o == cur || o == next) continue;
                        if (Inside(o, prev, cur, next, ref c)) { free = false; break; }
                    }
                    if (!free) continue;
                    yield return (prev, cur, next);
                    V.RemoveAt(i);
                    ear = true;
                    break;
                }
                if (!ear) break;
            }
            if (V.Count == 3) yield return (V[0], V[1], V[2]);
        }

        /// <summary>
        /// Wraps the list so the helpers can take it by ref.
        /// </summary>
        struct RingRef
        {
            public IList<Vector3> ring;
        }

        /// <summary>
        /// Cross product of (b−a) and (d−a) in x and z; positive for a counter-clockwise turn.
        /// </summary>
        static float Turn(int a, int b, int d, ref RingRef c) =>
            (c.ring[b].x - c.ring[a].x) * (c.ring[d].z - c.ring[a].z) -
            (c.ring[b].z - c.ring[a].z) * (c.ring[d].x - c.ring[a].x);

        /// <summary>
        /// Parallel vertex streams for one tile (position, normal, colour, uv0, uv1) plus triangle
        /// indices; Add appends to all five, so they stay the same length.
        /// </summary>
        sealed class Mesher
        {
            public readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            public readonly List<Color32> c = new List<Color32>();
            public readonly List<Vector2> u0 = new List<Vector2>(), u1 = new List<Vector2>();
            public readonly List<int> t = new List<int>();
            public bool shadow;

            public void Tri(int a, int b, int d, Vector3 nrm)
            {
                // Swaps the last two indices when the triangle's cross-product normal points away
                // from nrm, so the front side follows nrm.
                if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[d] - v[a]), nrm) < 0) { var k = b; b = d; d = k; }
                t.Add(a); t.Add(b); t.Add(d);
            }

            public int Add(Vector3 p, Vector3 nrm, Color32 col, Vector2 uv, Vector2 face)
            {
                v.Add(p); n.Add(nrm); c.Add(col); u0.Add(uv); u1.Add(face);
                return v.Count - 1;
            }

            public void Wall(Vector3 a, Vector3 b, float ya0, float ya1, float yb0, float yb1, float floorY,
                Vector3 nrm, Color32 col, float kind, float seed, float u0Start = 0)
            {
                var run = Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
                // uv1 packs the wall length and kind + seed·0.999; with seed in [0,1) the integer
                // part stays the kind, so Back with seed 0.5 gives 3.4995.
                var face = new Vector2(run, kind + seed * 0.999f);
                // uv0 holds the distance along the wall from u0Start and the height above floorY.
                var p0 = Add(new Vector3(a.x, ya0, a.z), nrm, col, new Vector2(u0Start, ya0 - floorY), face);
                var p1 = Add(new Vector3(a.x, ya1, a.z), nrm, col, new Vector2(u0Start, ya1 - floorY), face);
                var p2 = Add(new Vector3(b.x, yb1, b.z), nrm, col, new Vector2(u0Start + run, yb1 - floorY), face);
                var p3 = Add(new Vector3(b.x, yb0, b.z), nrm, col, new Vector2(u0Start + run, yb0 - floorY), face);
                Tri(p0, p1, p2, nrm);
                Tri(p0, p2, p3, nrm);
            }

            /// <summary>
            /// Vertices take world x and z as uv0, and Ears supplies the triangles, each faced
            /// along nrm.
            /// </summary>
            public void Flat(IList<Vector3> ring, Vector3 nrm, Color32 col, float floorY, float seed)
            {
                var idx = new List<int>(ring.Count);
                foreach (var q in ring)
                    idx.Add(Add(q, nrm, col, new Vector2(q.x, q.z), new Vector2(0, 0 + seed * 0.999f)));
                foreach (var (a, b, cc) in Ears(ring))
                    Tri(idx[a], idx[b], idx[cc], nrm);
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 cc, Vector3 d, Color32 col, float floorY, float seed)
            {
                // The normal comes from the first three corners with no flip, so corner order sets
                // the facing; u is always 0.
                var nrm = Vector3.Cross(b - a, cc - a).normalized;
                var face = new Vector2(0, 0 + seed * 0.999f);
                var p0 = Add(a, nrm, col, new Vector2(0, a.y - floorY), face);
                var p1 = Add(b, nrm, col, new Vector2(0, b.y - floorY), face);
                var p2 = Add(cc, nrm, col, new Vector2(0, cc.y - floorY), face);
                var p3 = Add(d, nrm, col, new Vector2(0, d.y - floorY), face);
                t.Add(p0); t.Add(p1); t.Add(p2); t.Add(p0); t.Add(p2); t.Add(p3);
            }

            /// <summary>
            /// Same as Quad, for a single triangle.
            /// </summary>
            public void Triangle(Vector3 a, Vector3 b, Vector3 cc, Color32 col, float floorY, float seed)
            {
                var nrm = Vector3.Cross(b - a, cc - a).normalized;
                var face = new Vector2(0, 0 + seed * 0.999f);
                t.Add(Add(a, nrm, col, new Vector2(0, a.y - floorY), face));
                t.Add(Add(b, nrm, col, new Vector2(0, b.y - floorY), face));
                t.Add(Add(cc, nrm, col, new Vector2(0, cc.y - floorY), face));
            }
        }
    }
}
