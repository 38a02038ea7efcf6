using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.FilmCamera
{
    // A scripted camera: when a film script is loaded it owns the camera. Timing is slate time
    // (FilmClock), never the run timer.
    [DefaultExecutionOrder(30000)]
    public sealed class FilmCamera : MonoBehaviour
    {
        [Serializable]
        public sealed class Script { public Shot[] shots; }

        [Serializable]
        public sealed class Shot
        {
            public string name;
            public float t0, t1;        // active interval, slate seconds
            public float sway;          // metres of handheld drift
            public float far;           // far plane override (deep space)
            public float light;         // lamp on the camera (0 = off)
            public Key[] keys;          // camera frame
            // Filming craft, applied to the aim point before the camera builds its axis:
            public float late;          // seconds the eye lags an unexpected turn (0 = rigid)
            public float overshoot;     // 0..1 spring underdamping: the camera swings past and settles
            public float miss;          // metres off the subject the aim first lands at the start of a shot
            public float hand;          // handheld angular shake, degrees
            public float hunt;          // focal breathing amplitude at the start of a shot
            public float focusLate;     // seconds the focus holds stale after a cut
            public float walk;          // walking-tracking cadence: bob + side sway, metres
        }

        // Where a coordinate lives: world space, on the rider, on a bone, on an object's frame,
        // or on the axes of the direction of travel (right/up/forward) about the rider.
        [Serializable]
        public sealed class Point
        {
            public string at = "world"; // "world" | "rider" | "bone:<HumanBodyBone>" | "obj:<name>" | "travel"
            public float[] p = new float[3];
        }
        [Serializable]
        public sealed class Key
        {
            public float t;
            public Point eye, aim;
            public float mm = 35f, focus = 0f, fstop = 2.8f, exposure = 0f, bloom = 1f, roll = 0f;
        }

        public static bool Active { get; private set; }
        Shot was;                          // shot active last frame, to tell a new shot
        Script script;
        Camera cam; Transform rider; RiderController rc; Animator anim;
        Volume volume;
        DepthOfField dof;
        ColorAdjustments color;
        Bloom bloom; float baseBloom = 1f;
        readonly System.Collections.Generic.Dictionary<string, Transform> bones = new();
        readonly System.Collections.Generic.Dictionary<string, Transform> objs = new();
        bool haveTravel; Vector3 travelFwd = Vector3.forward;
        StreamWriter log;
        Light gun;
        Vector3 aimS, aimV;            // the filmer: camera spring on the aim point
        float focusS;                  // focus breathing
        float lastT;                   // last frame slate time, for dt

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string path = Arg(Environment.GetCommandLineArgs(), "-filmCam");
            if (path == null) return;
            Script s;
            try { s = Parse(File.ReadAllText(path)); }
            catch (Exception e) { Debug.LogError($"[FilmCamera] {path}: {e.Message}"); return; }
            var go = new GameObject("FilmCamera");
            DontDestroyOnLoad(go);
            go.AddComponent<FilmCamera>().script = s;
            // Only set once the script has parsed. A bad file logs and leaves the camera to the
            // game.
            Active = true;
            Debug.Log($"[FilmCamera] on: {s.shots.Length} shots from {path}");
        }

        public static Script Parse(string json)
        {
            var s = JsonUtility.FromJson<Script>(json);
            if (s == null || s.shots == null || s.shots.Length == 0) throw new FormatException("no shots");
            foreach (var sh in s.shots)
            {
                if (sh.keys == null || sh.keys.Length == 0) throw new FormatException($"shot {sh.name} has no keys");
                if (sh.t1 <= sh.t0) throw new FormatException($"shot {sh.name}: t1 must be after t0");
                // Equal key times are allowed. Eval's segment search steps past them.
                for (int k = 1; k < sh.keys.Length; k++)
                    if (sh.keys[k].t < sh.keys[k - 1].t) throw new FormatException($"shot {sh.name}: keys out of order");
                foreach (var k in sh.keys)
                    if (k.eye == null || k.aim == null) throw new FormatException($"shot {sh.name}: a key needs eye and aim");
            }
            return s;
        }

        static string Arg(string[] a, string name)
        {
            int i = Array.IndexOf(a, name); return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        void Start()
        {
            string dir = Arg(Environment.GetCommandLineArgs(), "-lookFilm");
            if (dir != null)
            {
                Directory.CreateDirectory(dir);
                // AutoFlush keeps rows written so far if the run ends abruptly. Invariant culture
                // keeps decimal commas out of the CSV.
                log = new StreamWriter(Path.Combine(dir, "filmcam.csv")) { AutoFlush = true };
                log.WriteLine("run_s,shot,eye_x,eye_y,eye_z,aim_x,aim_y,aim_z,mm,focus,rider_x,rider_y,rider_z");
            }
            // Our own volume so the look is not at the mercy of whatever the scene has: focal
            // length, focus distance, aperture and exposure drive it directly each frame.
            var vo = new GameObject("FilmCamera Volume");
            vo.transform.SetParent(transform, false);
            volume = vo.AddComponent<Volume>();
            // A global volume at this priority outranks the scene's volumes. Weight drops to 0
            // between shots so the scene look returns.
            volume.isGlobal = true; volume.priority = 10000f; volume.weight = 1f;
            var p = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = p;
            dof = p.Add<DepthOfField>(true);
            dof.mode.Override(DepthOfFieldMode.Bokeh);
            dof.bladeCount.Override(7);
            dof.bladeCurvature.Override(1f);
            // False leaves every colour parameter to the scene except post exposure, which is
            // enabled on the next line.
            color = p.Add<ColorAdjustments>(false);
            color.postExposure.overrideState = true;
        }

        void Find()
        {
            if (cam == null)
            {
                var rig = FindAnyObjectByType<CameraRig>();
                cam = rig != null ? rig.GetComponent<Camera>() : Camera.main;
                if (cam != null && cam.GetComponent<UniversalAdditionalCameraData>() is { } ad)
                    ad.renderPostProcessing = true;
            }
            if (rc == null)
            {
                rc = FindAnyObjectByType<RiderController>();
                if (rc != null) { rider = rc.transform; anim = rc.GetComponentInChildren<Animator>(); bones.Clear(); }
            }
            // The scene's own post volume owns bloom; ours would otherwise replace it whole.
            if (bloom == null)
                foreach (var v in FindObjectsByType<Volume>())
                    if (v != volume && v.sharedProfile != null && v.sharedProfile.TryGet(out Bloom b))
                    { bloom = b; baseBloom = b.intensity.value; break; }
        }

        void LateUpdate()
        {
            Find();
            if (cam == null || rider == null || !FilmClock.Running) return;
            UpdateTravel();
            float t = FilmClock.Now;
            var sh = ShotAt(script, t);
            if (sh == null) { volume.weight = 0f; return; }
            volume.weight = 1f;

            Eval(sh, t, out Vector3 eye, out Vector3 aim, out Key lens, out float roll);
            if (sh.sway > 0f) eye += Sway(t, sh.sway);
            float inShot = t - sh.t0;
            bool fresh = sh != was; was = sh;

            // The filmer: a second-order system chasing the aimed-at point.
            aim = Filmer(sh, t, fresh, eye, aim);
            if (sh.walk > 0f)
                eye += Vector3.up * sh.walk * Mathf.Abs(Mathf.Sin(inShot * 5.3f))
                     + cam.transform.right * sh.walk * 0.4f * Mathf.Sin(inShot * 2.65f);

            var dv = aim - eye;
            // LookRotation needs a non-zero direction.
            if (dv.sqrMagnitude < 1e-6f) dv = Vector3.forward;
            var rot = Quaternion.LookRotation(dv.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, roll);
            if (sh.hand > 0f) rot *= Hand(sh, t);
            cam.transform.SetPositionAndRotation(eye, rot);

            // Focal hunt: a decaying oscillation on the focal length at the start of a shot.
            float mm = lens.mm;
            if (sh.hunt > 0f)
                mm *= 1f + sh.hunt * Mathf.Exp(-2.6f * inShot)
                       * Mathf.Cos(9f * inShot);
            cam.fieldOfView = FovOf(mm);
            // The near plane scales with focal length: 35 mm gives 0.02, 200 mm about 0.11, and
            // 525 mm or more reaches the 0.3 cap.
            cam.nearClipPlane = Mathf.Clamp(0.020f * lens.mm / 35f, 0.02f, 0.3f);
            if (sh.far > 0f) cam.farClipPlane = sh.far;

            // Focus: the script's distance, else the distance to the aim point along the view.
            float fd = lens.focus > 0f ? lens.focus : Vector3.Dot(aim - eye, cam.transform.forward);
            // Focus lags the cut by a pull and then follows. focusLate=0 focuses at once.
            if (sh.focusLate > 0f)
            {
                float dt = 1f - Mathf.Exp(-Mathf.Max(0f, t - lastT) / sh.focusLate);
                // A cut restarts focus at 55% of the target distance. It then closes at a rate
                // that does not depend on frame rate: focusLate 0.5 at 60 fps covers about 3.3% of
                // the gap per frame.
                focusS = fresh ? fd * 0.55f : Mathf.Lerp(focusS, fd, dt);
                fd = focusS;
            }
            // Must come after Filmer and the focus lag, which both read last frame's slate time
            // from lastT to get this frame's step.
            lastT = t;

            dof.focusDistance.Override(Mathf.Max(0.1f, fd));
            dof.focalLength.Override(Mathf.Clamp(lens.mm, 1f, 300f));
            dof.aperture.Override(Mathf.Clamp(lens.fstop, 1f, 32f));
            color.postExposure.value = lens.exposure;
            // A small spot lamp on the camera, lit while the shot asks for light.
            if (sh.light > 0f && gun == null)
            {
                var lgo = new GameObject("Camera light");
                lgo.transform.SetParent(cam.transform, false);
                lgo.transform.localPosition = new Vector3(0.12f, 0.10f, 0f);
                gun = lgo.AddComponent<Light>();
                gun.type = LightType.Spot;
                gun.spotAngle = 55f; gun.innerSpotAngle = 30f; gun.range = 40f;
                gun.color = new Color(1f, 0.86f, 0.7f);
                gun.shadows = LightShadows.Hard; gun.renderMode = LightRenderMode.ForcePixel;
            }
            if (gun != null) { gun.enabled = sh.light > 0f; gun.intensity = sh.light; }
            if (bloom != null) bloom.intensity.value = baseBloom * lens.bloom;

            if (log != null)
            {
                var r = rider.position;
                log.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "{0:0.000},{1},{2:0.00},{3:0.00},{4:0.00},{5:0.00},{6:0.00},{7:0.00},{8:0},{9:0.00},{10:0.00},{11:0.00},{12:0.00}",
                    t, sh.name, eye.x, eye.y, eye.z, aim.x, aim.y, aim.z, lens.mm, fd, r.x, r.y, r.z));
            }
        }
        void OnDestroy() => log?.Dispose();

        // Second-order spring on the aim point: its frequency comes from the lag and its
        // damping drops with the overshoot. A new shot starts it off the subject by the miss
        // distance, at rest.
        Vector3 Filmer(Shot sh, float t, bool fresh, Vector3 eye, Vector3 aim)
        {
            // With neither lag nor miss the aim passes straight through and the spring state is
            // left stale. The next fresh shot resets it anyway.
            if (sh.late <= 0f && sh.miss <= 0f) return aim;
            if (fresh)
            {
                float h = Hash(sh.name);
                var toS = (aim - eye).normalized;
                var side = Vector3.Cross(Vector3.up, toS).normalized;
                // The miss direction comes from a hash of the shot name, so a shot misses the same
                // way on every run. It is sideways, or half as much up or down. If the view is
                // straight up or down, the sideways axis is zero and only the vertical part
                // remains.
                aimS = aim + (side * Mathf.Cos(h * 6.283f) + 0.5f * Vector3.up * Mathf.Sin(h * 6.283f)) * sh.miss;
                aimV = Vector3.zero;
                return aimS;
            }
            float lag = Mathf.Max(0.08f, sh.late);
            // The spring's period is four times the lag, e.g. late 0.5 gives a 2 s period and w of
            // about 3.14 rad/s. The lag is floored at 0.08 s, so a miss-only shot still settles
            // quickly.
            float w = 2f * Mathf.PI / (lag * 4f);
            // Overshoot 0 gives zeta 1, critically damped with no swing. Lerp clamps its input, so
            // overshoot 0.625 or more already gives the floor of 0.32.
            float zeta = Mathf.Lerp(1f, 0.32f, Mathf.Clamp01(sh.overshoot) * 1.6f);
            // Integrate in fixed substeps so the spring behaves the same at any frame rate.
            float step = Mathf.Clamp(t - lastT, 0f, 0.1f);
            int n = Mathf.Max(1, Mathf.CeilToInt(step / 0.004f));
            float sdt = step / n;
            for (int k = 0; k < n; k++)
            {
                var acc = w * w * (aim - aimS) - 2f * zeta * w * aimV;
                aimV += acc * sdt;
                aimS += aimV * sdt;
            }
            return aimS;
        }

        static Quaternion Hand(Shot sh, float t)
        {
            // Operator wander: slow noise per axis plus a faint fast tremor on yaw and pitch.
            float seed = Hash(sh.name) * 100f;
            float N(float f, float o) => (Mathf.PerlinNoise(t * f + seed, o) - 0.5f) * 2f;
            float a = sh.hand;
            float yaw   = a * (N(0.45f, 1.3f) + 0.18f * N(6.1f, 7.7f));
            float pitch = a * 0.8f * (N(0.38f, 3.1f) + 0.18f * N(5.3f, 9.2f));
            float roll  = a * 0.6f * N(0.3f, 5.5f);
            return Quaternion.Euler(pitch, yaw, roll);
        }
        static float Hash(string s)
        {
            uint h = 2166136261;
            foreach (char ch in s ?? "") { h = (h ^ ch) * 16777619; }
            return (h % 10007) / 10007f;
        }

        // Direction of travel: eased towards the horizontal velocity; while standing still
        // it starts from the rider's facing.
        void UpdateTravel()
        {
            var v = rc.Velocity; v.y = 0f;
            // Below 0.5 m/s the direction holds. The rider's facing is used only to seed it before
            // any travel has been seen.
            if (v.sqrMagnitude < 0.25f) { if (!haveTravel) { var f = rider.forward; f.y = 0; if (f.sqrMagnitude > 1e-4f) { travelFwd = f.normalized; haveTravel = true; } } return; }
            var dir = v.normalized;
            // Moves 6% of the way toward the velocity direction each frame.
            travelFwd = haveTravel ? Vector3.Slerp(travelFwd, dir, 0.06f).normalized : dir;
            haveTravel = true;
        }

        public static Shot ShotAt(Script s, float t)
        {
            // If shots overlap, the earliest in the array wins. A time equal to t1 already belongs
            // to the next shot.
            foreach (var sh in s.shots) if (t >= sh.t0 && t < sh.t1) return sh;
            return null;
        }

        /// <summary>
        /// Vertical field of view for a 24 mm tall frame (12 is half of it). 35 mm gives about
        /// 37.8°. Focal lengths under 1 mm are treated as 1.
        /// </summary>
        public static float FovOf(float mm) => 2f * Mathf.Atan(12f / Mathf.Max(1f, mm)) * Mathf.Rad2Deg;

        // Keys carry whole camera states; between keys eye and aim follow a Catmull-Rom curve
        // and the lens eases. focus=0 lets the distance be worked out from the aim.
        void Eval(Shot sh, float t, out Vector3 eye, out Vector3 aim, out Key lens, out float roll)
        {
            var k = sh.keys;
            // Key times are slate seconds on the same clock as t0 and t1, not offsets from the
            // shot start. Before the first key or after the last, that key is held. A single key
            // returned here is the script's own object, so it must not be modified.
            if (k.Length == 1 || t <= k[0].t) { eye = Resolve(k[0].eye, sh); aim = Resolve(k[0].aim, sh); lens = k[0]; roll = k[0].roll; return; }
            if (t >= k[k.Length - 1].t) { var b = k[k.Length - 1]; eye = Resolve(b.eye, sh); aim = Resolve(b.aim, sh); lens = b; roll = b.roll; return; }
            int i = 0;
            while (i < k.Length - 2 && t >= k[i + 1].t) i++;
            float u = Ease(Mathf.InverseLerp(k[i].t, k[i + 1].t, t));
            // At the ends the missing neighbours repeat the end keys. The curve still passes
            // through p1 at u=0 and through p2 at u=1.
            var p0 = k[Mathf.Max(0, i - 1)]; var p1 = k[i]; var p2 = k[i + 1]; var p3 = k[Mathf.Min(k.Length - 1, i + 2)];
            eye = CatmullRom(Resolve(p0.eye, sh), Resolve(p1.eye, sh), Resolve(p2.eye, sh), Resolve(p3.eye, sh), u);
            aim = CatmullRom(Resolve(p0.aim, sh), Resolve(p1.aim, sh), Resolve(p2.aim, sh), Resolve(p3.aim, sh), u);
            lens = new Key
            {
                mm = Mathf.Lerp(p1.mm, p2.mm, u),
                focus = p1.focus > 0 && p2.focus > 0 ? Mathf.Lerp(p1.focus, p2.focus, u) : (u < 0.5f ? p1.focus : p2.focus),
                fstop = Mathf.Lerp(p1.fstop, p2.fstop, u),
                exposure = Mathf.Lerp(p1.exposure, p2.exposure, u),
                bloom = Mathf.Lerp(p1.bloom, p2.bloom, u),
            };
            roll = Mathf.Lerp(p1.roll, p2.roll, u);
        }

        /// <summary>
        /// Smoothstep with zero slope at both ends, e.g. 0.25 maps to 0.15625.
        /// </summary>
        public static float Ease(float u) { u = Mathf.Clamp01(u); return u * u * (3f - 2f * u); }

        public static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        Vector3 Resolve(Point pt, Shot sh)
        {
            var p = pt.p != null && pt.p.Length >= 3 ? new Vector3(pt.p[0], pt.p[1], pt.p[2]) : Vector3.zero;
            string at = pt.at ?? "world";
            // Travel axes: x is to the right of the direction of travel, y is world up, z is along
            // the travel direction.
            var right = Vector3.Cross(Vector3.up, travelFwd).normalized;
            Vector3 Travel(Vector3 o) => right * p.x + Vector3.up * p.y + travelFwd * p.z + o;
            if (at == "world") return p;
            if (at == "rider") return rider.position + p;
            if (at == "travel") return Travel(rider.position);
            if (at.StartsWith("obj:", StringComparison.Ordinal))
            {
                string nm = at.Substring(4);
                if (!objs.TryGetValue(nm, out Transform o2) || o2 == null)
                {
                    var go = GameObject.Find(nm);
                    o2 = go != null ? go.transform : null;
                    objs[nm] = o2;
                }
                // The object's local frame includes its scale. An object that cannot be found
                // leaves the point as world coordinates and is searched again on each call.
                return o2 != null ? o2.TransformPoint(p) : p;
            }
            if (at.StartsWith("bone:", StringComparison.Ordinal))
            {
                var b = Bone(at.Substring(5));
                // A bone point is an offset in travel axes about the bone. Without the bone it
                // falls back to 1.6 m above the rider.
                return Travel(b != null ? b.position : rider.position + Vector3.up * 1.6f);
            }
            // An unknown "at" value is read as world.
            return p;
        }

        // Bones by HumanBodyBones name ("Head", "Chest", "RightLowerArm"...), else searched
        // through the rider hierarchy.
        Transform Bone(string name)
        {
            if (bones.TryGetValue(name, out Transform b) && b != null) return b;
            b = null;
            if (anim != null && anim.isHuman && Enum.TryParse<HumanBodyBones>(name, out var hb)) b = anim.GetBoneTransform(hb);
            if (b == null)
            {
                var all = rider.GetComponentsInChildren<Transform>(true);
                // Transforms carrying a Renderer are skipped so a mesh that shares a bone's name
                // is not picked. An exact name wins over a case-insensitive suffix match, such as
                // a prefixed rig name.
                foreach (var t in all) if (t.name == name && t.GetComponent<Renderer>() == null) { b = t; break; }
                if (b == null) foreach (var t in all) if (t.name.EndsWith(name, StringComparison.OrdinalIgnoreCase) && t.GetComponent<Renderer>() == null) { b = t; break; }
            }
            // A miss is stored as null, which the check above treats as absent, so the search runs
            // again next time.
            bones[name] = b;
            return b;
        }

        public static Vector3 Sway(float t, float amp)
        {
            float ax = Mathf.Sin(t * 1.31f) * 0.6f + Mathf.Sin(t * 2.73f + 1.1f) * 0.3f + Mathf.Sin(t * 5.17f + 2.3f) * 0.1f;
            float ay = Mathf.Sin(t * 1.07f + 0.7f) * 0.6f + Mathf.Sin(t * 3.11f + 0.4f) * 0.3f + Mathf.Sin(t * 4.63f + 1.9f) * 0.1f;
            float az = Mathf.Sin(t * 0.83f + 2.0f) * 0.5f + Mathf.Sin(t * 2.29f + 0.2f) * 0.5f;
            return new Vector3(ax, ay, az) * amp;
        }
    }

    // The camera's own time: the tape's run seconds while one plays, else the time since the
    // run started, else the time since the level loaded.
    public static class FilmClock
    {
        static float start = -1f;
        public static bool Running => NorvaLor.Tapes.TapePlayer.Instance != null || (RunManager.Instance != null && Started());
        public static float Now => NorvaLor.Tapes.TapePlayer.Instance != null ? NorvaLor.Tapes.TapePlayer.Instance.RunSeconds
            : RunManager.Instance == null || !Started() ? Time.timeSinceLevelLoad : Time.time - start;
        static bool Started()
        {
            // Latched once, when the run timer first goes positive. After that, time comes from
            // Time.time, offset so it continues from that reading: run time 2.5 s at Time.time 10
            // gives start 7.5.
            if (start < 0f && RunManager.Instance.RunTime > 0f) start = Time.time - RunManager.Instance.RunTime;
            return start >= 0f;
        }
    }

    // A stand-in crew copied from the scene's people, placed by the -filmCrew spec:
    // "name@x:y:z[:yaw]" or "name@tow" for a seat in the tow car, separated by ';'.
    [DefaultExecutionOrder(29003)]
    public sealed class FilmCrew : MonoBehaviour
    {
        string spec;
        bool done;
        readonly System.Collections.Generic.List<(Transform who, string seat)> pending = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var a = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(a, "-filmCrew");
            if (i < 0 || i + 1 >= a.Length) return;
            var go = new GameObject("FilmCrew");
            DontDestroyOnLoad(go);
            go.AddComponent<FilmCrew>().spec = a[i + 1];
        }

        void LateUpdate()
        {
            // Placed on the first frame, after the scene's people exist.
            if (!done) { done = true; Place(); }
            // Seat the tow-car crew once the car exists.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var car = GameObject.Find("Tow car");
                    if (car == null) continue;
                    var who = pending[i].Item1;
                    var b = FilmSuv.LocalBounds(car.transform);
                    who.SetParent(car.transform, false);
                    // Seat sits 0.42 m above the car's local floor and 0.35 m toward local -z from
                    // centre. The pane below matches it at the roof.
                    who.localPosition = new Vector3(0.05f, b.min.y + 0.42f, b.center.z - 0.35f);
                    who.localRotation = Quaternion.Euler(0, 180, 0); // facing aft
                    var glass = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Destroy(glass.GetComponent<Collider>());
                    glass.name = "sunroof";
                    glass.transform.SetParent(car.transform, false);
                    glass.transform.localPosition = new Vector3(0.05f, b.max.y - 0.02f, b.center.z - 0.35f);
                    glass.transform.localScale = new Vector3(0.82f, 0.03f, 0.7f);
                    // A dark tinted pane over the seat.
                    glass.GetComponent<Renderer>().sharedMaterial =
                        FilmSets.Tint(Resources.Load<Material>("Sets/SetLit"), new Color(0.01f, 0.01f, 0.012f), 0.8f, 0f);
                    pending.RemoveAt(i);
                }
        }

        void Place()
        {
            var bodies = new System.Collections.Generic.List<GameObject>();
            foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
                if (t.name.StartsWith("Person ", System.StringComparison.Ordinal) && t.GetComponentInChildren<SkinnedMeshRenderer>() != null)
                    bodies.Add(t.gameObject);
            if (bodies.Count == 0) { Debug.LogWarning("[FilmCrew] none of the cast in the scene (people off?)"); return; }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int k = 0;
            foreach (var seat in spec.Split(';'))
            {
                int at = seat.IndexOf('@');
                if (at < 0) continue;
                string who = seat.Substring(0, at).Trim();
                string where = seat.Substring(at + 1).Trim();
                // Names are matched after the 7-character "Person " prefix, which every body has
                // by the filter above. Unmatched or empty names fall back to the cast in turn.
                var body = bodies.Find(b => b.name.Substring(7).StartsWith(who, System.StringComparison.OrdinalIgnoreCase))
                           ?? bodies[k % bodies.Count];
                var crew = Instantiate(body);
                crew.name = $"Crew {body.name.Substring(7)} {k}";
                foreach (var c in crew.GetComponentsInChildren<Collider>()) Destroy(c);
                // Keep animating while off screen.
                foreach (var m in crew.GetComponentsInChildren<SkinnedMeshRenderer>()) m.updateWhenOffscreen = true;
                // Staggered behaviour: each copy gets a different idle offset and pace.
                foreach (var p in crew.GetComponentsInChildren<NorvaLor.People.PersonIdle>())
                {
                    p.offset += 1.7f * (k + 1);
                    // Pace factors cycle 0.9, 0.97 and 1.04.
                    p.pace *= 0.9f + 0.07f * (k % 3);
                }
                crew.SetActive(true);
                if (where == "tow")
                { // seated in the tow car once it exists
                    pending.Add((crew.transform, where));
                }
                else
                {
                    var f = where.Split(':');
                    // x, y and z are required. Parsing uses the invariant culture, so '.' is the
                    // decimal mark. Yaw is in degrees.
                    var p = new Vector3(float.Parse(f[0], inv), float.Parse(f[1], inv), float.Parse(f[2], inv));
                    float y = f.Length > 3 ? float.Parse(f[3], inv) : 0f;
                    // Stand on the scene so the clips find their footing.
                    if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 10f, ~0, QueryTriggerInteraction.Ignore))
                        p = hit.point;
                    crew.transform.SetPositionAndRotation(p, Quaternion.Euler(0f, y, 0f));
                }
                k++;
            }
            Debug.Log($"[FilmCrew] {k} of the crew placed, from {bodies.Count} of the cast");
        }
    }
}
