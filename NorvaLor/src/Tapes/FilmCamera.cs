using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Tapes
{
    // Places the film camera for a shot. Each kind of shot gets its own
    // candidate mounts. Every mount is measured along the shot: blocked line
    // to the rider, framing, size, clutter close to the lens and empty sky
    // below the horizon. The best one is chosen.
    public sealed class FilmCamera
    {
        /// <summary>
        /// This is width over height, so the frame is portrait and its height binds the framing.
        /// </summary>
        public const float Aspect = 0.5625f;                  // 9:16
        /// <summary>
        /// The air lens fit uses twice this value, 0.84.
        /// </summary>
        public const float TargetFrac = 0.42f;
        public const float RiderHeight = 1.85f;
        public const float RailDistance = 2.9f;

        private readonly FilmBake bake;
        private readonly Camera cam;
        private readonly int mask;
        private readonly FilmSight sight;
        // Corners of the rider's cuboid, reused on every call so that none
        // is allocated per frame.
        private readonly Vector3[] corners = new Vector3[8];
        // Positions of every car and street lamp, gathered once. The pass-by
        // mounts are anchored on them.
        private readonly List<Vector3> anchors = new List<Vector3>();

        public FilmCamera(FilmBake b, Camera c)
            : this(b, c, null) { }

        public FilmCamera(FilmBake b, Camera c, FilmSight eye)
        {
            bake = b;
            cam = c;
            sight = eye;
            mask = ~(1 << 2);                                 // everything but Ignore Raycast
            // Anchors are used only by the pass-by mounts, which are reached only with a sight
            // checker. Without one they are not gathered.
            if (eye == null) return;

            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude,
                                                                  FindObjectsSortMode.None))
                if (t.name == "Car" || t.name == "StreetLamp") anchors.Add(t.position);
            // The order in which objects are found is not stable. The list is
            // sorted into a total order so that a pick from it is reproducible.
            anchors.Sort((p, q) => p.z != q.z ? p.z.CompareTo(q.z)
                                 : p.x != q.x ? p.x.CompareTo(q.x)
                                 : p.y.CompareTo(q.y));
        }

        public FilmSight Eye => sight;

        // What the lens would see at this moment, computed the way every mount
        // is.
        public Sight SeeNow(float r)
        {
            Vector3 a, b;
            bake.Box(r, out a, out b);
            // This needs a sight checker. sight is null when the two-argument constructor is used.
            return sight.Look(cam, a, b, sight.RiderPoints(a, b));
        }

        // Camera right relative to travel, kept horizontal.
        static Vector3 Side(Vector3 travel) => Vector3.Cross(Vector3.up, travel).normalized;

        public void Place(CamSetup s, float r)
        {
            var anchor = bake.SmoothCentre(r);                        // smoothed body centre
            var travel = bake.Travel(r);
            var track = Side(travel);
            // Lean toward the smoothed centre so that the aim does not jitter
            // with the rider.
            var look = Vector3.Lerp(bake.Centre(r), anchor, 0.6f);
            Vector3 e;              // camera mount, world space
            Vector3 at;
            float fov;

            switch (s.kind)
            {
                case ShotKind.Rail:
                {
                    // Beside the track and a little ahead of the rider, with a
                    // wide lens.
                    var side = RailDistance * s.mult;
                    // With mult 1, the mount is 2.47 m to the side and 1.45 m ahead.
                    e = anchor + track * (s.side * side * 0.85f)
                               + travel * (side * 0.5f);
                    e.y = bake.SmoothFeet(r) + s.height;
                    at = look + travel * 0.35f;
                    fov = 68f;
                    break;
                }
                case ShotKind.Air:
                {
                    e = s.fixedAt;                                    // bolted down for the flight
                    at = look + travel * 0.25f;                       // look just ahead of the rider
                    // Fit the rider's height at the mount's distance.
                    var dist = Vector3.Distance(e, anchor);
                    // The rider's height over the distance sets the half-angle. The factor 0.84 is
                    // twice TargetFrac, so the rider fills about 0.42 of the frame height.
                    // Example: at 12 m, 2 * atan(1.85 / 10.08) = 20.8 degrees. The 0.5 m floor
                    // stops a division by zero when the mount sits on the centre.
                    fov = Mathf.Clamp(2f * Mathf.Atan(RiderHeight / (0.84f * Mathf.Max(0.5f, dist)))
                                          * Mathf.Rad2Deg, 9f, 50f);
                    break;
                }
                case ShotKind.Ground:
                {
                    var side = 5.6f * s.mult;                 // off to the side
                    e = anchor + track * (s.side * side) + travel * 0.6f;
                    e.y = bake.SmoothFeet(r) + s.height;
                    at = look + travel * 0.45f;
                    fov = 40f;
                    break;
                }
                default:
                {
                    switch (s.style)
                    {
                        case 1: // FRONT: ahead of the rider, looking back
                            e = anchor + travel * (5.2f * s.mult) + track * (s.side * 1.3f);
                            e.y = bake.SmoothFeet(r) + s.height;
                            at = look + Vector3.up * 0.15f;
                            fov = 46f;
                            break;
                        case 2: // SIDE: abreast, a few metres off
                            e = anchor + track * (s.side * 6.2f * s.mult) + travel * 1.2f;
                            e.y = bake.SmoothFeet(r) + s.height;
                            at = look + travel * 0.7f;
                            fov = 40f;
                            break;
                        case 3: case 4:
                            // A fixed mount by the road, with the rider coming
                            // or passing. The rider fills s.hold of the frame
                            // height.
                            e = s.fixedAt;
                            at = look + travel * 0.25f;
                            var dist = Vector3.Distance(e, anchor);
                            // This is the same fit with the setup's own fraction. Example: hold
                            // 0.30 at 10 m gives 2 * atan(1.85 / 6) = 34.3 degrees.
                            fov = Mathf.Clamp(
                                2f * Mathf.Atan(RiderHeight / (2f * s.hold * Mathf.Max(0.5f, dist)))
                                    * Mathf.Rad2Deg, 9f, 62f);
                            break;
                        default: // DRONE BEHIND: above and behind
                            e = anchor - travel * (3.4f * s.mult)
                                       + Vector3.up * (2.3f * s.mult) + track * s.side;
                            at = anchor + travel * 1.6f - Vector3.up * 0.1f;
                            fov = 60f;
                            break;
                    }
                    break;
                }
            }

            // Front and side mounts are close. Widen the lens until the whole
            // cuboid fits with a margin.
            if (s.style == 1 || s.style == 2)
            {
                Vector3 lo, hi;
                bake.Box(r, out lo, out hi);
                var dir = (at - e).normalized;
                var h = Vector3.Cross(Vector3.up, dir).normalized;
                var v = Vector3.Cross(dir, h);
                float sx = 0f, sy = 0f;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the x, y and z side of the cuboid, so the eight
                    // values of i give the eight corners.
                    var d = new Vector3((i & 1) == 0 ? lo.x : hi.x,
                                        (i & 2) == 0 ? lo.y : hi.y,
                                        (i & 4) == 0 ? lo.z : hi.z) - e;
                    // A corner close to or behind the lens would divide by a tiny or negative
                    // depth. The 0.3 m floor keeps the ratios finite and positive.
                    var depth = Mathf.Max(0.3f, Vector3.Dot(d, dir));
                    sx = Mathf.Max(sx, Mathf.Abs(Vector3.Dot(d, h)) / depth);
                    sy = Mathf.Max(sy, Mathf.Abs(Vector3.Dot(d, v)) / depth);
                }
                // sx and sy are tangents of half-angles. Dividing sx by Aspect turns the width
                // need into a height need, because the horizontal tangent is the vertical one
                // times 0.5625. Dividing by 0.9 leaves a margin of a tenth. Example: sx 0.3 and sy
                // 0.4 give need = max(0.533, 0.4) / 0.9 = 0.593, which is a lens of 61.3 degrees.
                var need = Mathf.Max(sx / Aspect, sy) / 0.9f;
                // The lower bound of the clamp means the lens is never narrower than the style's
                // own value. It is capped at 75 degrees.
                fov = Mathf.Clamp(Mathf.Max(fov, 2f * Mathf.Atan(need) * Mathf.Rad2Deg), fov, 75f);
            }

            // Aim at the target, rolled by the setup.
            var dirToRider = at - e;
            // LookRotation needs a non-zero direction. A mount sitting on its target looks along
            // the travel instead.
            if (dirToRider.sqrMagnitude < 0.0001f) dirToRider = travel;
            var orient = Quaternion.LookRotation(dirToRider, Vector3.up)
                * Quaternion.Euler(0f, 0f, s.roll);
            cam.transform.SetPositionAndRotation(e, orient);
            cam.fieldOfView = fov;
            cam.aspect = Aspect;

            // Nudge the aim, in at most three passes, so that the cuboid sits
            // inside the frame's margins. A cuboid larger than the frame is
            // centred.
            var vert = 2f * Mathf.Atan(Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * Aspect) * Mathf.Rad2Deg;
            for (int pass = 0; pass < 3; pass++)
            {
                Rect r2;
                float frac; RiderInFrame(r, out frac, out r2);
                var at2 = cam.WorldToViewportPoint(bake.Centre(r));
                // Behind the lens: the projection means nothing.
                if (at2.z <= 0.3f) break;
                // The margins are 0.035 on each edge, so an extent above 0.93 cannot keep both. It
                // is then centred instead of being pushed against one edge.
                var dx = r2.width  > 0.93f ? 0.5f - r2.center.x
                       : r2.xMin < 0.035f ? 0.035f - r2.xMin
                       : r2.xMax > 0.965f ? 0.965f - r2.xMax : 0f;
                var dy = r2.height > 0.93f ? 0.5f - r2.center.y
                       : r2.yMin < 0.035f ? 0.035f - r2.yMin
                       : r2.yMax > 0.965f ? 0.965f - r2.yMax : 0f;
                if (Mathf.Abs(dx) < 0.0001f && Mathf.Abs(dy) < 0.0001f) break;
                // Yaw turns about the world vertical so the horizon stays level, and pitch turns
                // in the camera's own frame. A positive dx means the rider must move right in the
                // frame, which takes a turn to the left, hence the minus sign. The correction is
                // linear in viewport units, so it can take more than one pass.
                orient = Quaternion.AngleAxis(-dx * vert, Vector3.up) * orient
                       * Quaternion.AngleAxis(dy * fov, Vector3.right);
                cam.transform.rotation = orient;
            }
        }

        // How much of the frame the cuboid fills, and whether it stays inside it.
        public bool RiderInFrame(float r, out float frac, out Rect rect)
        {
            Vector3 lo, hi;
            bake.Box(r, out lo, out hi);
            int n = 0;
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                        corners[n++] = new Vector3(i == 0 ? lo.x : hi.x, j == 0 ? lo.y : hi.y,
                                                   k == 0 ? lo.z : hi.z);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            bool inFront = true;
            foreach (var p in corners)
            {
                var v = cam.WorldToViewportPoint(p);
                // A corner at or behind the near distance projects mirrored. The rect is then
                // unreliable, and the result is false.
                if (v.z <= 0.05f) inFront = false;
                x0 = Mathf.Min(x0, v.x); x1 = Mathf.Max(x1, v.x);
                y0 = Mathf.Min(y0, v.y); y1 = Mathf.Max(y1, v.y);
            }
            rect = Rect.MinMaxRect(x0, y0, x1, y1);
            frac = y1 - y0;                     // height is the binding axis
            return inFront && x0 >= 0f && x1 <= 1f && y0 >= 0f && y1 <= 1f;
        }

        void Check(CamSetup s, FilmShot shot)
        {
            // Every counter is reset, because the same setup is measured again on each call.
            s.samples = s.inside = s.blocked = s.outside = s.near = s.size = s.voids = 0;
            s.fracMin = 1f; s.fracMax = 0f;
            // This gives about twelve samples. Example: 30 frames give a stride of 2 and 15
            // samples, and any shot under 24 frames is sampled every frame. A shot with no frames
            // leaves samples at 0, fracMin at 1 and fracMax at 0.
            int stride = Mathf.Max(1, shot.Frames / 12);
            for (int f = shot.frameFrom; f < shot.frameTo; f += stride)
            {
                float r = shot.RideAt(f);
                Place(s, r);
                var p = cam.transform.position;
                var target = bake.Centre(r);
                s.samples++;

                // Overlap rather than a ray: a camera stranded inside geometry
                // gets a ray that hits nothing and would pass.
                if (Physics.CheckSphere(p, 0.3f, mask, QueryTriggerInteraction.Ignore)) s.inside++;
                // A hit counts as a block only when it lies more than 0.5 m short of the centre.
                // Geometry within half a metre of the rider's centre is ignored.
                if (Physics.Linecast(p, target, out var hit, mask, QueryTriggerInteraction.Ignore)
                    && hit.distance < Vector3.Distance(p, target) - 0.5f) s.blocked++;

                if (!RiderInFrame(r, out var frac, out _)) s.outside++;                     // cut off
                s.fracMin = Mathf.Min(s.fracMin, frac);
                s.fracMax = Mathf.Max(s.fracMax, frac);
                // Size by height.
                if (frac < 0.3f || frac > 0.58f) s.size++;

                foreach (var ray in NearRays)                       // clutter close to the lens
                {
                    var vp = cam.ViewportPointToRay(new Vector3(ray.x, ray.y, 0f));
                    // The break counts a sample only once, however many rays hit.
                    if (Physics.Raycast(vp, 1.5f, mask, QueryTriggerInteraction.Ignore))
                    { s.near++; break; }
                }
                foreach (var ray in VoidRays)                       // empty below the horizon
                {
                    var vp = cam.ViewportPointToRay(new Vector3(ray.x, ray.y, 0f));
                    // Only rays pointing below level are tested. A downward ray that reaches
                    // nothing within 600 m is looking into empty space under the horizon.
                    if (vp.direction.y < -0.02f
                        && !Physics.Raycast(vp, 600f, mask, QueryTriggerInteraction.Ignore))
                    { s.voids++; break; }
                }
            }

            // A fixed air mount can look at the rider across the take-off lip.
            if (s.kind == ShotKind.Air && s.isFixed && shot.moment != null)
                s.blocked += BehindLip(s, shot);

            // What the sight checker reports for the mount.
            if (sight != null) See(s, shot);
        }

        // How often the whole cuboid is in view. Samples are about twelve per
        // shot, or every `every` frames.
        void See(CamSetup s, FilmShot shot, int every = 0)
        {
            s.hidden = s.coverOver = s.sightSamples = 0;
            s.coverMax = s.deckMax = 0f;

            var list = new List<int>();
            int stride = every > 0 ? every : Mathf.Max(1, shot.Frames / 12);
            for (int f = shot.frameFrom; f < shot.frameTo; f += stride) list.Add(f);
            // For an air shot, also sample every fourth frame around the
            // take-off.
            if (shot.moment != null && shot.kind == ShotKind.Air)
            {
                float at = shot.moment.from * bake.dt;
                for (int f = shot.frameFrom; f < shot.frameTo; f += 4)
                {
                    float r2 = shot.RideAt(f);
                    // The take-off is scaled by bake.dt into the same time as RideAt. Extra
                    // samples fall from 0.8 s before it to 0.4 s after, and frames already listed
                    // are skipped.
                    if (r2 > at - 0.8f && r2 < at + 0.4f && !list.Contains(f)) list.Add(f);
                }
            }

            // Pose the ride at each sample so that the sight sees the scene as
            // it is filmed.
            foreach (int f in list)
            {
                var r = shot.RideAt(f);
                bake.Pose(r);
                Place(s, r);
                var see = SeeNow(r);
                s.sightSamples++;

                if (!see.AllSeen) s.hidden++;
                if (see.cover > 0.15f)
                    s.coverOver++;
                s.coverMax = Mathf.Max(s.coverMax, see.cover);
                s.deckMax  = Mathf.Max(s.deckMax, see.deck);
            }
        }

        // Counts the frames, up to just after take-off, whose line from the
        // mount to the rider crosses the take-off plane close to the deck and
        // below it.
        int BehindLip(CamSetup s, FilmShot shot)
        {
            float t = shot.moment.from * bake.dt;
            Vector3 lo, hi;
            bake.Box(t, out lo, out hi);
            var deck = bake.Centre(t);
            deck.y = lo.y;                                        // bottom of the cuboid
            var travel = bake.Travel(t);
            travel.y = 0f;
            // A zero or vertical travel leaves no level direction to build the plane from, so no
            // frame is counted.
            if (travel.sqrMagnitude < 1e-6f) return 0;
            travel.Normalize();
            var side = Side(travel);

            int n = 0;
            for (int f = shot.frameFrom; f < shot.frameTo; f += 2)
            {
                var r2 = shot.RideAt(f);
                // Frames are taken two apart, and the scan stops 0.25 s after take-off.
                if (r2 > t + 0.25f) break;
                Place(s, r2);
                var cam = this.cam.transform.position;
                var rider = bake.Centre(r2);

                float rz = Vector3.Dot(rider - cam, travel);
                if (Mathf.Abs(rz) < 1e-4f) continue;              // parallel to the take-off plane
                // The take-off plane passes through the deck point and is square to the level
                // travel. u is how far along the line from mount to rider that line meets the
                // plane. Only values strictly between 0 and 1 mean it crosses between the two.
                float u = Vector3.Dot(deck - cam, travel) / rz;
                if (u <= 0f || u >= 1f) continue;
                var crossing = cam + (rider - cam) * u;
                // A crossing within 2 m sideways of the deck centre and no more than 5 cm above
                // the cuboid's bottom puts the line of sight under the lip, through the ramp.
                if (Mathf.Abs(Vector3.Dot(crossing - deck, side)) < 2f
                    && crossing.y < deck.y + 0.05f) n++;
            }
            return n;
        }

        // Mounts shared by all shots: low front, side track and drone behind.
        // When `rescue` is set the list stops there. Otherwise fixed wide
        // street mounts and pass-by mounts are added.
        void Connecting(List<CamSetup> o, FilmShot shot, bool rescue)
        {
            // frameTo is exclusive, as every sampling loop shows, so the last frame of the shot is
            // frameTo - 1.
            float from = shot.RideAt(shot.frameFrom), to = shot.RideAt(shot.frameTo - 1);
            float mid = Mathf.Lerp(from, to, 0.7f);

            // Low in front, the rider coming toward the lens.
            foreach (float side in new[] { 1f, -1f })
            {
                o.Add(new CamSetup { name = "low front " + Sd(side), kind = ShotKind.Follow, style = 1,
                                     side = side, mult = 1f, height = 0.55f });
                o.Add(new CamSetup { name = "low front close " + Sd(side), kind = ShotKind.Follow, style = 1,
                                     side = side * 0.7f, mult = 0.75f, height = 0.8f });
                // Beside the rider, tracking.
                o.Add(new CamSetup { name = "side track " + Sd(side), kind = ShotKind.Follow, style = 2,
                                     side = side, mult = 1f, height = 1.1f });
                o.Add(new CamSetup { name = "side track high " + Sd(side), kind = ShotKind.Follow, style = 2,
                                     side = side, mult = 1.25f, height = 2.2f });
            }
            // Behind and above.
            o.Add(new CamSetup { name = "drone behind", kind = ShotKind.Follow, style = 0,
                                 side = 0.0f, mult = 1f });
            o.Add(new CamSetup { name = "drone behind high", kind = ShotKind.Follow, style = 0,
                                 side = 0.8f, mult = 1.3f });

            if (rescue) return;

            // Wide: a fixed mount down the street and out to the side, above
            // the rider.
            var anchor = bake.SmoothCentre(mid);
            var travel = bake.Travel(mid);
            var track = Side(travel);
            var feet = bake.SmoothFeet(mid);
            foreach (float side in new[] { 1f, -1f })
            {
                var p = anchor + travel * 9f + track * (side * 5.5f);
                p.y = feet + 4.2f;
                o.Add(new CamSetup { name = "wide street " + Sd(side), kind = ShotKind.Follow, style = 3,
                                     side = side, isFixed = true, fixedAt = p, hold = 0.30f });
            }

            // Pass by: a fixed mount beside the nearest car or lamp ahead of
            // the rider, measured a little past the middle of the shot.
            float graze = Mathf.Lerp(from, to, 0.55f);
            var m = bake.SmoothCentre(graze);
            var qt = bake.Travel(graze);
            var qs = Side(qt);

            Vector3 bus = Vector3.zero;
            float best = float.MaxValue;
            foreach (var p in anchors)
            {
                var rel = p - m; rel.y = 0f;
                float along = Vector3.Dot(rel, qt), off = Mathf.Abs(Vector3.Dot(rel, qs));
                // Only anchors 2 to 16 m ahead and 1.5 to 9 m to the side count. The smallest sum
                // of the two wins. Example: 4 m ahead and 3 m off scores 7, which beats 2 m ahead
                // and 6 m off at 8.
                if (along < 2f || along > 16f || off < 1.5f || off > 9f) continue;
                if (along + off < best) { best = along + off; bus = p; }
            }

            // With no anchor in range, bus stays at zero and no pass-by mounts are added.
            if (best < float.MaxValue)
            {
                var rel = bus - m; rel.y = 0f;
                var side = Vector3.Dot(rel, qs) > 0f ? 1f : -1f;
                // side is the anchor's side of the path, so outward points back toward the path.
                // The mount sits 1.7 m from the anchor that way.
                var outward = -qs * side;      // toward the road

                var fixedAt = bus + outward * 1.7f;
                fixedAt.y = bake.SmoothFeet(graze) + 1.0f;
                o.Add(new CamSetup { name = "pass by " + Sd(side), kind = ShotKind.Follow, style = 4,
                                     side = side, isFixed = true, fixedAt = fixedAt, hold = 0.40f });

                // The same mount a little further along and higher.
                var high = bus + outward * 1.7f + qt * 1.5f;
                high.y = bake.SmoothFeet(graze) + 1.8f;
                o.Add(new CamSetup { name = "pass by high " + Sd(side), kind = ShotKind.Follow, style = 4,
                                     side = side, isFixed = true, fixedAt = high, hold = 0.38f });
            }

            // Kerbside: low at the side of the road ahead, the rider passing
            // toward it.
            foreach (float side in new[] { 1f, -1f })
            {
                var p = m + qt * 7f + qs * (side * 3.6f);
                p.y = bake.SmoothFeet(graze) + 0.9f;
                o.Add(new CamSetup { name = "pass kerb " + Sd(side), kind = ShotKind.Follow, style = 4,
                                     side = side, isFixed = true, fixedAt = p, hold = 0.40f });
            }
        }

        // The mounts to try for a shot. With a sight checker, a follow shot
        // gets the full connecting set. Any other shot except a title gets its
        // own set plus the shared connecting mounts.
        List<CamSetup> Candidates(FilmShot shot)
        {
            var o = new List<CamSetup>();
            // A title shot is given the follow-high set.
            var kind = shot.kind == ShotKind.Title ? ShotKind.Follow : shot.kind;
            if (sight != null && shot.kind == ShotKind.Follow)
            {
                Connecting(o, shot, false);
                return o;
            }

            switch (kind)
            {
                case ShotKind.Rail:
                    foreach (float side in new[] { 1f, -1f })
                    {
                        o.Add(new CamSetup { name = "rail wide low " + Sd(side), kind = kind, side = side,
                                             mult = 1f, height = 0.35f, roll = 3f * side });
                        o.Add(new CamSetup { name = "rail wide waist " + Sd(side), kind = kind, side = side,
                                             mult = 1f, height = 0.9f, roll = 3f * side });
                        o.Add(new CamSetup { name = "rail wide back " + Sd(side), kind = kind, side = side,
                                             mult = 1.15f, height = 0.6f, roll = 2f * side });
                        o.Add(new CamSetup { name = "rail wide tight " + Sd(side), kind = kind, side = side,
                                             mult = 0.9f, height = 0.5f, roll = 3f * side });
                    }
                    break;
                case ShotKind.Air:
                {
                    var moment = shot.moment;
                    float land = moment.landing * bake.dt;
                    float takeoff = moment.from * bake.dt;
                    var ground = bake.SmoothCentre(land);
                    var travel = bake.Travel(land);
                    var track = Side(travel);
                    var feet = bake.SmoothFeet(land);

                    // The top of the flight.
                    float apex = takeoff, top = float.MinValue;
                    // The scan steps by bake.dt from take-off to landing inclusive. If landing is
                    // not after take-off, apex stays at take-off.
                    for (float t = takeoff; t <= land; t += bake.dt)
                    {
                        float y = bake.Centre(t).y;
                        if (y > top) { top = y; apex = t; }
                    }
                    var peak = bake.SmoothCentre(apex);
                    var peakTravel = bake.Travel(apex);
                    var peakSide = Side(peakTravel);

                    foreach (float dist in new[] { 12f, 17f })
                        foreach (float side in new[] { 1f, -1f })
                        {
                            var p = ground + travel * dist + track * (side * dist * 0.3f);
                            p.y = feet + 0.5f;
                            o.Add(new CamSetup { name = "air long street " + (int)dist + "m " + Sd(side),
                                                 kind = kind, side = side, isFixed = true, fixedAt = p });
                            var q = peak + peakSide * (side * dist * 0.85f) - peakTravel * (dist * 0.1f);
                            q.y = feet + 0.8f;
                            o.Add(new CamSetup { name = "air long below " + (int)dist + "m " + Sd(side),
                                                 kind = kind, side = side, isFixed = true, fixedAt = q,
                                                 below = true });
                        }
                    foreach (float dist in new[] { 12f, 17f })
                        foreach (float side in new[] { 1f, -1f })
                        {
                            var p = ground + travel * dist + track * (side * dist * 0.45f);
                            p.y = feet + 0.18f * dist + 1.2f;
                            o.Add(new CamSetup { name = "air long street high " + (int)dist + "m " + Sd(side),
                                                 kind = kind, side = side, isFixed = true, fixedAt = p });
                            var q = peak + peakSide * (side * dist * 0.55f) + peakTravel * (dist * 0.35f);
                            q.y = feet + 1.6f;
                            o.Add(new CamSetup { name = "air long three-quarter " + (int)dist + "m " + Sd(side),
                                                 kind = kind, side = side, isFixed = true, fixedAt = q,
                                                 below = true });
                        }
                    if (sight != null)
                    {
                        float takeoffFeet = bake.SmoothFeet(takeoff);
                        foreach (float dist in new[] { 10f, 14f })
                            foreach (float side in new[] { 1f, -1f })
                            {
                                var p = peak + peakSide * (side * dist * 0.75f) + peakTravel * (dist * 0.2f);
                                p.y = takeoffFeet + 0.45f * dist;
                                o.Add(new CamSetup { name = "air crane side " + (int)dist + "m " + Sd(side),
                                                     kind = kind, side = side, isFixed = true, fixedAt = p });
                                var q = ground + travel * (dist * 1.2f) + track * (side * dist * 0.35f);
                                q.y = feet + 0.5f * dist + 2f;
                                o.Add(new CamSetup { name = "air crane street " + (int)dist + "m " + Sd(side),
                                                     kind = kind, side = side, isFixed = true, fixedAt = q });
                            }
                    }
                    break;
                }
                case ShotKind.Ground:
                    foreach (float side in new[] { 1f, -1f })
                    {
                        o.Add(new CamSetup { name = "ground side low " + Sd(side), kind = kind, side = side,
                                             mult = 1f, height = 0.45f });
                        o.Add(new CamSetup { name = "ground side far " + Sd(side), kind = kind, side = side,
                                             mult = 1.3f, height = 1f });
                        o.Add(new CamSetup { name = "ground side near " + Sd(side), kind = kind, side = side,
                                             mult = 0.8f, height = 0.6f });
                    }
                    break;
                default:
                    foreach (float mult in new[] { 1f, 0.85f, 1.2f })
                        foreach (float side in new[] { 0f, 0.8f, -0.8f })
                            o.Add(new CamSetup { name = "follow high " + mult.ToString("0.00")
                                                        + (side == 0f ? "" : " " + Sd(side)),
                                                 kind = ShotKind.Follow, side = side, mult = mult });
                    break;
            }

            // The shared mounts are added in rescue form: only low front, side track and drone
            // behind.
            if (sight != null && shot.kind != ShotKind.Title)
                Connecting(o, shot, true);
            return o;
        }

        /// <summary>
        /// Zero reads as left. The follow-high names leave the side out when it is zero.
        /// </summary>
        static string Sd(float s) => s > 0f ? "right" : "left";

        // Without a sight checker this is the plain search. Otherwise the
        // single avoided name and previous family are passed on to the full
        // search.
        public CamSetup Choose(FilmShot shot, string avoid, string prevFamily, System.Collections.Generic.IDictionary<string, int> used)
        {
            if (sight == null) return Choose(shot, avoid);
            var recent = new List<string>();
            if (!string.IsNullOrEmpty(prevFamily)) recent.Add(prevFamily);
            // For a shot that is not a follow, an avoided name also makes its family count as
            // recent.
            return Choose(shot, avoid != null ? new[] { avoid } : null, recent,
                          shot.kind != ShotKind.Follow && avoid != null, used);
        }

        // Measures every candidate and ranks it against recently used
        // families. Up to five are looked at closely, and the first that
        // measures clear is taken. If none is clear, the best of those looked
        // at wins.
        public CamSetup Choose(FilmShot shot,
                               System.Collections.Generic.ICollection<string> avoid,
                               System.Collections.Generic.IList<string> recent,
                               bool secondAngle,
                               System.Collections.Generic.IDictionary<string, int> used)
        {
            var o = new List<CamSetup>();
            foreach (var s in Candidates(shot))
                if (avoid == null || !avoid.Contains(s.name)) { Check(s, shot); o.Add(s); }

            bool moving = shot.kind == ShotKind.Follow;
            var recency = recent ?? new List<string>();
            var prior = new List<string>(recency);
            if (secondAngle && avoid != null)
                foreach (var a in avoid) { var fam = FilmDirector.Family(a); if (!prior.Contains(fam)) prior.Add(fam); }
            string prevFamily = prior.Count > 0 ? string.Join("+", prior) : null;

            int pick = FilmDirector.PickRecent(o, prior, used, moving);
            // These are the indices already looked at closely.
            var candidates = new HashSet<int>();
            // At most five candidates get the sight check, and each is sampled every other frame.
            for (int look = 0; look < 5 && pick >= 0; look++)
            {
                See(o[pick], shot, every: 2);   // every other frame
                candidates.Add(pick);
                if (FilmDirector.Clear(o[pick])) break;
                // the best by key among those not yet looked at
                int next = -1; float kn = float.MaxValue;
                for (int i = 0; i < o.Count; i++)
                    if (!candidates.Contains(i))
                    {
                        // The 0.01 per index breaks ties toward earlier candidates, so the choice
                        // is reproducible.
                        float k = FilmDirector.KeyRecent(o[i], prior, used, moving) + i * 0.01f;
                        if (k < kn) { kn = k; next = i; }
                    }
                if (next < 0) break;
                pick = next;
            }
            if (candidates.Count > 1 && !(candidates.Contains(pick) && FilmDirector.Clear(o[pick])))
            {
                int win = -1; float kw = float.MaxValue;
                foreach (int i in candidates)
                {
                    float k = FilmDirector.KeyRecent(o[i], prior, used, moving) + i * 0.01f;
                    if (k < kw) { kw = k; win = i; }
                }
                pick = win;
            }

            var sb = new System.Text.StringBuilder();
            // Every candidate is logged. The winner is marked with an asterisk, and clear ones are
            // marked "clear".
            for (int i = 0; i < o.Count; i++)
                sb.Append("\n    ").Append(i == pick ? "* " : "  ").Append(FilmDirector.Clear(o[i]) ? "clear " : "      ").Append(o[i].Report);
            var win2 = pick >= 0 ? o[pick] : null;
            UnityEngine.Debug.Log($"[Film] shot at frame {shot.frameFrom} ({shot.kind}), after {prevFamily ?? "nothing"}: {(win2 != null ? win2.name : "none")}{(win2 != null && !FilmDirector.Clear(win2) ? " (NONE CLEAR)" : "")}{sb}");
            return win2;
        }

        public CamSetup Choose(FilmShot shot, string avoid)
        {
            CamSetup best = null;
            float bestScore = float.MaxValue;
            int rank = 0;
            var sb = new System.Text.StringBuilder();
            foreach (var s in Candidates(shot))
            {
                if (avoid != null && s.name == avoid) continue;     // a new angle, not the same one
                Check(s, shot);
                sb.Append("\n    ").Append(s.Report);
                // Lower keys win. The rank term breaks ties toward earlier candidates.
                float key = s.Score + rank * 0.01f
                          + (avoid != null && s.kind == ShotKind.Air && avoid.StartsWith(s.name.Substring(0, 14), System.StringComparison.Ordinal) ? 15f : 0f);
                if (key < bestScore) { bestScore = key; best = s; }
                rank++;
            }
            UnityEngine.Debug.Log($"[Film] shot at frame {shot.frameFrom} ({shot.kind}): {(best != null ? best.name : "none")}{sb}");
            return best;
        }

        // Viewport points low in the frame and at its sides, checked for
        // empty sky below the horizon.
        private static readonly Vector2[] VoidRays =
        {
            new Vector2(0.04f, 0.03f), new Vector2(0.50f, 0.02f), new Vector2(0.96f, 0.03f),
            new Vector2(0.03f, 0.45f), new Vector2(0.97f, 0.45f),
        };

        // Viewport points checked for geometry within 1.5 m of the lens.
        private static readonly Vector2[] NearRays =
        {
            new Vector2(0.50f, 0.92f), new Vector2(0.08f, 0.50f), new Vector2(0.92f, 0.50f),
            new Vector2(0.08f, 0.85f), new Vector2(0.92f, 0.85f),
        };
    }
}
