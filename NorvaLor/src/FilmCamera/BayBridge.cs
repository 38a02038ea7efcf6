/*
 * Builds a night suspension-bridge set from procedural meshes, and places a flashing police car in
 * the scene when the program is launched with a command-line flag. BayBridge.Build puts the
 * geometry for each material into its own SolidMesh: tower paint, silvered steel, concrete and
 * water. All light points go into one LightMesh. CableY gives the cable height, which both the
 * steel cable tubes and the hanger LEDs follow. CopCar is created by Boot from the parsed
 * arguments. On each LateUpdate, Find clones a scene car once and Dress fits it with a light bar
 * and lamps. The car is then posed by a timed path, a parked spot or rider-following, and its
 * lights blink on the film clock.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.FilmCamera
{
    /// <summary>A suspension bridge set: four towers carrying two main cables, a deck, concrete piers,
    /// abutments and a water plane. Lights: LED strings up the hangers, sodium lamps and a rail row
    /// along the deck, red beacons on the tower tops, and scattered lights along the far shore.</summary>
    public static class BayBridge
    {
        /// <summary>
        /// Heights are in world units. The deck top is at 58, and the cables reach 160 at the
        /// towers and dip to 70 at mid-span. HangerStep spaces the hanger LED strings along the
        /// deck, and LedStep spaces the lights up each string.
        /// </summary>
        public const float Deck = 58f, TowerTop = 160f, Sag = 70f, HalfWidth = 14f, HangerStep = 15f, LedStep = 1.1f;
        /// <summary>
        /// The main spans run from 0 to 704 and from 1410 to 2114, and the anchorage lies between
        /// them at 1057. Start and End are where the deck and the side-span cables stop.
        /// </summary>
        public const float Anchorage = 1057f, Start = -353f, End = 2467f;
        /// <summary>
        /// CableY reads these in pairs, so entries 0–1 and 2–3 bound the two parabolic spans and
        /// the count must stay even.
        /// </summary>
        public static readonly float[] Towers = { 0f, 704f, 1410f, 2114f };

        public static void Build(Transform root, Material lit, Material glow, Material lights)
        {
            Material silver = FilmSets.Glow(glow, new Color(0.42f, 0.45f, 0.5f), new Color(0.05f, 0.055f, 0.07f), 0.35f, 0.6f);
            Material paint = FilmSets.Glow(glow, new Color(0.50f, 0.52f, 0.56f), new Color(0.16f, 0.17f, 0.2f), 0.35f, 0.5f);
            Material concrete = FilmSets.Tint(lit, new Color(0.35f, 0.34f, 0.33f), 0.1f, 0f);
            Material water = FilmSets.Tint(lit, new Color(0.012f, 0.02f, 0.035f), 0.93f, 0f);

            SolidMesh towers = new SolidMesh();
            // All four towers share one mesh and draw as a single part.
            foreach (float x in Towers) TowerAt(towers, x);
            FilmSets.Part(root, "towers", towers.ToMesh("Bay Bridge towers"), paint, true);

            SolidMesh steel = new SolidMesh();
            // The deck is one solid slab, 9 units deep (y 49 to 58), across the full width from
            // Start to End.
            steel.Box(new Vector3(Start, 49, -HalfWidth), new Vector3(End, Deck, HalfWidth));
            // Each cable plane gets one tube per run, giving 12 tubes in all (6 runs × 2 sides).
            foreach (float z in new[] { -HalfWidth, HalfWidth })
                foreach (List<Vector3> path in CableRuns(z)) steel.Tube(path, 0.9f, 10);
            FilmSets.Part(root, "steel", steel.ToMesh("Bay Bridge steel"), silver, true);

            SolidMesh pier = new SolidMesh();
            // The anchorage block is 50 wide, centred on x=1057 and 72 high, where the side-span
            // cables of both main spans come down to 64.
            pier.Box(new Vector3(1032, 0, -32), new Vector3(1082, 72, 32));
            // Each tower gets a 28 by 48 footing from just below the water line to 8 up.
            foreach (float x in Towers) pier.Box(new Vector3(x - HalfWidth, -2, -24), new Vector3(x + HalfWidth, 8, 24));
            pier.Box(new Vector3(-413, 0, -40), new Vector3(Start, Deck, 40));
            pier.Box(new Vector3(End, 0, -60), new Vector3(2667, 90, 60));
            FilmSets.Part(root, "concrete", pier.ToMesh("Bay Bridge concrete"), concrete, true);

            SolidMesh sea = new SolidMesh();
            sea.Quad(new Vector3(-4000, 0, -4000), new Vector3(-4000, 0, 4000), new Vector3(6000, 0, 4000), new Vector3(6000, 0, -4000));
            FilmSets.Part(root, "water", sea.ToMesh("Bay water"), water, false);

            LightMesh l = new LightMesh();
            // The light set is added twice, once with the mirror flag off and once on, so the
            // count logged below includes both.
            AddLights(l, false);
            AddLights(l, true);
            // Copying the material keeps _WaterY, set to the root's height, off the shared lights
            // material.
            Material lm = new Material(lights);
            lm.SetFloat("_WaterY", root.position.y);
            FilmSets.Part(root, "lights", l.ToMesh("Bay Bridge lights", 200f), lm, false);
            Debug.Log("[FilmSets] bridge: " + l.Count + " lights");
        }

        static void TowerAt(SolidMesh s, float x)
        {
            // Two tapered legs, 9 by 7 at the base, stand one in each cable plane, from y=6 up to
            // TowerTop.
            foreach (float z in new[] { -HalfWidth, HalfWidth })
                s.Frustum(new Vector3(x - 4.5f, 6, z - 3.5f), new Vector3(x + 4.5f, TowerTop, z + 3.5f), 5f, 4f);
            // These are the cross-strut heights; each box spans the full width between the legs.
            float[] travelers = { 62, 100, 128, 156 };
            foreach (float y in travelers) s.Box(new Vector3(x - 2.5f, y - 2.5f, -HalfWidth), new Vector3(x + 2.5f, y + 2.5f, HalfWidth));
            // Between each neighbouring pair of struts, two beams cross from one side to the
            // other: 3 crossed pairs for 4 struts.
            for (int i = 0; i + 1 < travelers.Length; i++)
            {
                s.Beam(new Vector3(x, travelers[i], -HalfWidth), new Vector3(x, travelers[i + 1], HalfWidth), 1.6f);
                s.Beam(new Vector3(x, travelers[i], HalfWidth), new Vector3(x, travelers[i + 1], -HalfWidth), 1.6f);
            }
        }

        /// <summary>
        /// Inside a main span the cable is a parabola through both tower tops: t0 runs from −1 to
        /// 1, so x=352 gives 70 and x=176 gives 70+90·0.25=92.5. Elsewhere u runs from 0 at the
        /// nearest tower to 1 at Start, the anchorage or End. The height then falls linearly from
        /// 160 to 64, less a sag of up to 18 mid-run, so u=0.5 gives 112−18=94.
        /// </summary>
        public static float CableY(float x)
        {
            for (int i = 0; i < Towers.Length; i += 2)
            {
                float xa = Towers[i], xb = Towers[i + 1];
                if (x >= xa && x <= xb) { float t0 = (x - xa) / (xb - xa) * 2f - 1f; return Sag + (TowerTop - Sag) * t0 * t0; }
            }
            // ra is the tower a side span hangs from and rb is where that span ends. For
            // 704<x<1057 these are 704 and 1057; for 1057≤x<1410 they are 1410 and 1057. Both
            // cables therefore meet at the anchorage at height 64.
            float ra = x < Towers[0] ? Towers[0] : x < Anchorage ? Towers[1] : x < Towers[2] ? Towers[2] : Towers[3];
            float rb = x < Towers[0] ? Start : x < Anchorage ? Anchorage : x < Towers[2] ? Anchorage : End;
            // Clamping holds the height at 64 beyond Start or End.
            float u = Mathf.Clamp01((x - ra) / (rb - ra));
            return Mathf.Lerp(TowerTop, 64f, u) - 18f * Mathf.Sin(u * Mathf.PI);
        }

        // One run per span, cut at the towers, the anchorage and the ends.
        static IEnumerable<List<Vector3>> CableRuns(float z)
        {
            float[] cuts = { Start, Towers[0], Towers[1], Anchorage, Towers[2], Towers[3], End };
            for (int s = 0; s + 1 < cuts.Length; s++)
            {
                List<Vector3> run = new List<Vector3>();
                // Runs get roughly one point every 12 units: the 353-long first run gives n=30, so
                // 31 points. Every run includes both of its ends, so neighbouring runs share the
                // point at each cut.
                int n = Mathf.CeilToInt((cuts[s + 1] - cuts[s]) / 12f);
                for (int i = 0; i <= n; i++) { float x = Mathf.Lerp(cuts[s], cuts[s + 1], (float)i / n); run.Add(new Vector3(x, CableY(x), z)); }
                yield return run;
            }
        }

        static void AddLights(LightMesh l, bool mirror)
        {
            // Each light is given its position along the deck as a 0–1 fraction of this 2820-unit
            // length.
            const float span = End - Start;
            Color amber = new Color(5.5f, 5.8f, 6.5f);
            for (float x = Start + HangerStep; x < End; x += HangerStep)
            {
                bool atTower = false;
                // Hangers are skipped within 8 units of a tower and within 30 of the anchorage,
                // where the cable meets the tower top or comes down low.
                foreach (float t in Towers) if (Mathf.Abs(x - t) < 8f) atTower = true;
                if (atTower || Mathf.Abs(x - Anchorage) < 30) continue;
                float yTop = CableY(x);
                // A string runs from one unit above the deck to half a unit under the cable. Its
                // second coordinate is height above the deck divided by the 102 units up to the
                // tower top.
                for (float y = Deck + 1; y < yTop - 0.5f; y += LedStep)
                    l.Add(new Vector3(x, y, HalfWidth + 0.6f), amber, 0.35f,
                        (x - Start) / span, (y - Deck) / Mathf.Max(1, TowerTop - Deck), 1, mirror);
            }
            Color sodium = new Color(9f, 4.6f, 1.6f);
            // Sodium lamps stand every 32 units on both edges, 9 above the deck. The rail row
            // below is every 24 units at y=51, within the slab's depth and just past its +z edge
            // at 14.
            for (float x = Start; x <= End; x += 32f)
            {
                l.Add(new Vector3(x, Deck + 9, -13), sodium, 0.9f, (x - Start) / span, 0f, 0, mirror);
                l.Add(new Vector3(x, Deck + 9, 13), sodium, 0.9f, (x - Start) / span, 0f, 0, mirror);
            }
            Color rail = new Color(6f, 3.6f, 1.4f);
            for (float x = Start; x <= End; x += 24f)
                l.Add(new Vector3(x, 51f, 14.2f), rail, 0.6f, (x - Start) / span, 0f, 0, mirror);
            // These are far-shore lights. x reaches well past both ends of the bridge, and z is on
            // the −z side, between 1800 and 4200. For hashes in 0–1, squaring before the Lerp
            // pulls most of them toward 1800.
            for (int i = 0; i < 2600; i++)
            {
                float x = FilmSets.Hash(i, 1) is var hx ? Mathf.Lerp(-1853f, 4967f, hx) : 0;
                float v = -Mathf.Lerp(1800f, 4200f, FilmSets.Hash(i, 2) * FilmSets.Hash(i, 2));
                // The height adds a mound peaking 60 above the random part at x=End+300=2767 and
                // fading to nothing 600 units either side. For example, x=2467 gets 60−30=30.
                float h = 2f + 25f * FilmSets.Hash(i, 4) * FilmSets.Hash(i, 5) + Mathf.Max(0f, 60f - Mathf.Abs(x - End - 300f) * 0.1f);
                float t = FilmSets.Hash(i, 3);
                // For hashes in 0–1, about 70% of the lights are warm, 22% white and 8% blue.
                Color c = t < 0.7f ? new Color(7f, 4.2f, 1.8f) : t < 0.92f ? new Color(5f, 5f, 5.4f) : new Color(3.5f, 4.6f, 7f);
                l.Add(new Vector3(x, h, v), c * 0.6f, 3.5f, FilmSets.Hash(i, 1), 0f, 0, mirror);
            }
            Color red = new Color(14f, 0.8f, 0.5f);
            foreach (float t in Towers)
                foreach (float z in new[] { -HalfWidth, HalfWidth }) l.Add(new Vector3(t, TowerTop + 1.5f, z), red, 1.4f, t / span, 1f, 2, mirror);
        }
    }

    /// <summary>Nothing places it, so the script has to. One argument flips it on: -filmCops.</summary>
    [DefaultExecutionOrder(29001)]
    public sealed class CopCar : MonoBehaviour
    {
        // Follows behind the rider, parks at a given point, or drives a timed path.
        float behind = -1f, side = -1.5f;
        /// <summary>
        /// Route nodes are packed as (film-clock time, world x, world z, yaw in degrees). Two or
        /// more nodes take priority over parking and following.
        /// </summary>
        readonly List<Vector4> path = new List<Vector4>();
        /// <summary>
        /// This is a zero-based count among matching scene cars, so the default clones the third.
        /// </summary>
        int carIndex = 2;
        /// <summary>
        /// yaw is the parked heading from the at argument; lean is the roll smoothed while driving
        /// a path.
        /// </summary>
        float yaw, lean;
        Vector3 at;
        bool parked;
        Vector3 lastPos, vel;
        /// <summary>
        /// have is set on the first follow frame; from then on, heading changes are slerped instead
        /// of snapped.
        /// </summary>
        bool have;
        /// <summary>
        /// fwd is the flat heading the follow mode trails along, and it keeps its last value while
        /// the rider is nearly still.
        /// </summary>
        Vector3 fwd = Vector3.forward;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Boot runs after the first scene loads, and nothing is created unless -filmCops is
            // present. The next argument is read as comma-separated key=value pairs, e.g.
            // "behind=8,car=0". Pieces without exactly one '=' are skipped, so a following flag is
            // ignored. Invariant culture makes "1.5" parse the same on every locale. A malformed
            // number throws, leaving only the keys read before it applied.
            string[] args = System.Environment.GetCommandLineArgs();
            int at = System.Array.IndexOf(args, "-filmCops");
            if (at < 0) return;
            GameObject holder = new GameObject("CopCar");
            Object.DontDestroyOnLoad(holder);
            CopCar c = holder.AddComponent<CopCar>();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (at + 1 < args.Length)
                foreach (string kv in args[at + 1].Split(','))
                {
                    string[] p = kv.Split('=');
                    if (p.Length != 2) continue;
                    switch (p[0])
                    {
                        case "behind": c.behind = float.Parse(p[1], inv); break;
                        case "side": c.side = float.Parse(p[1], inv); break;
                        case "car": c.carIndex = int.Parse(p[1], inv); break;
                        // t:x:z:yaw/t:x:z:yaw - a route timed on the film clock
                        case "path": foreach (string node in p[1].Split('/')) { string[] q = node.Split(':'); c.path.Add(new Vector4(float.Parse(q[0], inv), float.Parse(q[1], inv), float.Parse(q[2], inv), float.Parse(q[3], inv))); } break;
                        case "at":
                            // at takes x:y:z, where y is the height the ground probe starts from,
                            // plus an optional yaw. A path, if also given, still wins.
                            string[] v = p[1].Split(':');
                            c.at = new Vector3(float.Parse(v[0], inv), float.Parse(v[1], inv), float.Parse(v[2], inv));
                            if (v.Length > 3) c.yaw = float.Parse(v[3], inv);   // optional yaw
                            c.parked = true; break;
                    }
                }
        }

        Transform car, rider;
        RiderController rc;
        Light red, blue, redFill, blueFill;
        Renderer barRed, barBlue;
        MaterialPropertyBlock mpb;

        /// <summary>
        /// Find is called every LateUpdate. The rider is searched for until found, and the car is
        /// cloned once, skipping carIndex matches first. The clone's colliders are removed so the
        /// downward ground raycasts do not hit the car itself, and its renderers are forced on.
        /// With fewer than carIndex+1 matches, the search repeats every frame without a warning.
        /// </summary>
        void Find()
        {
            if (rc == null) { rc = FindAnyObjectByType<RiderController>(); if (rc != null) rider = rc.transform; }
            if (car != null) return;
            int seen = 0;
            foreach (Transform t in FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
            {
                if (!t.name.StartsWith("Sample car body ", System.StringComparison.Ordinal)) continue;
                if (seen++ < carIndex) continue;
                GameObject go = Object.Instantiate(t.gameObject);
                go.name = "Cop car";
                foreach (Collider c in go.GetComponentsInChildren<Collider>()) Destroy(c);
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>()) r.enabled = true;
                go.SetActive(true);
                car = go.transform;
                Dress();
                break;
            }
            if (car == null && seen == 0) Debug.LogWarning("[CopCar] no bought car in the scene (needs -sampleBlock on)");
        }

        void Dress()
        {
            // Everything is sized from the clone's world-space renderer bounds. top is the roof
            // height above the pivot, and front is the bounds centre's local z, so the bar sits
            // mid-roof on any model.
            Bounds b = new Bounds(car.position, Vector3.zero);
            foreach (Renderer r in car.GetComponentsInChildren<Renderer>()) b.Encapsulate(r.bounds);
            float top = b.max.y - car.position.y;
            float front = car.InverseTransformPoint(b.center).z;
            // On the roof, along the middle; and glowing, so it lights itself.
            Material lit = Resources.Load<Material>("Sets/SetLit"), glow = Resources.Load<Material>("Sets/SetGlow");
            GameObject foot = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(foot.GetComponent<Collider>());
            foot.name = "Light bar";
            foot.transform.SetParent(car, false);
            foot.transform.localPosition = new Vector3(0f, top + 0.05f, front - 0.15f);
            foot.transform.localScale = new Vector3(1.25f, 0.06f, 0.26f);
            Material black = new Material(lit);
            black.SetColor("_BaseColor", new Color(0.04f, 0.04f, 0.05f));
            foot.GetComponent<Renderer>().sharedMaterial = black;
            // The red half goes on the left (−x) and the blue half on the right, just above the
            // black base.
            barRed = Half(car, glow, new Vector3(-0.3f, top + 0.13f, front - 0.15f), new Color(0.6f, 0.05f, 0.04f));
            barBlue = Half(car, glow, new Vector3(0.3f, top + 0.13f, front - 0.15f), new Color(0.05f, 0.1f, 0.7f));
            mpb = new MaterialPropertyBlock();
            // Small point lights sit just above each half, and brighter, wider fills sit a unit
            // higher. LateUpdate switches them with the flash pattern.
            red = Lamp("red", new Vector3(-0.3f, top + 0.3f, front - 0.15f), new Color(1f, 0.08f, 0.05f), 14f, 22f);
            blue = Lamp("blue", new Vector3(0.3f, top + 0.3f, front - 0.15f), new Color(0.1f, 0.25f, 1f), 16f, 22f);
            redFill = Lamp("red fill", new Vector3(-0.6f, top + 1.0f + 0.2f, front - 0.15f), new Color(1f, 0.1f, 0.06f), 40f, 45f);
            blueFill = Lamp("blue fill", new Vector3(0.6f, top + 1.0f + 0.2f, front - 0.15f), new Color(0.12f, 0.28f, 1f), 46f, 45f);
            // headlights
            foreach (float y in new[] { -0.65f, 0.65f })
            {
                // Two spot lights, 1.3 apart and 0.7 high, sit forward by half the world-space
                // bounds depth and are tipped 6° down.
                Light h = Lamp("headlight", new Vector3(y, 0.7f, (b.max.z - b.min.z) * 0.5f), new Color(1f, 0.92f, 0.8f), 30f, 40f);
                h.type = LightType.Spot; h.spotAngle = 55f; h.transform.localRotation = Quaternion.Euler(6f, 0, 0);
            }
        }

        /// <summary>
        /// Half builds one side of the bar. Its starting emission is a fifth of its colour, the
        /// same dim value Flash restores while that side is off.
        /// </summary>
        Renderer Half(Transform parent, Material glow, Vector3 p, Color c)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.localPosition = p;
            g.transform.localScale = new Vector3(0.56f, 0.12f, 0.24f);
            Material m = new Material(glow);
            m.SetColor("_BaseColor", c);
            m.SetColor("_EmissionColor", c * 0.2f);
            Renderer r = g.GetComponent<Renderer>();
            r.sharedMaterial = m;
            return r;
        }

        /// <summary>
        /// Lamp makes a point light parented to the car, always rendered per pixel and with no
        /// shadows.
        /// </summary>
        Light Lamp(string name, Vector3 local, Color c, float intensity, float range)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(car, false);
            o.transform.localPosition = local;
            Light l = o.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c; l.intensity = intensity; l.range = range;
            l.renderMode = LightRenderMode.ForcePixel;
            l.shadows = LightShadows.None;
            return l;
        }

        void LateUpdate()
        {
            Find();
            if (car == null) return;
            // Path timing follows FilmClock.Now. The frame time is floored at 0.0001 so the
            // turn-rate division never sees zero.
            float t = FilmClock.Now, dt = Mathf.Max(0.0001f, Time.deltaTime);
            if (path.Count >= 2)
            {
                int i = 0;
                while (i < path.Count - 2 && t >= path[i + 1].x) i++;
                Vector4 a = path[i], b = path[i + 1];
                // Catmull-Rom needs a neighbour on each side of the segment; at the ends, the end
                // node is reused.
                Vector4 w = path[Mathf.Max(0, i - 1)], v = path[Mathf.Min(path.Count - 1, i + 2)];
                float u = Mathf.Clamp01(Mathf.InverseLerp(a.x, b.x, t));
                Vector3 P(Vector4 z) => new Vector3(z.y, 0, z.z);
                Vector3 pos = FilmCamera.CatmullRom(P(w), P(a), P(b), P(v), u);
                float yaw = Mathf.LerpAngle(a.w, b.w, FilmCamera.Ease(u));
                // The turn rate is in degrees per second against last frame's heading. Lean is
                // 0.06° per degree/second against the turn, capped at 5°, and moves 15% of the way
                // each frame; 50°/s settles at −3°.
                float delta = Mathf.DeltaAngle(car.eulerAngles.y, yaw) / dt;
                lean = Mathf.Lerp(lean, Mathf.Clamp(-delta * 0.06f, -5f, 5f), 0.15f);
                car.SetPositionAndRotation(Ground(pos), Quaternion.Euler(0f, yaw, lean));
            }
            else if (parked) car.SetPositionAndRotation(Ground(at), Quaternion.Euler(0f, yaw, 0f));
            else if (rider != null && behind > 0f)
            {
                // The heading changes only above 0.5 units per second. The first change snaps, and
                // later ones slerp 5% per frame.
                Vector3 v = rc.Velocity; v.y = 0f;
                if (v.sqrMagnitude > 0.25f) fwd = have ? Vector3.Slerp(fwd, v.normalized, 0.05f).normalized : v.normalized;
                have = true;
                {
                    // This vector points to the heading's right, so the default side of −1.5 keeps
                    // the car to the rider's left.
                    Vector3 side = Vector3.Cross(Vector3.up, fwd).normalized;
                    Vector3 at = rider.position - fwd * behind + side * this.side;
                    vel = lastPos == Vector3.zero ? fwd * v.magnitude : (at - lastPos) / dt;
                    lastPos = at;
                    Vector3 pos = Ground(at);
                    Vector3 heading = fwd;
                    // The car probes the ground 1.5 ahead and 1.5 behind. If both probes hit, it
                    // pitches to the slope; otherwise it stays level along fwd.
                    if (Physics.Raycast(pos + Vector3.up * 3 + heading * 1.5f, Vector3.down, out RaycastHit a, 10f, ~0, QueryTriggerInteraction.Ignore)
                     && Physics.Raycast(pos + Vector3.up * 3 - heading * 1.5f, Vector3.down, out RaycastHit c, 10f, ~0, QueryTriggerInteraction.Ignore))
                        heading = (a.point - c.point).normalized;
                    car.SetPositionAndRotation(pos, Quaternion.LookRotation(heading, Vector3.up));
                }
            }
            // A 1.3 s cycle: two red flashes, then two blue.
            float p = Mathf.Repeat(t, 1.3f);
            // Every flash lasts 0.07 s: red at 0 and 0.14, blue at 0.65 and 0.79, and dark for the
            // rest of the cycle.
            bool r = p < 0.07f || (p > 0.14f && p < 0.21f), bl = (p > 0.65f && p < 0.72f) || (p > 0.79f && p < 0.86f);
            red.enabled = redFill.enabled = r;
            blue.enabled = blueFill.enabled = bl;
            Flash(barRed, r, new Color(9f, 0.7f, 0.5f), new Color(0.6f, 0.05f, 0.04f) * 0.2f);
            Flash(barBlue, bl, new Color(0.8f, 1.8f, 12f), new Color(0.05f, 0.1f, 0.7f) * 0.2f);
        }

        /// <summary>
        /// Only the emission colour is overridden, through the property block, so the renderer's
        /// material is left unchanged.
        /// </summary>
        void Flash(Renderer rr, bool on, Color hot, Color off)
        {
            rr.GetPropertyBlock(mpb);
            mpb.SetColor("_EmissionColor", on ? hot : off);
            rr.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Ground snaps a point to the first non-trigger surface from 4 above it to 8 below it.
        /// With no hit, the point is returned as given.
        /// </summary>
        static Vector3 Ground(Vector3 p) =>
            Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out RaycastHit h, 12f, ~0, QueryTriggerInteraction.Ignore) ? h.point : p;
    }
}
