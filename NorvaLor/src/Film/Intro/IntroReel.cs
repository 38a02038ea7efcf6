using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NorvaLor.Film.Intro
{
    /// <summary>The title reel: a scripted camera sequence played over the loaded scene, shot by shot, then handed back to the game.
    /// DefaultExecutionOrder(+32000): it runs late, after the camera rig.</summary>
    [DefaultExecutionOrder(32000)]
    public sealed class IntroReel : MonoBehaviour
    {
        /// <summary>
        /// One entry of the reel table, filled by JsonUtility: fields the JSON leaves out keep the
        /// defaults below. Point arrays are read as x, y, z and need at least three values.
        /// </summary>
        [Serializable]
        public sealed class Shot
        {
            public string name;
            public string label;            // the caption shown while the shot plays
            public float dur = 2.5f;
            public float[] eye;             // two of these: y is metres above the ground UNDER it, so the table survives every fix to the ground
            public float[] eye2;
            public float[] aim;             // x and z are fixed by the shot: a place does not move because the ground changed
            public float[] aim2;
            public string find;             // renderer-path fragments (the '|'-split contains rule): the camera looks at whatever it finds
            public float[] findOffset;      // where the camera stands, relative to what it found - it keeps its own distance when the ground moves
            public float[] findOffset2;
            public float hunt;              // how much the fov rings about the subject, dying out over the first seconds
            public float fov = 40f;
            public float fov2 = -1f;        // -1: one constant fov for the whole shot
            public float hand = 1f;         // how much the body moves: 0 a tripod, 1 walking, 1.5 running
            public float late = 0.25f;      // how late the aim arrives: 0 snaps, 0.3 lets the eye lead
            public float overshoot = 0.25f; // 0 until the aim is home, 1 overshoots and settles
            public float focus = -1f;       // negative: no depth of field
            public float aperture = 2.8f;
            public bool down;               // straight down, and the hand still turns the camera about that axis
            public float ease = 1f;         // position eases between the shot's two eyes: 0 constant speed, 1 smoothstep
            public string only;             // "night": this shot plays only at night; any other tag only by day
        }

        [Serializable]
        public sealed class Reel
        {
            public string place = "gough";
            public Shot[] shots;
        }

        /// <summary>
        /// Set when the reel starts, cleared when it finishes or is destroyed.
        /// </summary>
        public static IntroReel Running { get; private set; }
        private static string ReelFile;

        /// <summary>
        /// The -introReel file, when it exists, wins over the Intro resource of that name. With no
        /// reel, onDone(false) has already run when this returns null. The first shot starts on the
        /// next frame, so fields set on the returned reel straight away are in place before it.
        /// </summary>
        public static IntroReel Play(string place, bool atNight, Action<bool> onDone)
        {
            string json = null;
            if (ReelFile != null && File.Exists(ReelFile)) json = File.ReadAllText(ReelFile);
            else
            {
                var asset = Resources.Load<TextAsset>("Intro/" + place);
                if (asset != null) json = asset.text;
            }
            if (json == null) { Debug.LogWarning("[Intro] no reel for " + place); onDone?.Invoke(false); return null; }
            var reel = JsonUtility.FromJson<Reel>(json);
            var go = new GameObject("Intro reel");
            var me = go.AddComponent<IntroReel>();
            me.reel = reel;
            me.night = atNight;
            // Reports skipped as it stands when the reel ends.
            me.done = () => onDone?.Invoke(me.skipped);
            return me;
        }

        private Reel reel;
        private bool night;
        private Action done;
        private Camera cam;
        private CameraRig rig;
        private float fovWas;
        private int shot = -1;
        private float t;
        private Vector3 aimNow, aimVel;
        private Vector3 eyeA, eyeB, aimA, aimB;
        private float seed;
        private bool skipped, finished;
        private IDisposable anyButton;
        private GameObject volumeGo;
        private DepthOfField dof;
        private Canvas canvas;
        private Text label;
        private string clipDir;              // -introClip dir: the reel is captured frame by frame, and the game quits when it is over
        private OffscreenCapture capture;
        private int frame;
        private float tail;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            var _args = Environment.GetCommandLineArgs();
            string scout = Arg(_args, "-introScout");
            if (scout != null)
            {
                var go = new GameObject("Intro scout");
                go.AddComponent<Scout>().file = scout;
            }
            ReelFile = Arg(_args, "-introReel");
            // Everything above runs on any launch; the reel itself needs -intro.
            if (Array.IndexOf(_args, "-intro") < 0) return;
            RunManager.StartHeld = true;
            bool atNight = Array.IndexOf(_args, "-introNight") >= 0;
            string clip = Arg(_args, "-introClip");
            // A bare -intro, or one followed by another flag, plays gough.
            var player = Play(Arg(_args, "-intro") ?? "gough", atNight, skipped =>
            {
                var rm = RunManager.Instance;
                if (rm != null) rm.Restart();
                Debug.Log("[Intro] done" + (skipped ? " (skipped)" : "") + "; the run restarted at the top");
            });
            // Only a recorded reel has a tail: the seconds captured after the reel ends, 2 by
            // default.
            if (player != null && clip != null) { player.clipDir = clip; player.tail = F(_args, "-introTail", 2f); }
            // Arg takes no value starting with '-', so this cannot be given a negative number; a
            // missing or unparsable value keeps -1, which never skips.
            if (player != null) player.skipAt = F(_args, "-introSkipAt", -1f);
        }

        private float skipAt = -1f;

        private void Start()
        {
            Running = this;
            rig = FindAnyObjectByType<CameraRig>();
            cam = rig != null ? rig.GetComponent<Camera>() : Camera.main;
            if (cam == null) { Debug.LogWarning("[Intro] no camera"); Finish(); return; }
            if (rig != null) rig.Driven = true;
            fovWas = cam.fieldOfView;
            // A fixed seed: the hand-held motion and the aim's opening offset are the same on
            // every run.
            seed = 17.3f;
            // Needs cam set: the caption canvas is bound to it.
            BuildLook();
            // Disposed in Finish and again in OnDestroy, so a destroyed reel stops listening.
            anyButton = InputSystem.onAnyButtonPress.Call(_ => Skip());
            if (clipDir != null) StartCoroutine(Record());
            Debug.Log("[Intro] " + reel.place + (night ? " at night" : " by day") + ": " + Count() + " shots, "
                + Length().ToString("0.0", CultureInfo.InvariantCulture) + " s");
            Next();
        }

        /// <summary>Ends the reel early; whatever was waiting on it carries on.</summary>
        public void Skip()
        {
            if (finished) return;
            skipped = true;
            Debug.Log("[Intro] skipped at " + Elapsed.ToString("0.00", CultureInfo.InvariantCulture) + " s");
            Finish();
        }

        private float Elapsed
        {
            // Counts only shots that play, plus the current shot's own time: shots of 2.5 and 3 s
            // done and 1.2 s into the third gives 6.7 s.
            get
            {
                var e = t;
                for (int i = 0; i < shot && i < reel.shots.Length; i++)
                    if (Plays(reel.shots[i])) e += reel.shots[i].dur;
                return e;
            }
        }

        private int Count()
        {
            int n = 0;
            foreach (var s in reel.shots) if (Plays(s)) n++;
            return n;
        }

        private float Length()
        {
            float s = 0f;
            foreach (var x in reel.shots) if (Plays(x)) s += x.dur;
            return s;
        }

        // An untagged shot always plays; a shot tagged "night" plays only at night, any other tag only by day
        private bool Plays(Shot s) => string.IsNullOrEmpty(s.only) || s.only == "night" == night;

        private void Next()
        {
            // From -1 this lands on the first shot that plays; shots tagged for the other time of
            // day are stepped over.
            do shot++; while (shot < reel.shots.Length && !Plays(reel.shots[shot]));
            if (shot >= reel.shots.Length) { Finish(); return; }
            var s = reel.shots[shot];
            t = 0f;
            // Each shot starts at a fresh place in the noise, still the same from run to run.
            seed += 7.13f;
            // A named subject resolves now, when the shot starts, against the scene as it stands.
            Resolve(s);
            // When eye and aim coincide, or the view is vertical, side is zero and the opening
            // offset is vertical only.
            Vector3 dir = (aimA - eyeA).normalized;
            var side = Vector3.Cross(Vector3.up, dir).normalized;
            // The aim opens off target and the spring brings it in. Hash is in [0, 1), so at late
            // 0.25 the side offset runs from -0.12 to 0.28 m, biased to one side, and the height
            // offset stays within 0.05 m; late 0 opens exactly on the aim.
            aimNow = aimA + side * (s.late * 1.6f * (Hash(seed) - 0.3f)) + Vector3.up * (s.late * 0.4f * (Hash(seed + 1f) - 0.5f));
            aimVel = Vector3.zero;
            if (label != null)
            {
                label.text = string.IsNullOrEmpty(s.label) ? "" : s.label;
                // Transparent until LateUpdate fades it in.
                label.color = new Color(1f, 1f, 1f, 0f);
            }
            Debug.Log("[Intro] shot " + (shot + 1) + " " + s.name);
        }

        // The renderer nearest (x, z), within 25 m, whose three-level path contains one of the '|'-separated fragments
        private static bool Find(string what, float x, float z, out Bounds b, out string name)
        {
            // Matching ignores case; empty fragments, as from a trailing '|', match nothing.
            var paths = what.ToLowerInvariant().Split('|');
            // Squared horizontal distance: height plays no part, and nothing beyond 25 m
            // qualifies.
            float best = 25f * 25f;
            b = default;
            name = null;
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude))
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;   // particles are not a subject
                string px = Path3(r.transform).ToLowerInvariant();
                bool hit = false;
                foreach (var f in paths) if (f.Length > 0 && px.Contains(f)) { hit = true; break; }
                if (!hit) continue;
                var c = r.bounds.center;
                float d = (c.x - x) * (c.x - x) + (c.z - z) * (c.z - z);
                if (d < best) { best = d; b = r.bounds; name = Path3(r.transform); }
            }
            return name != null;
        }

        private static string Path3(Transform t)
        {
            string n = t.name;
            // At most grandparent/parent/name; a fragment can match across the slashes.
            if (t.parent != null) { n = t.parent.name + "/" + n; if (t.parent.parent != null) n = t.parent.parent.name + "/" + n; }
            return n;
        }

        // Resolve a shot's points: a table y is metres above the ground under the point. A named subject replaces the aim with the top of what
        // was found, and the eye with the offset from it.
        private void Resolve(Shot s)
        {
            // A missing array gives the world origin, not a point on the ground.
            Vector3 P(float[] v) => v == null ? Vector3.zero : new Vector3(v[0], Ground(v[0], v[2]) + v[1], v[2]);
            aimA = P(s.aim); aimB = s.aim2 != null ? P(s.aim2) : aimA;
            eyeA = P(s.eye); eyeB = s.eye2 != null ? P(s.eye2) : eyeA;
            // The search is centred on the aim's x and z, so a find needs an aim.
            if (!string.IsNullOrEmpty(s.find) && s.aim != null
                && Find(s.find, s.aim[0], s.aim[2], out var b, out var name))
            {
                // The top centre of the subject's bounds: aim y is now measured from there, not
                // from the ground.
                var atx = new Vector3(b.center.x, b.max.y, b.center.z);
                aimA = atx + Vector3.up * s.aim[1];
                // The second aim keeps its x-z offset from the first, with its own height above
                // the top.
                aimB = s.aim2 != null ? atx + new Vector3(s.aim2[0] - s.aim[0], s.aim2[1], s.aim2[2] - s.aim[2]) : aimA;
                if (s.findOffset != null) eyeA = atx + new Vector3(s.findOffset[0], s.findOffset[1], s.findOffset[2]);
                // Without findOffset2 the eye holds at findOffset; without either, the table eyes
                // stand.
                eyeB = s.findOffset2 != null ? atx + new Vector3(s.findOffset2[0], s.findOffset2[1], s.findOffset2[2])
                     : s.findOffset != null ? eyeA : eyeB;
                Debug.Log("[Intro]   found " + name + " at " + atx.ToString("0.0"));
            }
            else if (!string.IsNullOrEmpty(s.find) && s.aim != null) Debug.LogWarning("[Intro]   nothing called " + s.find + " near " + s.aim[0] + ", " + s.aim[2]);
        }


        private void LateUpdate()
        {
            if (finished || shot < 0 || shot >= reel.shots.Length) return;
            if (skipAt > 0f && Elapsed >= skipAt) { Skip(); return; }
            // While recording, captureFramerate makes deltaTime exactly 1/60 per frame, so motion
            // matches the frames; otherwise unscaled time keeps the reel running at any time
            // scale.
            float dt = Time.captureDeltaTime > 0f ? Time.deltaTime : Time.unscaledDeltaTime;
            var s = reel.shots[shot];
            t += dt;
            float u = Mathf.Clamp01(t / s.dur);
            // Eased at both ends: the camera walks in, stops, walks on.
            float e = Mathf.Lerp(u, u * u * (3f - 2f * u), s.ease);
            var eye = Vector3.Lerp(eyeA, eyeB, e);
            var target = Vector3.Lerp(aimA, aimB, e);
            // The aim lags the point of interest, and arrives past it and settles: a damped spring.
            float omega = 2.0f * Mathf.PI / Mathf.Max(0.12f, s.late * 4f);
            // Critically damped at overshoot 0, down to 0.35 from overshoot 0.5 up; the default
            // 0.25 gives 0.675.
            float damp = Mathf.Lerp(1f, 0.35f, Mathf.Clamp01(s.overshoot * 2f));
            // Velocity first, then position from the new velocity.
            aimVel += (omega * omega * (target - aimNow) - 2f * damp * omega * aimVel) * dt;
            aimNow += aimVel * dt;
            // The body: Perlin at a few rates, the same tremor at every station, scaled by the shot.
            float h = s.hand;
            var phase = t + seed;
            // Each channel reads its own noise row k. N spans about -1 to 1, so at hand 1 yaw
            // swings about 1.15° and pitch 0.8° either way.
            float yaw = N(phase * 0.31f, 1) * 0.9f + N(phase * 1.7f, 2) * 0.25f;
            float pitch = N(phase * 0.27f, 3) * 0.6f + N(phase * 1.9f, 4) * 0.2f;
            var push = new Vector3(yaw, pitch, 0f) * h;
            // The step, while running
            float bob = h > 1.2f ? Mathf.Abs(Mathf.Sin(phase * Mathf.PI * 1.8f)) * 0.025f * (h - 1f) : 0f;
            eye += Vector3.up * bob;
            float roll = N(phase * 0.2f, 5) * 3f * h;
            // Looking down, the aim point is ignored and roll turns the frame about the view axis.
            var rot = s.down
                ? Quaternion.LookRotation(Vector3.down, Vector3.forward) * Quaternion.Euler(0f, 0f, roll)
                : Quaternion.LookRotation(aimNow - eye, Vector3.up);
            rot *= Quaternion.Euler(-push.y, push.x, N(phase * 0.23f, 6) * 0.8f * h);
            cam.transform.SetPositionAndRotation(eye, rot);
            // Any fov2 at or below zero keeps fov for the whole shot.
            float fov = s.fov2 > 0f ? Mathf.Lerp(s.fov, s.fov2, e) : s.fov;
            // The hunt: the fov rings about the subject and settles.
            if (s.hunt > 0f) fov *= 1f + s.hunt * Mathf.Exp(-t * 2.6f) * Mathf.Cos(t * 9f);
            cam.fieldOfView = fov;
            if (dof != null)
            {
                dof.active = s.focus >= 0f;
                if (s.focus >= 0f)
                {
                    // Focus 0 follows the distance to the lagging aim.
                    float want = s.focus > 0f ? s.focus : Vector3.Distance(eye, aimNow);
                    float held = dof.focusDistance.value;
                    // A shot opens a little behind its subject and racks onto it.
                    dof.focusDistance.Override(t < dt * 1.5f ? want * 1.25f : Mathf.Lerp(held, want, 1f - Mathf.Exp(-dt * 6f)));
                    dof.aperture.Override(s.aperture);
                    // Focal length for a 24 mm-high frame: fov 40 gives about 33 mm, clamped to
                    // 20..300.
                    dof.focalLength.Override(Mathf.Clamp(24f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * 0.5f, 20f, 300f));
                }
            }
            if (label != null && label.text.Length > 0)
            {
                // Fades in between 0.5 and 0.9 s and out over the last 0.25 s, to 0.92 alpha at
                // most.
                float a = Mathf.Clamp01((t - 0.5f) / 0.4f) * Mathf.Clamp01((s.dur - t) / 0.25f);
                label.color = new Color(1f, 1f, 1f, 0.92f * a);
            }
            // Time past the shot's end is dropped; the next shot starts at 0.
            if (t >= s.dur) Next();
        }

        private void Finish()
        {
            // Skip, Next and Start can all end the reel; only the first call acts.
            if (finished) return;
            finished = true;
            anyButton?.Dispose();
            if (cam != null) cam.fieldOfView = fovWas;
            if (rig != null) { rig.Driven = false; rig.Snap(); rig.ResumeOnRider(); }
            if (volumeGo != null) Destroy(volumeGo);
            if (canvas != null) Destroy(canvas.gameObject);
            // Cleared before the callback, so the callback sees no reel running.
            if (Running == this) Running = null;
            done?.Invoke();
            // Called again after the callback, which can restart the run.
            if (rig != null) rig.ResumeOnRider();
            // A recording keeps this object: Record runs on it and still has the tail and the quit
            // ahead.
            if (clipDir == null) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            anyButton?.Dispose();
            if (Running == this) Running = null;
        }

        private void BuildLook()
        {
            // DoF and nothing else.
            volumeGo = new GameObject("Intro look");
            var vol = volumeGo.AddComponent<Volume>();
            vol.isGlobal = true;
            // Global at priority 50, so its depth of field wins over lower-priority volumes.
            vol.priority = 50f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "Intro look";
            dof = profile.Add<DepthOfField>(true);
            dof.mode.Override(DepthOfFieldMode.Bokeh);
            dof.focusDistance.Override(10f);
            // Off until a shot asks for focus.
            dof.active = false;
            vol.sharedProfile = profile;
            // The title: a canvas on the camera, close in front of it.
            var go = new GameObject("Intro type");
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            // 0.4 m in front of the camera; it shows only while the near plane is closer than
            // that.
            canvas.planeDistance = 0.4f;
            canvas.sortingOrder = 100;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            var reading = new GameObject("label");
            reading.transform.SetParent(go.transform, false);
            label = reading.AddComponent<Text>();
            label.font = Resources.Load<Font>("OnlinePanelFont") ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            label.fontSize = 30;
            label.alignment = TextAnchor.LowerLeft;
            label.text = "";
            var rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(96f, 84f);
            rt.sizeDelta = new Vector2(900f, 60f);
            var shade = reading.AddComponent<Shadow>();
            shade.effectColor = new Color(0f, 0f, 0f, 0.6f);
            shade.effectDistance = new Vector2(1.5f, -1.5f);
        }

        private IEnumerator Record()
        {
            // Game time now steps exactly 1/60 s per captured frame, however long a frame takes to
            // write.
            Time.captureFramerate = 60;
            Directory.CreateDirectory(clipDir);
            // Frames from an earlier recording are cleared so the sequence holds this run only.
            foreach (var f in Directory.GetFiles(clipDir, "frame_*.jpg")) File.Delete(f);
            capture = new OffscreenCapture(1920, 1080);
            float after = -1f;
            var end = new WaitForEndOfFrame();
            while (true)
            {
                yield return end;
                var tex = capture.Render(cam, false);
                // Five-digit numbering from frame_00000.jpg; names sort in order up to 99999.
                File.WriteAllBytes(Path.Combine(clipDir, "frame_" + frame.ToString("00000") + ".jpg"), tex.EncodeToJPG(92));
                frame++;
                // After the reel ends, capture goes on for tail seconds of game time: a tail of 2
                // adds about 120 frames of the game after the callback.
                if (finished) { if (after < 0f) after = 0f; after += 1f / 60f; if (after >= tail) break; }
            }
            Debug.Log("[Intro] clip: " + frame + " frames in " + clipDir);
            capture.Dispose();
            Application.Quit(0);
        }

        private static float N(float x, int k) => Mathf.PerlinNoise(x, k * 3.7f) * 2f - 1f;
        /// <summary>
        /// A value in [0, 1) that depends only on x.
        /// </summary>
        private static float Hash(float x) { float v = Mathf.Sin(x * 12.9898f) * 43758.5453f; return v - Mathf.Floor(v); }
        public static float Ground(float x, float z)
        {
            // Every collider under the point is asked: the highest one named as a walking surface wins, else the lowest hit, else 0.
            var hits = Physics.RaycastAll(new Vector3(x, 300f, z), Vector3.down, 600f, ~0, QueryTriggerInteraction.Ignore);
            float road = float.NaN, any = float.NaN;
            foreach (var h in hits)
            {
                var n = h.collider.name.ToLowerInvariant();
                if (n.Contains("snow") || n.Contains("street") || n.Contains("sidewalk") || n.Contains("pavement") || n.Contains("ground") || n.Contains("curb") || n.Contains("kerb") || n.Contains("road"))
                    { if (float.IsNaN(road) || h.point.y > road) road = h.point.y; }
                if (float.IsNaN(any) || h.point.y < any) any = h.point.y;
            }
            return !float.IsNaN(road) ? road : float.IsNaN(any) ? 0f : any;
        }

        private static float F(string[] a, string k, float d)
        {
            string s = Arg(a, k);
            // Invariant culture, so 2.5 parses the same on every locale; anything unparsable gives
            // d.
            return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : d;
        }

        private static string Arg(string[] a, string k)
        {
            int i = Array.IndexOf(a, k);
            // A flag at the end, or followed by another flag, has no value.
            return i >= 0 && i + 1 < a.Length && !a[i + 1].StartsWith("-", StringComparison.Ordinal) ? a[i + 1] : null;
        }

        // The level-design scout: every renderer in the level with its bounds and path, and the spawn. It does not move the camera; it reports, and the table is written by hand.
        private sealed class Scout : MonoBehaviour
        {
            public string file;
            private int frames;
            private void LateUpdate()
            {
                // Runs once, on the fifth LateUpdate, then destroys itself.
                if (++frames < 5) return;
                var sb = new StringBuilder();
                var seen = new System.Collections.Generic.HashSet<string>();
                foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude))
                {
                    var bb = r.bounds;
                    // Renderers outside x ±14 and z -20 to 320 are left out.
                    if (Mathf.Abs(bb.center.x) > 14f || bb.center.z < -20f || bb.center.z > 320f) continue;   // the level only
                    string path = Path3(r.transform);
                    // One line per path and whole-metre centre: repeats at the same spot are
                    // dropped.
                    string key = path + bb.center.ToString("0");
                    if (!seen.Add(key)) continue;
                    sb.Append(bb.center.x.ToString("0.0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(bb.center.y.ToString("0.0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(bb.center.z.ToString("0.0", CultureInfo.InvariantCulture)).Append('\t')
                      .Append(bb.size.x.ToString("0.0", CultureInfo.InvariantCulture)).Append('x')
                      .Append(bb.size.y.ToString("0.0", CultureInfo.InvariantCulture)).Append('x')
                      .Append(bb.size.z.ToString("0.0", CultureInfo.InvariantCulture)).Append('\t').Append(path).Append('\n');
                }
                var rm = RunManager.Instance;
                // The spawn goes on the first line; the rest are tab-separated x, y, z, size and
                // path.
                if (rm != null && rm.spawn != null) sb.Insert(0, "spawn\t" + rm.spawn.position.ToString("0.00") + "\n");
                File.WriteAllText(file, sb.ToString());
                Debug.Log("[Intro] scout written: " + file);
                Destroy(gameObject);
            }
        }
    }
}
