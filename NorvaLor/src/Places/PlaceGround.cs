/*
 * Reads a gzip-compressed binary ground file once in Awake and turns it into scene objects: a hill
 * height map becomes chunked meshes with three detail levels and colliders, a surrounding ground
 * grid is meshed with a rectangular hole, and building boxes are merged into one mesh per tile.
 * The stream is read strictly in order (hill, far ground, town, then houses for newer versions),
 * so each Build method must consume exactly its own section. The hill and far grids are kept in
 * fields because the building pass samples their shade through ShadeAt, and PlaceCover receives
 * the hill map afterwards. Subscribers to Built are called once everything is in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Places
{
    /// <summary>
    /// The Ground scene's terrain, made inside Unity from the packed ground data.
    /// The hill height map becomes chunked meshes with three LOD levels and a
    /// MeshCollider each, so the places are walkable. The ground around the city is
    /// one more set of meshes, and the town's buildings are boxes put together into
    /// one mesh per tile.
    /// </summary>
    public sealed class PlaceGround : MonoBehaviour
    {
        /// <summary>
        /// Compressed ground file; with no asset assigned, Awake returns at once and builds
        /// nothing, and Built is never raised.
        /// </summary>
        public TextAsset data;
        public Material hill, city, cityGround, tuft, rock, beacon, house, track, drift;

        /// <summary>
        /// Invoked at the end of a successful Awake with the finished ground; being static, it is
        /// shared by every PlaceGround instance.
        /// </summary>
        public static Action<PlaceGround> Built;
        /// <summary>
        /// Sums hill triangles at the finest level (two per grid cell, skirts not included) plus
        /// whatever PlaceHouses.Build returns; the town boxes are not counted.
        /// </summary>
        public int Triangles { get; private set; }

        public int groundLayer = 9, cityLayer = 10;
        /// <summary>
        /// Hill chunk size in grid cells; it must be positive or the chunk loops in BuildHill never
        /// advance.
        /// </summary>
        public int piece = 64;
        public float cityTile = 640f;
        /// <summary>
        /// Format version from the header: 2 and up adds the per-sample bake and the cover pass, 3
        /// and up adds a houses section after the town.
        /// </summary>
        int version;

        // The hill map the chunks were built from; kept so the cover can be built
        // over the same terrain, and so ShadeAt can read the bake.
        float[] hillH;
        Color32[] hillCol;
        Vector2[] hillBake;
        int hillNx, hillNz;
        float hillX0, hillZ0, hillStep;

        /// <summary>
        /// One value per far-ground sample, taken from the alpha byte of its colour and scaled to
        /// 0..1; only ShadeAt reads it.
        /// </summary>
        float[] farShade;
        int farNx, farNz;
        float farX0, farZ0, farStep;

        /// <summary>
        /// Parallel vertex streams for one town tile: Box fills v, n, c and t, and BuildTown then
        /// pads u so that all four vertex lists end up the same length for SetVertices, SetNormals,
        /// SetColors and SetUVs.
        /// </summary>
        sealed class Tile
        {
            public List<Vector3> v = new List<Vector3>();
            public List<Vector3> n = new List<Vector3>();
            public List<Color32> c = new List<Color32>();
            public List<Vector2> u = new List<Vector2>();
            public List<int> t = new List<int>();
        }

        void Awake()
        {
            if (data == null) return;
            var watch = Stopwatch.StartNew();

            using (MemoryStream stream = new MemoryStream(data.bytes))
            using (GZipStream zip = new GZipStream(stream, CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(zip))
            {
                // A wrong header logs an error and returns before any geometry is made, so Built
                // is not raised.
                if (r.ReadInt32() != 0x50474E44) { UnityEngine.Debug.LogError("[Place] ground data: not a ground file"); return; }
                version = r.ReadInt32();

                // BuildHill and BuildFar must run before BuildTown, because BuildTown calls
                // ShadeAt, which reads the hill bake and farShade that these two store.
                BuildHill(r);
                BuildFar(r);
                BuildTown(r);
                // The houses section is read only when the version allows it and a house material
                // is set; with no material its bytes are left unread, which is harmless because
                // nothing is read after it.
                if (version >= 3 && house != null)
                    Triangles += PlaceHouses.Build(r, transform, house, cityLayer);
            }

            // Runs after the reader is closed; it works only from the hill fields stored by
            // BuildHill.
            if (version >= 2)
                PlaceCover.Build(this, hillH, hillCol, hillBake, hillNx, hillNz, hillX0, hillZ0, hillStep, piece,
                                 tuft, rock, groundLayer, track, drift);
            UnityEngine.Debug.Log("[Place] ground made in " + watch.ElapsedMilliseconds + " ms: "
                + Triangles + " triangles at the finest level");
            // Copied to a local first so the null check and the call see the same delegate.
            var made = Built;
            if (made != null) made(this);
        }

        // Bilinear over the hill's bake where the hill covers the point, otherwise over
        // the far ground's shade; 0 outside both.
        public float ShadeAt(float x, float z)
        {
            // Grid coordinates in samples, e.g. hillX0 = 0, hillStep = 2, x = 3 gives gx = 1.5, so
            // ix = 1 and the blend weight ex = 0.5 between samples 1 and 2.
            float gx = (x - hillX0) / hillStep, gz = (z - hillZ0) / hillStep;
            // The upper bounds are strict against n - 1 so that o + 1 and o + hillNx + 1 stay
            // inside the arrays; only the first bake channel (x) is used as shade.
            if (hillBake != null && gx >= 0 && gz >= 0 && gx < hillNx - 1 && gz < hillNz - 1)
            {
                int ix = (int)gx, iz = (int)gz;
                float ex = gx - ix, ez = gz - iz;
                int o = iz * hillNx + ix;
                return Mathf.Lerp(Mathf.Lerp(hillBake[o].x, hillBake[o + 1].x, ex),
                                  Mathf.Lerp(hillBake[o + hillNx].x, hillBake[o + hillNx + 1].x, ex), ez);
            }
            // Before BuildFar has run, or for points outside the hill, this returns 0 when no far
            // grid exists.
            if (farShade == null) return 0;
            {
                float fx = (x - farX0) / farStep, fz = (z - farZ0) / farStep;
                // Points on or past the last row or column fall outside, as with the hill test,
                // and give 0.
                if (fx < 0 || fz < 0 || fx >= farNx - 1 || fz >= farNz - 1) return 0;
                int ix = (int)fx, iz = (int)fz;
                float ex = fx - ix, ez = fz - iz;
                int o = iz * farNx + ix;
                return Mathf.Lerp(Mathf.Lerp(farShade[o],     farShade[o + 1],     ex),
                                  Mathf.Lerp(farShade[o + farNx], farShade[o + farNx + 1], ex), ez);
            }
        }

        // Screen heights at which each hill LOD level gives way to the next.
        static readonly float[] piLevels = { 0.300f, 0.090f, 0f };
        /// <summary>
        /// Reads the hill section: size, origin and spacing, then nx*nz heights, nx*nz RGBA
        /// colours, and, for version 2 and up, nx*nz two-byte bake samples, each byte scaled to
        /// 0..1.
        /// </summary>
        void BuildHill(BinaryReader r)
        {
            int nx = r.ReadInt32(), nz = r.ReadInt32();
            float x0 = r.ReadSingle(), z0 = r.ReadSingle(), step = r.ReadSingle();
            float[] h = new float[nx * nz];
            for (int i = 0; i < h.Length; ++i) h[i] = r.ReadSingle();
            Color32[] col = new Color32[nx * nz];
            byte[] rgba = r.ReadBytes(nx * nz * 4);
            for (int i = 0; i < col.Length; ++i) col[i] = new Color32(rgba[4 * i], rgba[4 * i + 1], rgba[4 * i + 2], rgba[4 * i + 3]);
            // The bake, two bytes a sample; older files have none and stay at zero.
            Vector2[] bake = new Vector2[nx * nz];
            if (version >= 2)
            {
                byte[] bake2 = r.ReadBytes(nx * nz * 2);
                for (int i = 0; i < bake.Length; ++i) bake[i] = new Vector2(bake2[2 * i] / 255f, bake2[2 * i + 1] / 255f);
            }
            // The arrays are kept by reference, so PlaceCover and ShadeAt see exactly what the
            // meshes were built from.
            hillH = h; hillCol = col;
            hillBake = bake; hillNx = nx; hillNz = nz; hillX0 = x0; hillZ0 = z0; hillStep = step;

            // Normals come from central differences of the height map, so all detail levels of a
            // chunk share the same smooth normals.
            Vector3[] nrm = new Vector3[nx * nz];
            for (int j = 0; j < nz; ++j)
                for (int i = 0; i < nx; ++i)
                {
                    // At the borders the neighbour index is clamped, turning the central
                    // difference into a one-sided one: at i = 0, il = 0 and ir = 1, so the divisor
                    // is one step instead of two.
                    int il = Mathf.Max(0, i - 1), ir = Mathf.Min(nx - 1, i + 1);
                    int jl = Mathf.Max(0, j - 1), jr = Mathf.Min(nz - 1, j + 1);
                    float dhdx = (h[j * nx + ir] - h[j * nx + il]) / ((ir - il) * step);
                    float dhdz = (h[jr * nx + i] - h[jl * nx + i]) / ((jr - jl) * step);
                    nrm[j * nx + i] = new Vector3(-dhdx, 1f, -dhdz).normalized;
                }

            Transform parent = new GameObject("Hill").transform;
            parent.SetParent(transform, false);
            // Distinct from the static piLevels, so the array handed to each LOD is a separate
            // copy.
            float[] ranges = { piLevels[0], piLevels[1], piLevels[2] };

            // Chunks cover cells, not samples, hence nx - 1; e.g. nx = 150 and piece = 64 give
            // chunks starting at 0, 64 and 128, the last only min(64, 21) = 21 cells wide.
            for (int jStart = 0; jStart < nz - 1; jStart += piece)
                for (int iStart = 0; iStart < nx - 1; iStart += piece)
                {
                    int cw = Mathf.Min(piece, nx - 1 - iStart), ch = Mathf.Min(piece, nz - 1 - jStart);
                    GameObject go = new GameObject("Hill_" + iStart / piece + "_" + jStart / piece);
                    go.transform.SetParent(parent, false);
                    go.layer = groundLayer;
                    LOD[] lods = new LOD[piLevels.Length];
                    Mesh best = null;
                    for (int lv = 0; lv < piLevels.Length; lv++)
                    {
                        // Level lv samples every 1, 2 or 4 cells.
                        Mesh m = GridMesh(h, nrm, col, bake, nx, x0, z0, step, iStart, jStart, cw, ch, 1 << lv);
                        // Only the finest mesh is counted and kept for the collider, so walking
                        // follows full detail whatever level is drawn.
                        if (lv == 0) { best = m; Triangles += cw * ch * 2; }
                        GameObject kid = new GameObject("L" + lv);
                        kid.transform.SetParent(go.transform, false);
                        kid.layer = groundLayer;
                        kid.AddComponent<MeshFilter>().sharedMesh = m;
                        MeshRenderer mr = kid.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = hill;
                        // Only the finest level casts shadows, so shadows do not change as the LOD
                        // switches.
                        mr.shadowCastingMode = lv == 0 ? ShadowCastingMode.On : ShadowCastingMode.Off;
                        // The last transition height is 0, so the coarsest level is never culled.
                        lods[lv] = new LOD(ranges[lv], new Renderer[] { mr });
                    }
                    go.AddComponent<MeshCollider>().sharedMesh = best;
                    LODGroup group = go.AddComponent<LODGroup>();
                    group.SetLODs(lods);
                    // Bounds are recomputed after SetLODs so the group's size matches its child
                    // renderers.
                    group.RecalculateBounds();
                }
        }

        // One piece at one detail: a vertex every st cells, clamped to the piece's
        // edge, so neighbouring pieces meet on the same positions. Edge skirts hide
        // the seams where adjacent pieces run different detail. The bake rides along
        // on the first UV set, indexed the same as everything else.
        static Mesh GridMesh(float[] h, Vector3[] nrm, Color32[] col, Vector2[] bake, int nx, float x0, float z0, float step,
                                     int pi, int pj, int ci, int cj, int st)
        {
            // Vertices per row is the number of strides rounded up plus one; e.g. ci = 21 and st =
            // 4 give (21 + 3) / 4 + 1 = 7, at cells 0, 4, 8, 12, 16, 20 and 21 after clamping.
            int sx = (ci + st - 1) / st + 1, sz = (cj + st - 1) / st + 1;
            List<Vector3> v = new List<Vector3>(sx * sz + (sx + sz) * 4),
                          n = new List<Vector3>(sx * sz + (sx + sz) * 4);
            List<Color32> c = new List<Color32>(sx * sz + (sx + sz) * 4);
            List<Vector2> u = new List<Vector2>(sx * sz + (sx + sz) * 4);
            List<int> t = new List<int>(sx * sz * 6 + (sx + sz) * 4 * 6);

            void Skirt(List<int> edge)
            {
                // Each call appends copies of the given edge vertices, lowered by 3 units, and
                // joins them to the originals with a strip; it must run after the grid is filled
                // because it reads v, n, c and u by index.
                int newBase = v.Count;
                foreach (int e in edge)
                {
                    v.Add(v[e] + Vector3.down * 3f);
                    n.Add(n[e]); c.Add(c[e]); u.Add(u[e]);
                }
                for (int k = 0; k < edge.Count - 1; ++k)
                {
                    int p = edge[k], q = edge[k + 1], p2 = newBase + k, q2 = newBase + k + 1;
                    // Wound both ways, so the skirt shows from either side.
                    t.Add(p); t.Add(q); t.Add(p2); t.Add(q); t.Add(q2); t.Add(p2);
                    t.Add(p); t.Add(p2); t.Add(q); t.Add(q); t.Add(p2); t.Add(q2);
                }
            }

            for (int j = 0; j < sz; ++j)
                for (int i = 0; i < sx; ++i)
                {
                    // Clamping to ci makes the last column land exactly on the chunk border, so
                    // neighbours built from the same samples share edge positions at every level.
                    int gi = pi + Mathf.Min(i * st, ci), gj = pj + Mathf.Min(j * st, cj);
                    v.Add(new Vector3(x0 + gi * step, h[gj * nx + gi], z0 + gj * step));
                    n.Add(nrm[gj * nx + gi]);
                    c.Add(col[gj * nx + gi]);
                    u.Add(bake[gj * nx + gi]);
                }
            for (int j = 0; j < sz - 1; ++j)
                for (int i = 0; i < sx - 1; ++i)
                {
                    int p = j * sx + i;
                    // Two triangles per grid cell, indexing the row-major vertex layout of sx
                    // vertices per row.
                    t.Add(p); t.Add(p + sx); t.Add(p + 1);
                    t.Add(p + 1); t.Add(p + sx); t.Add(p + sx + 1);
                }

            var sn = new List<int>(); var ss = new List<int>(); var sw = new List<int>(); var se = new List<int>();
            // Row 0, the last row, the first column and the last column; corner vertices appear in
            // two lists and so get two skirt copies.
            for (int i = 0; i < sx; ++i) { sn.Add(i); ss.Add((sz - 1) * sx + i); }
            for (int j = 0; j < sz; ++j) { sw.Add(j * sx); se.Add(j * sx + sx - 1); }
            Skirt(sn); Skirt(ss); Skirt(sw); Skirt(se);

            Mesh m = new Mesh();
            // 32-bit indices, so meshes are not limited to 65535 vertices.
            m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(v); m.SetNormals(n); m.SetColors(c); m.SetUVs(0, u);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Reads the far-ground section: size, origin and spacing, a rectangle (kx0..kx1 by
        /// kz0..kz1) left without triangles, a height threshold, and the chunk size s, which must
        /// be positive for the loops to advance.
        /// </summary>
        void BuildFar(BinaryReader r)
        {
            int nx = r.ReadInt32(), nz = r.ReadInt32();
            float x0 = r.ReadSingle(), z0 = r.ReadSingle(), step = r.ReadSingle();
            float kx0 = r.ReadSingle(), kx1 = r.ReadSingle(), kz0 = r.ReadSingle(), kz1 = r.ReadSingle();
            float cityTop = r.ReadSingle();
            int s = r.ReadInt32();

            float[] h = new float[nx * nz];
            for (int i = 0; i < h.Length; ++i) h[i] = r.ReadSingle();
            byte[] rgba = r.ReadBytes(nx * nz * 4);
            farShade = new float[nx * nz];
            // The shade is the alpha byte of each colour; the full RGBA is still used as vertex
            // colour below.
            for (int i = 0; i < farShade.Length; ++i) farShade[i] = rgba[4 * i + 3] / 255f;
            farNx = nx; farNz = nz; farX0 = x0; farZ0 = z0; farStep = step;

            Transform parent = new GameObject("City Ground").transform;
            parent.SetParent(transform, false);
            for (int jStart = 0; jStart < nz - 1; jStart += s)
                for (int iStart = 0; iStart < nx - 1; iStart += s)
                {
                    int cw = Mathf.Min(s, nx - 1 - iStart), ch = Mathf.Min(s, nz - 1 - jStart);
                    int vw = cw + 1;
                    List<Vector3> v = new List<Vector3>();
                    List<Color32> c = new List<Color32>();
                    List<int> t = new List<int>();
                    // A chunk is built only if at least one of its samples lies above cityTop - 5;
                    // otherwise it is skipped entirely.
                    bool any = false;
                    for (int jj = 0; jj <= ch; ++jj)
                        for (int ii = 0; ii <= cw; ++ii)
                        {
                            int gi = iStart + ii, gj = jStart + jj;
                            int o = gj * nx + gi;
                            if (h[o] > cityTop - 5f) any = true;
                            v.Add(new Vector3(x0 + gi * step, h[o], z0 + gj * step));
                            c.Add(new Color32(rgba[4 * o], rgba[4 * o + 1], rgba[4 * o + 2], rgba[4 * o + 3]));
                        }
                    if (!any) continue;
                    for (int jj = 0; jj < ch; ++jj)
                        for (int ii = 0; ii < cw; ++ii)
                        {
                            // Cells whose centre lies inside the kept rectangle are left open.
                            float cx = x0 + (iStart + ii + 0.5f) * step, cz = z0 + (jStart + jj + 0.5f) * step;
                            // A strict test on cell centres, so cells straddling the rectangle
                            // edge keep their triangles.
                            if (cx > kx0 && cx < kx1 && cz > kz0 && cz < kz1) continue;
                            int q = jj * vw + ii;
                            t.Add(q); t.Add(q + vw); t.Add(q + 1);
                            t.Add(q + 1); t.Add(q + vw); t.Add(q + vw + 1);
                        }
                    // A chunk lying wholly inside the open rectangle yields no triangles and no
                    // object, though its vertices were gathered.
                    if (t.Count == 0) continue;
                    Mesh m = new Mesh();
                    m.indexFormat = IndexFormat.UInt32;
                    m.SetVertices(v); m.SetColors(c); m.SetTriangles(t, 0);
                    // Normals are computed from the mesh, since this section carries no normals.
                    m.RecalculateNormals(); m.RecalculateBounds();
                    GameObject go = new GameObject("City_" + iStart + "_" + jStart);
                    go.transform.SetParent(parent, false);
                    go.layer = cityLayer;
                    go.AddComponent<MeshFilter>().sharedMesh = m;
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    // Falls back to the city material when no separate ground material is set.
                    mr.sharedMaterial = cityGround != null ? cityGround : city;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
        }

        // The town's buildings, binned into tiles cityTile metres across, one mesh per
        // tile, all vertex colour.
        void BuildTown(BinaryReader r)
        {
            // Each building record is three floats of position, yaw, width, depth, height, then
            // three wall bytes and three roof bytes.
            int n = r.ReadInt32();
            var tiles = new Dictionary<(int, int), Tile>();
            var roofLights = new List<PlaceLights.Light>();
            for (int k = 0; k < n; ++k)
            {
                Vector3 pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // yaw is used as an angle in radians. width, depth and height become Box's w, d and h.
                float yaw = r.ReadSingle(), width = r.ReadSingle(), depth = r.ReadSingle(), height = r.ReadSingle();
                Color32 wall = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 255);
                // Wall colours get alpha 255 and roof colours alpha 0, so the two can be told
                // apart per vertex.
                Color32 rf = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), 0);

                // Tiles are keyed by floored position; e.g. with cityTile 640, x = -10 gives -1
                // and x = 700 gives 1.
                var key = (Mathf.FloorToInt(pos.x / cityTile), Mathf.FloorToInt(pos.z / cityTile));
                Tile tm;
                if (!tiles.TryGetValue(key, out tm)) tiles[key] = tm = new Tile();

                // Box appends vertices, normals, colours and triangles to the tile but no UVs; the
                // loop below fills exactly the UVs for the vertices just added.
                Box(tm, pos, new Vector2(Mathf.Cos(yaw), Mathf.Sin(yaw)), width, depth, height, wall, rf);

                // The ground's shade under the building, halved for tall ones, and a
                // per-building hash in the second coordinate, raised by 2 for tall ones.
                float shade = ShadeAt(pos.x, pos.z) * (height > 30f ? 0.5f : 1f);
                // The index is multiplied, reinterpreted as unsigned, shifted down to 24 bits and
                // divided by 2^24, giving a value in [0, 1) that differs between buildings.
                float hash = ((uint)(k * -1640531535) >> 8) / 16777216f;
                // E.g. hash 0.25 and height 40 give 2.25; buildings 30 m or lower keep the plain
                // hash below 1.
                float warn = hash + (height > 30f ? 2f : 0f);
                // Every vertex of one building carries the same (shade, warn) pair.
                for (int lt = tm.u.Count; lt < tm.v.Count; lt++) tm.u.Add(new Vector2(shade, warn));
                // Two pulsing red roof lights on every building over 45 m, at night.
                if (height > 45f && PlaceBoot.Night)
                {
                    // PlaceBoot.Night is read once, while the scene is built. The two lights sit
                    // 1.5 m above the top, 0.4 * width to either side of the centre along the
                    // facing. Both use the building's hash as phase, so they blink together.
                    Vector3 facing = new Vector3(Mathf.Cos(yaw), 0, Mathf.Sin(yaw));
                    for (int side = -1; side <= 1; side += 2)
                        roofLights.Add(new PlaceLights.Light
                        {
                            pos = pos + Vector3.up * (height + 1.5f) + facing * (side * 0.4f * width),
                            color = new Color(1f, 0.06f, 0.02f), pulse = true, radius = 1.2f, phase = hash
                        });
                }
            }
            // Lights are made only if some building qualified and a beacon material is set; the
            // log line still reports the count.
            if (roofLights.Count > 0 && beacon != null)
                PlaceLights.Show(PlaceLights.Build(roofLights, "RoofBeacons"), beacon, transform, cityLayer);
            UnityEngine.Debug.Log("[Place] town: " + n + " buildings, " + roofLights.Count + " roof lights");

            Transform parent = new GameObject("Buildings").transform;
            parent.SetParent(transform, false);
            // One mesh and object per non-empty tile; tiles exist only where a building was
            // placed.
            foreach (var kv in tiles)
            {
                Tile tm = kv.Value;
                Mesh m = new Mesh();
                m.indexFormat = IndexFormat.UInt32;
                m.SetVertices(tm.v); m.SetNormals(tm.n); m.SetColors(tm.c); m.SetUVs(0, tm.u);
                m.SetTriangles(tm.t, 0);
                m.RecalculateBounds();
                GameObject go = new GameObject("Town_" + kv.Key.Item1 + "_" + kv.Key.Item2);
                go.transform.SetParent(parent, false);
                go.layer = cityLayer;
                go.AddComponent<MeshFilter>().sharedMesh = m;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = city;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                // One full-detail level, culled once the tile is small on screen.
                LODGroup group = go.AddComponent<LODGroup>();
                // With a single level, the renderer is culled once the tile covers less than 0.004
                // of the screen height.
                group.SetLODs(new LOD[] { new LOD(0.004f, new Renderer[] { mr }) });
                group.RecalculateBounds();
            }
        }

        /// <summary>
        /// Appends one building to the tile: four walls around the rotated footprint, then either a
        /// flat roof for buildings over 16 high or a gabled roof whose ridge runs along dir.
        /// </summary>
        static void Box(Tile tm, Vector3 c, Vector2 dir, float w, float d, float h, Color32 wall, Color32 roof)
        {
            // Vertices a and b get colour ca, q and p get cb; for walls this gives a darker foot
            // blending to the wall colour at the top.
            void Quad(Vector3 a, Vector3 b, Vector3 q, Vector3 p, Vector3 nrm, Color32 ca, Color32 cb)
            {
                int i = tm.v.Count;
                tm.v.Add(a); tm.v.Add(b); tm.v.Add(q); tm.v.Add(p);
                for (int k = 0; k < 4; ++k) tm.n.Add(nrm);
                tm.c.Add(ca); tm.c.Add(ca); tm.c.Add(cb); tm.c.Add(cb);
                tm.t.Add(i); tm.t.Add(i + 2); tm.t.Add(i + 1);
                tm.t.Add(i); tm.t.Add(i + 3); tm.t.Add(i + 2);
            }

            // u runs along the width and w2 along the depth, at right angles to it in the
            // horizontal plane.
            Vector3 u = new Vector3(dir.x, 0, dir.y), w2 = new Vector3(dir.y, 0, -dir.x);
            Vector3 e = u * (0.5f * w), f = w2 * (0.5f * d), g = Vector3.up * h;
            // Footprint corners in order around the box, so consecutive pairs form the four walls.
            Vector3 a0 = c - e - f, a1 = c + e - f, a2 = c + e + f, a3 = c - e + f;
            // Darker at the foot of each wall.
            Color32 bottom = new Color32((byte)(wall.r * 0.82f), (byte)(wall.g * 0.82f), (byte)(wall.b * 0.82f), 255);
            // The foot colour is the wall colour scaled by 0.82; e.g. a red of 200 becomes 164.
            Quad(a0, a1, a1 + g, a0 + g, -w2, bottom, wall);
            Quad(a1, a2, a2 + g, a1 + g, u, bottom, wall);
            Quad(a2, a3, a3 + g, a2 + g, w2, bottom, wall);
            Quad(a3, a0, a0 + g, a3 + g, -u, bottom, wall);

            if (h > 16f)
            {
                Quad(a0 + g, a1 + g, a2 + g, a3 + g, Vector3.up, roof, roof);
                return;
            }
            // The ridge rises 0.28 * depth above the wall tops, e.g. 2.8 for a depth of 10, over a
            // half-depth run of 5.
            Vector3 rt = Vector3.up * (0.28f * d);
            Vector3 m0 = 0.5f * (a0 + a3) + g + rt, m1 = 0.5f * (a1 + a2) + g + rt;
            // The slope normal is built from the run (half depth, upward) and the rise (along w2),
            // so it is perpendicular to each roof plane.
            Quad(a0 + g, a1 + g, m1, m0, (Vector3.up * 0.5f * d - w2 * rt.y).normalized, roof, roof);
            Quad(a2 + g, a3 + g, m0, m1, (Vector3.up * 0.5f * d + w2 * rt.y).normalized, roof, roof);

            // The triangular ends of a gabled roof.
            Color32 fade = new Color32(wall.r, wall.g, wall.b, 0);
            // Both end triangles get the wall colour with alpha 0.
            int i0 = tm.v.Count;
            tm.v.Add(a0 + g); tm.v.Add(a3 + g); tm.v.Add(m0);
            tm.n.Add(-u); tm.n.Add(-u); tm.n.Add(-u);
            tm.v.Add(a1 + g); tm.v.Add(a2 + g); tm.v.Add(m1);
            tm.n.Add(u); tm.n.Add(u); tm.n.Add(u);
            for (int k = 0; k < 6; ++k) tm.c.Add(fade);
            // The six vertices are used in order, one triangle at each end, with normals along -u
            // and +u.
            for (int k = 0; k < 6; ++k) tm.t.Add(i0 + k);
        }
    }
}
