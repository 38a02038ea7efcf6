using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NorvaLor.Tapes;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.FilmCamera
{
    /// <summary>
    /// -filmer: put a camera in the hands of someone who is watching. The tape still plays
    /// the rider; what changes is the camera.
    ///
    /// The camera walks on the ground under it, or flies, and can ride along with the rider
    /// (his velocity added to its own) or be put down ahead of him to one side.
    ///
    /// -filmerSpeed plays the ride in slow motion: the whole game runs at that speed, so the
    /// film is the tape at its own pace.
    ///
    /// -filmPath drives the camera through a recorded path and reads nothing of the pad.
    /// -filmerAt puts the camera somewhere at the start instead: x:y:z or x:y:z:yaw.
    /// -filmerInput reads the hands from a file instead of the pad and the keys.
    ///
    /// -filmer writes the path as it flies, one sample a frame, paced by the tape's clock:
    /// exactly the times -filmPath asks for. Press SELECT and the take is written.
    /// -filmerLens sets the lens, e.g.
    /// -filmerLens late=0.09,hand=0.35,walk=0.035,focusLate=0.35,fstop=2.8,fisheye=0.42.
    /// </summary>
    [DefaultExecutionOrder(30001)]
    public sealed class FilmerMode : MonoBehaviour
    {
        /// <summary>
        /// True only after Boot has read every argument without error; OnDestroy clears it.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// The zoom range. Fisheye mode drops to MinMm.
        /// </summary>
        public const float MinMm = 10f;
        public const float MaxMm = 200f;

        /// <summary>How tall the eye is when you are standing up.</summary>
        public const float Stand = 1.6f;
        /// <summary>
        /// The crouch press toggles between this and Stand, and uses 1 m as the line between them.
        /// </summary>
        public const float Crouch = 0.45f;

        /// <summary>What this camera does besides its position.
        /// late: how late it trails the hand, in seconds of the tape's clock.
        /// hand: how much the hand shakes the image.
        /// walk: how much the image rises with every step, in metres.
        /// focusLate: how slowly the focus follows its subject.</summary>
        [Serializable]
        public sealed class Lens
        {
            /// <summary>
            /// exposure defaults to 0.
            /// </summary>
            public float exposure,
                late = 0.09f,
                hand = 0.35f,
                walk = 0.035f,
                focusLate = 0.35f,
                fstop = 2.8f,
                fisheye = 0.42f,
                bloom = 1f;
        }

        /// <summary>One frame's input, from the pad and the keys or from a hands file.</summary>
        public struct Hands
        {
            /// <summary>
            /// move, look, ride, run, zoom and rise are held values. The bools are presses that
            /// last one frame. mouse is this frame's turn in degrees.
            /// </summary>
            public Vector2 move,
                look,
                mouse;
            public float ride,
                run,
                zoom,
                rise;
            public bool crouch,
                jump,
                lamp,
                fish,
                fly,
                end,
                help;
        }

        /// <summary>Input read from a file and keyed by the tape's time, so a take can be made
        /// again.</summary>
        public sealed class InputScript
        {
            struct Key
            {
                public float t;
                public Hands h;
            }

            readonly List<Key> keys = new List<Key>();
            readonly List<KeyValuePair<float, string>> presses = new List<KeyValuePair<float, string>>();
            int nextPress;

            /// <summary>"t move=x,y look=x,y ride= run= zoom= rise=" between lines, and
            /// "t press jump|crouch|lamp|fish|fly|end" for the ones that happen once.
            /// '#' is a line that says nothing.</summary>
            public static InputScript Parse(string text)
            {
                var s = new InputScript();
                // One Hands carries over from line to line, so a setting not named on a line keeps
                // its last value.
                var h = new Hands();
                foreach (var line in text.Split('\n'))
                {
                    var l = line.Trim();
                    if (l.Length == 0 || l[0] == '#')
                        continue;
                    var w = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    var t = P(w[0]);
                    if (w.Length >= 3 && w[1] == "press")
                    {
                        s.presses.Add(new KeyValuePair<float, string>(t, w[2]));
                        continue;
                    }
                    for (int i = 1; i < w.Length; i++)
                    {
                        var kv = w[i].Split('=');
                        if (kv.Length != 2)
                            throw new FormatException("the hands file: " + l);
                        var v = kv[1].Split(',');
                        switch (kv[0])
                        {
                            case "move": h.move = new Vector2(P(v[0]), P(v[1])); break;
                            case "look": h.look = new Vector2(P(v[0]), P(v[1])); break;
                            case "ride": h.ride = P(v[0]); break;
                            case "run": h.run = P(v[0]); break;
                            case "zoom": h.zoom = P(v[0]); break;
                            case "rise": h.rise = P(v[0]); break;
                            default: throw new FormatException("the hands file: no setting '" + kv[0] + "'");
                        }
                    }
                    // Equal times are allowed; only a time going backwards is rejected. Press
                    // lines are not checked here and are sorted after the loop instead.
                    if (s.keys.Count > 0 && t < s.keys[s.keys.Count - 1].t)
                        throw new FormatException("the hands file's time goes backwards at " + l);
                    s.keys.Add(new Key { t = t, h = h });
                }
                s.presses.Sort((a, b) => a.Key.CompareTo(b.Key));
                return s;
            }

            public Hands At(float t)
            {
                // The held values are interpolated between keys; each press fires once.
                var r = new Hands();
                if (keys.Count > 0)
                {
                    if (t <= keys[0].t)
                        r = keys[0].h;
                    else if (t >= keys[keys.Count - 1].t)
                        r = keys[keys.Count - 1].h;
                    else
                    {
                        int a = 0, b = keys.Count - 1;
                        while (b - a > 1)
                        {
                            int m = (a + b) / 2;
                            // Invariant: keys[a].t <= t < keys[b].t. The loop stops when a and b
                            // are neighbours.
                            if (keys[m].t <= t) a = m; else b = m;
                        }
                        // Keys may share a time (only going back is rejected), so the gap is kept
                        // above zero before dividing.
                        float u = (t - keys[a].t) / Mathf.Max(1e-5f, keys[b].t - keys[a].t);
                        var h0 = keys[a].h;
                        var h1 = keys[b].h;
                        r.move = Vector2.Lerp(h0.move, h1.move, u);
                        r.look = Vector2.Lerp(h0.look, h1.look, u);
                        r.ride = Mathf.Lerp(h0.ride, h1.ride, u);
                        r.run = Mathf.Lerp(h0.run, h1.run, u);
                        r.zoom = Mathf.Lerp(h0.zoom, h1.zoom, u);
                        r.rise = Mathf.Lerp(h0.rise, h1.rise, u);
                    }
                }
                // nextPress only moves forward, so At must be called with a rising t. Presses
                // whose time has already passed all fire on the next call. Unknown press names are
                // skipped without error.
                while (nextPress < presses.Count && presses[nextPress].Key <= t)
                {
                    switch (presses[nextPress].Value)
                    {
                        case "jump": r.jump = true; break;
                        case "crouch": r.crouch = true; break;
                        case "lamp": r.lamp = true; break;
                        case "fish": r.fish = true; break;
                        case "fly": r.fly = true; break;
                        case "end": r.end = true; break;
                    }
                    nextPress++;
                }
                return r;
            }
        }

        /// <summary>
        /// One row of the path file: the raw camera before the lens, with yaw unwrapped.
        /// </summary>
        public struct Sample
        {
            public float t;
            public Vector3 p;
            public float yaw,
                pitch,
                roll,
                mm;
            public bool lamp;
        }

        string recordPath;
        string inputFile;
        Lens lens = new Lens();
        float speed = 1f;
        float baseBloom = 1f;
        bool helpOn = true;
        List<Sample> path;
        Vector3 atPos;
        float atYaw;
        bool haveAt;
        Camera cam;
        RiderController rc;
        Transform rider;
        TapePlayer player;
        Volume volume;
        DepthOfField dof;
        ColorAdjustments color;
        LensDistortion distort;
        Vignette vignette;
        Bloom bloom;
        Light gun;
        bool placed,
            flying,
            lampOn,
            ended;

        /// <summary>
        /// The eye is at feet + height; on foot feet.y follows the ground.
        /// </summary>
        Vector3 feet,
            vel;
        float height = Stand,
            heightGoal = Stand,
            groundY,
            yaw,
            pitch,
            prevYaw,
            mm = 28f,
            mmBefore = 28f;
        /// <summary>
        /// The smoothed stick, in degrees per second.
        /// </summary>
        Vector2 lookRate;
        int side = 1;
        StreamWriter outFile;
        /// <summary>
        /// Starts below zero so the first sample, even at t = 0, passes the rising-time guard in
        /// Write.
        /// </summary>
        float lastWritten = -1f;
        int written;
        readonly RaycastHit[] hits = new RaycastHit[16];
        InputScript script;

        // The tape's time of the last frame the lens saw.
        float lastT;
        /// <summary>
        /// The lens's own smoothed state; it is reset whenever the lens starts over.
        /// </summary>
        float yawS,
            yawV,
            pitchS,
            pitchV,
            focusS;
        Vector3 travel = Vector3.forward;
        Vector3 eyeS,
            lastRaw;
        float stepPhase;
        bool lensFresh = true;
        StreamWriter log;
        GUIStyle small;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var argv = Environment.GetCommandLineArgs();
            var on = Arg(argv, "-filmer");
            var path = Arg(argv, "-filmPath");
            if (on == null && path == null)
                return;

            var go = new GameObject("FilmerMode");
            DontDestroyOnLoad(go);
            var f = go.AddComponent<FilmerMode>();
            try
            {
                // A path to play back takes precedence over -filmer; the recording options are not
                // read. ReadPath guarantees at least two samples, so f.path[0] is valid.
                if (path != null)
                {
                    f.path = ReadPath(File.ReadAllText(path));
                    Debug.Log(
                        "[Filmer] the path "
                            + path
                            + ": "
                            + f.path.Count
                            + " samples, "
                            + f.path[0].t.ToString("0.00", CultureInfo.InvariantCulture)
                            + " to "
                            + f.path[f.path.Count - 1].t.ToString("0.00", CultureInfo.InvariantCulture)
                            + " s"
                    );
                }
                else
                {
                    // A full path, so GetDirectoryName in Write always has a directory to create.
                    f.recordPath = Path.GetFullPath(on);
                    f.inputFile = Arg(argv, "-filmerInput");
                    if (f.inputFile != null)
                        f.script = InputScript.Parse(File.ReadAllText(f.inputFile));
                    var s = Arg(argv, "-filmerSpeed");
                    if (s != null)
                        f.speed = Mathf.Clamp(
                            float.Parse(s, CultureInfo.InvariantCulture),
                            0.1f,
                            1f
                        );
                    var a = Arg(argv, "-filmerAt");
                    if (a != null)
                    {
                        var v = a.Split(':');
                        f.atPos = new Vector3(P(v[0]), P(v[1]), P(v[2]));
                        f.atYaw = v.Length > 3 ? P(v[3]) : 0f;
                        f.haveAt = true;
                    }
                    Debug.Log(
                        "[Filmer] filming to "
                            + f.recordPath
                            + (
                                f.inputFile != null
                                    ? ", the hands from " + f.inputFile
                                    : ", the hands from the pad and the keys"
                            )
                    );
                }
                var lens = Arg(argv, "-filmerLens");
                if (lens != null)
                    ParseLens(lens, f.lens);
            }
            catch (Exception e)
            {
                Debug.LogError("[Filmer] " + e.Message);
                Destroy(go);
                return;
            }
            Active = true;
        }

        static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        static string Arg(string[] argv, string name)
        {
            var i = Array.IndexOf(argv, name);
            // A name given as the last argument, with no value after it, counts as absent.
            return i >= 0 && i + 1 < argv.Length ? argv[i + 1] : null;
        }

        public static void ParseLens(string s, Lens l)
        {
            foreach (var kv in s.Split(','))
            {
                var w = kv.Split('=');
                if (w.Length != 2)
                    throw new FormatException("-filmerLens: " + kv);
                var v = P(w[1]);
                switch (w[0].Trim())
                {
                    case "late": l.late = v; break;
                    case "hand": l.hand = v; break;
                    case "walk": l.walk = v; break;
                    case "focusLate": l.focusLate = v; break;
                    case "fstop": l.fstop = v; break;
                    case "fisheye": l.fisheye = v; break;
                    case "exposure": l.exposure = v; break;
                    case "bloom": l.bloom = v; break;
                    default: throw new FormatException("-filmerLens: no setting '" + w[0] + "'");
                }
            }
        }

        /// <summary>
        /// The format of -filmer's output, read back: "#" lines, then one
        /// "t,x,y,z,yaw,pitch,roll,mm,lamp" line per sample, the time rising.
        /// </summary>
        public static List<Sample> ReadPath(string text)
        {
            var p = new List<Sample>();
            foreach (var raw in text.Split('\n'))
            {
                var l = raw.Trim();
                // A leading 't' skips the "t,x,y,..." header row that Write puts at the top of the
                // file.
                if (l.Length == 0 || l[0] == '#' || l[0] == 't')
                    continue;
                var w = l.Split(',');
                if (w.Length < 9)
                    throw new FormatException("a path line needs 9 numbers: " + l);
                var s = new Sample
                {
                    t = P(w[0]),
                    p = new Vector3(P(w[1]), P(w[2]), P(w[3])),
                    yaw = P(w[4]),
                    pitch = P(w[5]),
                    roll = P(w[6]),
                    mm = P(w[7]),
                    lamp = P(w[8]) > 0.5f
                };
                if (p.Count > 0 && s.t <= p[p.Count - 1].t)
                    throw new FormatException("the path's time goes backwards at " + l);
                p.Add(s);
            }
            // At needs two samples and strictly rising times: it reads p[0] and divides by the gap
            // between neighbours.
            if (p.Count < 2)
                throw new FormatException("a path needs at least two samples");
            return p;
        }

        /// <summary>At the tape's time t. Outside the recorded span the camera holds where it stopped.</summary>
        public static Sample At(List<Sample> p, float t)
        {
            if (t <= p[0].t)
                return p[0];
            if (t >= p[p.Count - 1].t)
                return p[p.Count - 1];
            int a = 0,
                b = p.Count - 1;
            while (b - a > 1)
            {
                int m = (a + b) / 2;
                if (p[m].t <= t)
                    a = m;
                else
                    b = m;
            }
            var s0 = p[a];
            var s1 = p[b];
            // u stays in [0,1] because of the range checks above. Yaw is lerped as a plain number;
            // that works because Fly accumulates yaw without wrapping it to ±180.
            float u = (t - s0.t) / (s1.t - s0.t);
            return new Sample
            {
                t = t,
                p = Vector3.LerpUnclamped(s0.p, s1.p, u),
                yaw = Mathf.LerpUnclamped(s0.yaw, s1.yaw, u),
                pitch = Mathf.LerpUnclamped(s0.pitch, s1.pitch, u),
                roll = Mathf.LerpUnclamped(s0.roll, s1.roll, u),
                mm = Mathf.LerpUnclamped(s0.mm, s1.mm, u),
                lamp = s0.lamp
            };
        }

        void Start()
        {
            var vgo = new GameObject("Filmer Volume");
            vgo.transform.SetParent(transform, false);
            volume = vgo.AddComponent<Volume>();
            volume.isGlobal = true;
            // Above the scene's own global volumes, so this lens wins.
            volume.priority = 10001f;
            volume.weight = 1f;

            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = profile;

            // Depth of field is added with every parameter overridden. The other effects are added
            // without overrides and only the parameters written each frame are switched on, so the
            // rest keep the scene's values.
            dof = profile.Add<DepthOfField>(true);
            dof.mode.Override(DepthOfFieldMode.Bokeh);
            dof.bladeCount.Override(7);
            dof.bladeCurvature.Override(1f);
            color = profile.Add<ColorAdjustments>(false);
            color.postExposure.overrideState = true;
            distort = profile.Add<LensDistortion>(false);
            distort.intensity.overrideState = true;
            distort.scale.overrideState = true;
            vignette = profile.Add<Vignette>(false);
            vignette.intensity.overrideState = true;
            vignette.smoothness.overrideState = true;

            // A playback of a path with -lookFilm writes a line a frame of where the camera
            // and the rider were.
            var logDir = Arg(Environment.GetCommandLineArgs(), "-lookFilm");
            if (path != null && logDir != null)
            {
                Directory.CreateDirectory(logDir);
                log = new StreamWriter(Path.Combine(logDir, "filmer.csv"))
                { AutoFlush = true };
                log.WriteLine(
                    "t,eye_x,eye_y,eye_z,yaw,pitch,mm,focus,"
                        + "rider_x,rider_y,rider_z,rider_dist,rider_vx,rider_vy"
                );
            }
        }

        /// <summary>
        /// Runs every LateUpdate and looks up again whatever has become null, so references lost on
        /// a scene change are found again.
        /// </summary>
        void Find()
        {
            if (player == null)
                player = TapePlayer.Instance;
            if (cam == null)
            {
                // The camera rig's camera if there is one, else the main camera.
                var rig = FindAnyObjectByType<CameraRig>();
                cam = rig != null ? rig.GetComponent<Camera>() : Camera.main;
                if (cam != null)
                {
                    // Post-processing on, so the lens volume is rendered.
                    var ua = cam.GetComponent<UniversalAdditionalCameraData>();
                    if (ua != null)
                        ua.renderPostProcessing = true;
                }
            }
            if (rc == null)
            {
                rc = FindAnyObjectByType<RiderController>();
                if (rc != null)
                    rider = rc.transform;
            }
            if (bloom == null)
            {
                // The first volume other than this one whose profile has a Bloom is the one
                // scaled.
                foreach (var v in FindObjectsByType<Volume>())
                {
                    if (
                        v != volume
                        && v.sharedProfile != null
                        && v.sharedProfile.TryGet(out Bloom b)
                    )
                    {
                        bloom = b;
                        // The bloom's original intensity is read once, so the lens multiplier in
                        // Through always scales from it and never compounds frame on frame.
                        baseBloom = b.intensity.value;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The tape's clock, smoothed between fixed ticks: the seconds run so far plus the time
        /// since the last fixed tick, clamped to one tape step so it never runs past the next tick.
        /// Example: fixedTime 2.000, time 2.013, a step of 0.02 gives RunSeconds + 0.013.
        /// </summary>
        float Clock()
        {
            return player.RunSeconds
                + Mathf.Clamp(Time.time - Time.fixedTime, 0f, player.Tape.dt);
        }

        void Update()
        {
            // timeScale is what the fixed ticks, the animators, the rider and the tape's own
            // clock all run from, so one number here plays all of it together.
            if (recordPath != null && !Application.isBatchMode && player != null
                && player.Started)
            {
                // Filming by hand runs at the wall clock, not at a fixed capture rate.
                Time.captureFramerate = 0;
                // A timeScale of 0 (paused) is left alone; otherwise the slow-motion speed is
                // applied every frame so nothing else can reset it.
                if (Time.timeScale > 0f)
                    Time.timeScale = speed;
            }
        }

        void LateUpdate()
        {
            Find();
            if (
                cam == null
                || rider == null
                || player == null
                || player.Tape == null
                || !player.Started
                || ended
            )
                return;

            // Set only while it is still zero, so a value already given is kept.
            if (recordPath != null && player.QuitAtEnd && player.TailTicks == 0)
                player.TailTicks = 100;

            float t = Clock();
            Sample raw;
            if (path != null)
                raw = At(path, t);
            else
            {
                // Once a frame, at the frame's own length in unscaled time.
                float dt = Time.timeScale > 0f ? Time.deltaTime / Time.timeScale : 0f;
                // The hands from a file if one was given, else the pad and the keys.
                var h = script != null ? script.At(t) : Devices();
                // Longer frames are cut to 0.1 s so a hitch cannot throw the camera.
                if (dt > 0f)
                    Fly(h, Mathf.Min(dt, 0.1f));
                // The recorded sample is the unfiltered camera; the lens is applied on top.
                raw = new Sample
                {
                    t = t,
                    p = feet + Vector3.up * height,
                    yaw = yaw,
                    pitch = pitch,
                    roll = 0f,
                    mm = mm,
                    lamp = lampOn
                };
                // Written before the end check, so the frame on which the take is ended is still
                // in the file.
                Write(raw);
                if (h.end)
                {
                    End("the filmer ended the take");
                    return;
                }
            }
            Through(raw, t);
        }

        /// <summary>At the start, and on a jump: ahead of the rider, to one side of his line.</summary>
        void Place(bool first)
        {
            UpdateTravel();
            if (first && haveAt)
            {
                feet = atPos;
                yaw = atYaw;
                pitch = 0f;
            }
            else
            {
                // Alternating sides of his path from one jump to the next.
                var right = Vector3.Cross(Vector3.up, travel).normalized;
                // 7 m ahead along his heading and 2.2 m to the side. side flips on each placement.
                feet = rider.position + travel * 7f + right * (2.2f * side);
                side = -side;
                // Turned to look at the rider, and kept near the way it was already turned.
                var toRider = rider.position + Vector3.up * 1f - (feet + Vector3.up * height);
                // Atan2 gives −180..180. On a jump, lastYawNear shifts this by whole turns to lie
                // near the yaw before the jump, so the unwrapped yaw recorded in the path does not
                // leap by 360.
                yaw = Mathf.Atan2(toRider.x, toRider.z) * Mathf.Rad2Deg;
                if (!first)
                    yaw = lastYawNear(yaw);
                pitch = 0f;
            }
            // A placement starts at rest and on foot.
            vel = Vector3.zero;
            lookRate = Vector2.zero;
            flying = false;
            if (Ground(feet, out float y))
            {
                groundY = y;
                feet.y = y;
            }
            // The lens starts over from the new spot rather than swinging into it.
            lensFresh = true;
        }

        /// <summary>The same direction as y, but the turn nearest the yaw before the jump.</summary>
        float lastYawNear(float y)
        {
            // Example: prevYaw 350 and y −5 give 355, not −5.
            return prevYaw + Mathf.DeltaAngle(prevYaw, y);
        }

        /// <summary>
        /// Which way he is headed. When he stands still the last heading holds.
        /// </summary>
        void UpdateTravel()
        {
            var v = rc.Velocity;
            v.y = 0f;
            // Only above 1 m/s. The heading eases 20% of the way towards his direction on each
            // call.
            if (v.sqrMagnitude > 1f)
                travel = Vector3.Slerp(travel, v.normalized, 0.2f).normalized;
            else if (!placed)
            {
                // At the very start he may still be standing.
                var f = rider.forward;
                f.y = 0f;
                if (f.sqrMagnitude > 0.0001f)
                    travel = f.normalized;
            }
        }

        bool Ground(Vector3 at, out float y)
        {
            y = 0f;
            // The highest hit that is not the rider himself; triggers are ignored.
            int n = Physics.RaycastNonAlloc(
                new Vector3(at.x, at.y + 2.5f, at.z),
                Vector3.down,
                hits,
                40f,
                ~0,
                QueryTriggerInteraction.Ignore
            );
            float top = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                // The rider's own colliders are skipped so the camera never stands on him.
                if (!h.collider.transform.IsChildOf(rider) && h.point.y > top)
                    top = h.point.y;
            }
            if (float.IsNegativeInfinity(top))
                return false;
            y = top;
            return true;
        }

        void Fly(Hands h, float dt)
        {
            UpdateTravel();
            // Saved before Place can move the camera, so a jump turns to the nearest equivalent of
            // this yaw.
            prevYaw = yaw;
            if (!placed)
            {
                Place(true);
                placed = true;
            }

            if (h.jump)
                Place(false);

            if (h.lamp)
                lampOn = !lampOn;
            if (h.help)
                helpOn = !helpOn;
            if (h.fly)
                flying = !flying;
            if (h.crouch)
                heightGoal = heightGoal > 1f ? Crouch : Stand;
            if (h.fish)
            {
                // The fisheye press toggles: above 10.5 mm it saves the focal length and drops to
                // MinMm; at MinMm it restores the saved length.
                if (mm > 10.5f)
                {
                    mmBefore = mm;
                    mm = MinMm;
                }
                else
                    mm = mmBefore;
            }
            // Zoom is exponential, so it feels even at any focal length. Held for one second at
            // full, it multiplies by e^1.5 ≈ 4.5.
            mm = Mathf.Clamp(mm * Mathf.Exp(h.zoom * 1.5f * dt), MinMm, MaxMm);

            // The stick is where it leads, and the view catches up with it.
            float rate = 130f * Mathf.Clamp(30f / mm, 0.1f, 1.15f);
            var look = new Vector2(Curve(h.look.x), Curve(h.look.y)) * rate;
            lookRate = Vector2.Lerp(lookRate, look, 1f - Mathf.Exp(-dt / 0.07f));
            // The mouse delta is already degrees for this frame, so it is not multiplied by dt.
            yaw += lookRate.x * dt + h.mouse.x;
            pitch = Mathf.Clamp(pitch - lookRate.y * dt * 0.75f - h.mouse.y, -80f, 80f);

            var dir = flying ? Quaternion.Euler(pitch, yaw, 0f) : Quaternion.Euler(0f, yaw, 0f);
            var walk = dir * new Vector3(h.move.x, 0f, h.move.y);
            // No walls and no slopes either way: nothing here collides.
            float speedv = Mathf.Lerp(2.4f, 10f, Mathf.Clamp01(h.run));
            walk *= speedv;
            if (flying)
                walk += Vector3.up * (h.rise * speedv);
            // The rider moves in scaled time while dt here is unscaled, so his velocity is
            // multiplied by timeScale to match his real pace on screen. Example: at speed 0.5 a
            // rider at 10 m/s is carried along at 5 m/s.
            var ride = rc.Velocity * Time.timeScale * Mathf.Clamp01(h.ride);
            if (!flying)
                ride.y = 0f;
            walk += ride;
            // Eased, so a stick pressed eases into a trot rather than a jump in speed.
            vel = Vector3.Lerp(vel, walk, 1f - Mathf.Exp(-dt / 0.16f));

            feet += vel * dt;
            // groundY is only tracked on foot. Leaving flight drops the feet to the last ground
            // height, which then eases to the ground below them.
            if (!flying)
            {
                // On foot, rise changes the eye height within 0.15–3.2 m; in flight it moves the
                // feet instead.
                heightGoal = Mathf.Clamp(heightGoal + h.rise * 1.1f * dt, 0.15f, 3.2f);
                height = Mathf.Lerp(height, heightGoal, 1f - Mathf.Exp(-dt / 0.14f));
                if (Ground(feet, out float y))
                {
                    groundY = Mathf.Lerp(groundY, y, 1f - Mathf.Exp(-dt / 0.07f));
                }
                feet.y = groundY;
            }
        }

        // Finer control near the middle of the stick.
        static float Curve(float x) => Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), 1.6f);

        /// <summary>Read from the pad, the keys and the mouse once a frame.</summary>
        Hands Devices()
        {
            var h = new Hands();
            var pad = Gamepad.current;
            var key = Keyboard.current;
            var mouse = Mouse.current;
            if (pad != null)
            {
                h.move = pad.leftStick.ReadValue();
                h.look = pad.rightStick.ReadValue();
                h.ride = pad.leftTrigger.ReadValue();
                h.run = pad.rightTrigger.ReadValue();
                h.zoom =
                    (pad.rightShoulder.isPressed ? 1f : 0f) - (pad.leftShoulder.isPressed ? 1f : 0f);
                h.rise = (pad.dpad.up.isPressed ? 1f : 0f) - (pad.dpad.down.isPressed ? 1f : 0f);
                h.crouch = pad.buttonEast.wasPressedThisFrame;
                h.jump = pad.buttonNorth.wasPressedThisFrame;
                h.lamp = pad.buttonWest.wasPressedThisFrame;
                h.fish = pad.buttonSouth.wasPressedThisFrame;
                h.fly = pad.leftStickButton.wasPressedThisFrame;
                h.end = pad.selectButton.wasPressedThisFrame;
                h.help = pad.rightStickButton.wasPressedThisFrame;
            }
            if (key != null)
            {
                h.move +=
                    new Vector2(
                        (key.dKey.isPressed ? 1f : 0f) - (key.aKey.isPressed ? 1f : 0f),
                        (key.wKey.isPressed ? 1f : 0f) - (key.sKey.isPressed ? 1f : 0f)
                    );
                h.look +=
                    new Vector2(
                        (key.rightArrowKey.isPressed ? 1f : 0f)
                            - (key.leftArrowKey.isPressed ? 1f : 0f),
                        (key.upArrowKey.isPressed ? 1f : 0f)
                            - (key.downArrowKey.isPressed ? 1f : 0f)
                    );
                if (key.spaceKey.isPressed)
                    h.ride = 1f;
                if (key.leftShiftKey.isPressed)
                    h.run = 1f;
                h.zoom += (key.eKey.isPressed ? 1f : 0f) - (key.qKey.isPressed ? 1f : 0f);
                h.rise += (key.rKey.isPressed ? 1f : 0f) - (key.fKey.isPressed ? 1f : 0f);
                h.crouch |= key.cKey.wasPressedThisFrame;
                h.jump |= key.tKey.wasPressedThisFrame;
                h.lamp |= key.lKey.wasPressedThisFrame;
                h.fish |= key.vKey.wasPressedThisFrame;
                h.fly |= key.gKey.wasPressedThisFrame;
                h.end |= key.enterKey.wasPressedThisFrame;
                h.help |= key.hKey.wasPressedThisFrame;
            }
            // The mouse looks only while the right button is held and the window has focus. Its
            // sensitivity falls with longer lenses.
            if (mouse != null && Application.isFocused && mouse.rightButton.isPressed)
                h.mouse =
                    mouse.delta.ReadValue() * (0.09f * Mathf.Clamp(30f / mm, 0.1f, 1f));

            // Pad and keys are summed, then clamped to length 1, so pressing both at once is no
            // faster.
            h.move = Vector2.ClampMagnitude(h.move, 1f);
            h.look = Vector2.ClampMagnitude(h.look, 1f);
            return h;
        }

        void Write(Sample s)
        {
            // Time must strictly rise, because ReadPath rejects a path whose time repeats or goes
            // back. A paused clock, or two frames within one tick, writes only one sample.
            if (s.t <= lastWritten + 0.0001f)
                return;
            // The file is opened at the first sample, so a take that never filmed a frame leaves
            // no file.
            if (outFile == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(recordPath));
                outFile = new StreamWriter(recordPath);
                outFile.WriteLine(
                    "# a filmer's path (FilmerMode); the tape: "
                        + Path.GetFileName(player.TapePath)
                        + "; the ride filmed at "
                        + speed.ToString("0.##", CultureInfo.InvariantCulture)
                        + " of its speed"
                );
                outFile.WriteLine("t,x,y,z,yaw,pitch,roll,mm,lamp");
            }
            // Invariant culture: a culture with a decimal comma would write a path that
            // ReadPath cannot read back.
            outFile.WriteLine(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.0000},{1:0.0000},{2:0.0000},{3:0.0000},{4:0.000},{5:0.000},{6:0.000},{7:0.00},{8}",
                    s.t,
                    s.p.x,
                    s.p.y,
                    s.p.z,
                    s.yaw,
                    s.pitch,
                    s.roll,
                    s.mm,
                    s.lamp ? 1 : 0
                )
            );
            lastWritten = s.t;
            written++;
        }

        void End(string why)
        {
            // End can be reached more than once; only the first call closes the file and quits.
            if (ended)
                return;
            ended = true;
            Close();
            Debug.Log("[Filmer] " + why + ": " + written + " samples in " + recordPath);
            Application.Quit(0);
        }

        void Close()
        {
            if (outFile != null)
            {
                outFile.Flush();
                outFile.Dispose();
                outFile = null;
            }
        }

        /// <summary>
        /// Closing here flushes a take that the game ended, not the filmer.
        /// </summary>
        void OnApplicationQuit()
        {
            // The game quit before the take was ended by hand: say where it went.
            if (recordPath != null && !ended)
                Debug.Log("[Filmer] the take: " + written + " samples in " + recordPath);
            Close();
        }

        void OnDestroy()
        {
            Close();
            log?.Dispose();
            if (Active && this != null)
                Active = false;
        }

        void Through(Sample raw, float t)
        {
            // The lens works on the sampled pose and its own previous state only.
            float dt = Mathf.Clamp(t - lastT, 0f, 0.1f);
            // The middle of the scene, for deciding where the focus goes.
            Vector3 subject = rider.position + Vector3.up * 1f;
            // On the first sample, or wherever a jump left the camera, the lens starts over
            // from the sample rather than swinging into place.
            if (
                lensFresh
                || (raw.p - lastRaw).sqrMagnitude > 9f)
            {
                eyeS = raw.p;
                yawS = raw.yaw;
                pitchS = raw.pitch;
                yawV = pitchV = 0f;
                focusS = Vector3.Distance(raw.p, subject);
                stepPhase = 0f;
                dt = 0f;
                lensFresh = false;
            }

            // The camera's stiffness: a second-order follow of the sampled pose (late is how
            // late it trails the hand), substepped within the frame.
            Vector3 eye;
            Quaternion q;
            if (lens.late > 0f && dt > 0f)
            {
                // A damped spring: w = 2π / (4·late) and damping 1.44·w, a ratio of 0.72. Example:
                // late 0.09 gives w ≈ 17.5 rad/s. A late below 0.03 is raised to 0.03.
                float w = 2f * Mathf.PI / (Mathf.Max(0.03f, lens.late) * 4f);
                // Substeps of at most 4 ms keep the spring stable on long frames. Example: dt
                // 0.016 runs 4 substeps.
                int n = Mathf.Max(1, Mathf.CeilToInt(dt / 0.004f));
                for (int k = 0; k < n; k++)
                {
                    yawV += (w * w * (raw.yaw - yawS) - 1.44f * w * yawV) * (dt / n);
                    yawS += yawV * (dt / n);
                    pitchV += (w * w * (raw.pitch - pitchS) - 1.44f * w * pitchV) * (dt / n);
                    pitchS += pitchV * (dt / n);
                }
                // Position follows with a first-order ease whose time constant is 0.6 × late. With
                // dt 0 (paused) this branch is skipped and the state holds.
                eyeS = Vector3.Lerp(eyeS, raw.p, 1f - Mathf.Exp(-dt / (lens.late * 0.6f)));
            }
            else if (lens.late <= 0f)
            {
                yawS = raw.yaw;
                pitchS = raw.pitch;
                eyeS = raw.p;
            }
            eye = eyeS;
            q = Quaternion.Euler(pitchS, yawS, raw.roll);

            // Steps on foot, faded out where the camera moves faster than a walk.
            if (dt > 0f)
            {
                var d = raw.p - lastRaw;
                d.y = 0f;
                float v = d.magnitude / dt;
                // Bob strength: it rises from 0 to 1 between 0 and 2 m/s, holds to 4 m/s, and
                // falls back to 0 at 7 m/s. Example: 5.5 m/s gives 0.5.
                float grip = Mathf.Clamp01(v / 2f) * Mathf.Clamp01((7f - v) / 3f);
                // Step rate is capped at 5 m/s. The vertical bob uses |sin|, so it peaks twice for
                // each cycle of the half-speed side sway.
                stepPhase += Mathf.Min(v, 5f) * dt * 2.1f;
                if (lens.walk > 0f)
                {
                    eye += Vector3.up * (lens.walk * grip * Mathf.Abs(Mathf.Sin(stepPhase)))
                        + q * Vector3.right
                            * (lens.walk * 0.4f * grip * Mathf.Sin(stepPhase * 0.5f));
                    // Some jitter once the camera goes faster than a run.
                    float slip = Mathf.Clamp01((v - 5f) / 6f);
                    eye += Vector3.up
                        * (
                            lens.walk
                            * 0.35f
                            * slip
                            * (Mathf.PerlinNoise(t * 11f, 4.2f) - 0.5f)
                            * 2f
                        );
                }
            }
            // Updated only after the jump check and the step speed have both used the previous
            // value.
            lastRaw = raw.p;

            if (lens.hand > 0f)
            {
                float sc = lens.hand;
                float hn(float f, float s) =>
                    (Mathf.PerlinNoise(t * f + 17.3f, s) - 0.5f) * 2f;
                q *= Quaternion.Euler(
                    sc * 0.8f * (hn(0.38f, 3.1f) + 0.2f * hn(5.3f, 9.2f)),
                    sc * (hn(0.45f, 1.3f) + 0.2f * hn(6.1f, 7.7f)),
                    sc * 0.7f * hn(0.3f, 5.5f)
                );
            }

            cam.transform.SetPositionAndRotation(eye, q);
            cam.fieldOfView = FilmCamera.FovOf(raw.mm);
            // 0.02 m up to 35 mm, then growing with the focal length. Example: 200 mm gives about
            // 0.114 m.
            cam.nearClipPlane = Mathf.Clamp(0.02f * raw.mm / 35f, 0.02f, 0.3f);

            // Focused on the rider's depth along the view, eased so it cannot hunt.
            float sub = Mathf.Max(0.3f, Vector3.Dot(subject - eye, q * Vector3.forward));
            // With dt 0 the focus holds; with focusLate at zero or below it snaps to the subject.
            focusS = lens.focusLate > 0f && dt > 0f
                ? Mathf.Lerp(focusS, sub, 1f - Mathf.Exp(-dt / lens.focusLate))
                : lens.focusLate > 0f
                    ? focusS
                    : sub;
            dof.focusDistance.Override(Mathf.Max(0.1f, focusS));
            dof.focalLength.Override(Mathf.Clamp(raw.mm, 1f, 300f));
            dof.aperture.Override(Mathf.Clamp(lens.fstop, 1f, 32f));
            color.postExposure.value = lens.exposure;
            // Fisheye fades in below 18 mm and is full at 10 mm or shorter. Example: 14 mm gives
            // 0.5 × fisheye.
            float fe = Mathf.Clamp01((18f - raw.mm) / 8f) * lens.fisheye;
            distort.intensity.value = fe;
            distort.scale.value = 1f;
            vignette.intensity.value = fe * 0.7f;
            vignette.smoothness.value = 0.35f;
            // On only when there is some to do.
            distort.active = vignette.active = fe > 0.001f;
            if (bloom != null)
                bloom.intensity.value = baseBloom * lens.bloom;

            // The lamp on the hand: a real spot light that follows the camera.
            if (raw.lamp && gun == null)
            {
                var go = new GameObject("Filmer lamp");
                go.transform.SetParent(cam.transform, false);
                go.transform.localPosition = new Vector3(0.12f, 0.1f, 0f);
                gun = go.AddComponent<Light>();
                gun.type = LightType.Spot;
                gun.spotAngle = 70f;
                gun.innerSpotAngle = 35f;
                gun.range = 30f;
                gun.intensity = 60f;
                gun.color = new Color(1f, 0.88f, 0.74f);
                gun.shadows = LightShadows.Hard;
                gun.renderMode = LightRenderMode.ForcePixel;
            }
            if (gun != null)
                gun.enabled = raw.lamp;
            lastT = t;

            if (log != null)
            {
                var rp = rider.position;
                var vp = cam.WorldToViewportPoint(subject);
                log.WriteLine(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0:0.0000},{1:0.00},{2:0.00},{3:0.00},{4:0.0},{5:0.0},{6:0.0},{7:0.00},"
                            + "{8:0.00},{9:0.00},{10:0.00},{11:0.00},{12:0.000},{13:0.000}",
                        t,
                        eye.x,
                        eye.y,
                        eye.z,
                        yawS,
                        pitchS,
                        raw.mm,
                        focusS,
                        rp.x,
                        rp.y,
                        rp.z,
                        Vector3.Distance(eye, subject),
                        vp.z > 0 ? vp.x : -1f,
                        vp.z > 0 ? vp.y : -1f
                    )
                );
            }
        }

        void OnGUI()
        {
            if (recordPath == null || Application.isBatchMode || player == null || !player.Started)
                return;

            // Text sized to the screen so it stays readable at any resolution.
            if (small == null)
                small = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.Max(12, Screen.height / 60),
                    fontStyle = FontStyle.Bold
                };
            float m = small.fontSize;
            // A red label, pulsing: the usual way to say a camera is on.
            small.normal.textColor = Time.unscaledTime % 1f < 0.6f
                ? new Color(1f, 0.2f, 0.15f)
                : new Color(1f, 0.2f, 0.15f, 0.25f);
            GUI.Label(new Rect(m, m, 30f * m, 2f * m), "REC", small);
            small.normal.textColor = Color.white;
            GUI.Label(
                new Rect(4f * m, m, 60f * m, 2f * m),
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:0.0} / {1:0.0} s    {2:0} mm{3}{4}{5}",
                    Clock(),
                    player.Tape.Seconds,
                    mm,
                    lampOn ? "    LAMP" : "",
                    flying ? "    FLYING" : "",
                    speed < 1f
                        ? "    RIDE AT " + speed.ToString("0.##", CultureInfo.InvariantCulture)
                        : ""
                ),
                small
            );
            if (!helpOn)
                return;

            string l1 =
                "PAD   left stick walk   right stick look   LT ride with him   RT run   LB RB zoom   A fisheye   B crouch   Y go ahead of him   X lamp   d-pad raise, lower   L3 fly   SELECT end the take   R3 hide this";
            string l2 =
                "KEYS  WASD walk   arrows or right mouse look   SPACE ride with him   SHIFT run   Q E zoom   V fisheye   C crouch   T go ahead of him   L lamp   R F raise, lower   G fly   ENTER end the take   H hide this";
            GUI.Label(
                new Rect(m, Screen.height - 4.2f * m, Screen.width - 2f * m, 2f * m),
                l1,
                small
            );
            GUI.Label(
                new Rect(m, Screen.height - 2.4f * m, Screen.width - 2f * m, 2f * m),
                l2,
                small
            );
        }
    }
}
