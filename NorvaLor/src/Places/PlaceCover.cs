using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Places
{
    // Ground cover for the places: tufts of grass over the open ground, scrub lumps among them
    // and rocks where the ground is barren, scattered by how far each point lies from the road
    // and its works (computed below) and built once into static meshes, one per piece of the
    // ground. Optional tracks and plumes of blown snow are added on top.
    public static class PlaceCover
    {
        private const int MaxTufts = 150000;
        private const int MaxRocks = 2600;
        private const int MaxScrub = 2600;

        public static int Tufts  { get; private set; }
        public static int Rocks  { get; private set; }
        public static int Scrub  { get; private set; }
        public static int Tracks { get; private set; }
        public static int Plumes { get; private set; }

        // —— construction —————————————————————————————————————————————

        public static void Build(PlaceGround owner, float[] h, Color32[] col, Vector2[] bake,
            int nx, int nz, float x0, float z0, float step, int piece, Material tuft, Material rock, int layer,
            Material track = null, Material drift = null)
        {
            Tufts = Rocks = Scrub = Tracks = Plumes = 0;
            if (tuft == null || rock == null) return;

            // —— how open it is around each point: a chamfer distance transform over the ground,
            //    measured from the road and whatever was built there —
            var far = new float[nx * nz];
            // Cells whose blue channel is above 8 are the road and its works and start at distance
            // 0; every other cell starts at 1e6 so the first real path always wins. With no such
            // cell anywhere, far stays 1e6, alt goes past 300 m and no tufts are placed.
            for (int i = 0; i < far.Length; i++) far[i] = col[i].b > 8 ? 0f : 1e6f;
            // Forward pass: each cell takes the smallest of itself and the already-visited
            // neighbours to the left and below, at 1 for a side step and 1.414 for a diagonal. The
            // backward pass below mirrors it, and both passes are needed for a distance in cells
            // from the nearest seed.
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    int k = j * nx + i;
                    float d = far[k];
                    if (i > 0) d = Mathf.Min(d, far[k - 1] + 1f);
                    if (j > 0) d = Mathf.Min(d, far[k - nx] + 1f);
                    if (i > 0 && j > 0) d = Mathf.Min(d, far[k - nx - 1] + 1.414f);
                    if (i < nx - 1 && j > 0) d = Mathf.Min(d, far[k - nx + 1] + 1.414f);
                    far[k] = d;
                }
            for (int j = nz - 1; j >= 0; j--)
                for (int i = nx - 1; i >= 0; i--)
                {
                    int k = j * nx + i;
                    float d = far[k];
                    if (i < nx - 1) d = Mathf.Min(d, far[k + 1] + 1f);
                    if (j < nz - 1) d = Mathf.Min(d, far[k + nx] + 1f);
                    if (i < nx - 1 && j < nz - 1) d = Mathf.Min(d, far[k + nx + 1] + 1.414f);
                    if (i > 0 && j < nz - 1) d = Mathf.Min(d, far[k + nx - 1] + 1.414f);
                    far[k] = d;
                }

            // Fixed seed, so the same ground always gets the same cover. Every draw below shifts
            // all later ones, so adding or reordering a NextDouble call moves everything after it.
            var rng = new System.Random(5577);
            var tufts  = new Dictionary<int, Part>();
            var rocks  = new Dictionary<int, Part>();

            // the place split the way its own mesh is (see PlaceGround.SplitMesh) - so each
            // cell's cover goes with the piece it stands on:
            int piecesX = (nx - 1 + piece - 1) / piece;
            // Piece key, for example piece 32 and nx 257: piecesX = (256 + 31) / 32 = 8, and cell
            // (40, 70) goes to 2 * 8 + 1 = 17. Scrub shares the rock dictionary, so it is drawn
            // with the rock material and casts shadows.
            Part pieceOf(int i, int j) { int k = (j / piece) * piecesX + i / piece;
                return tufts.TryGetValue(k, out var p) ? p : (tufts[k] = new Part()); }
            Part pieceOfR(int i, int j) { int k = (j / piece) * piecesX + i / piece;
                return rocks.TryGetValue(k, out var p) ? p : (rocks[k] = new Part()); }

            // the ground's height, bilinear between the grid points
            float Ground(float x, float z)
            {
                // Clamped just short of the last point so k + 1 and k + nx stay in range. Outside
                // the grid the height holds at the edge value.
                float fi = Mathf.Clamp((x - x0) / step, 0f, nx - 1.001f);
                float fj = Mathf.Clamp((z - z0) / step, 0f, nz - 1.001f);
                int i = (int)fi, j = (int)fj;
                float tx = fi - i, tz = fj - j;
                int k = j * nx + i;
                return Mathf.Lerp(Mathf.Lerp(h[k], h[k + 1], tx), Mathf.Lerp(h[k + nx], h[k + nx + 1], tx), tz);
            }

            // the ground's normal, from central differences a metre either side
            Vector3 Normal(float x, float z)
            {
                // A 2 m span halved, giving the rise per metre.
                float dx = (Ground(x + 1f, z) - Ground(x - 1f, z)) * 0.5f;
                float dz = (Ground(x, z + 1f) - Ground(x, z - 1f)) * 0.5f;
                return new Vector3(-dx, 1f, -dz).normalized;
            }

            for (int j = 1; j < nz - 2; j++)
                for (int i = 1; i < nx - 2; i++)
                {
                    int k = j * nx + i;
                    // Cells with blue 9 to 109 are still seeds (far 0) yet are not skipped here,
                    // so they get tufts plus the road-edge extra, but never scrub or rocks.
                    if (col[k].b >= 110 || col[k].a > 60) continue;      // the ground itself, no walls
                    // At least two cells from any seed; one diagonal step (1.414) is still too
                    // close.
                    bool open = far[k] >= 2f;                            // off the road and clear of its works
                    float x = x0 + i * step, z = z0 + j * step;
                    // Two noises on differently turned and scaled coordinates, so their lattices
                    // don't line up.
                    float scatter = Noise(Turn(x, z, 0.37f) / 37f);
                    float patches = Noise(Turn(x, z, 1.91f) / 11.3f + new Vector2(17f, 17f));
                    // Falls as red rises: with the noises at 0.5, red 0 gives 1 and red 255 gives
                    // 0.05.
                    float thin    = Mathf.Clamp01(1f - (col[k].r / 255f - 0.05f + (scatter - 0.5f) * 0.4f + (patches - 0.5f) * 0.25f));
                    // With the noises neutral, this is above zero once green passes about 34, and
                    // full from about 204.
                    float barren  = Mathf.Clamp01(col[k].g / 255f * 1.5f + (patches - 0.5f) * 0.5f - 0.2f);
                    Vector2 bk = bake[k];
                    // thick where the ground is thin, sparse where it is barren :
                    float tussock = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.5f, thin)) * 3f + 0.12f;
                    tussock *= 1f - 0.6f * barren;
                    // halved well away from the road, none far out :
                    float alt = far[k] * step;
                    // far is in cells, so step turns it into metres.
                    if (alt > 300f) tussock = 0f; else if (alt > 120f) tussock *= 0.5f;
                    // and a little extra just beside the road, to soften its edge :
                    if (far[k] < 6f) tussock += 0.9f;
                    // Expected tufts per cell equal tussock: each pass succeeds with chance min(1,
                    // tussock) and then takes one off, so 2.3 gives two sure tufts and a 0.3
                    // chance of a third. The cap is checked in scan order, so once MaxTufts is
                    // reached, later rows (higher j) get no tufts at all.
                    while (tussock > 0f && Tufts < MaxTufts && (float)rng.NextDouble() < Mathf.Min(1f, tussock))
                    {
                        tussock -= 1f;
                        float cx = x + ((float)rng.NextDouble() - 0.5f) * step;
                        float cz = z + ((float)rng.NextDouble() - 0.5f) * step;
                        AddTuft(pieceOf(i, j), cx, cz, Ground, thin, bk, rng);
                        Tufts++;
                    }
                    // a lump of scrub once in a while - grey-green, low and bigger than the tufts,
                    if (open && Scrub < MaxScrub && thin > 0.3f)
                    {
                        // more often where the two noises run high together :
                        float ravine = Mathf.Clamp01((patches * 0.7f + scatter * 0.5f - 0.62f) * 4f);
                        // At most a 5% chance, and only where patches * 0.7 + scatter * 0.5 passes
                        // 0.62.
                        if ((float)rng.NextDouble() < 0.05f * ravine)
                        {
                            float cx = x + ((float)rng.NextDouble() - 0.5f) * step;
                            float cz = z + ((float)rng.NextDouble() - 0.5f) * step;
                            float size  = 0.6f + 0.7f * (float)rng.NextDouble();
                            Color tint = Color.Lerp(new Color(0.11f, 0.13f, 0.09f), new Color(0.19f, 0.2f, 0.13f), (float)rng.NextDouble());
                            Lump(pieceOfR(i, j), new Vector3(cx, Ground(cx, cz) - 0.25f * size, cz),
                                Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f),
                                new Vector3(size * (1.1f + 0.5f * (float)rng.NextDouble()), size * 0.75f,
                                             size * (1.1f + 0.5f * (float)rng.NextDouble())),
                                rng.Next(), tint, bk, 0.75f);
                            Scrub++;
                        }
                    }
                    // and rocks where the ground is barren - a small cluster tilted with the slope :
                    if (open && Rocks < MaxRocks && barren > 0.35f && (float)rng.NextDouble() < 0.16f * barren)
                    {
                        Vector3 n = Normal(x, z);
                        int count = 1 + rng.Next(3);
                        Color tint = Color.Lerp(new Color(0.36f, 0.26f, 0.22f), new Color(0.44f, 0.41f, 0.38f), (float)rng.NextDouble());
                        for (int q = 0; q < count; q++)
                        {
                            // Spread over 2.5 m whatever the cell size.
                            float cx = x + ((float)rng.NextDouble() - 0.5f) * 2.5f;
                            float cz = z + ((float)rng.NextDouble() - 0.5f) * 2.5f;
                            // A product of two draws leans toward small stones: 0.5 to 2.4, about
                            // 0.98 on average.
                            float s = 0.5f + 1.9f * (float)rng.NextDouble() * (float)rng.NextDouble();
                            // Tilted 70% of the way to the slope, then up to 10 degrees of wobble.
                            var rot = Quaternion.FromToRotation(Vector3.up, Vector3.Slerp(Vector3.up, n, 0.7f))
                                    * Quaternion.Euler((float)rng.NextDouble() * 20f - 10f,
                                                       (float)rng.NextDouble() * 360f,
                                                       (float)rng.NextDouble() * 20f - 10f);
                            Lump(pieceOfR(i, j), new Vector3(cx, Ground(cx, cz) - 0.3f * s, cz), rot,
                                new Vector3(s * (1f + 0.8f * (float)rng.NextDouble()),
                                            s * (0.55f + 0.5f * (float)rng.NextDouble()),
                                            s * (0.8f + 0.6f * (float)rng.NextDouble())),
                                rng.Next(), tint, bk, 0f);
                            // The cap is tested only before a cluster, so Rocks can end up to two
                            // over MaxRocks.
                            Rocks++;
                        }
                    }
                }

            var root = new GameObject("Cover").transform;
            root.SetParent(owner.transform, false);
            // Tufts vanish below 22% of the screen height, rocks and scrub only below 2%.
            foreach (var kv in tufts) Emit(root, "Tufts_" + kv.Key, kv.Value, tuft, layer, 0.22f, ShadowCastingMode.Off);
            foreach (var kv in rocks) Emit(root, "Rocks_" + kv.Key, kv.Value, rock, layer, 0.02f, ShadowCastingMode.On);
            if (track != null) BuildTracks(root, h, col, bake, far, nx, nz, x0, z0, step, Ground, track, layer);
            if (drift != null) BuildPlumes(root, h, col, far, nx, nz, x0, z0, step, drift, layer);
            Debug.Log("[Place] cover: " + Tufts + " tufts of grass, " + Scrub + " scrub, " +
                      Rocks + " rocks, " + Tracks + " tracks, " + Plumes + " plumes of blown snow");
        }

        // —— snow plumes —————————————————————————————————————————————
        // On the ridges that stand highest above their surroundings, away from the road, a
        // curved sheet rising from the ground and blown over downwind - at most fourteen of
        // them, none within 50 m of another.
        private static void BuildPlumes(Transform root, float[] h, Color32[] col, float[] far,
            int nx, int nz, float x0, float z0, float step, Material mat, int layer)
        {
            // A fixed wind, of unit length.
            Vector3 wind = new Vector3(0.8f, 0f, -0.6f).normalized;
            var rng = new System.Random(5603);
            // look for ridge points on a coarser grid, each against the mean of the ground around it :
            var peaks = new List<(float rise, int i, int j)>();
            int st = 6;
            for (int j = st; j < nz - st; j += 2)
                for (int i = st; i < nx - st; i += 2)
                {
                    int k = j * nx + i;
                    float alt = far[k] * step;
                    if (alt < 15f || alt > 260f || col[k].r < 170) continue;   // off the road and clear of the works, not too far out
                    float bed = 0f;                                            // the mean of the ground around it
                    // Offsets -6, -3, 0, 3 and 6 each way make 25 samples, centre included, hence
                    // the 25 below. Changing st or the stride means changing that divisor. st = 6
                    // also keeps every sample inside the grid.
                    for (int a = -st; a <= st; a += 3)
                        for (int b = -st; b <= st; b += 3)
                            bed += h[(j + a) * nx + i + b];
                    bed /= 25f;
                    float rise = h[k] - bed;
                    if (rise > 2.5f) peaks.Add((rise, i, j));
                }
            // Tallest first, so the 50 m spacing keeps the higher ridge of any close pair.
            peaks.Sort((a, b) => b.rise.CompareTo(a.rise));

            var pos   = new List<Vector2>();   // centres already used, so no two plumes stand close together
            var pv    = new List<Vector3>();
            var puv   = new List<Vector2>();
            var puv1  = new List<Vector2>();   // the plume's number and its length
            var pt    = new List<int>();
            foreach (var (_, i, j) in peaks)
            {
                if (Plumes >= 14) break;
                var c = new Vector2(x0 + i * step, z0 + j * step);
                bool near = false;
                foreach (var q in pos) if ((q - c).sqrMagnitude < 50f * 50f) { near = true; break; }
                if (near) continue;
                pos.Add(c);
                float len  = 10f + 14f * (float)rng.NextDouble();     // across the wind
                float rise = 3f + 3f * (float)rng.NextDouble();
                // Horizontal and at right angles to the wind.
                Vector3 along = new Vector3(-wind.z, 0f, wind.x);
                // Each plume is 13 by 7 vertices (91) and 144 triangles. Fourteen make 1274
                // vertices, within the default 16-bit index range.
                const int nl = 12, nz2 = 6;
                int v0 = pv.Count;
                for (int jj = 0; jj <= nz2; jj++)
                    for (int ii = 0; ii <= nl; ii++)
                    {
                        float a = (float)ii / nl, w = (float)jj / nz2;   // across, top-ness
                        Vector3 q = new Vector3(c.x, 0f, c.y) + along * ((a - 0.5f) * len);
                        float fi = Mathf.Clamp((q.x - x0) / step, 0f, nx - 1.001f);
                        float fj = Mathf.Clamp((q.z - z0) / step, 0f, nz - 1.001f);
                        int ii0 = (int)fi, jj0 = (int)fj;
                        // The height comes from the grid point below and left, not interpolated.
                        float top = h[jj0 * nx + ii0];
                        // up from the ground, and bent over downwind the higher it goes
                        Vector3 p = q + Vector3.up * (top + w * rise * (1f - 0.3f * w)) + wind * (w * w * rise * 1.4f);
                        pv.Add(p);
                        puv.Add(new Vector2(a, w));
                        // uv1.x counts the plumes from 1.
                        puv1.Add(new Vector2(Plumes + 1, len));
                    }
                for (int jj = 0; jj < nz2; jj++)
                    for (int ii = 0; ii < nl; ii++)
                    {
                        int i0 = v0 + jj * (nl + 1) + ii;
                        pt.Add(i0); pt.Add(i0 + nl + 1); pt.Add(i0 + 1);
                        pt.Add(i0 + 1); pt.Add(i0 + nl + 1); pt.Add(i0 + nl + 2);
                    }
                Plumes++;
            }
            if (pt.Count == 0) return;
            var pm = new Mesh { name = "Plumes" };
            pm.SetVertices(pv);
            pm.SetUVs(0, puv);
            pm.SetUVs(1, puv1);
            pm.SetTriangles(pt, 0);
            pm.RecalculateBounds();
            var po = new GameObject("Plumes"); po.transform.SetParent(root, false); po.layer = layer;
            po.AddComponent<MeshFilter>().sharedMesh = pm;
            var pr = po.AddComponent<MeshRenderer>();
            pr.sharedMaterial = mat; pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
        }

        // —— where the rovers have been ——————————————————————————————
        // A narrow strip riding 3 cm above the ground along a run that wanders down the slope
        // through the open country inland of the road.
        private static void BuildTracks(Transform root, float[] h, Color32[] col, Vector2[] bake, float[] far,
            int nx, int nz, float x0, float z0, float step, Func<float, float, float> ground, Material mat, int layer)
        {
            var rng = new System.Random(5591);
            var part = new Part();
            var tan = new List<Vector4>();        // the strip's sideways direction at each vertex
            int made = 0;
            // made counts every try, rejected ones too, so this ends after 4000 tries even with
            // few tracks.
            while (Tracks < 34 && made++ < 4000)
            {
                int i = 2 + rng.Next(nx - 4), j = 2 + rng.Next(nz - 4), k = j * nx + i;
                float dist = far[k] * step;
                if (dist < 20f || dist > 80f) continue;                    // past the camps, out into the wilderness
                if (col[k].r < 200 || col[k].g > 60) continue;            // and off the barren ground
                float gx = x0 + i * step, gz = z0 + j * step;
                float wt = 12f + 10f * (float)rng.NextDouble(), ampl = 2f + 3f * (float)rng.NextDouble(), ph = (float)rng.NextDouble() * 6.28f;
                float len = 80f + 140f * (float)rng.NextDouble();      // how far it runs
                var pts = new List<Vector3>();
                var xz = new Vector2(gx, gz);
                for (float u = 0f; u < len; u += 0.8f)
                {
                    // The downhill direction, as the negative of the slope in metres per metre.
                    Vector2 n = -new Vector2(ground(xz.x + 1f, xz.y) - ground(xz.x - 1f, xz.y),
                                              ground(xz.x, xz.y + 1f) - ground(xz.x, xz.y - 1f)) * 0.5f;
                    // Stops on flat ground, where there is no downhill to follow.
                    if (n.magnitude < 0.05f) break;
                    n.Normalize();
                    Vector2 across = new Vector2(-n.y, n.x);
                    // This is the slope of a sideways sine of amplitude ampl and wavelength wt, so
                    // the path weaves around the fall line. With wt 12 and ampl 3 it peaks at 1.57
                    // across per metre down, about 57 degrees off the fall line.
                    float wob = Mathf.Cos(u / wt * 6.283f + ph) * ampl * 6.283f / wt;
                    Vector2 step2 = (n + across * wob).normalized;
                    xz += step2 * 0.8f;
                    float fi = (xz.x - x0) / step, fj = (xz.y - z0) / step;
                    // Keeps one cell from the edge so the rounded index below stays in the grid.
                    if (fi < 1 || fj < 1 || fi > nx - 2 || fj > nz - 2) break;
                    int k2 = Mathf.RoundToInt(fj) * nx + Mathf.RoundToInt(fi);
                    // These limits are looser than the start's (8 m, red 150, green 80), so a
                    // track can run out past the band it started in.
                    if (far[k2] * step < 8f || col[k2].r < 150 || col[k2].g > 80) break;   // stop where it runs out of country
                    pts.Add(new Vector3(xz.x, ground(xz.x, xz.y) + 0.03f, xz.y));
                }
                // Runs shorter than 40 points (about 32 m) are dropped, but the attempt still
                // counts toward the 4000.
                if (pts.Count < 40) continue;
                // The whole track takes the bake value of its start cell.
                Vector2 ch = bake[k];
                for (int q = 0; q < pts.Count; q++)
                {
                    // Direction from the neighbouring points, one-sided at either end.
                    Vector3 tanV = pts[Mathf.Max(0, q - 1)], tanM = (pts[Mathf.Min(pts.Count - 1, q + 1)] - tanV).normalized;
                    Vector3 s = Vector3.Cross(Vector3.up, tanM).normalized;
                    int v = part.v.Count;
                    // A strip 0.3 m wide, with uv.x running from -1 to 1 across it.
                    part.v.Add(pts[q] - s * 0.15f); part.v.Add(pts[q] + s * 0.15f);
                    part.n.Add(Vector3.up); part.n.Add(Vector3.up);
                    part.u.Add(new Vector2(-1f, ch.x)); part.u.Add(new Vector2(1f, ch.x));
                    part.c.Add(Color.white); part.c.Add(Color.white);
                    tan.Add(new Vector4(s.x, s.y, s.z, 1f)); tan.Add(new Vector4(s.x, s.y, s.z, 1f));
                    // Triangles join each pair to the one before it. q starts at 0 for every
                    // track, so no triangle ever joins two tracks.
                    if (q > 0) { part.t.Add(v - 2); part.t.Add(v); part.t.Add(v - 1);
                                 part.t.Add(v - 1); part.t.Add(v); part.t.Add(v + 1); }
                }
                Tracks++;
            }
            if (part.t.Count == 0) return;
            var m = new Mesh { name = "Tracks", indexFormat = IndexFormat.UInt32 };
            m.SetVertices(part.v);
            m.SetNormals(part.n);
            m.SetTangents(tan);
            m.SetUVs(0, part.u);
            m.SetTriangles(part.t, 0);
            m.RecalculateBounds();
            var go = new GameObject("Tracks");
            go.transform.SetParent(root, false);
            go.layer = layer;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }
        // —— the shapes ———————————————————————————————————————————————

        // One tuft: five to nine single-triangle blades leaning out from around a point, their
        // base sunk a little into the ground. The base is transparent and the tip opaque in the
        // vertex alpha, for a cutout material.
        static void AddTuft(Part p, float cx, float cz, Func<float, float, float> ground, float thin,
            Vector2 bk, System.Random rng)
        {
            float R() { return (float)rng.NextDouble(); }
            int blades = 5 + rng.Next(5);
            float len = (0.32f + 0.4f * R()) * (0.75f + 0.5f * thin);   // longer on the thin ground
            Color tint = Color.Lerp(new Color(0.42f, 0.38f, 0.26f), new Color(0.62f, 0.55f, 0.38f), R());    // one shade per tuft
            if (R() < 0.3f) tint = Color.Lerp(tint, new Color(0.30f, 0.31f, 0.22f), 0.7f);      // and less golden in some
            for (int b = 0; b < blades; b++)
            {
                float a = R() * Mathf.PI * 2f;
                float lean = 0.12f + 0.5f * R();        // lean from vertical, in radians
                float L = len * (0.6f + 0.5f * R());    // actual length of this one
                float halfW = 0.022f + 0.026f * R();    // half the width at the base
                float ox = cx + (R() - 0.5f) * 0.3f, oz = cz + (R() - 0.5f) * 0.3f;   // base spread a little
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));                          // which way it leans
                Vector3 side = new Vector3(-dir.z, 0f, dir.x) * halfW;                              // the two edges, across it
                Vector3 pole = new Vector3(ox, ground(ox, oz) - 0.05f, oz);                         // sunk a little in the ground
                Vector3 tip  = pole + Vector3.up * (L * Mathf.Cos(lean)) + dir * (L * Mathf.Sin(lean));
                // Alpha 0 at the base and 255 at the tip.
                Color32 inn = tint * 0.55f, outN = tint * (0.9f + 0.2f * R());
                inn.a = 0; outN.a = 255;
                int v = p.v.Count;
                p.v.Add(pole - side); p.v.Add(pole + side); p.v.Add(tip);
                p.c.Add(inn); p.c.Add(inn); p.c.Add(outN);
                p.u.Add(bk); p.u.Add(bk); p.u.Add(bk);
                p.t.Add(v); p.t.Add(v + 1); p.t.Add(v + 2);
            }
        }

        // The icosahedron subdivided once, built on first use: 42 points, 80 faces.
        static Vector3[] icoV; static int[] icoT;
        static void MakeIco()
        {
            float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
            var v = new List<Vector3>(new[] {
                new Vector3(-1,t,0), new Vector3(1,t,0), new Vector3(-1,-t,0), new Vector3(1,-t,0),
                new Vector3(0,-1,t), new Vector3(0,1,t), new Vector3(0,-1,-t), new Vector3(0,1,-t),
                new Vector3(t,0,-1), new Vector3(t,0,1), new Vector3(-t,0,-1), new Vector3(-t,0,1)});
            for (int i = 0; i < v.Count; i++) v[i] = v[i].normalized;
            var f = new int[] {
                0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11, 1,5,9, 5,11,4, 11,10,2,
                10,7,6, 7,1,8, 3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9, 4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1 };
            // each edge's midpoint once, pushed out onto the sphere
            var mid = new Dictionary<long, int>();
            int Mid(int e0, int e1)
            {
                // An order-free edge key, so both faces sharing an edge reuse one midpoint: 12
                // corners plus 30 edges gives 42 points.
                long key = e0 < e1 ? ((long)e0 << 32) | (uint)e1 : ((long)e1 << 32) | (uint)e0;
                if (mid.TryGetValue(key, out int m)) return m;
                v.Add((v[e0] + v[e1]).normalized);
                mid[key] = v.Count - 1;
                return v.Count - 1;
            }
            var tris = new List<int>();
            for (int i = 0; i < f.Length; i += 3)
            {
                int a = f[i], b = f[i + 1], c = f[i + 2];
                int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                // Each face becomes four: the three corners and the middle one, so 20 faces make
                // 80.
                tris.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
            }
            icoV = v.ToArray(); icoT = tris.ToArray();
        }

        // One rounded lump - a boulder or a bush: the subdivided icosahedron with each point
        // pushed in or out at random (less so the rounder it is), the top flattened unless it
        // is round, the bottom pinned, then scaled, turned and placed. Faces are turned outward
        // and each triangle gets its own vertices; round above 0.5 gives smooth normals from
        // the centre, otherwise the faces are flat-shaded.
        static void Lump(Part p, Vector3 pos, Quaternion rot, Vector3 scale, int seed, Color tint,
            Vector2 bk, float round = 0f)
        {
            if (icoV == null) MakeIco();
            // Its own generator from the seed, so the shape depends only on the seed and not on
            // the caller's stream.
            System.Random rng = new System.Random(seed);
            var v = new Vector3[icoV.Length];
            for (int i = 0; i < icoV.Length; i++)
            {
                // Radius 1 plus or minus 0.275 at round 0, with no jitter at round 1.
                Vector3 q = icoV[i] * (1f + ((float)rng.NextDouble() - 0.5f) * 0.55f * (1f - round));
                if (round < 0.5f && q.y > 0.45f) q.y = 0.45f + (q.y - 0.45f) * 0.3f;     // a flat-ish top
                if (q.y < -0.4f) q.y = -0.4f;                                            // the bottom pinned
                // Halved, so a unit scale gives a lump about 1 across.
                v[i] = pos + rot * Vector3.Scale(q * 0.5f, scale);
            }
            for (int i = 0; i < icoT.Length; i += 3)
            {
                Vector3 a = v[icoT[i]], b = v[icoT[i + 1]], c = v[icoT[i + 2]];
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-10f) continue;
                // Winding is set by the centroid's side of pos, not by the table.
                if (Vector3.Dot(n, (a + b + c) / 3f - pos) < 0f) { var s = b; b = c; c = s; n = -n; }    // outward whatever the original
                n.Normalize();
                int i0 = p.v.Count;
                p.v.Add(a); p.v.Add(b); p.v.Add(c);
                // Exactly 0.5 gets neither the flattened top nor the smooth normals.
                if (round > 0.5f) { p.n.Add((a - pos).normalized); p.n.Add((b - pos).normalized); p.n.Add((c - pos).normalized); }
                else { p.n.Add(n); p.n.Add(n); p.n.Add(n); }
                Color32 ti = tint * (0.85f + 0.3f * (float)rng.NextDouble());           // per-tri colour jitter
                p.c.Add(ti); p.c.Add(ti); p.c.Add(ti);
                p.u.Add(bk); p.u.Add(bk); p.u.Add(bk);
                p.t.Add(i0); p.t.Add(i0 + 1); p.t.Add(i0 + 2);
            }
        }

        // A single rock mesh at the origin, at unit size:
        public static Mesh RockMesh(int seed, Color tint)
        {
            var p = new Part();
            Lump(p, Vector3.zero, Quaternion.identity, Vector3.one, seed, tint, Vector2.zero);
            var m = new Mesh();
            m.SetVertices(p.v); m.SetNormals(p.n); m.SetColors(p.c); m.SetUVs(0, p.u);
            m.SetTriangles(p.t, 0); m.RecalculateBounds();
            return m;
        }

        // —— hash / value noise —————————————————————————————————————————

        static float Hash(Vector2 p)
        {
            p = new Vector2(Frac(p.x * 123.34f), Frac(p.y * 456.21f));
            float d = Vector2.Dot(p, p + new Vector2(45.32f, 45.32f));
            p += new Vector2(d, d);
            return Frac(p.x * p.y);
        }
        static float Frac(float x) { return x - Mathf.Floor(x); }

        static float Noise(Vector2 p)
        {
            Vector2 i = new Vector2(Mathf.Floor(p.x), Mathf.Floor(p.y));
            Vector2 f = p - i;
            // Smoothstep weights, so the value noise has no creases at the lattice lines and stays
            // within 0 to 1.
            Vector2 u = new Vector2(f.x * f.x * (3f - 2f * f.x), f.y * f.y * (3f - 2f * f.y));
            return Mathf.Lerp(Mathf.Lerp(Hash(i), Hash(i + new Vector2(1f, 0f)), u.x),
                              Mathf.Lerp(Hash(i + new Vector2(0f, 1f)), Hash(i + new Vector2(1f, 1f)), u.x), u.y);
        }

        static Vector2 Turn(float x, float z, float a) { float s = Mathf.Sin(a), c = Mathf.Cos(a); return new Vector2(c * x - s * z, s * x + c * z); }

        // —— mesh assembly ————————————————————————————————————————————

        class Part
        {
            public List<Vector3> v = new List<Vector3>();
            public List<Vector3> n = new List<Vector3>();
            public List<Color32> c = new List<Color32>();
            public List<Vector2> u = new List<Vector2>();
            public List<int> t = new List<int>();
        }

        // Each piece's tufts, or its scrub and rocks, become one mesh, with an LOD group that
        // culls it below the given share of the screen.
        static void Emit(Transform root, string name, Part p, Material mat, int layer, float cull,
                         ShadowCastingMode shadows = ShadowCastingMode.Off)
        {
            if (p.t.Count == 0) return;
            // 32-bit indices are needed: 150000 tufts of up to nine blades at three vertices each
            // is over four million vertices, far past 65535.
            var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            m.SetVertices(p.v);
            // Tufts add no normals, so this check leaves them out. A part mixing tufts and lumps
            // would lose all its normals.
            if (p.n.Count == p.v.Count) m.SetNormals(p.n);
            m.SetColors(p.c);
            m.SetUVs(0, p.u);
            m.SetTriangles(p.t, 0);
            m.RecalculateBounds();
            // Frees the CPU copy, so the mesh can't be read or edited after this.
            m.UploadMeshData(true);
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.layer = layer;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows;
            var g = go.AddComponent<LODGroup>();
            // One level only: below the cull share, nothing is drawn.
            g.SetLODs(new[] { new LOD(cull, new Renderer[] { r }) });
            g.RecalculateBounds();
        }
    }
}
