using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.FilmCamera
{
    // The Ferry Building set in winter snow: a long stone hall fronted by an arcade, a square clock tower set on the
    // hall, and a snowy plaza in front with lamp posts, bollards, palms, drifts and a small crowd.
    public static class FerryBuilding
    {
        public const float Length = 200f, Depth = 26f, Height = 18f, TowerW = 13f, Bay = 8f, ArcadeD = 3.2f, ArcadeH = 8.4f;

        public static void Build(Transform root, Material lit, Material glow, Material lights)
        {
            var lib = FilmSets.Lib;
            var stone = lib != null ? lib.stone : null;
            var normal = lib != null ? lib.stoneNormal : null;
            var graniteTex = lib != null ? lib.granite : null;
            var graniteN = lib != null ? lib.graniteNormal : null;

            var warm = new Color(0.9f, 0.84f, 0.73f);
            var facadeTex = Facade(out var glowTex);
            var facade = FilmSets.Surface(lit, facadeTex, normal, Color.white, 0.15f, new Color(2f, 1.4f, 0.75f), 0.6f);
            facade.SetTexture("_EmissionMap", glowTex);
            // The openings are drawn mid-tile, 4 units in; this offset moves the pattern half a
            // tile along the hall.
            facade.SetTextureOffset("_BaseMap", new Vector2(0.5f, 0f));

            var col = FilmSets.Surface(lit, stone, normal, warm * new Color(1, 1f, 1f), 0.15f, new Color(0.16f, 0.12f, 0.08f), 1f);
            var colDark = FilmSets.Surface(lit, stone, normal, warm * 0.82f, 0.15f, new Color(0.1f, 0.075f, 0.05f), 1f);
            var snow = FilmSets.Tint(lit, new Color(0.93f, 0.95f, 0.98f), 0.3f, 0f);
            var snowFar = FilmSets.Tint(lit, new Color(0.9f, 0.92f, 0.96f), 0.3f, 0f);
            var slit = FilmSets.Tint(lit, new Color(0.035f, 0.035f, 0.04f), 0.35f, 0.6f);
            var litArch = FilmSets.Glow(glow, new Color(0.06f, 0.05f, 0.04f), new Color(0.25f, 0.16f, 0.08f), 0.3f, 0f);

            var palmBark = FilmSets.Tint(lit, new Color(0.35f, 0.28f, 0.2f), 0.1f, 0f);
            var palmFrond = FilmSets.Tint(lit, new Color(0.2f, 0.3f, 0.18f), 0.15f, 0f);
            var granite = FilmSets.Surface(lit, graniteTex, graniteN, new Color(0.3f, 0.3f, 0.31f), 0.8f, default, 0.5f);

            const float x0 = -Length / 2f;

            // the hall body, textured with the facade bitmap.
            var hall = new SolidMesh();
            hall.Box(new Vector3(-Length / 2f, 0, -Depth), new Vector3(Length / 2f, Height, 0));
            FilmSets.Part(root, "hall", hall.ToMeshUV("Ferry hall", 8f, Height), facade, true);

            // ARCADE: piers and arches in one mesh, arch rings and trim in another.
            var arcade = new SolidMesh();
            var rings = new SolidMesh();
            var glowMesh = new LightMesh();
            var lampPts = new LightMesh();
            // 200 / 8 gives 25 bays, centred from -96 to 96.
            int bayCount = Mathf.RoundToInt(Length / Bay);
            for (int i = 0; i < bayCount; i++)
            {
                float bx = x0 + Bay * (i + 0.5f);
                // Bay centres fall on multiples of 8, so only the bay at x 0 passes.
                bool door = Mathf.Abs(bx) < 6.5f;          // the centre bay is the doorway

                // pier between bays with a vector arch cut through it
                arcade.Box(new Vector3(bx - 4f, 0, 2.6f), new Vector3(bx - 2f, ArcadeH, ArcadeD));
                arcade.Box(new Vector3(bx + 2f, 0, 2.6f), new Vector3(bx + 4f, ArcadeH, ArcadeD));
                arcade.Box(new Vector3(bx - 4f + .4f, 0, 0), new Vector3(bx - 2f - .4f, ArcadeH, 2.6f));
                // The arch is cut as twenty 0.2-wide strips whose bottoms follow a radius-2 circle
                // springing at 5. The -0.001 stops float drift in t from adding a 21st strip.
                for (float t = -2f; t < 2f - .001f; t += .2f)
                {
                    // Height is taken at each strip's centre: 6.997 for the middle strips, 5.62
                    // for the outermost at u ±1.9.
                    float u = t + .1f; float y1 = 5f + Mathf.Sqrt(Mathf.Max(0, 4f - u * u));
                    arcade.Box(new Vector3(t, y1, 2.6f) + Vector3.right * bx, new Vector3(t + .2f, ArcadeH, ArcadeD) + Vector3.right * bx);
                }
                // arch ring: 18 beam segments, the two at the crown left out
                for (int s = 0; s < 18; s++)
                {
                    float a = Mathf.PI * s / 18f, c = Mathf.PI * (s + 1) / 18f;
                    Vector3 p = new Vector3(bx + Mathf.Cos(a) * 2.2f, 5f + Mathf.Sin(a) * 2.2f, ArcadeD + .08f);
                    Vector3 q = new Vector3(bx + Mathf.Cos(c) * 2.2f, 5f + Mathf.Sin(c) * 2.2f, ArcadeD + .08f);
                    // Segments 8 and 9 span 80 to 100 degrees, within ±0.38 of the bay centre,
                    // where the 0.7-wide keystone sits.
                    rings.Beam(p, q, s == 8 || s == 9 ? 0f : 0.36f);
                }
                // keystone
                rings.Box(new Vector3(bx - .35f, 6.9f, ArcadeD), new Vector3(bx + .35f, 7.75f, 3.5f));
                // imposts at the springing of the arch
                foreach (float side in new[] { -1f, 1f })
                {
                    rings.Box(new Vector3(bx + side * 2f - .35f, 4.7f, 2.6f), new Vector3(bx + side * 2f + .35f, 5f, ArcadeD + .15f));
                }
                // plinth between this bay's pier and the next
                if (i < bayCount - 1)
                {
                    rings.Box(new Vector3(bx + 2f - .05f, 0, 2.55f), new Vector3(bx + Bay - 2f + .05f, .9f, ArcadeD + .12f));
                }
                // a hanging lamp in every arch but the doorway
                if (!door)
                {
                    var g = new Vector3(bx, 5.2f, 1.76f);
                    glowMesh.Add(g, new Color(7f, 4.4f, 1.9f), .45f, 0f, 0f, 0);
                    lampPts.Add(g, new Color(7f, 4.4f, 1.9f), .9f, 0f, 0f, 0, true);
                    rings.Beam(g + Vector3.up * 0.3f, new Vector3(bx, 8.3f, 1.76f), 0.03f);
                }
            }

            // the entablature over the arcade
            arcade.Box(new Vector3(x0, ArcadeH, 0), new Vector3(Length / 2f, 9f, 3.45f));
            FilmSets.Part(root, "arcade", arcade.ToMeshUV("Ferry arcade", 3f, 3f), col, true);
            FilmSets.Part(root, "arcade rings", rings.ToMeshUV("Ferry rings", 3.0f, 3.0f), colDark, true);
            // The arcade's ceiling over the passage, faintly lit and without a collider.
            var soffit = new SolidMesh();
            soffit.Box(new Vector3(x0, 8.35f, 0), new Vector3(Length / 2f, ArcadeH, 2.6f));
            FilmSets.Part(root, "arcade ceiling", soffit.ToMesh("Ferry arcade ceiling"), litArch, false);

            // Upper storey: pilasters at every bay line, an arched window surround per bay, and the cornice run.
            var bands = new SolidMesh();
            // <= gives 26 pilasters for 25 bays, one on every bay line including both ends.
            for (int i = 0; i <= bayCount; i++)
            {
                float pxp = x0 + Bay * i;
                // pilaster and its capital
                bands.Box(new Vector3(pxp - 0.5f, 9f, 0), new Vector3(pxp + 0.5f, 16.4f, 0.4f));
                bands.Box(new Vector3(pxp - 0.65f, 15.9f, 0), new Vector3(pxp + 0.65f, 16.4f, 0.55f));
            }
            for (int i = 0; i < bayCount; i++)
            {
                float pxp = x0 + Bay * (i + 0.5f);
                for (int s = 0; s < 14; s++)
                {
                    float a = Mathf.PI * s / 14f, c = Mathf.PI * (s + 1) / 14f;
                    bands.Beam(new Vector3(pxp + Mathf.Cos(a) * 1.45f, 13.3f + Mathf.Sin(a) * 1.45f, 0.08f),
                               new Vector3(pxp + Mathf.Cos(c) * 1.45f, 13.3f + Mathf.Sin(c) * 1.45f, 0.08f), 0.26f);
                }
                // sill and jambs
                bands.Box(new Vector3(pxp - 1.3f - .3f, 10f, 0), new Vector3(pxp + 1.3f + .3f, 10.2f, 0.35f));
                bands.Box(new Vector3(pxp - 1.3f - .15f, 10.2f, 0), new Vector3(pxp - 1.3f + .05f, 13.3f, 0.12f));
                bands.Box(new Vector3(pxp + 1.3f - .05f, 10.2f, 0), new Vector3(pxp + 1.3f + .15f, 13.3f, 0.12f));
            }
            // the cornice courses, a row of dentils, and the roof slab
            bands.Box(new Vector3(x0 - .1f, 16.4f, 0), new Vector3(Length / 2f + .1f, 16.9f, 0.5f));
            bands.Box(new Vector3(x0 - .2f, 16.9f, 0), new Vector3(Length / 2f + .2f, 17.15f, 0.7f));
            for (float t = x0 + .5f; t < Length / 2f; t += 1f)
            {
                bands.Box(new Vector3(t - .14f, 17.15f, 0), new Vector3(t + .14f, 17.5f, 1.0f));
            }
            bands.Box(new Vector3(x0 - .4f, 17.5f, -.2f), new Vector3(Length / 2f + .4f, 17.95f, 1.25f));
            bands.Box(new Vector3(x0 - .2f, 17.95f, -Depth), new Vector3(Length / 2f + .2f, 18.8f, 0.4f));
            FilmSets.Part(root, "upper stone", bands.ToMeshUV("Ferry upper stone", 3f, 3f), col, true);
            // Snow on the roof, the cornice, the entablature and every window sill.
            var open = new SolidMesh();
            open.Box(new Vector3(x0 - .2f, 18.8f, -Depth), new Vector3(Length / 2f + .2f, 19.1f, 0.45f));
            // Only the part of this course in front of the roof slab's edge at z 0.4 is open to
            // the sky.
            open.Box(new Vector3(x0 - .4f, 17.95f, .4f), new Vector3(Length / 2f + .4f, 18.05f, 1.25f));
            open.Box(new Vector3(x0, 9f, 0), new Vector3(Length / 2f, 9.12f, 3.45f));
            for (int i = 0; i < bayCount; i++)
            {
                float pxp = x0 + Bay * (i + 0.5f);
                // Slightly narrower and shallower than the sill, so the stone edge shows.
                open.Box(new Vector3(pxp - 1.55f, 10.2f, 0), new Vector3(pxp + 1.55f, 10.27f, 0.33f));
            }
            FilmSets.Part(root, "roof snow", open.ToMesh("Ferry roof snow"), snow, true);

            // tower: stone shaft with rusticated corner quoins, string courses, a corbelled cornice, an open belfry
            // stage, the lantern and the dome with its spire.
            var tw = new SolidMesh();
            // th is half of TowerW and ty is half of Depth, so the tower stands centred over the
            // hall front to back.
            const float th = 6.5f, ty = -13f;
            tw.Box(new Vector3(-th, Height, ty - th), new Vector3(th, 58f, ty + th));
            for (int deg = 0; deg < 4; deg++)
            {
                var rot = Quaternion.Euler(0f, deg * 90f, 0f);
                // Maps face-local coordinates (x across, y up, z out from the tower axis) to world
                // space, turned about the tower's vertical axis.
                Vector3 A(float aa, float bb, float cc) => new Vector3(0f, 0f, ty) + rot * new Vector3(aa, bb, cc);
                // corner quoins, alternating long and short
                foreach (float side in new[] { -1f, 1f })
                for (float y = Height; y < 58f; y += 1.2f)
                {
                    // Alternate courses are 1.6 and 1.1 deep. Centring at th - dep/2 keeps the
                    // outer edge flush with the corner, e.g. 4.9 to 6.5 for a long one.
                    float dep = Mathf.Repeat(y - Height, 2.4f) < 1.2f ? 1.6f : 1.1f;
                    AddBoxRot(tw, A(side * (th - dep / 2f), y + .6f, th + .12f), new Vector3(dep, 1.1f, .24f), rot);
                }
                foreach (float y in new[] { 30f, 44f }) AddBoxRot(tw, A(0, y, th + .18f), new Vector3(TowerW + .2f, .7f, .36f), rot);
                // corbel brackets under the cornice, with a fascia over them
                for (float s = -th - .6f; s <= th + .6f; s += 0.55f) AddBoxRot(tw, A(s, 60.55f, th + .6f), new Vector3(.16f, 1.1f, .16f), rot);
                AddBoxRot(tw, A(0, 61.15f, th + .6f), new Vector3(14.4f, .16f, .26f), rot);
                foreach (float s in new[] { -1f, 1f })
                {
                    // flanking piers of the open stage
                    AddBoxRot(tw, A(s * (th - .9f), 64.5f, th - .3f), new Vector3(.7f, 8.6f, .7f), rot);
                    AddBoxRot(tw, A(s * (th - 1.9f), 64.5f, th - .3f), new Vector3(.5f, 8.6f, .5f), rot);
                }
                for (int b = 0; b < 4; b++)
                {
                    // lantern colonnettes
                    float bx = -3.6f + b * 2.4f;
                    AddBoxRot(tw, A(bx, 73.75f, 3.7f), new Vector3(.55f, 6.5f, .55f), rot);
                }
            }
            // 58-60: cornice. 60-69: the stage core. 69-70.5: the upper cornice.
            tw.Box(new Vector3(-th - .8f, 58f, ty - th - .8f), new Vector3(th + .8f, 60f, ty + th + .8f));
            tw.Box(new Vector3(-th + .6f, 60f, ty - th + .6f), new Vector3(th - .6f, 69f, ty + th - .6f));
            tw.Box(new Vector3(-th - .4f, 69f, ty - th - .4f), new Vector3(th + .4f, 70.5f, ty + th + .4f));
            // dome base, dome, spire and its collar
            tw.Box(new Vector3(-4.3f, 76.9f, ty - 4.3f), new Vector3(4.3f, 77.6f, ty + 4.3f));
            tw.Frustum(new Vector3(-4.4f, 77.6f, ty - 4.4f), new Vector3(4.4f, 84f, ty + 4.4f), 0.6f, 0.6f);
            tw.Beam(new Vector3(0, 84f, ty), new Vector3(0, 92f, ty), .35f);
            tw.Box(new Vector3(-.45f, 88.5f, ty - .45f), new Vector3(.45f, 89.4f, ty + .45f));
            FilmSets.Part(root, "tower", tw.ToMeshUV("Ferry tower", 3f, 3f), col, true);
            // Lit core inside the lantern, seen between the colonnettes.
            var lanternGlow = FilmSets.Glow(glow, new Color(0.3f, 0.22f, 0.14f), new Color(1.1f, 0.75f, 0.4f), .2f, 0f);
            var core = new SolidMesh();
            core.Box(new Vector3(-2.8f, 70.5f, ty - 2.8f), new Vector3(2.8f, 76.9f, ty + 2.8f));
            FilmSets.Part(root, "lantern light", core.ToMesh("Ferry lantern core"), lanternGlow, false);
            // Window slits on the tower shaft: a pair at three levels on every face.
            var hair = new SolidMesh();
            for (int deg = 0; deg < 4; deg++)
            {
                var rot = Quaternion.Euler(0f, deg * 90f, 0f);
                foreach (float yy in new[] { 24f, 36f, 50f })
                    foreach (float sx in new[] { -1.2f, 1.2f })
                    {
                        // Set 0.02 proud so slit and shaft faces don't share a plane. The slits
                        // span 21.9–26.1, 33.9–38.1 and 47.9–52.1, clear of the string courses at
                        // 30 and 44.
                        AddBoxRot(hair, new Vector3(0f, 0f, ty) + rot * new Vector3(sx, yy, th + .02f), new Vector3(.9f, 4.2f, .06f), rot);
                    }
            }
            FilmSets.Part(root, "tower slits", hair.ToMesh("Ferry slits"), litArch, false);
            // Snow on the two cornices and the dome.
            var corbels = new SolidMesh();
            corbels.Box(new Vector3(-th - .8f, 60f, ty - th - .8f), new Vector3(th + .8f, 60.08f, ty + th + .8f));
            corbels.Box(new Vector3(-th - .4f, 70.5f, ty - th - .4f), new Vector3(th + .4f, 70.6f, ty + th + .4f));
            corbels.Frustum(new Vector3(-4.45f, 77.6f, ty - 4.45f), new Vector3(4.45f, 80.5f, ty + 4.45f), 5.4f, 5.4f);
            FilmSets.Part(root, "tower snow", corbels.ToMesh("Ferry tower snow"), snow, true);

            // clocks: ONE mesh of four disc faces with explicit UVs over the dial texture.
            var clockTex = ClockFace();
            var dialGlow = FilmSets.Glow(glow, Color.white, new Color(2.6f, 2.45f, 2.0f), .3f, 0f);
            dialGlow.SetTexture("_BaseMap", clockTex);
            dialGlow.SetTexture("_EmissionMap", clockTex);
            var handMat = FilmSets.Tint(lit, new Color(0.02f, 0.02f, 0.025f), .4f, .7f);
            var hands = new SolidMesh();
            var clockRing = new SolidMesh();          // the stone surround
            // A 48-sided disc per face with UV (u,v) = ((cos+1)/2, (sin+1)/2), so the dial texture maps the disc once.
            var cm = new Mesh { name = "Ferry clocks" };
            var cp = new List<Vector3>();
            var cn = new List<Vector3>();
            var cu = new List<Vector2>();
            var ct = new List<int>();
            for (int deg = 0; deg < 4; deg++)
            {
                var rot = Quaternion.Euler(0f, deg * 90f, 0f);
                // The dial sits 0.05 in front of the stage core face (th - 0.6), at the core's mid
                // height.
                Vector3 C = new Vector3(0, 64.5f, ty) + rot * new Vector3(0, 0, th - .6f + .05f), n = rot * Vector3.forward;

                Vector3 rt = rot * Vector3.right;
                int v0 = cp.Count;
                cp.Add(C);
                cn.Add(n);
                cu.Add(new Vector2(.5f, .5f));
                // Each face has 48 rim vertices plus a centre, 196 in all, well within the 65535
                // limit of the mesh's default 16-bit indices.
                for (int i = 0; i < 48; i++)
                {
                    float a = i * Mathf.PI * 2f / 48f;
                    cp.Add(C + (rt * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * 3.4f);
                    cn.Add(n);
                    cu.Add(new Vector2(.5f + .5f * Mathf.Cos(a), .5f + .5f * Mathf.Sin(a)));
                }
                for (int i = 0; i < 48; i++)
                {
                    ct.Add(v0);
                    ct.Add(v0 + 1 + i);
                    ct.Add(v0 + 1 + (i + 1) % 48);
                }

                // surround ring (a stone frame just beyond the disc) and the hands
                for (int i = 0; i < 32; i++)
                {
                    float a = i * Mathf.PI * 2f / 32f, b = (i + 1) * Mathf.PI * 2f / 32f;
                    clockRing.Beam(C + n * .12f + (rt * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * 3.58f,
                                   C + n * .12f + (rt * Mathf.Cos(b) + Vector3.up * Mathf.Sin(b)) * 3.58f, .32f);
                }
                // Tapered hands: the minute hand at 60 degrees, the hour hand at -55 degrees, and a hub disc.
                Vector3 h = C + n * .1f;
                // Angles are measured from straight up toward rt: the minute hand is 60 degrees
                // round and the hour hand 55 degrees the other way.
                var up120 = rt * Mathf.Sin(2f * Mathf.PI / 6f) + Vector3.up * Mathf.Cos(2f * Mathf.PI / 6f);
                var down = rt * Mathf.Sin(-55f * Mathf.Deg2Rad) + Vector3.up * Mathf.Cos(-55f * Mathf.Deg2Rad);
                // At 2.85 the minute hand ends among the ticks (2.62–3.06 on the 3.4 dial), and
                // the hour hand's 1.85 stops short of the hour marks at 1.9. Tails of 0.5 and 0.4
                // run back past the hub.
                Taper(hands, h - up120 * .5f, h + up120 * 2.85f, .2f, .06f, n);
                Taper(hands, h - down * .4f, h + down * 1.85f, .34f, .1f, n);
                hands.Disc(h + n * .06f, n, .22f, 16);
            }
            cm.SetVertices(cp);
            cm.SetNormals(cn);
            cm.SetUVs(0, cu);
            cm.SetTriangles(ct, 0);
            cm.RecalculateBounds();
            FilmSets.Part(root, "clocks", cm, dialGlow, false);
            FilmSets.Part(root, "hands", hands.ToMesh("Ferry hands"), handMat, false);
            FilmSets.Part(root, "clock surrounds", clockRing.ToMeshUV("Ferry clock surrounds", 3f, 3f), colDark, true);

            // plaza
            var plaza = new SolidMesh();
            plaza.Box(new Vector3(-400, -0.5f, 0), new Vector3(400, 0, 160));
            FilmSets.Part(root, "plaza", plaza.ToMeshUV("Ferry plaza", 3f, 3f), granite, true);

            // Snow drifts across the plaza, kept off the lanes in front of the lamp posts near the building, and a
            // low bank along the foot of the arcade.
            var drift = new SolidMesh();
            for (int i = 0; i < 260; i++)
            {
                float dx = Mathf.Lerp(-140, 140, FilmSets.Hash(i, 31));
                // The product of two hashes is skewed toward 0, so most drifts lie near the
                // building even though the range reaches 152.
                float dw = Mathf.Lerp(2f, 152f, FilmSets.Hash(i, 32) * FilmSets.Hash(i, 33));
                float dh = Mathf.Lerp(2f, 11f, FilmSets.Hash(i, 34));
                float dz = Mathf.Lerp(1.2f, 6.2f, FilmSets.Hash(i, 35));
                float dy = Mathf.Lerp(.05f, .3f, FilmSets.Hash(i, 36));
                // Repeat(dx + 8, 16) - 8 is the signed distance to the nearest multiple of 16, the
                // post spacing. Drifts centred within 1.5 of one in the band z 10–18 are dropped;
                // e.g. dx 33 gives 1. Only the centre is tested, and every multiple counts, even
                // beyond the outer posts at ±96.
                if (dw > 10 && dw < 18f && Mathf.Abs(Mathf.Repeat(dx + 8, 16) - 8) < 1.5f) continue;
                // The base starts 0.05 below the plaza top so the drift's bottom is buried. dh is
                // the width along x, and dw the distance out from the hall.
                drift.Frustum(new Vector3(dx - dh * .5f, -.05f, dw - dz * .5f), new Vector3(dx + dh * .5f, dy, dw + dz * .5f), dh * .6f, dz * .5f);
            }
            drift.Box(new Vector3(x0, 0, ArcadeD), new Vector3(Length / 2f, .18f, ArcadeD + 1.6f));
            FilmSets.Part(root, "drifts", drift.ToMesh("Ferry drifts"), snowFar, true);

            // cast-iron lamp posts with two globes each, bollards further out, and the little palms
            var posts = new SolidMesh();
            var trunks = new SolidMesh();
            var fronds = new SolidMesh();
            var palmSnow = new SolidMesh();
            for (int i = -6; i <= 6; i++)
            {
                float bx = i * 16f;
                posts.Beam(new Vector3(bx, 0, 14), new Vector3(bx, 5, 14), .18f);
                posts.Box(new Vector3(bx - .3f, 0, 13.7f), new Vector3(bx + .3f, .9f, 14.3f));
                posts.Beam(new Vector3(bx - .8f, 4.9f, 14), new Vector3(bx + .8f, 4.9f, 14), .08f);
                foreach (float zz in new[] { -.8f, .8f })
                {
                    posts.Frustum(new Vector3(bx + zz - .25f, 5f, 13.75f), new Vector3(bx + zz + .25f, 5.75f, 14.25f), .38f, .38f);
                    posts.Frustum(new Vector3(bx + zz - .3f, 5.75f, 13.7f), new Vector3(bx + zz + .3f, 6f, 14.3f), .05f, .05f);
                    glowMesh.Add(new Vector3(bx + zz, 5.4f, 14), new Color(8f, 5.2f, 2.2f), .4f, 0f, 0f, 0);
                    lampPts.Add(new Vector3(bx + zz, 5.4f, 14), new Color(8f, 5.2f, 2.2f), .8f, 0f, 0f, 0, true);
                }
                // Even i only, 7 palms, each halfway between posts. C#'s % also gives 0 for
                // negative evens.
                if (i % 2 == 0) Palm(trunks, fronds, palmSnow, new Vector3(bx + 8, 0, 22 + 2 * FilmSets.Hash(i, 7)), 9f + 3f * FilmSets.Hash(i, 8), i);
                for (int b = 0; b < 3; b++)
                {
                    posts.Beam(new Vector3(bx + 4f + b * 3f, 0, 30), new Vector3(bx + 4f + b * 3f, .9f, 30), .22f);
                }
            }
            FilmSets.Part(root, "posts", posts.ToMesh("Ferry posts"), slit, true);
            FilmSets.Part(root, "palm trunks", trunks.ToMesh("Palm trunks"), palmBark, true);
            FilmSets.Part(root, "palm fronds", fronds.ToMesh("Palm fronds"), palmFrond, true);
            FilmSets.Part(root, "palm snow", palmSnow.ToMesh("Palm snow"), snowFar, true);

            // A small crowd scattered over the plaza.
            for (int i = 0; i < 16; i++)
            {
                float px = Mathf.Lerp(-70, 70, FilmSets.Hash(i, 51));
                float pw = Mathf.Lerp(5f, 35f, FilmSets.Hash(i, 52));
                FilmSets.Person(root, i, new Vector3(px, FilmSets.Hash(i, 54) * .02f, pw), 360 * FilmSets.Hash(i, 53), 70f + 10f * FilmSets.Hash(i, 55), false);
            }

            // Night lamps. One floodlight per tower face aimed up at the clock, so all four dials are lit.
            for (int deg = 0; deg < 4; deg++)
            {
                var rot = Quaternion.Euler(0f, deg * 90f, 0f);
                // Each light stands 7 out from its face at 19.5, just above the roof snow, and
                // aims at the face centre at 62. The rear one lands at z -26.5, half a unit behind
                // the hall.
                FilmSets.Lamp(root, new Vector3(0, 0, ty) + rot * new Vector3(0, 19.5f, th + 7f),
                    new Color(1f, 0.8f, 0.55f), 2600f, 110f, new Vector3(0, 62f, ty) + rot * new Vector3(0, 0, th), 24f, deg == 0);
            }
            // Every other arch: its hanging lamp, and a floodlight washing the facade above it.
            for (int i = 0; i < bayCount; i += 2)
            {
                float bx = x0 + Bay * (i + 0.5f);
                FilmSets.Lamp(root, new Vector3(bx, 5f, 1.76f), new Color(1f, 0.7f, 0.4f), 14f, 10f, null, 60f);
                FilmSets.Lamp(root, new Vector3(bx + 4f, 0.6f, 12f), new Color(1f, 0.82f, 0.6f), 260f, 30f, new Vector3(bx + 4f, 14f, 0), 50f);
            }
            // One light at each lamp post.
            for (int i = -6; i <= 6; i++)
            {
                FilmSets.Lamp(root, new Vector3(i * 16f, 5.2f, 14), new Color(1f, 0.7f, 0.4f), 14f, 16f, null, 60f);
            }

            // Lamp glows in one draw, and their wet reflections on the plaza in another.
            var lampMat = new Material(lights);
            lampMat.SetFloat("_WaterY", -1000f);
            FilmSets.Part(root, "lamps", glowMesh.ToMesh("Ferry lamps", 60f), lampMat, false);
            var wetLamps = new Material(lights);
            // 0.02 above the plaza top at local y 0.
            wetLamps.SetFloat("_WaterY", root.position.y + .02f);
            wetLamps.SetFloat("_MirrorGain", .1f);
            wetLamps.SetFloat("_MirrorStretch", 2.5f);
            wetLamps.SetFloat("_MirrorWobble", .15f);
            FilmSets.Part(root, "wet", lampPts.ToMesh("Ferry wet", 40f), wetLamps, false);
        }

        // A box with its own axes, for the rotated tower faces.
        static void AddBoxRot(SolidMesh m, Vector3 c, Vector3 s, Quaternion q)
        {
            // hy is left unrotated, which holds only for turns about the vertical axis; every
            // caller here passes one.
            Vector3 hx = q * new Vector3(s.x * .5f, 0, 0), hy = new Vector3(0, s.y * .5f, 0), hz = q * new Vector3(0, 0, s.z * .5f);
            Vector3 P(float a, float b, float d) => c + hx * a + hy * b + hz * d;
            m.Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1));
            m.Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1));
            m.Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1));
            m.Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1));
            m.Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1));
            m.Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1));
        }

        // Tapered hand strip: width wa at its base and wb at its tip, with front and back faces and two edges.
        static void Taper(SolidMesh m, Vector3 a, Vector3 b, float wa, float wb, Vector3 n)
        {
            Vector3 d = (b - a).normalized;
            // t lies across the hand in the face plane. If a equals b, d is zero and the strip
            // collapses.
            Vector3 t = Vector3.Cross(n, d).normalized;
            Vector3 o = n * .05f;
            Vector3 a1 = a - t * wa * .5f, a2 = a + t * wa * .5f, b1 = b - t * wb * .5f, b2 = b + t * wb * .5f;
            m.Quad(a1 + o, a2 + o, b2 + o, b1 + o);
            m.Quad(a2 + o, a1 + o, b1 + o, b2 + o);
            m.Quad(a1, a1 + o, b1 + o, b1);
            m.Quad(a2 + o, a2, b2, b2 + o);
        }

        // A little palm: a slightly leaning trunk tube, a crown of drooping fronds, and snow on each frond.
        static void Palm(SolidMesh trunk, SolidMesh fronds, SolidMesh snowTop, Vector3 at, float height, int seed)
        {
            var ctr = new List<Vector3>();
            float lean = (FilmSets.Hash(seed, 3) - .5f) * 1.2f;
            // Nine centre points make eight segments. Lean grows with t squared, so the trunk
            // leaves the ground upright and bends near the top, up to ±0.6 along x.
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                ctr.Add(at + new Vector3(lean * t * t, height * t, 0));
            }
            trunk.Tube(ctr, .28f, 8);
            var head = ctr[ctr.Count - 1];
            for (int f = 0; f < 11; f++)
            {
                float yaw = f * Mathf.PI * 2f / 11f + FilmSets.Hash(seed, f) * .3f;
                var dir = new Vector3(Mathf.Cos(yaw), 0, Mathf.Sin(yaw));
                var side = Vector3.Cross(Vector3.up, dir) * .45f;
                float len = 4.2f + FilmSets.Hash(seed, f + 20);
                var mid = head + dir * len * .5f + Vector3.up * .6f;
                // The frond rises 0.6 to its middle and ends 1.6 below the crown; its length is
                // 4.2 to 5.2.
                var tip = head + dir * len - Vector3.up * 1.6f;
                fronds.Quad(head - side * .3f, mid - side, mid + side, head + side * .3f);   // one sided, drooping
                // The repeated tip makes this quad a triangle.
                fronds.Quad(mid - side, tip, tip, mid + side);
                // snow sits on the inner half of each frond, a touch above it
                var lift = Vector3.up * .06f;
                snowTop.Quad(head - side * .2f + lift, mid - side * .6f + lift, mid + side * .6f + lift, head + side * .2f + lift);
            }
        }

        // Clock face: a near-white dial with a dark outer rim, two thin concentric rings, minute ticks between
        // them, and radial hour marks that are wider at the quarters.
        static Texture2D ClockFace()
        {
            const int n = 512;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, true)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 8, name = "Ferry clock face" };
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Pixel centres map to -1..1, so r 1 is the dial's edge.
                float u = (x + .5f) / n * 2f - 1f, v = (y + .5f) / n * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Atan2 takes u before v, so 0 degrees points straight up (12 o'clock) and angles
                // grow toward +u.
                float ang = Mathf.Atan2(u, v) * Mathf.Rad2Deg;
                if (ang < 0) ang += 360f;
                float body = .93f - .08f * r * r;                       // near-white face
                var c = new Color(body, body * .97f, body * .88f);
                bool ink = false;
                // Everything past r 0.94 is ink, including the corners where r reaches 1.41. The
                // dial mesh samples only up to r 1.
                if (r > .94f) ink = true;
                else if (r > .90f && r < .915f) ink = true;             // inner ring
                else if (r > .75f && r < .765f) ink = true;             // outer ring
                // Signed offset in degrees to the nearest of 60 minute positions, from -3 to 3.
                float ba = Mathf.Repeat(ang + 3f, 6f) - 3f;
                // Multiplying the angular offset by r and 0.017 (about pi/180) turns it into arc
                // length. Each tick then keeps a width of 0.012 from inner to outer radius instead
                // of fanning out.
                if (r > .77f && r < .90f && Mathf.Abs(ba) * r * .017f < .006f) ink = true;  // minute ticks
                float d15 = Mathf.Repeat(ang + 15, 30f) - 15f;                 // hour positions every 30 degrees
                if (r > .56f && r < .90f)
                {
                    // hour marks, wider at the quarters
                    float db = Mathf.Abs(Mathf.Repeat(ang + 45f, 90f) - 45f) < 15f ? .028f : .018f;
                    if (Mathf.Abs(d15) * r * .017f < db) ink = true;
                }
                if (ink) c = new Color(.06f, .055f, .05f);
                px[y * n + x] = c;
            }
            tex.SetPixels32(px);
            // Builds mipmaps and frees the CPU copy, so the texture can't be read or written from
            // script afterwards.
            tex.Apply(true, true);
            return tex;
        }

        // Facade texture size.
        const int FcW = 256, FcH = 576;

        static Texture2D Facade(out Texture2D glowTex)
        {
            // Coursed stone blocks with an arched opening at the ground and an arched window above, plus a glow map
            // that lights the glass.
            const int n = FcW, h = FcH;
            var tex = new Texture2D(n, h, TextureFormat.RGBA32, true)
            { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8, name = "Ferry facade" };
            var glow = new Texture2D(n, h, TextureFormat.RGBA32, true)
            { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8, name = "Ferry facade glow" };
            var px = new Color32[n * h];
            var pg = new Color32[n * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < n; x++)
            {
                // At 32 pixels per unit the 256 by 576 texture covers 8 by 18 units, which is one
                // Bay wide and the full Height tall.
                float u = x / 32f, v = y / 32f;
                // Courses are 0.6 tall. 18 / 0.6 gives exactly 30, so the courses repeat
                // seamlessly top to bottom.
                int course = Mathf.FloorToInt(v / .6f);
                float blk = Mathf.Repeat(u + course % 2 * .6f, 1.2f);             // running bond, every other course offset
                bool seam = Mathf.Repeat(v, .6f) < .03f || blk < .03f;
                int blkIx = Mathf.FloorToInt((u + course % 2 * .6f) / 1.2f);
                // Seams are 86% as bright, and each block gets a tone between 0.94 and 1.02 keyed
                // on its course and block index.
                float tone = (seam ? .86f : 1f) * (.94f + .08f * FilmSets.Hash(course, blkIx));
                bool w = false, arcLit = false;
                // Door: half width 2, foot 0.4, crown 7, springing 5. These are the same radius
                // and springing as the arch cut into the arcade.
                bool arched = w | Arch(u - 4f, v, 2f, .4f, 7f, out bool frm); arcLit |= frm;
                // Half width 1.3 with springing at 13.3 matches the window jambs and ring built in
                // the upper storey.
                arched |= Arch(u - 4f, v, 1.3f, 10.2f, 14.6f, out bool win); arcLit |= win;   // window over the door
                // && binds before ||, so this shades the band from 8.4 to 9 under the entablature
                // and everything above 16.6.
                if (v > ArcadeH && v < 9f || v > 16.6f) tone *= .85f;       // shade under the entablature and the cornice
                if (arcLit) tone *= .78f;
                var stone = new Color(.90f, .84f, .74f) * tone;
                if (arched)
                {
                    // Glass with muntins, dark by day, with a graded warm glow in the glow map.
                    {
                        bool muntin = Mathf.Repeat(u, .65f) < .06f || Mathf.Repeat(v, .9f) < .06f;
                        // The glow rises from 0.75 at each opening's foot (0.4 for the door, 10
                        // for the window) by 0.04 per unit. The door reaches 1.01 at its crown and
                        // is clamped to 1, while the window reaches 0.93.
                        float gd = Mathf.Clamp01(.75f + .04f * (v - (v > 9 ? 10f : .4f)));
                        px[y * n + x] = muntin ? (Color32)(stone * .5f) : new Color32(30, 32, 38, 255);
                        pg[y * n + x] = muntin ? new Color32(0, 0, 0, 255) : (Color32)new Color(gd, gd * .78f, gd * .5f);
                    }
                }
                else
                {
                    px[y * n + x] = (Color32)stone;
                    pg[y * n + x] = new Color32(0, 0, 0, 255);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(true, true);
            glow.SetPixels32(pg);
            glow.Apply(true, true);
            glowTex = glow;
            return tex;
        }

        // A round-headed opening: straight jambs up to the springing, a half circle above. rim marks a frame band
        // just outside the opening.
        static bool Arch(float dx, float y, float hw, float y0, float y1, out bool rim)
        {
            // The springing sits hw below the crown, so the half circle of radius hw tops out
            // exactly at y1.
            float sp = y1 - hw;
            // Signed distance to the opening's edge. Below the springing it is the horizontal
            // distance past a jamb, above it the distance past the half circle, and it is negative
            // inside. For the door (hw 2, crown 7, springing 5) at dx 0, y 6 it is 1 - 2 = -1.
            float q = y < sp ? Mathf.Abs(dx) - hw : Mathf.Sqrt(dx * dx + (y - sp) * (y - sp)) - hw;
            bool inside = q < 0 && y > y0;
            // The frame band is 0.35 wide outside the opening. It starts 0.3 below the opening's
            // foot and ends 0.35 above its crown.
            rim = !inside && q < .35f && y > y0 - .3f && y < y1 + .35f;   // frame around every opening
            return inside;
        }
    }
}
