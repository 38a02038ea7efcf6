using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// <summary>
    /// What the walking camera tests against: the platform's solid boxes, the room that encloses them,
    /// the train while it stands at the platform, the crowd riders as vertical capsules and the player's
    /// own two capsules.  <see cref="WalkScene.Hit"/> takes all of them to find the nearest one along a ray.
    /// </summary>
    public sealed class WalkScene
    {
        /// <summary>
        /// Solids and their labels share an index; a solid past the end of names is labelled "solid
        /// i" in the diagnostics.
        /// </summary>
        public Bounds[] all = new Bounds[0];
        public string[] names = new string[0];
        /// <summary>
        /// The crowd riders, read off where they stand: one vertical capsule each, the same body the eye
        /// rays, the camera smoothing and the pull-back test all use.
        /// </summary>
        public WalkCapsule[] riders = new WalkCapsule[0];
        /// <summary>
        /// Walking's own body: a head capsule and a body capsule from the hips to the shoulders, placed
        /// above the point on the ground the player stands on.
        /// </summary>
        public WalkCapsule[] player = new WalkCapsule[2];

        /// <summary>Everything solid in reach of the aim, the train included.</summary>
        Bounds[] near = new Bounds[0];
        /// <summary>
        /// How many rider capsules were there before the moving riders were appended, so each frame's
        /// movers replace the previous frame's instead of piling up behind them.
        /// </summary>
        int baseRiders = -1;

        /// <summary>The platform's length and width, for the cheap out-of-bounds tests the ray-marches make.</summary>
        public Bounds room;
        /// <summary>
        /// The train on the near track, when it stands at the platform: one more box in the near set.
        /// </summary>
        public Bounds? train;
        /// <summary>The floor's height, for the positive-safety-distance test on the eye.</summary>
        public float floorY;

        /// <summary>
        /// Build the scene from the station: its solids and their names, the room box from the floor up to
        /// <paramref name="ceilingY"/>, and one capsule for every rider circle in <paramref name="space"/>.
        /// </summary>
        public static WalkScene From(StationRoot st, WalkSpace space, float ceilingY)
        {
            var s = new WalkScene { all = st.solids, names = st.solidNames, floorY = st.floorY };
            // The room stands 8 cm inside the floor on the low x side and on both z sides, and 10
            // cm under the ceiling. It reaches 3.6 m past the floor's high x edge, so rays out
            // over that side are not stopped at the platform's edge. With floorMin.x 0 and
            // floorMax.x 10 it spans x 0.08 to 13.6.
            var lo = new Vector3(st.floorMin.x + 0.08f, st.floorY, st.floorMin.y + 0.08f);
            var hi = new Vector3(st.floorMax.x + 3.6f, ceilingY - 0.1f,
                st.floorMax.y - 0.08f);
            s.room = new Bounds((lo + hi) * 0.5f, hi - lo);

            // The riders, as the walking camera sees them now: one stick apiece, the same stick the
            // smoothing ray-probes, so the walk cannot be where a rider is.  They are read off the
            // circles WalkSpace found for them, so this capsule stands where the walking body stops.
            var riders = new List<WalkCapsule>();
            // Only circles whose names start with "rider " become capsules. MoverName starts the
            // same way, so mover circles already in the space at this point are taken in as fixed
            // riders. Each stick runs from 0.38 to 1.44 m above the floor with radius 0.28, so the
            // body spans 0.10 to 1.72 m.
            foreach (var c in space.circles)
                if (c.name.StartsWith("rider ", StringComparison.Ordinal))
                    riders.Add(new WalkCapsule
                    {
                        a = new Vector3(c.centre.x, st.floorY + RiderRadius + 0.1f, c.centre.y),
                        b = new Vector3(c.centre.x, st.floorY + 1.72f - RiderRadius, c.centre.y),
                        r = RiderRadius,
                    });
            s.riders = riders.ToArray();
            return s;
        }

        /// <summary>The train's box for this frame, or nothing while it is in the tunnel.</summary>
        public void SetTrain(Bounds? b) { train = b; }

        /// <summary>
        /// The moving riders' sticks for this frame, where they actually are: they are kept after the
        /// riders the scene was built with and replaced every frame.
        /// </summary>
        public void SetMovers(IReadOnlyList<Vector2> at)
        {
            // The riders present at the first call are the fixed ones, and later calls only resize
            // the tail. An empty list drops the movers and keeps the fixed riders.
            if (baseRiders < 0) baseRiders = riders.Length;
            if (riders.Length != baseRiders + at.Count) Array.Resize(ref riders, baseRiders + at.Count);
            // Same stick as in From, so fixed and moving riders block alike.
            for (int i = 0; i < at.Count; i++) { float x = at[i].x, z = at[i].y; riders[baseRiders + i] = new WalkCapsule { a = new Vector3(x, floorY + RiderRadius + 0.1f, z), b = new Vector3(x, floorY + 1.72f - RiderRadius, z), r = RiderRadius }; }
        }

        /// <summary>
        /// Hit and NearShare read both slots as last set, so set them before casting. The head
        /// reaches 1.79 m above the ground point, and the body spans -0.06 to 1.66 m.
        /// </summary>
        public void SetPlayer(Vector3 ground)
        {
            // Head then body, the order the probes test them in.
            player[0] = new WalkCapsule { a = ground + Vector3.up * HeadHeight, b = ground + Vector3.up * 1.62f, r = PlayerHead };
            player[1] = new WalkCapsule { a = ground + Vector3.up * 0.2f, b = ground + Vector3.up * 1.4f, r = PlayerBody };
        }

        /// <summary>
        /// Takes every solid whose box lies within radius of at (distance 0 when at is inside it),
        /// then the train with no distance test. The buffer holds all solids plus one, so the train
        /// always fits. FreeDistance reads this set, so call Near first in a frame.
        /// </summary>
        public void Near(Vector3 at, float radius)
        {
            if (near.Length < all.Length + 1) near = new Bounds[all.Length + 1];
            int n = 0;
            float r2 = radius * radius;
            for (int i = 0; i < all.Length; i++) if (all[i].SqrDistance(at) <= r2) near[n++] = all[i];
            if (train.HasValue) near[n++] = train.Value;
            nearCount = n;
        }

        /// <summary>
        /// The solids found by <see cref="Near"/> this frame; only the first <see cref="NearCount"/> are valid.
        /// </summary>
        public Bounds[] NearSolids { get { return near; } }

        /// <summary>Ray vs axis-aligned box, near side; infinity for a miss.  The ray's direction is unit length.</summary>
        public static float RayBox(Vector3 o, Vector3 d, Bounds b)
        {
            // Slab test. t0 starts at 0, so an origin inside the box gives 0 and a box wholly
            // behind gives infinity. From (0,0,0) along +x, a box spanning x 2 to 3 and y, z -1 to
            // 1 is met at 2.
            Vector3 lo = b.min, hi = b.max;
            float t0 = 0f, t1 = float.MaxValue;
            for (int a = 0; a < 3; a++)
            {
                float oa = o[a], da = d[a];
                // A ray parallel to this axis hits only if its origin lies within the slab;
                // dividing by da would blow up.
                if (Mathf.Abs(da) < 1E-8f) { if (oa < lo[a] || oa > hi[a]) return float.PositiveInfinity; continue; }
                float inv = 1f / da;
                float u1 = (lo[a] - oa) * inv, u2 = (hi[a] - oa) * inv;
                if (u1 > u2) { var t = u1; u1 = u2; u2 = t; }
                if (u1 > t0) t0 = u1;
                if (u2 < t1) t1 = u2;
                if (t0 > t1) return float.PositiveInfinity;
            }
            return t0;
        }

        /// <summary>
        /// How far a ray from inside the room runs along <paramref name="d"/> before it leaves the room box,
        /// shrunk by <paramref name="shrink"/> on the horizontal sides (infinity for a direction that leaves
        /// no face).
        /// </summary>
        public float RayRoom(Vector3 o, Vector3 d, float shrink = 0f)
        {
            // Only x and z are shrunk; the floor and ceiling stay put. From x 1 along +x, in a
            // room spanning x 0 to 10 with shrink 0.3, the result is 8.7.
            Vector3 lo = room.min + new Vector3(shrink, 0, shrink), hi = room.max - new Vector3(shrink, 0, shrink);
            float r = float.PositiveInfinity;
            for (int a = 0; a < 3; a++)
            {
                if (Mathf.Abs(d[a]) < 1E-8f) continue;
                float p = ((d[a] > 0 ? hi[a] : lo[a]) - o[a]) / d[a];
                // Faces behind the origin give a negative p and are ignored.
                if (p >= 0 && p < r) r = p;
            }
            return r < 0 ? 0f : r;
        }

        /// <summary>How far a point stands from the nearest side wall of the room.</summary>
        public float RoomClear(Vector3 p)
        {
            Vector3 lo = room.min, hi = room.max;
            // Horizontal only; the result is negative once the point is outside a side.
            return Mathf.Min(Mathf.Min(p.x - lo.x, hi.x - p.x), Mathf.Min(p.z - lo.z, hi.z - p.z));
        }

        /// <summary>
        /// First of the <paramref name="solids"/>, the platform's walls and floor and ceiling, the crowds'
        /// sticks and (when asked) the player's hit within <paramref name="max"/>.
        /// </summary>
        /// <param name="withPlayer">False for rays that start inside the player's own body.</param>
        public float Hit(Vector3 o, Vector3 d, float max, Bounds[] solids, int count, bool withPlayer)
        {
            // Starts at max, so a ray that meets nothing returns max itself.
            float h = max;
            for (int i = 0; i < count; i++)
            {
                float t = RayBox(o, d, solids[i]);
                if (t < h) h = t;
            }
            // The room's faces are always tested, so a ray from inside the room ends no later than
            // its wall.
            float rb = RayRoom(o, d);
            if (rb < h) h = rb;
            for (int k = 0; k < riders.Length; k++)
            {
                float t = riders[k].Ray(o, d);
                if (t < h) h = t;
            }
            // Capsule.Ray returns 0 for an origin inside, so a ray leaving the player's own body
            // must skip these or it would hit at once.
            if (withPlayer) for (int k = 0; k < player.Length; k++)
            {
                float t = player[k].Ray(o, d);
                if (t < h) h = t;
            }
            return h;
        }

        /// <summary>
        /// Whether the straight line from <paramref name="eye"/> to <paramref name="target"/> is clear of the
        /// solids and the riders.  The boxes are grown a little and the line stops short of the target, so
        /// that a target resting on a face still counts.
        /// </summary>
        public bool Sees(Vector3 eye, Vector3 target, Bounds[] solids, int count)
        {
            var d = target - eye;
            float len = d.magnitude;
            // Coincident points see each other.
            if (len < 1E-4f) return true;
            d /= len;
            // A target under 12 cm from the eye gives a negative h, which no hit can beat, so it
            // is always seen. The room and the player are not tested here.
            float h = len - 0.12f;
            for (int i = 0; i < count; i++)
            {
                var b = solids[i];
                b.Expand(0.03f);
                if (RayBox(eye, d, b) < h) return false;
            }
            for (int i = 0; i < riders.Length; i++)
                if (riders[i].Ray(eye, d) < h) return false;
            return true;
        }

        /// <summary>
        /// Share of a grid of rays through the camera's frame that hit something closer than
        /// <paramref name="within"/>: the solids, riders, player and room walls near enough to matter are
        /// gathered first, and nothing is cast when none are.
        /// </summary>
        public float NearShare(Vector3 eye, Quaternion rot, float vFov, float aspect, int nx, int ny, float within,
            Bounds[] solids, int count)
        {
            // Only what is within reach of the eye can bound a ray closer than the limit.
            int n = 0, r = 0;
            // The extra centimetre keeps a box lying right at the limit. Boxes past the 64 slots
            // of close, and riders past the 16 of closeRiders, are left out.
            float r2 = (within + 0.01f) * (within + 0.01f);
            for (int i = 0; i < count && n < close.Length; i++) if (solids[i].SqrDistance(eye) <= r2) close[n++] = solids[i];
            for (int i = 0; i < riders.Length && r < closeRiders.Length; i++) if (riders[i].Dist(eye) <= within) closeRiders[r++] = riders[i];
            // The player's capsules are tested only when one of them is near enough.
            int nn = 0;
            for (int i = 0; i < player.Length; i++) if (player[i].Dist(eye) <= within) nn++;
            // The walls, floor and ceiling count when they are near enough.
            bool wallNear = RoomClear(eye) < within || eye.y - room.min.y < within || room.max.y - eye.y < within;
            if (n == 0 && r == 0 && nn == 0 && !wallNear) return 0f;   // nothing there: the aim space is empty
            // tv and th are the frame's half-height and half-width at unit depth. A 60° vFov gives
            // tv about 0.577, and aspect 16/9 then gives th about 1.03.
            float tv = Mathf.Tan(vFov * 0.5f * Mathf.Deg2Rad), th = tv * aspect;
            int hits = 0;
            for (int y = 0; y < ny; y++)
            {
                for (int x = 0; x < nx; x++)
                {
                    // One ray through each cell's centre.
                    float nxr = ((x + 0.5f) / nx * 2 - 1) * th, nyr = ((y + 0.5f) / ny * 2 - 1) * tv;
                    var dir = rot * new Vector3(nxr, nyr, 1f).normalized;
                    float tn = within;
                    for (int i = 0; i < n; i++) { float tt = RayBox(eye, dir, close[i]); if (tt < tn) tn = tt; }
                    for (int i = 0; i < r; i++) { float tt = closeRiders[i].Ray(eye, dir); if (tt < tn) tn = tt; }
                    if (nn > 0) for (int i = 0; i < player.Length; i++) { float tt = player[i].Ray(eye, dir); if (tt < tn) tn = tt; }
                    if (wallNear) { float tt = RayRoom(eye, dir); if (tt < tn) tn = tt; }
                    // tn starts at within, so only hits strictly nearer count.
                    if (tn < within) hits++;
                }
            }
            // nx and ny must be positive; a 4 by 4 grid with 4 hits returns 0.25.
            return (float)hits / (nx * ny);
        }

        /// <summary>
        /// Distance to the nearest rider the player may actually be looking at: the direction to the
        /// nearest point of the rider's capsule must lie ahead, not to the side or overhead.
        /// </summary>
        public float NearestRiderAhead(Vector3 eye, Vector3 forward)
        {
            float best = float.PositiveInfinity;
            foreach (var c in riders)
            {
                float d = c.Dist(eye);
                if (d >= best) continue;
                var to = c.Nearest(eye) - eye;
                // An eye lying on the rider's segment counts as ahead. With a unit forward, the
                // 0.57 dot keeps riders within about 55 degrees of it.
                if (to.sqrMagnitude < 1E-6f || Vector3.Dot(to.normalized, forward) > 0.57f) best = d;
            }
            return best;
        }

        public float NearestSolid(Vector3 p, Bounds[] solids, int count)
        {
            float best = float.PositiveInfinity;
            // Surface distance, 0 inside a box; infinity when count is 0.
            for (int i = 0; i < count; i++) { float d = Mathf.Sqrt(solids[i].SqrDistance(p)); if (d < best) best = d; }
            return best;
        }

        public int NearCount { get { return nearCount; } }

        /// <summary>Name and surface distance of the nearest solid: a diagnostic.</summary>
        public string NearestSolidName(Vector3 p)
        {
            // Searches all solids, not the near set, and returns empty when there are none. A
            // solid named "wall" 1.25 m away gives "wall 1.25".
            float best = float.MaxValue; string s = "";
            for (int i = 0; i < all.Length; i++)
            {
                float d = all[i].SqrDistance(p);
                if (d < best) { best = d; s = (i < names.Length ? names[i] : "solid " + i) + " " + Mathf.Sqrt(d).ToString("0.00"); }
            }
            return s;
        }

        /// <summary>What the line from the eye to the point it is being aimed at runs into first: a diagnostic for that line.</summary>
        public string Blocker(Vector3 eye, Vector3 target)
        {
            var d = target - eye;
            float len = d.magnitude;
            if (len < 1E-4f) return "";
            d /= len;
            float h = len - 0.12f;
            // Uses the same grown boxes and 12 cm stop as Sees, but over all solids. It returns
            // the first blocker in array order, solids before riders, which need not be the
            // nearest along the line.
            for (int i = 0; i < all.Length; i++)
            {
                var b = all[i];
                b.Expand(0.03f);
                if (RayBox(eye, d, b) < h) return i < names.Length ? names[i] : "solid " + i;
            }
            foreach (var c in riders)
                if (c.Ray(eye, d) < h) return "a rider";
            return "";
        }

        /// <summary>
        /// How far the camera can stand back from its pivot and still fit: slightly short of the nearest
        /// solid or rider along the back ray, of the room's shrunken sides, the ceiling and the floor,
        /// and never less than 35 cm.
        /// </summary>
        public float FreeDistance(Vector3 pivot, Vector3 back, float maxDist, float ceilingY)
        {
            float free = maxDist;
            for (int i = 0; i < nearCount; i++)
            {
                var b = near[i];
                // Expand grows the size by its amount, so each face moves out by skin. Within 30
                // cm of the pivot the skin thins to 8 cm, because a 30 cm skin would swallow the
                // pivot. RayBox would then return 0 and pin the camera at the minimum.
                float skin = b.SqrDistance(pivot) < 0.3f * 0.3f ? 0.08f : 0.3f;
                b.Expand(2 * skin);
                float h = RayBox(pivot, back, b);
                if (h < free) free = h;
            }
            // A rider's body is a capsule, not a box: the skin is added to its own radius, thinner when
            // the pivot is already close to it.
            for (int i = 0; i < riders.Length; i++)
            {
                var c = riders[i];
                // c is a copy of the struct, so the stored rider keeps its radius. Within 35 cm
                // the skin thins to 10 cm so the pivot stays outside the grown capsule.
                c.r += c.Dist(pivot) < 0.35f ? 0.1f : 0.35f;
                float h = c.Ray(pivot, back);
                if (h < free) free = h;
            }
            // The room's sides, shrunk by the same 30 cm skin.
            {
                float k = RayRoom(pivot, back, 0.3f);
                if (k < free) free = k;
            }
            // The camera stops 25 cm under ceilingY and 35 cm above the floor. back must be unit
            // length for these quotients to be distances.
            if (back.y > 1E-4f) { float h = (ceilingY - 0.25f - pivot.y) / back.y; if (h < free) free = h; }
            if (back.y < -1E-4f) { float h = (floorY + 0.35f - pivot.y) / back.y; if (h < free) free = h; }
            // A hit at 2.0 gives 1.99, and a hit at 0.2 gives 0.35. A pivot already inside a grown
            // box also gives 0.35.
            return Mathf.Max(0.35f, free - 0.01f);
        }

        public const float RiderRadius = 0.28f, PlayerHead = 0.17f, PlayerBody = 0.26f;
        public const float HeadHeight = 1.6f, ChestHeight = 1.25f;
        int nearCount;
        /// <summary>
        /// Fixed capacities of NearShare's close sets.
        /// </summary>
        Bounds[] close = new Bounds[64];
        WalkCapsule[] closeRiders = new WalkCapsule[16];
    }

    /// <summary>
    /// A capsule: segment a–b (the end points are centres of spheres of radius r), with a ray test,
    /// a surface distance and a nearest point.
    /// </summary>
    public struct WalkCapsule
    {
        public Vector3 a, b;
        public float r;

        /// <summary>
        /// Parameter of the first meeting with a ray whose origin is outside the capsule; 0 when the
        /// origin is inside, infinity for a miss.  The ray's direction is unit length.
        /// </summary>
        public float Ray(Vector3 o, Vector3 d)
        {
            // Starting inside the capsule counts as a hit at once.
            if (Dist(o) <= 0) return 0f;
            float best = float.PositiveInfinity;
            var ba = b - a;
            var oa = o - a;
            float ba2 = Vector3.Dot(ba, ba), bad = Vector3.Dot(ba, d), bao = Vector3.Dot(ba, oa), dao = Vector3.Dot(d, oa), oa2 = Vector3.Dot(oa, oa);
            // Quadratic for the infinite cylinder round the axis, scaled by ba2. A is 0 when the
            // ray runs parallel to the axis or the segment has no length, and then only the end
            // spheres decide.
            float A = ba2 - bad * bad, hb = ba2 * dao - bao * bad, c = ba2 * oa2 - bao * bao - r * r * ba2;
            if (A > 1E-9f)
            {
                float disc = hb * hb - A * c;
                if (disc >= 0f)
                {
                    float t = (-hb - Mathf.Sqrt(disc)) / A;     // the near face of the infinite cylinder
                    // ya is the hit's position along the axis times ba2. Between 0 and ba2 it lies
                    // on the side wall; outside that range the end spheres decide.
                    float ya = bao + t * bad;
                    if (t >= 0 && ya > 0 && ya < ba2) best = t;
                }
            }
            best = Mathf.Min(best, SphereRay(o, d, a, r));
            best = Mathf.Min(best, SphereRay(o, d, b, r));
            return best;
        }

        /// <summary>Ray vs sphere, near face; infinity for a miss.  The ray's direction is unit length.</summary>
        static float SphereRay(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            var oc = o - c;
            float half = Vector3.Dot(oc, d), disc = half * half - (Vector3.Dot(oc, oc) - r * r);
            if (disc < 0) return float.PositiveInfinity;
            float t = -half - Mathf.Sqrt(disc);
            // An origin inside the sphere gives a negative t and counts as a miss.
            return t < 0 ? float.PositiveInfinity : t;
        }

        /// <summary>Distance from a point to the capsule's surface (negative inside).</summary>
        public float Dist(Vector3 p)
        {
            var ab = b - a;
            float f = Vector3.Dot(ab, ab);
            // A segment of no length acts as a sphere at a.
            float t = f > 1E-9f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / f) : 0f;
            return Vector3.Distance(p, a + ab * t) - r;
        }

        /// <summary>The point on the capsule's segment nearest to <paramref name="p"/>.</summary>
        public Vector3 Nearest(Vector3 p)
        {
            var ab = b - a;
            float f = Vector3.Dot(ab, ab);
            return a + ab * (f > 1E-9f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / f) : 0f);
        }
    }
}
