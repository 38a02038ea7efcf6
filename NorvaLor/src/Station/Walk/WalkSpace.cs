using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// <summary>
    /// Where the body may stand around the platform: the floor's area, short of the platform's edge,
    /// with the solids in the walking band and the riders' stand-off discs punched out — and, in the game,
    /// the train sitting at the platform's edge, so walking up to a door stops at its step.
    /// Position control (Move) keeps the body out of everything.
    /// </summary>
    public sealed class WalkSpace
    {
        /// <summary>
        /// Longest single step Move takes: a longer displacement is cut into steps no longer than this,
        /// each checked on its own.
        /// </summary>
        public const float MaxStep = 0.06f;
        public const float StripIn = 0.68f;
        /// <summary>How far short of the floor's far edge along x the walkable area stops.</summary>
        public const float StripLimit = 0.38f;
        /// <summary>The band of geometry that counts as in the way: above the shoe but not above the head.</summary>
        public const float BandLow = 0.05f, BandHigh = 1.85f;
        /// <summary>The name given to the circles of the riders that move.</summary>
        public const string MoverName = "rider (the second rider)";

        /// <summary>
        /// Body radius in metres, shared by Resolve, Clear and Gap; Clear's tolerance is taken off
        /// it.
        /// </summary>
        public float Radius = 0.24f;

        // What is in the way: the solids as boxes on the floor plan, the riders as circles.  Move, Clear,
        // Resolve and Gap all read these same lists.
        public readonly List<Box> boxes = new List<Box>();
        /// <summary>
        /// The crowd's circles come first, then this frame's movers from moversFrom on.
        /// </summary>
        public readonly List<Circle> circles = new List<Circle>();

        int moversFrom = -1;

        public struct Box { public Vector2 min, max; public string name; }
        public struct Circle { public Vector2 centre; public float radius; public string name; }

        /// <summary>
        /// The platform's walking area, which is where Move enforces both the walls and the stands.
        /// </summary>
        public Vector2 areaMin, areaMax;
        public WalkSpace() { }

        /// <summary>
        /// The walking space of a station: its floor, the solids that reach into the walking band near the
        /// floor, and one circle for every crowd member with a body, sized from its renderer when it has one.
        /// </summary>
        public static WalkSpace From(StationRoot st)
        {
            var s = new WalkSpace();
            s.areaMin = st.floorMin;
            // The area stops StripLimit short of the floor's high x edge. Everything here is on
            // the floor plan, where Vector2.y is world z.
            s.areaMax = new Vector2(st.floorMax.x - StripLimit, st.floorMax.y);
            for (int i = 0; i < st.solids.Length; i++)
            {
                var b = st.solids[i];
                // Only solids that reach into the band from 5 cm to 1.85 m above the floor, and
                // lie within 50 cm of the floor's plan, count as in the way.
                if (b.max.y < st.floorY + BandLow || b.min.y > st.floorY + BandHigh) continue;
                if (b.max.x < st.floorMin.x - 0.5f || b.min.x > st.floorMax.x + 0.5f) continue;
                if (b.max.z < st.floorMin.y - 0.5f || b.min.z > st.floorMax.y + 0.5f) continue;
                s.boxes.Add(new Box
                {
                    min = new Vector2(b.min.x, b.min.z),
                    max = new Vector2(b.max.x, b.max.z),
                    name = i < st.solidNames.Length ? st.solidNames[i] : "solid " + i,
                });
            }
            foreach (var m in st.crowd)
            {
                if (m.body == null) continue;
                var rend = m.body.GetComponent<Renderer>();
                Vector3 at = m.body.position;
                float r = 0.3f;
                if (rend != null)
                {
                    var bb = rend.bounds;
                    at = bb.center;
                    // The disc radius is 0.375 of the renderer's wider horizontal side, kept
                    // between 0.26 and 0.5: a 1.0 m width gives 0.375 and a 2 m width gives 0.5.
                    // Without a renderer the radius is 0.3 at the transform's position.
                    r = Mathf.Clamp(0.375f * Mathf.Max(bb.size.x, bb.size.z), 0.26f, 0.5f);
                }
                s.circles.Add(new Circle { centre = new Vector2(at.x, at.z), radius = r, name = "rider " + m.name });
            }
            return s;
        }

        /// <summary>
        /// The moving riders' circles for this frame: they are kept after the circles the space was built
        /// with and replaced every frame.
        /// </summary>
        public void SetMovers(IReadOnlyList<Vector2> at, float radius)
        {
            // The circles present at the first call are fixed; each later call removes the
            // previous movers before adding the new ones.
            if (moversFrom < 0) moversFrom = circles.Count;
            if (circles.Count > moversFrom) circles.RemoveRange(moversFrom, circles.Count - moversFrom);
            for (int i = 0; i < at.Count; i++)
                circles.Add(new Circle { centre = at[i], radius = radius, name = MoverName });
        }

        /// <summary>
        /// The train's box while it stands at the platform, or nothing: it starts 15 cm past the platform's
        /// edge and runs 3 m out, along the given stretch of the platform.
        /// </summary>
        public void SetTrain(bool inPlatform, float edgeX, float z0, float z1)
        {
            train = inPlatform ? new Box { min = new Vector2(edgeX + 0.15f, z0), max = new Vector2(edgeX + 3f, z1), name = "the train" } : default(Box?);
        }

        /// <summary>The train's box while it is at the platform.</summary>
        public Box? train;

        /// <summary>
        /// A displacement, cut into steps no longer than <see cref="MaxStep"/>, each resolved against the
        /// geometry; the walk stops at the first step that is not clear.
        /// </summary>
        public Vector2 Move(Vector2 from, Vector2 delta)
        {
            // The start is resolved first, so even a zero or NaN delta returns a point out of
            // everything.
            var p = Resolve(from);
            float len = delta.magnitude;
            if (!(len > 1E-7f) || float.IsNaN(len)) return p;
            // A 0.25 m delta becomes 5 steps of 0.05 m. There are at most 400 steps, so past 24 m
            // each step is longer than MaxStep.
            int n = Mathf.Clamp(Mathf.CeilToInt(len / MaxStep), 1, 400);
            var step = delta / n;
            // A step that is still not clear after being resolved is refused, not forced: it is a wall.
            for (int k = 0; k < n; k++)
            {
                var next = Resolve(p + step);
                // Half a millimetre of tolerance accepts a point that Resolve left exactly
                // touching something.
                if (Clear(next, 0.0005f, out _)) p = next; else break;
            }
            return p;
        }

        /// <summary>
        /// Push a point out of the boxes, the train and the circles and back into the area, a few rounds
        /// at most, until nothing moves it any more.
        /// </summary>
        public Vector2 Resolve(Vector2 p)
        {
            // Pushing out of one thing can push into another, so the rounds repeat. After 8 rounds
            // the point may still overlap, which is why Move checks with Clear. The area clamp
            // comes last and wins.
            for (int round = 0; round < 8; round++)
            {
                bool moved = false;
                for (int i = 0; i < boxes.Count; i++) moved |= PushOutOfBox(ref p, boxes[i]);
                if (train.HasValue) moved |= PushOutOfBox(ref p, train.Value);
                for (int i = 0; i < circles.Count; i++)
                {
                    var c = circles[i];
                    var off = p - c.centre;
                    float need = c.radius + Radius;
                    float d = off.magnitude;
                    if (d >= need) continue;
                    // A point at a circle's very centre is pushed out along +x.
                    var dir = d > 1E-5f ? off / d : Vector2.right;
                    p = c.centre + dir * need;
                    moved = true;
                }
                var inside = new Vector2(Mathf.Clamp(p.x, areaMin.x + Radius, areaMax.x - Radius),
                    Mathf.Clamp(p.y, areaMin.y + Radius, areaMax.y - Radius));
                if (inside != p) { p = inside; moved = true; }
                if (!moved) break;
            }
            return p;
        }

        bool PushOutOfBox(ref Vector2 p, Box b)
        {
            var q = new Vector2(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y));
            var off = p - q;
            float d = off.magnitude;
            // Clear when the box's nearest point is at least Radius away.
            if (d >= Radius) return false;
            if (d > 1E-5f)
            {
                p = q + off / d * Radius;
                return true;
            }
            // The centre is inside the box: leave by the nearest side.
            float left = p.x - b.min.x, right = b.max.x - p.x, down = p.y - b.min.y, up = b.max.y - p.y;
            float m = Mathf.Min(Mathf.Min(left, right), Mathf.Min(down, up));
            // Ties go left, then right, then down, then up.
            if (m == left) p.x = b.min.x - Radius;
            else if (m == right) p.x = b.max.x + Radius;
            else if (m == down) p.y = b.min.y - Radius;
            else p.y = b.max.y + Radius;
            return true;
        }

        /// <summary>
        /// Whether the body fits at <paramref name="p"/>, allowing it to overlap by
        /// <paramref name="tolerance"/>; <paramref name="what"/> names what it runs into.
        /// </summary>
        public bool Clear(Vector2 p, float tolerance, out string what)
        {
            what = null;
            float r = Radius - tolerance;
            // The area is tested first, so what names it before any overlap.
            if (p.x < areaMin.x + r || p.x > areaMax.x - r || p.y < areaMin.y + r || p.y > areaMax.y - r)
            {
                what = "outside the walkable area";
                return false;
            }
            foreach (var b in boxes)
                if (Overlaps(p, r, b)) { what = b.name; return false; }
            if (train.HasValue && Overlaps(p, r, train.Value)) { what = train.Value.name; return false; }
            foreach (var c in circles)
                if ((p - c.centre).magnitude < c.radius + r) { what = c.name; return false; }
            return true;
        }

        static bool Overlaps(Vector2 p, float r, Box b)
        {
            var q = new Vector2(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y));
            // Strict: touching at exactly r is not an overlap.
            return (p - q).magnitude < r;
        }

        /// <summary>How far the body at a point stands from the nearest thing in the way or the area's side.</summary>
        public float Gap(Vector2 p, out string what)
        {
            what = "the area's side";
            // The train is not counted here. A body resting against a side or box gives 0, and an
            // overlapping one gives a negative gap.
            float g = Mathf.Min(Mathf.Min(p.x - areaMin.x, areaMax.x - p.x), Mathf.Min(p.y - areaMin.y, areaMax.y - p.y));
            foreach (var c in boxes)
            {
                var b = c; var g0 = new Vector2(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y));
                float d = (p - g0).magnitude; if (d < g) { g = d; what = b.name; }
            }
            foreach (var c in circles)
            {
                float d = (p - c.centre).magnitude - c.radius; if (d < g) { g = d; what = c.name; }
            }
            return g - Radius;
        }
    }
}
