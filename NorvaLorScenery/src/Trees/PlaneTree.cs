/*
 * Grows a procedural street tree as three level-of-detail meshes and hangs them under an LODGroup
 * on this GameObject. Build chooses the form, then either reuses meshes from a static cache keyed
 * by every shape setting or has a Grower make new ones. It adds one child renderer per level.
 * Grower draws from one seeded System.Random to grow a list of Limb spines, each a polyline with a
 * radius at every point, and checks each new point with Room. It then sweeps those spines through
 * MeshOut as tubes, snow strips, knobs and balls, once per level. All draws share that generator
 * in a fixed order, so a seed reproduces its tree only while the order of calls stays the same.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Trees
{
    /// Builds a street plane tree out of one mesh per level of detail.
    ///
    /// A tree is either free-grown or pollarded. A free-grown tree has a clear,
    /// tapering stem with radial spurs above head height. A pollard has a short
    /// trunk and a few stubs that end in knobs. Every stem stays clear of the
    /// house on one side and of the road below on the other. Trees are generated
    /// in code, so the same seed always gives the same tree.
    public class PlaneTree : MonoBehaviour
    {
        /// <summary>
        /// Drives both the form choice through Hash and the Grower's random generator.
        /// </summary>
        public int seed = 1;
        /// <summary>
        /// Build tests only for 1 and for below zero, so 0, 2 or any other value gives a free-grown
        /// tree.
        /// </summary>
        public int form = -1;               // -1 random, 0 free-grown, 1 pollard
        public float height = 9f;           // metres, before a little random variation
        /// <summary>
        /// In local space the house lies toward negative x; Room keeps every point at x of at least
        /// minus this value.
        /// </summary>
        public float houseSide = 0.9f;      // kept clear of the building
        /// <summary>
        /// Room keeps every point at x no greater than this, with positive x toward the street.
        /// </summary>
        public float streetSide = 3.3f;     // reach out over the street
        public Material material;

        /// <summary>
        /// Shared by every PlaneTree in the process and never emptied here; trees whose key matches
        /// reuse the same Mesh objects instead of growing new ones.
        /// </summary>
        private static readonly Dictionary<string, Mesh[]> cache = new Dictionary<string, Mesh[]>();

        void Awake() { Build(); }

        /// <summary>
        /// Returns at once when there is nothing to draw with or the levels already exist;
        /// otherwise gets three meshes and wires one child renderer per mesh into the LODGroup.
        /// </summary>
        public void Build()
        {
            // A child named LOD0 means the levels were already made, so a second call adds
            // nothing; to rebuild after changing fields, remove those children first.
            if (material == null || transform.Find("LOD0") != null) return;
            // Hash is never negative, so the remainder is 0, 1 or 2, and only 0 makes a
            // random-form tree a pollard.
            bool pollard = form == 1 || (form < 0 && Hash(seed) % 3 == 0);
            // Sizes enter the key rounded to two decimals, so heights of 9.001 and 9.004 share a
            // key and the second tree gets the first tree's meshes.
            string key = seed + "/" + pollard + "/" + height.ToString("0.00") + "/" + houseSide.ToString("0.00") + "/" + streetSide.ToString("0.00");
            Mesh[] meshes;
            // Unity's null comparison is also true for a Mesh that has been destroyed, so such a
            // cache entry is grown again rather than handed out.
            if (!cache.TryGetValue(key, out meshes) || meshes[0] == null)
            {
                meshes = new Grower(seed, pollard, height, houseSide, streetSide).Meshes();
                cache[key] = meshes;
                // Counts only the LOD0 triangles, and only when meshes are newly grown, so cache
                // hits add nothing; for example 30000 indices add 10000.
                Triangles += (int)(meshes[0].GetIndexCount(0) / 3);
            }
            // Screen-relative heights where each level ends: LOD0 above 22 percent, LOD1 down to 7
            // percent, LOD2 down to 0.8 percent, then culled. There are three entries because
            // Meshes returns three meshes.
            float[] threshold = { 0.22f, 0.07f, 0.008f };
            LOD[] lods = new LOD[meshes.Length];
            for (int lod = 0; lod < meshes.Length; lod++)
            {
                // These child names are what the early return at the top of Build looks for.
                GameObject level = new GameObject("LOD" + lod);
                level.transform.SetParent(transform, false);
                // A new GameObject starts on the default layer, so each level copies the tree's
                // layer.
                level.layer = gameObject.layer;
                MeshFilter filter = level.AddComponent<MeshFilter>();
                // Every tree with the same key draws this one cached mesh.
                filter.sharedMesh = meshes[lod];
                MeshRenderer shown = level.AddComponent<MeshRenderer>();
                shown.sharedMaterial = material;
                shown.shadowCastingMode = ShadowCastingMode.On;
                lods[lod] = new LOD(threshold[lod], new Renderer[] { shown });
            }
            // Reuses an LODGroup already on the object instead of adding a second one.
            LODGroup group = gameObject.GetComponent<LODGroup>();
            if (group == null) group = gameObject.AddComponent<LODGroup>();
            group.SetLODs(lods);
            // Sets the group size from the child renderers; the screen thresholds are measured
            // against that size.
            group.RecalculateBounds();
            // The flag is static, so only the first tree built in the process writes this
            // diagnostic line.
            if (!logged)
            {
                logged = true;
                Debug.Log("[PlaneTree] " + name + " at " + transform.position + ": bounds " + meshes[0].bounds
                    + ", " + meshes[0].vertexCount + " vertices, shader " + material.shader.name
                    + " supported " + material.shader.isSupported + ", layer " + gameObject.layer
                    + ", active " + gameObject.activeInHierarchy + ", lod size " + group.size.ToString("0.0"));
            }
        }

        /// <summary>
        /// Running total across all instances; nothing here resets it.
        /// </summary>
        public static int Triangles;
        static bool logged;

        /// <summary>
        /// Multiplies by a constant, xors the product with itself shifted right by 15 as unsigned,
        /// then clears the sign bit so the result is never negative.
        /// </summary>
        private static int Hash(int s)
        {
            return (s * unchecked((int)0x9E3779B1) ^ ((int)((uint)(s * unchecked((int)0x9E3779B1)) >> 15))) & 0x7fffffff;
        }

        // ------------------------------------------------------------------
        //                         Plant a tree
        // ------------------------------------------------------------------

        private class Limb
        {
            /// <summary>
            /// Spine points from base to end; after Grow, r holds the radius for the point at the
            /// same index.
            /// </summary>
            public readonly List<Vector3> p = new List<Vector3>();
            public readonly List<float> r = new List<float>();
            /// <summary>
            /// Grower uses 0 for the trunk, 1 for spurs and stubs, 2 for their branches, 3 for
            /// twigs and 4 for shoots out of knobs; Room and Build read it.
            /// </summary>
            public int level;
            public bool knuckle;    // ends in a knob
            /// <summary>
            /// Build gives a pointed end only to limbs that keep this set and are not knuckles;
            /// Knuckle clears it.
            /// </summary>
            public bool tip = true;
            public bool ball;       // a small ball hangs from its end

            /// <summary>
            /// Recomputed on every read by summing segment lengths, and At and Branch read it again
            /// and again.
            /// </summary>
            public float Length
            {
                get
                {
                    float len = 0f;
                    for (int k = 1; k < p.Count; k++) len += (p[k] - p[k - 1]).magnitude;
                    return len;
                }
            }

            /// <summary>
            /// Finds the point at fraction t of the arc length. For points (0,0,0), (0,1,0),
            /// (0,3,0) and t 0.5, the target is 1.5; the first segment ends at 1, the second covers
            /// it with f 0.25, giving (0,1.5,0).
            /// </summary>
            public void At(float t, out Vector3 at, out Vector3 dir, out float rad)
            {
                float want = t * Length;
                float acc = 0f;
                for (int k = 1; k < p.Count; k++)
                {
                    float seg = (p[k] - p[k - 1]).magnitude;
                    // The last-segment test catches a target past the end, from t above 1 or
                    // rounding, and Clamp01 then pins it to the final point.
                    if (acc + seg >= want || k == p.Count - 1)
                    {
                        float f = seg > 1e-5f ? Mathf.Clamp01((want - acc) / seg) : 0f;
                        at = Vector3.Lerp(p[k - 1], p[k], f);
                        dir = (p[k] - p[k - 1]);
                        dir = dir.sqrMagnitude > 1e-10f ? dir.normalized : Vector3.up;
                        rad = Mathf.Lerp(r[k - 1], r[k], f);
                        return;
                    }
                    acc += seg;
                }
                // Reached only when the limb has fewer than two points.
                at = p[p.Count - 1];
                dir = Vector3.up;
                rad = r[r.Count - 1];
            }
        }

        /// <summary>
        /// Grows all limbs in its constructor; Meshes then turns that fixed list into three meshes.
        /// </summary>
        private class Grower
        {
            /// <summary>
            /// Every R, rng.Next and MeshOut draw comes from this one generator, so adding,
            /// removing or reordering any draw changes all geometry after it.
            /// </summary>
            private readonly System.Random rng;
            private readonly bool pollard;
            private readonly float house, street;
            /// <summary>
            /// Scaled by 0.9 to 1.1 in the constructor, and GrowPollard multiplies it by 0.72
            /// again.
            /// </summary>
            private float H;                    // top of the crown
            /// <summary>
            /// Set by GrowFree or GrowPollard before the first limb grows, since Room reads it.
            /// </summary>
            private float clear;                // height of the clear stem
            private readonly List<Limb> limbs = new List<Limb>();

            public Grower(int seed, bool pollard, float height, float houseSide, float streetSide)
            {
                rng = new System.Random(seed * 7919 + 13);
                this.pollard = pollard;
                // Must come before the grow call, because Room and the trunk length both read H.
                H = height * (0.9f + 0.2f * R());
                house = houseSide;
                street = streetSide;
                if (pollard) GrowPollard(); else GrowFree();
            }

            private float R() { return (float)rng.NextDouble(); }
            /// <summary>
            /// Uniform in a up to b, by scaling one draw from NextDouble.
            /// </summary>
            private float R(float a, float b) { return a + (b - a) * R(); }

            /// Whether a stem of this level may grow to this point.
            private bool Room(Vector3 q, int level)
            {
                // Nothing of any level rises above the crown top.
                if (q.y > H) return false;
                float ring = new Vector2(q.x, q.z).magnitude;
                // Below 0.2 m under the clear height, limbs other than the trunk must stay within
                // 0.35 m of the vertical axis, which keeps the stem bare.
                if (level > 0 && q.y < clear - 0.2f && ring > 0.35f) return false;
                // A box between the house wall and the street edge, 3.7 m either way along z.
                if (q.x < -house || q.x > street || Mathf.Abs(q.z) > 3.7f) return false;
                // Anything more than 1.4 m out toward the street must be at least 3.4 m up, and
                // this holds for the trunk too.
                if (q.x > 1.4f && q.y < 3.4f) return false;     // over the road
                if (level == 0) return true;
                // The crown starts 45 percent of the way from clear height to H; with clear 3 and
                // H 9 it starts at 5.7, leaving a span of 3.3.
                float crown = clear + 0.45f * (H - clear);
                if (q.y <= crown) return true;
                float span = H - crown;
                // Above the crown start, points must lie in an ellipsoid centred between the
                // walls. With house 0.9 and street 3.3, its centre is x 1.2 and its half-width
                // 2.5, so a point at x 3.2 halfway up the span scores 0.64 plus 0.25, which is
                // inside.
                Vector3 e = new Vector3((q.x - 0.5f * (street - house)) / (0.5f * (street + house) + 0.4f),
                    (q.y - crown) / span, q.z / 3.8f);
                return e.sqrMagnitude < 1.1f;
            }

            private static Vector3 Perp(Vector3 d)
            {
                // For a unit d, crosses with up unless d is near vertical (y magnitude at least
                // 0.9), where it crosses with right instead.
                if (d.sqrMagnitude < 1e-10f) return Vector3.right;
                Vector3 a = Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right;
                return Vector3.Cross(d, a).normalized;
            }

            /// Grows a stem, a spine of control points, tapering and stopping at
            /// walls or the clearance. Kinked stems zigzag about one fixed axis.
            private Limb Grow(int level, Vector3 start, Vector3 dir, float length, float r0, float r1,
                float step, float wander, float rise, float kink = 0f)
            {
                // Walks from start in fixed steps, each first checked by Room, then gives every
                // point a radius by arc length.
                Limb limb = new Limb { level = level };
                limb.p.Add(start);
                dir = Safe(dir);
                Vector3 at = start;
                float full = length;
                float walked = 0f;
                int side = R() < 0.5f ? 1 : -1;     // which way it bent, so the zigzag is clear
                // Taken once from the first direction, so kinks keep zigzagging about the same
                // axis while dir drifts.
                Vector3 bendAxis = Perp(dir);
                while (walked < full - 1e-3f)
                {
                    // The last step is shortened so the walked distance reaches length exactly.
                    float step1 = Mathf.Min(step, full - walked);
                    // Each component jitters within plus or minus wander; rise pulls upward before
                    // normalizing.
                    Vector3 j = new Vector3(R() - 0.5f, R() - 0.5f, R() - 0.5f) * (2f * wander);
                    dir = Safe(dir + j + Vector3.up * rise);
                    if (kink > 0f)
                    {
                        dir = Quaternion.AngleAxis(side * kink, bendAxis) * dir;
                        side = -side;
                    }
                    Vector3 next = at + dir * step1;
                    // A step that would leave the allowed space ends the limb, so it can come out
                    // shorter than length.
                    if (!Room(next, level))
                    {
                        // If even the first step fails, a point up to 5 cm out is still added
                        // without a Room check, so the limb has two points for a tube.
                        if (limb.p.Count >= 2) break;
                        limb.p.Add(at + dir * Mathf.Min(step1, 0.05f));
                        break;
                    }
                    at = next;
                    walked += step1;
                    limb.p.Add(at);
                }
                float len = limb.Length;
                float acc = 0f;
                limb.r.Add(r0);
                for (int k = 1; k < limb.p.Count; k++)
                {
                    acc += (limb.p[k] - limb.p[k - 1]).magnitude;
                    float frac = len > 0f ? acc / len : 1f;
                    // The 0.8 power tapers faster near the base: halfway along, r0 0.2 and r1
                    // 0.045 give 0.2 minus 0.155 times 0.574, about 0.111.
                    limb.r.Add(Mathf.Lerp(r0, r1, Mathf.Pow(frac, 0.8f)));
                }
                // Limbs are kept in creation order, and Build draws them in that order.
                limbs.Add(limb);
                return limb;
            }

            /// Tilts a direction by angle toward its upward perpendicular, that
            /// perpendicular first turned about the direction by roll.
            private static Vector3 Off(Vector3 from, float angle, float roll)
            {
                from = Safe(from);
                // Removes the part of up that lies along from, leaving the upward perpendicular;
                // for a vertical from, Perp supplies one instead.
                Vector3 a = Vector3.up - Vector3.Dot(Vector3.up, from) * from;
                if (a.sqrMagnitude < 1e-4f) a = Perp(from);
                a.Normalize();
                // Roll 0 tilts straight toward that upper side, and plus or minus 180 tilts toward
                // the underside.
                Vector3 toward = Quaternion.AngleAxis(roll, from) * a;
                return Rotate(from, toward, angle);
            }

            private static Vector3 Safe(Vector3 d)
            {
                // Returns up for a near-zero vector or one whose x is NaN.
                return (d.sqrMagnitude > 1e-10f && !float.IsNaN(d.x)) ? d.normalized : Vector3.up;
            }

            private static Vector3 Rotate(Vector3 from, Vector3 toward, float angle)
            {
                // For unit, perpendicular from and toward, this turns from by angle in their
                // plane; 90 degrees gives toward itself.
                float a = angle * Mathf.Deg2Rad;
                return (from * Mathf.Cos(a) + toward * Mathf.Sin(a)).normalized;
            }

            /// Puts side branches down a limb: crowded and uneven, getting
            /// shorter and finer toward the end.
            private void Branch(Limb parent, int level, float t0, float spacing,
                float len0, float len1, float angle0, float angle1,
                float rRatio, float rMin, float rTip, float step, float wander, float rise,
                float kink, float upBias)
            {
                float L = parent.Length;
                // Parents shorter than 5 cm get no branches.
                if (L < 0.05f) return;
                float around = R(0f, 360f);
                // The first branch falls between t0 times L and one spacing beyond that. Later
                // ones come every 75 to 125 percent of spacing, and none lie within 4 cm of the
                // end. With L 4, t0 0.15 and spacing 0.26, the first is at 0.6 to 0.86.
                for (float t = t0 * L + R(0f, spacing); t < L - 0.04f; t += spacing * R(0.75f, 1.25f))
                {
                    float frac = t / L;
                    Vector3 at, dir;
                    float rad;
                    parent.At(frac, out at, out dir, out rad);
                    // Turning 140 to 220 degrees each time puts neighbouring branches roughly on
                    // opposite sides.
                    around += R(140f, 220f);
                    // Wraps into minus 180 to 180 before scaling.
                    float roll = Mathf.Repeat(around, 360f) - 180f;
                    // An upBias of 0.4 narrows roll to plus or minus 108 degrees, which favours
                    // the upper side of the parent.
                    roll *= 1f - upBias;
                    Vector3 toward = Off(dir, R(angle0, angle1), roll);
                    float length = Mathf.Lerp(len0, len1, frac) * R(0.7f, 1.2f);
                    float r0 = Mathf.Max(rad * rRatio * R(0.85f, 1.1f), rMin);
                    // Caps the base at 92 percent of the parent's radius at that point, so no
                    // branch is thicker than where it joins.
                    if (r0 > rad * 0.92f) r0 = rad * 0.92f;
                    // The base is sunk back into the parent by 60 percent of its radius, at most 3
                    // cm, so the joint shows no gap.
                    Limb branch = Grow(level, at - toward * Mathf.Min(rad * 0.6f, 0.03f), toward, length,
                        r0, Mathf.Min(rTip, r0 * 0.6f), step, wander, rise, kink);
                    // twigs off branches; some twigs of free-grown trees carry a ball
                    if (level == 2) Twigs(branch);
                    else if (level == 3 && !pollard && R() < 0.12f) branch.ball = true;
                }
            }

            /// Bare twigs off a branch.
            private void Twigs(Limb b)
            {
                // Level-3 twigs from 12 percent of the way out, about every 9.5 cm, 45 cm long
                // near the base and 22 cm near the end.
                Branch(b, 3, 0.12f, 0.095f, 0.45f, 0.22f, 35f, 60f, 0.45f, 0.0035f, 0.0018f, 0.07f, 0.06f, 0.04f, 14f, 0.45f);
                // a few shoots off the branch's end
                Vector3 tip = b.p[b.p.Count - 1];
                // A branch with a single point gives a zero vector here, and Off then falls back
                // to up.
                Vector3 along = (b.p[b.p.Count - 1] - b.p[Mathf.Max(0, b.p.Count - 2)]).normalized;
                // One to three end shoots.
                int tips = 1 + rng.Next(3);
                for (int t = 0; t < tips; t++)
                {
                    // Shoots start at the branch's end radius, or 3 mm if that is thinner.
                    Grow(3, tip, Off(along, R(10f, 35f), R(-180f, 180f) * 0.6f), R(0.15f, 0.35f),
                        Mathf.Max(b.r[b.r.Count - 1], 0.003f), 0.0018f, 0.07f, 0.06f, 0.04f, 14f);
                }
            }

            /// Free-grown: clear stem to above head height, then radial spurs.
            private void GrowFree()
            {
                // The clear stem ends 2.6 to 3.1 m up.
                clear = R(2.6f, 3.1f);
                float r0 = R(0.19f, 0.25f);
                Vector3 dir = new Vector3(R(0f, 0.06f), 1f, R(-0.04f, 0.04f));
                // The trunk leans only toward positive x, the street side, and runs 70 percent of
                // H unless Room stops it.
                Limb trunk = Grow(0, Vector3.zero, dir, 0.7f * H, r0, 0.045f, 0.3f, 0.025f, 0.02f, 0f);
                trunk.tip = true;
                // Seven to nine spurs.
                int spurs = 7 + rng.Next(3);
                float around = R(0f, 360f);
                for (int k = 0; k < spurs; k++)
                {
                    // Spurs are spaced evenly by height from clear to 62 percent of H, jittered 15
                    // cm, and height is used as arc length because the trunk is near vertical.
                    // With clear 3, H 9 and 8 spurs, spur 4 sits near 4.47 m.
                    float t = Mathf.Clamp01((Mathf.Lerp(clear, 0.62f * H, (float)k / (spurs - 1)) + R(-0.15f, 0.15f)) / trunk.Length);
                    Vector3 at, d;
                    float radius;
                    trunk.At(t, out at, out d, out radius);
                    // Each spur turns about 137.5 degrees, plus or minus 20, from the one before.
                    around += 137.5f + R(-20f, 20f);
                    float a = around * Mathf.Deg2Rad;
                    Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Houseward directions keep only 45 percent of their x before normalizing:
                    // (-0.8, 0, 0.6) becomes about (-0.51, 0, 0.86), swinging along the street.
                    if (radial.x < -0.2f) radial.x *= 0.45f;
                    radial.Normalize();
                    float tipward = (float)k / (spurs - 1);
                    // The angle from vertical falls from 70 degrees at the lowest spur to 46 at
                    // the highest, so low spurs spread widest.
                    Vector3 heading = (radial * Mathf.Sin(Mathf.Lerp(70f, 46f, tipward) * Mathf.Deg2Rad)
                        + Vector3.up * Mathf.Cos(Mathf.Lerp(70f, 46f, tipward) * Mathf.Deg2Rad)).normalized;
                    float len = Mathf.Lerp(4.8f, 3.0f, tipward) * R(0.85f, 1.1f);
                    // The base is 55 to 68 percent of the trunk radius there, but at least 4 cm.
                    float base0 = Mathf.Max(radius * R(0.55f, 0.68f), 0.04f);
                    // Starts half a trunk radius back inside the trunk so the spur grows out of
                    // the bark.
                    Limb spur = Grow(1, at - heading * radius * 0.5f, heading, len, base0, 0.012f,
                        0.22f, 0.05f, 0.035f, 4f);
                    Branch(spur, 2, 0.15f, 0.26f, 1.8f, 0.8f, 38f, 64f, 0.55f, 0.010f, 0.004f, 0.12f, 0.07f, 0.035f, 8f, 0.4f);
                }
                // Branches the trunk's top from about 0.6 H upward. If Room stopped the trunk
                // early, this start can fall past its end and then no branches grow here.
                Branch(trunk, 2, 0.6f * H / trunk.Length + 0.02f, 0.28f, 1.3f, 0.6f, 30f, 50f, 0.5f, 0.010f, 0.004f, 0.12f, 0.07f, 0.05f, 8f, 0.5f);
            }

            /// Pollard: a short trunk and a few stubs ending in knobs, some of
            /// them with a side stub of their own.
            private void GrowPollard()
            {
                // A pollard's crown top is 72 percent of the free-grown height.
                H *= 0.72f;
                clear = R(2.3f, 2.9f);
                float r0 = R(0.16f, 0.22f);
                // A trunk 0.35 m longer than the clear height, with no upward pull, tapering to 82
                // percent.
                Limb trunk = Grow(0, Vector3.zero, new Vector3(R(-0.03f, 0.06f), 1f, R(-0.04f, 0.04f)),
                    clear + 0.35f, r0, r0 * 0.82f, 0.3f, 0.02f, 0f, 0f);
                // Gives the trunk top a knob in the mesh; the trunk never goes through Knuckle, so
                // no shoots grow there.
                trunk.knuckle = true;
                Vector3 top = trunk.p[trunk.p.Count - 1];
                // Three to five stubs, spread evenly by 360 over their count, each jittered 25
                // degrees.
                int stubs = 3 + rng.Next(3);
                float around = R(0f, 360f);
                for (int k = 0; k < stubs; k++)
                {
                    around += 360f / stubs + R(-25f, 25f);
                    float a = around * Mathf.Deg2Rad;
                    Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Houseward directions keep 40 percent of their x.
                    if (radial.x < -0.2f) radial.x *= 0.4f;
                    radial.Normalize();
                    float tilt = R(24f, 44f) * Mathf.Deg2Rad;
                    Vector3 heading = (radial * Mathf.Sin(tilt) + Vector3.up * Mathf.Cos(tilt)).normalized;
                    // The stub base is 41 to 51 percent of the trunk base radius; with r0 0.2 that
                    // is about 0.082 to 0.102.
                    float r1 = r0 * 0.82f * R(0.5f, 0.62f);
                    // Starts 25 cm below the trunk's top point, inside the trunk.
                    Limb stub = Grow(1, top - Vector3.up * 0.25f,
                        heading, R(1.3f, 2.3f), r1, r1 * 0.8f, 0.2f, 0.035f, 0.03f, 3f);
                    // With 35 percent chance, and only on stubs of more than three points, a side
                    // stub grows from 45 to 65 percent along.
                    if (R() < 0.35f && stub.p.Count > 3)
                    {
                        Vector3 mid, d2;
                        float r2;
                        stub.At(R(0.45f, 0.65f), out mid, out d2, out r2);
                        Limb kept = Grow(1, mid, Off(d2, R(25f, 40f), R(-90f, 90f)), R(0.7f, 1.2f),
                            r2 * 0.75f, r2 * 0.6f, 0.2f, 0.035f, 0.03f, 3f);
                        // The side stub gets its knob and shoots before the main stub does, so its
                        // limbs come first in the list.
                        Knuckle(kept);
                    }
                    Knuckle(stub);
                }
            }

            /// Ends a stem in a knob with thin shoots growing up out of it,
            /// the longer ones branching again.
            private void Knuckle(Limb limb)
            {
                limb.knuckle = true;
                limb.tip = false;
                Vector3 at = limb.p[limb.p.Count - 1];
                // The same 1.25 factor Build uses for the knob, so shoots start inside it.
                float r = limb.r[limb.r.Count - 1] * 1.25f;
                // Four to eleven shoots.
                int twigs = 4 + rng.Next(8);
                for (int k = 0; k < twigs; k++)
                {
                    // A vertical weight of 1.3 against sideways jitter of up to 0.75 keeps shoots
                    // mostly upright.
                    Vector3 d = (Vector3.up * 1.3f + new Vector3(R(-1f, 1f), R(-0.2f, 0.4f), R(-1f, 1f)) * 0.75f).normalized;
                    Vector3 start = at + d * r * 0.6f;
                    Limb twig = Grow(4, start, d, R(0.35f, 1.5f), R(0.008f, 0.014f), 0.0025f, 0.1f, 0.05f, 0.03f, 6f);
                    // Shoots over 0.7 m long branch again with 60 percent chance.
                    if (twig.Length > 0.7f && R() < 0.6f)
                        Branch(twig, 3, 0.45f, 0.22f, 0.3f, 0.15f, 30f, 50f, 0.45f, 0.003f, 0.0018f, 0.07f, 0.06f, 0.05f, 12f, 0.6f);
                }
            }

            // --------------------------------------------------------------

            public Mesh[] Meshes()
            {
                // Built in LOD order, and each build draws from the shared generator, so this
                // order is part of the result.
                return new[] { Build(0), Build(1), Build(2) };
            }

            private Mesh Build(int lod)
            {
                MeshOut m = new MeshOut();
                // LOD1 drops limbs whose base radius is under 6.5 mm, and LOD2 those under 3 cm.
                float minRadius = lod == 0 ? 0f : (lod == 1 ? 0.0065f : 0.03f);
                // LOD1 keeps every second spine point, and LOD2 every third.
                int stride = lod == 0 ? 1 : (lod == 1 ? 2 : 3);
                float axisPos = 0f;
                foreach (Limb limb in limbs)
                {
                    if (limb.r[0] < minRadius) continue;
                    if (limb.p.Count < 2) continue;
                    // Advances only for limbs that are drawn, so the same limb can get a different
                    // offset at each level.
                    axisPos += 0.37f;
                    int sides = Sides(limb.r[0], lod);
                    List<Vector3> pts = new List<Vector3>();
                    List<float> rad = new List<float>();
                    for (int k = 0; k < limb.p.Count; k++)
                    {
                        // Keeps every stride-th point plus the last, so ends stay in place: 8
                        // points at stride 3 keep 0, 3, 6 and 7.
                        if (k % stride != 0 && k != limb.p.Count - 1) continue;
                        pts.Add(limb.p[k]);
                        rad.Add(limb.r[k]);
                    }
                    if (limb.level == 0) Flare(pts, rad);
                    // Only the trunk gets the base ripple; only tip limbs that are not knuckles
                    // close to a point.
                    m.Tube(pts, rad, sides, axisPos, limb.level == 0, limb.tip && !limb.knuckle);
                    float snowRadius = lod == 0 ? 0.0035f : (lod == 1 ? 0.012f : 0.04f);
                    // The snow strip is skipped on limbs whose base is thinner than the level's
                    // limit.
                    if (rad[0] >= snowRadius) m.SnowRidge(pts, rad, sides, rng, lod);
                    // Ten segments at LOD0 and six at the other levels.
                    if (limb.knuckle) m.Knob(pts[pts.Count - 1], rad[rad.Count - 1] * 1.25f, lod == 0 ? 10 : 6, rng);
                    // Balls appear only at LOD0.
                    if (limb.ball && lod == 0) m.Ball(pts[pts.Count - 1], rng);
                }
                return m.ToMesh(pollard ? "PlanePollard" : "PlaneTree");
            }

            private static int Sides(float r, int lod)
            {
                // A 6 cm radius gives 10 sides, LOD1 makes that max of 3 and 20 divided by 3,
                // which is 6, and LOD2 gives 5.
                int s = r >= 0.10f ? 14 : (r >= 0.05f ? 10 : (r >= 0.02f ? 7 : (r >= 0.008f ? 5 : 3)));
                if (lod == 1) s = Mathf.Max(3, s * 2 / 3);
                if (lod == 2) s = Mathf.Max(4, s / 2);
                return s;
            }

            /// A ring of trunk root out where the ground meets the bark, easing
            /// back up so the radius never doubles.
            private static void Flare(List<Vector3> pts, List<float> rad)
            {
                if (pts.Count < 2) return;
                Vector3 up = (pts[1] - pts[0]).normalized;
                // Two extra rings at 0.12 and 0.30 m along the first segment give the flare room
                // to ease.
                pts.Insert(1, pts[0] + up * 0.12f);
                rad.Insert(1, rad[0]);
                pts.Insert(2, pts[0] + up * 0.30f);
                rad.Insert(2, rad[0]);
                for (int k = 0; k < pts.Count; k++)
                    rad[k] *= 1f + 0.55f * Mathf.Exp(-pts[k].y / 0.22f);
            }
        }

        // ------------------------------------------------------------------

        private class MeshOut
        {
            /// <summary>
            /// One texture unit per metre both along and around a stem.
            /// </summary>
            private const float UvWorld = 1f;
            private readonly List<Vector3> v = new List<Vector3>();
            private readonly List<Vector3> n = new List<Vector3>();
            private readonly List<Vector4> t = new List<Vector4>();
            /// <summary>
            /// Per vertex: the spine point in xyz and the stem radius in w, written to UV channel
            /// 1.
            /// </summary>
            private readonly List<Vector4> axis = new List<Vector4>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<Color> col = new List<Color>();
            private readonly List<int> tri = new List<int>();
            /// <summary>
            /// Bark vertices carry alpha 0; snow-strip vertices carry 1 and knob vertices their
            /// snow weight.
            /// </summary>
            private static readonly Color Bark = new Color(1, 1, 1, 0);

            private int Add(Vector3 p, Vector3 nn, Vector4 tt, Vector2 u, Vector3 c, float r, Color k)
            {
                v.Add(p); n.Add(nn); t.Add(tt); uv.Add(u);
                axis.Add(new Vector4(c.x, c.y, c.z, r)); col.Add(k);
                return v.Count - 1;
            }

            /// Rings around a spine, parallel transported so twist does not wander.
            private static void Frames(List<Vector3> pts, out Vector3[] T, out Vector3[] U)
            {
                int m = pts.Count;
                T = new Vector3[m];
                U = new Vector3[m];
                for (int k = 0; k < m; k++)
                {
                    // Central difference inside the spine, one-sided at the two ends.
                    Vector3 a = pts[Mathf.Max(0, k - 1)], b = pts[Mathf.Min(m - 1, k + 1)];
                    T[k] = (b - a).sqrMagnitude > 1e-10f ? (b - a).normalized : Vector3.up;
                }
                U[0] = Mathf.Abs(T[0].y) < 0.9f ? Vector3.Cross(T[0], Vector3.up).normalized : Vector3.Cross(T[0], Vector3.right).normalized;
                for (int k = 1; k < m; k++)
                {
                    // Turns the last U by the smallest rotation between successive tangents, then
                    // removes any part along T left by rounding.
                    Quaternion q = Quaternion.FromToRotation(T[k - 1], T[k]);
                    U[k] = (q * U[k - 1]).normalized;
                    U[k] = (U[k] - Vector3.Dot(U[k], T[k]) * T[k]).normalized;
                }
            }

            /// One stem as a tube of rings along its spine. The trunk's rings
            /// ripple near the ground, and a tip may close to a point.
            public void Tube(List<Vector3> pts, List<float> rad, int sides, float barkOffset, bool trunk, bool pointTip)
            {
                Vector3[] T, U;
                Frames(pts, out T, out U);
                int m = pts.Count;
                // Index of this tube's first vertex, used for the triangle indices below.
                int first = v.Count;
                float along = 0f;
                for (int k = 0; k < m; k++)
                {
                    if (k > 0) along += (pts[k] - pts[k - 1]).magnitude;
                    Vector3 V = Vector3.Cross(T[k], U[k]);
                    float circ = 2f * Mathf.PI * Mathf.Max(rad[k], 0.004f);
                    // u runs from 0 to the circumference in metres, so bark texture keeps its size
                    // on thin and thick stems; a 0.2 m radius gives about 1.26.
                    float loops = Mathf.Max(circ / UvWorld, 0.05f);
                    // Each ring has sides plus one vertices: the seam is doubled so u can reach
                    // its end value without wrapping.
                    for (int s = 0; s <= sides; s++)
                    {
                        float ang = s / (float)sides * 2f * Mathf.PI;
                        float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                        Vector3 n = U[k] * cs + V * sn;
                        float rr = rad[k];
                        // Five lobes of up to 12 percent, shrinking with height to 37 percent at
                        // 0.35 m; only positions move, not normals.
                        if (trunk) rr *= 1f + 0.12f * Mathf.Sin(5f * ang + barkOffset * 3f)
                            * Mathf.Exp(-pts[k].y / 0.35f);
                        Vector3 tan = (-U[k] * sn + V * cs);
                        Add(pts[k] + n * rr, n, new Vector4(tan.x, tan.y, tan.z, 1f),
                            new Vector2(s / (float)sides * loops + barkOffset, along / UvWorld + barkOffset * 1.7f),
                            pts[k], rad[k], Bark);
                    }
                }
                for (int k = 0; k + 1 < m; k++)
                    for (int s = 0; s < sides; s++)
                    {
                        // Rings are sides plus one apart: with 5 sides, ring 1, side 2 gives a at
                        // first plus 8 and b at first plus 14.
                        int a = first + k * (sides + 1) + s, b = a + sides + 1;
                        tri.Add(a); tri.Add(a + 1); tri.Add(b);
                        tri.Add(a + 1); tri.Add(b + 1); tri.Add(b);
                    }
                if (pointTip)
                {
                    // The apex lies twice the end radius, at least 4 mm, beyond the last point.
                    Vector3 tip = pts[m - 1] + T[m - 1] * Mathf.Max(rad[m - 1] * 2f, 0.004f);
                    int o = Add(tip, T[m - 1], new Vector4(U[m - 1].x, U[m - 1].y, U[m - 1].z, 1f),
                        new Vector2(barkOffset, along + barkOffset * 1.7f), pts[m - 1], rad[m - 1], Bark);
                    int ring = first + (m - 1) * (sides + 1);
                    for (int s = 0; s < sides; s++)
                    {
                        tri.Add(ring + s); tri.Add(ring + s + 1); tri.Add(o);
                    }
                }
            }

            /// A strip of snow along the upper side of a stem, lying in irregular
            /// patches and swelling toward the middle of the strip.
            public void SnowRidge(List<Vector3> pts, List<float> rad, int sides, System.Random rng, int lod)
            {
                Vector3[] T, U;
                Frames(pts, out T, out U);
                int m = pts.Count;
                if (m < 2) return;
                float[] height = new float[m];
                Vector3[] ridge = new Vector3[m];
                // The strip starts in a patch with 90 percent chance, for 0.3 to 1.8 m.
                bool patch = rng.NextDouble() < 0.9;
                float spell = (float)(0.3 + rng.NextDouble() * 1.5);
                for (int k = 0; k < m; k++)
                {
                    // The part of up across the stem; its length is the sine of the stem's angle
                    // from vertical, and vertical stems fall back to U.
                    Vector3 up = (Vector3.up - Vector3.Dot(Vector3.up, T[k]) * T[k]);
                    float sine = up.magnitude;
                    ridge[k] = sine > 0.001f ? up / sine : U[k];
                    if (k > 0)
                    {
                        spell -= (pts[k] - pts[k - 1]).magnitude;
                        if (spell < 0f)
                        {
                            // When a spell runs out, a patch goes on with 20 percent chance, and a
                            // gap turns into a patch with 85 percent chance.
                            patch = rng.NextDouble() < (patch ? 0.2 : 0.85);
                            spell = (float)(patch ? 0.4 + rng.NextDouble() * 1.6 : 0.1 + rng.NextDouble() * 0.4);
                        }
                    }
                    // No snow on stems within about 14.5 degrees of vertical, full depth from
                    // about 49 degrees; a sine of 0.5 gives half.
                    float sn = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.75f, sine));
                    // Depth is 0.8 times radius plus 8 mm, capped at 7.5 cm; a 2 cm stem gives 2.4
                    // cm before the random 75 to 125 percent.
                    float inner = Mathf.Min(0.075f, 0.8f * rad[k] + 0.008f);
                    height[k] = patch ? inner * sn * (0.75f + 0.5f * (float)rng.NextDouble()) : 0f;
                }
                // The ends are zeroed so the strip tapers into the bark.
                height[0] = 0f; height[m - 1] = 0f;
                // The strip wraps 78 degrees to each side of the ridge line.
                float halfWidth = 78f * Mathf.Deg2Rad;
                const int across = 7;
                int[] ringFirst = new int[m];
                for (int k = 0; k < m; k++)
                {
                    ringFirst[k] = v.Count;
                    Vector3 V = Vector3.Cross(T[k], ridge[k]);
                    // Just outside the bark so the strip does not sink into it.
                    float pipe = rad[k] * 1.03f + 0.0008f;
                    for (int j = 0; j < across; j++)
                    {
                        float around = Mathf.Lerp(-halfWidth, halfWidth, j / (float)(across - 1));
                        // One at the middle of the strip, falling to zero at both edges.
                        float swell = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(around / halfWidth * 0.5f * Mathf.PI)), 1.3f);
                        Vector3 outward = ridge[k] * Mathf.Cos(around) + V * Mathf.Sin(around);
                        Vector3 lift = pts[k] + outward * pipe + ridge[k] * height[k] * swell;
                        // Normals lean toward the ridge in proportion to the snow's depth over the
                        // radius.
                        Vector3 sideways = (outward + ridge[k] * (height[k] / Mathf.Max(pipe, 1e-3f)) * swell * 1.5f).normalized;
                        Add(lift, sideways, new Vector4(T[k].x, T[k].y, T[k].z, 1f),
                            Vector2.zero, pts[k], rad[k], new Color(1, 1, 1, 1));
                    }
                }
                for (int k = 0; k + 1 < m; k++)
                {
                    // Quads between two flat rings are skipped, though their vertices were still
                    // added.
                    if (height[k] <= 0f && height[k + 1] <= 0f) continue;
                    for (int j = 0; j + 1 < across; j++)
                    {
                        int a = ringFirst[k] + j, b2 = ringFirst[k + 1] + j;
                        tri.Add(a); tri.Add(a + 1); tri.Add(b2);
                        tri.Add(a + 1); tri.Add(b2 + 1); tri.Add(b2);
                    }
                }
            }

            /// A lumpy sphere where a stem ends in a knuckle, so no end is a flat
            /// cap, with snow lifted on its top.
            public void Knob(Vector3 c, float r, int seg, System.Random rng)
            {
                int first = v.Count;
                // Ten segments give 6 latitude bands, so 7 rows of 11 vertices.
                int lat = seg / 2 + 1;
                float phase = (float)rng.NextDouble() * 10f;
                for (int i = 0; i <= lat; i++)
                {
                    float th = i / (float)lat * Mathf.PI;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = j / (float)seg * 2f * Mathf.PI;
                        Vector3 dir = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                        // Lumps of up to 18 percent from a product of sines with a random phase;
                        // normals stay those of the smooth sphere.
                        float rr = r * (1f + 0.18f * Mathf.Sin(3f * ph + phase) * Mathf.Sin(2f * th + phase));
                        // Snow weight is 0 below a direction height of 0.35 and 1 from 0.6.
                        float snow = Mathf.Clamp01((dir.y - 0.35f) / 0.25f);
                        // Snowy vertices are lifted by up to 45 percent of the radius, at most 5
                        // cm.
                        Vector3 at = c + dir * rr + Vector3.up * snow * Mathf.Min(0.05f, r * 0.45f);
                        Add(at, dir, new Vector4(-Mathf.Sin(ph), 0f, Mathf.Cos(ph), 1f),
                            new Vector2(ph * r * 0.5f + phase, th * r), c, r, new Color(1, 1, 1, snow));
                    }
                }
                for (int i = 0; i < lat; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        int a = first + i * (seg + 1) + j, b = a + seg + 1;
                        tri.Add(a); tri.Add(a + 1); tri.Add(b);
                        tri.Add(a + 1); tri.Add(b + 1); tri.Add(b);
                    }
            }

            /// A fine stalk hanging down from a twig's end with a small ball on it.
            public void Ball(Vector3 end, System.Random rng)
            {
                // The vertical weight of minus 2.5 against sideways jitter of 0.5 at most makes
                // the stalk hang almost straight down.
                Vector3 dir = new Vector3((float)rng.NextDouble() - 0.5f, -2.5f,
                    (float)rng.NextDouble() - 0.5f).normalized;
                float length = 0.05f + 0.05f * (float)rng.NextDouble();
                // A three-sided stalk about 1 mm thick and 5 to 10 cm long, with no ripple and no
                // point.
                Tube(new List<Vector3> { end, end + dir * length * 0.5f, end + dir * length },
                    new List<float> { 0.0012f, 0.0011f, 0.001f }, 3, 0f, false, false);
                // The ball's centre is 12 mm past the stalk end, so the 12.5 mm ball reaches back
                // over it.
                Vector3 at = end + dir * (length + 0.012f);
                int first = v.Count;
                // RGB above 1 with alpha 0, unlike the bark and snow colours.
                Color gall = new Color(2.3f, 1.75f, 1.15f, 0f);
                const int lat = 4, seg = 6;
                for (int i = 0; i <= lat; i++)
                {
                    float th = i / (float)lat * Mathf.PI;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = j / (float)seg * 2f * Mathf.PI;
                        Vector3 dir2 = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));
                        Add(at + dir2 * 0.0125f, dir2,
                            new Vector4(-Mathf.Sin(ph), 0f, Mathf.Cos(ph), 1f),
                            new Vector2(ph * 0.02f, th * 0.02f), at, 0.0125f, gall);
                    }
                }
                for (int i = 0; i < lat; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        int a = first + i * (seg + 1) + j, b = a + seg + 1;
                        tri.Add(a); tri.Add(a + 1); tri.Add(b);
                        tri.Add(a + 1); tri.Add(b + 1); tri.Add(b);
                    }
            }

            public Mesh ToMesh(string name)
            {
                int broken = 0;
                for (int k = 0; k < v.Count; k++)
                {
                    // Adding the components lets one NaN anywhere show in the sum; opposite
                    // infinities also sum to NaN.
                    if (float.IsNaN(v[k].x + v[k].y + v[k].z + n[k].x + n[k].y + n[k].z + t[k].x + t[k].y + t[k].z)
                        || float.IsInfinity(v[k].x + v[k].y + v[k].z))
                    {
                        broken++;
                        // Moves a bad vertex onto its spine point, with an upward normal.
                        v[k] = new Vector3(axis[k].x, axis[k].y, axis[k].z);
                        n[k] = Vector3.up;
                        t[k] = new Vector4(1, 0, 0, 1);
                    }
                }
                if (broken > 0) Debug.LogWarning("[PlaneTree] " + name + ": " + broken + " vertices with no number put on their axis");
                Mesh mesh = new Mesh { name = name };
                // Above 65000 vertices the mesh switches to 32-bit indices.
                mesh.indexFormat = v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                mesh.SetVertices(v);
                mesh.SetNormals(n);
                mesh.SetTangents(t);
                mesh.SetUVs(0, uv);
                // The four-component axis data goes to UV channel 1.
                mesh.SetUVs(1, axis);
                mesh.SetColors(col);
                mesh.SetTriangles(tri, 0);
                mesh.RecalculateBounds();
                Bounds b = mesh.bounds;
                // Expand grows the size by 0.3, so 0.15 on each side.
                b.Expand(0.3f);
                mesh.bounds = b;
                // Frees the CPU-side copy; after this the mesh data cannot be read back from
                // script.
                mesh.UploadMeshData(true);
                return mesh;
            }
        }
    }
}
