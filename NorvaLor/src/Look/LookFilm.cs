/*
 * Films a tape replay offscreen at a fixed size and writes the results into a chosen directory,
 * failing with a reason in film.txt and exit code 3 when the setup or the replay is wrong. Boot
 * adds the component only when -lookFilm is on the command line. Start validates the arguments,
 * finds the camera, seeds every particle system and then launches the Film coroutine. Update
 * records the frame on which the replay started, and Film counts frames from there to pick which
 * to render, time or save. The pure static helpers (ParseMode, ParseStills, FrameOf, WindowFrame,
 * StillFrame, Percentile) decide those choices, and WriteResults writes the CSVs, cost.txt and
 * film.txt once the last frame is past.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NorvaLor.Bails;
using NorvaLor.Tapes;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Look
{
    /// <summary>
    /// -lookFilm DIR: films a -tape replay at 60 frames a second of game time
    /// (-tapeFps 60 is required), rendering offscreen at a fixed size.
    ///
    /// Three modes (-lookFilmMode):
    ///   window  every frame of -lookFilmFrom..-lookFilmUntil (-lookFilmEvery N keeps
    ///           every Nth), written as frame_00000.jpg…, frames.csv says which frame
    ///           holds which game time
    ///   stills  one PNG per named still, -lookFilmStills name@S,name@S, each preceded
    ///           by a run-up (-lookFilmRunup, at least 0.5 s) that is rendered but not saved
    ///   cost    the window's frames rendered and timed, no images saved; cost.csv per
    ///           frame plus a one-line cost.txt with render, frame and (when
    ///           FrameTimingManager reports it) GPU times, and draw call, set-pass and
    ///           triangle counts
    /// Every particle system is seeded from its hierarchy path before filming, so
    /// the same replay films the same particles. If the replay differs from the
    /// tape, the film fails.
    /// </summary>
    [DefaultExecutionOrder(30)]
    public sealed class LookFilm : MonoBehaviour
    {
        public enum Mode { Window, Stills, Cost }
        /// <summary>
        /// A named shot, where t is the game time in seconds that FrameOf turns into the frame it
        /// is taken on.
        /// </summary>
        public struct Still { public string name; public float t; }

        /// <summary>
        /// Must match -tapeFps, so each rendered frame advances game time by exactly 1/60 s and
        /// frame f holds game time f/60.
        /// </summary>
        public const int Fps = 60;
        /// <summary>
        /// Lower bound for -lookFilmRunup; Configure raises smaller values to it.
        /// </summary>
        public const float MinRunup = 0.5f;
        /// <summary>Added to the hash of every particle system's path to give its seed.</summary>
        public const uint SeedBase = 20261120u;

        /// <summary>
        /// One row per saved image in window and stills mode, written out as frames.csv at the end.
        /// </summary>
        readonly System.Text.StringBuilder framesCsv = new System.Text.StringBuilder("file,frame,t,run_seconds,speed,x,y,z\n");
        /// <summary>
        /// Cost-mode samples behind the medians and p95 values in cost.txt; only frames that would
        /// have been written in window mode add to them.
        /// </summary>
        readonly List<double> renderMs = new List<double>();
        readonly List<double> frameMs = new List<double>();
        readonly List<double> gpuMs = new List<double>();
        readonly System.Text.StringBuilder costCsv = new System.Text.StringBuilder("frame,t,render_sync_ms,frame_ms,gpu_ms,draw_calls,setpass_calls,triangles\n");
        /// <summary>
        /// Draw call, set-pass and triangle counts, each kept only when the profiler reports a
        /// value above zero.
        /// </summary>
        readonly List<double> drawN = new List<double>(), setPassN = new List<double>(), trisN = new List<double>();
        /// <summary>
        /// One-element buffer reused by GetLatestTimings, so only the latest frame's timing is
        /// read.
        /// </summary>
        readonly FrameTiming[] timing = new FrameTiming[1];
        float runup = 0.5f;
        int every = 1;
        List<Still> stills = new List<Still>();
        /// <summary>
        /// Time.frameCount on the first frame the replay reports Started; -1 until then, which
        /// keeps Film from counting frames.
        /// </summary>
        int startFrame = -1;
        Mode mode;
        string dir; float from, until; Vector2Int size;
        Camera cam; RiderController rider; OffscreenCapture capture;
        ProfilerRecorder recDraw, recSetPass, recTris;
        /// <summary>
        /// syncPixel is the 1x1 target that ReadPixels copies into to wait for a cost-mode render;
        /// done ends the Film loop.
        /// </summary>
        Texture2D syncPixel; bool done;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Without the flag nothing is created, so normal runs are unaffected.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-lookFilm") < 0) return;
            new GameObject("LookFilm").AddComponent<LookFilm>();
        }

        static string Arg(string[] a, string n) { return TapeBoot.Arg(a, n); }
        /// <summary>
        /// Falls back to d when the argument is missing or is not a float in invariant format, so
        /// "1,5" gives d.
        /// </summary>
        static float F(string[] a, string n, float d)
        { float v; return float.TryParse(Arg(a, n), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }

        /// <summary>window | stills | cost, default window.</summary>
        public static bool ParseMode(string s, out Mode m)
        {
            // Null or empty means window; any other unknown word returns false and leaves m as
            // Window.
            m = Mode.Window;
            if (string.IsNullOrEmpty(s) || s.Equals("window", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("stills", StringComparison.OrdinalIgnoreCase)) { m = Mode.Stills; return true; }
            if (s.Equals("cost", StringComparison.OrdinalIgnoreCase)) { m = Mode.Cost; return true; }
            return false;
        }

        /// <summary>name@seconds,name@seconds: sorted by time. A bad item lands in bad.</summary>
        public static List<Still> ParseStills(string s, List<string> bad)
        {
            var list = new List<Still>();
            if (string.IsNullOrWhiteSpace(s)) return list;
            foreach (var item in s.Split(','))
            {
                var name = item.Trim();
                if (name.Length == 0) continue;
                int at = name.IndexOf('@');
                string n = at > 0 ? name.Substring(0, at).Trim() : "";
                float t;
                if (at <= 0 || n.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '-')
                    || !float.TryParse(name.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out t)
                    || t < 0 || list.Any(x => x.name == n))
                { bad?.Add(name); continue; }
                list.Add(new Still { name = n, t = t });
            }
            // Sorting by time makes the last entry the latest still, which Start checks against
            // the tape length.
            list.Sort((a, b) => a.t.CompareTo(b.t));
            return list;
        }

        /// <summary>The frame of game time t at Fps frames a second.</summary>
        public static int FrameOf(float t) { return Mathf.RoundToInt(t * Fps); }

        /// <summary>Window mode. render: run the replay and draw; write: encode and save too.</summary>
        public static void WindowFrame(int f, int fromF, int untilF, int runupF, int everyN,
                                       out bool render, out bool write)
        {
            // With fromF 120, untilF 300, runupF 30 and everyN 3: frame 95 renders without
            // writing, frame 126 writes because (126-120)%3 is 0, and frame 127 renders only.
            render = f >= fromF - runupF && f <= untilF;
            write = f >= fromF && f <= untilF && (f - fromF) % Mathf.Max(1, everyN) == 0;
        }

        /// <summary>Stills mode. The index into stills of the still due on this frame,
        /// -1 between shots. render: a still or its run-up is being filmed.</summary>
        public static int StillFrame(int f, IReadOnlyList<int> stillF, int runupF, out bool render)
        {
            render = false;
            int due = -1;
            for (int i = 0; i < stillF.Count; i++)
            {
                if (f >= stillF[i] - runupF && f <= stillF[i]) render = true;
                // If two stills round to the same frame, the lowest index is returned.
                if (f == stillF[i] && due < 0) due = i;
            }
            return due;
        }

        /// <summary>Nearest-rank percentile p in [0,100] of v.</summary>
        public static double Percentile(IReadOnlyList<double> v, double p)
        {
            if (v == null || v.Count == 0) return double.NaN;
            var s = v.OrderBy(x => x).ToArray();
            // Nearest rank: 20 values at p 95 give rank ceil(19) = 19, so the 19th smallest; 5
            // values at p 50 give rank 3, the middle one. An empty list gives NaN.
            int rank = (int)Math.Ceiling(p / 100.0 * s.Length);
            return s[Mathf.Clamp(rank - 1, 0, s.Length - 1)];
        }

        void Fail(string why)
        {
            Debug.LogError("[LookFilm] FAILED: " + why);
            // Any error while writing film.txt is swallowed so the failure still logs and quits.
            try { if (dir != null) File.WriteAllText(Path.Combine(dir, "film.txt"), "FAILED " + why + "\n"); } catch { }
            // Exit code 3 marks a failed film; disabling the component lets Start stop after
            // Configure.
            Application.Quit(3); enabled = false;
        }

        bool Configure()
        {
            var args = Environment.GetCommandLineArgs();
            dir = Arg(args, "-lookFilm");
            // The directory is created before the other checks so film.txt can record their
            // failures.
            if (dir != null) { dir = Path.GetFullPath(dir); Directory.CreateDirectory(dir); }
            if (dir == null) { Fail("-lookFilm needs a directory"); return false; }
            if (!TapePlayer.Active) { Fail("-lookFilm needs -tape FILE (a replay)"); return false; }
            // A plain string comparison, so "-tapeFps 60.0" also fails.
            if (Arg(args, "-tapeFps") != Fps.ToString(CultureInfo.InvariantCulture))
            { Fail("-lookFilm needs -tapeFps " + Fps + " (60 frames a second of game time)"); return false; }
            if (Array.IndexOf(args, "-autopilot") >= 0 || Array.IndexOf(args, "-lookShots") >= 0 || Array.IndexOf(args, "-film") >= 0)
            { Fail("-lookFilm runs with a plain -tape replay only"); return false; }
            if (!ParseMode(Arg(args, "-lookFilmMode"), out mode)) { Fail("-lookFilmMode is window, stills or cost"); return false; }
            from = F(args, "-lookFilmFrom", 0f);
            // Without -lookFilmUntil the window runs 15 s from its start.
            until = F(args, "-lookFilmUntil", from + 15f);
            runup = Mathf.Max(MinRunup, F(args, "-lookFilmRunup", MinRunup));
            // Rounded to the nearest whole frame count and at least 1, so 2.6 keeps every 3rd
            // frame and 0 keeps every frame.
            every = Mathf.Max(1, Mathf.RoundToInt(F(args, "-lookFilmEvery", 1f)));
            switch (mode)
            {
                case Mode.Window: size = LookViews.ParseSize(Arg(args, "-lookFilmSize"), new Vector2Int(1512, 982)); break;
                case Mode.Stills: size = LookViews.ParseSize(Arg(args, "-lookFilmStillSize"), new Vector2Int(3024, 1964)); break;
                default: size = LookViews.ParseSize(Arg(args, "-lookFilmCostSize"), new Vector2Int(3024, 1964)); break;
            }
            if (mode == Mode.Stills)
            {
                var bad = new List<string>();
                stills = ParseStills(Arg(args, "-lookFilmStills"), bad);
                if (bad.Count > 0) { Fail("-lookFilmStills: unreadable " + string.Join(", ", bad)); return false; }
                if (stills.Count == 0) { Fail("-lookFilmStills name@S,... is needed in stills mode"); return false; }
            }
            else if (until <= from) { Fail("-lookFilmUntil must be after -lookFilmFrom"); return false; }
            Application.runInBackground = true;   // keep filming when the window loses focus
            return true;
        }

        void Start()
        {
            // Fail clears enabled, and the check on enabled stops Start from carrying on after any
            // failure in Configure.
            if (!Configure() || !enabled) return;
            RunManager run = RunManager.Instance;
            rider = run != null ? run.rider : null;
            var rig = FindAnyObjectByType<CameraRig>();
            cam = rig != null ? rig.GetComponent<Camera>() : Camera.main;
            if (cam == null) { Fail("no game camera"); return; }
            // The latest game time filmed: the last sorted still, or the end of the window.
            float end = mode == Mode.Stills ? stills[stills.Count - 1].t : until;
            if (TapePlayer.Instance.Tape != null && end > TapePlayer.Instance.Tape.Seconds)
            { Fail("ride time " + end + " s is past the tape's end (" + TapePlayer.Instance.Tape.Seconds.ToString("0.00", CultureInfo.InvariantCulture) + " s)"); return; }
            // Seeding happens once, before the first filmed frame, so the particles follow the
            // same course on every run of the same replay.
            int seeded = SeedParticles(cam);
            capture = new OffscreenCapture(size.x, size.y);
            capture.Warm();
            syncPixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            // Draw call, set-pass and triangle counters are only started in cost mode and are
            // disposed in WriteResults.
            if (mode == Mode.Cost)
            {
                recDraw = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
                recSetPass = ProfilerRecorder.StartNew(ProfilerCategory.Render, "SetPass Calls Count");
                recTris = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
            }
            Debug.Log("[LookFilm] mode " + mode.ToString().ToLowerInvariant() + " at " + size.x + "x" + size.y + ", " + Fps + " fps of game time, run-up " + runup + " s; "
                      + (mode == Mode.Stills ? "stills " + string.Join(", ", stills.Select(s => s.name + "@" + s.t.ToString("0.###", CultureInfo.InvariantCulture))) : "window " + from + " to " + until + " s")
                      + "; passes on: " + (LookPasses.Active.Count == 0 ? "none" : string.Join(",", LookPasses.Active)) + "; " + seeded + " particle systems seeded; to " + dir);
            StartCoroutine(Film());
        }

        /// <summary>Every particle system, in ordinal path order, on a seed made from
        /// its path. The camera's own particle system is prewarmed and restarted.</summary>
        static int SeedParticles(Camera cam)
        {
            // The camera's own particle system is treated apart: it is not restarted in the loop
            // but prewarmed after it.
            var cine = cam.GetComponentInChildren<ParticleSystem>();
            // FindObjectsByType order is unstable; ordinal path order is the stable one.
            var all = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Include,
                FindObjectsSortMode.None).OrderBy(p => PathOf(p.transform), System.StringComparer.Ordinal).ToArray();
            int n = 0;
            foreach (var ps in all)
            {
                bool was = ps.isPlaying;
                // A system that is playing or still holds particles is stopped and cleared first,
                // because Unity accepts a new randomSeed only while the system is stopped.
                if (was || ps.particleCount > 0) ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.useAutoRandomSeed = false;
                // The seed is the path hash added to SeedBase, wrapping on overflow, so equal
                // paths always get equal seeds.
                ps.randomSeed = unchecked(SeedBase + (uint)Fnv(PathOf(ps.transform)));
                // Only systems that were playing restart, from a clean state on their new seed.
                if (was && ps != cine) ps.Play(false);
                n++;
            }
            // Simulates 7 s with children, restarting and at a fixed time step, so it is already
            // full when filming begins, then plays it.
            if (cine != null) { cine.Simulate(7f, true, true, true); cine.Play(true); }
            return n;
        }

        /// <summary>
        /// Names every ancestor from the root down, for example "Root/Bike/Dust".
        /// </summary>
        static string PathOf(Transform t) { return t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name; }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 chars, masked to the low 30 bits so the int is never
        /// negative.
        /// </summary>
        static int Fnv(string s) { unchecked { uint h = 2166136261u; foreach (var c in s) { h ^= c; h *= 16777619u; } return (int)(h & 0x3fffffff); } }

        /// <summary>Notes the frame the replay started on; in cost mode asks for frame timings.</summary>
        void Update()
        {
            // Runs before Film's end-of-frame step in the same frame, so the start frame is f = 0.
            if (startFrame < 0 && TapePlayer.Instance != null && TapePlayer.Instance.Started) startFrame = Time.frameCount;
            // Frame timings are captured every frame once the replay runs, so GetLatestTimings has
            // data in Film.
            if (mode == Mode.Cost && startFrame >= 0)
                UnityEngine.FrameTimingManager.CaptureFrameTimings();
        }

        IEnumerator Film()
        {
            var end = new WaitForEndOfFrame();   // by the frame's end the plain camera has drawn the whole scene
            // Rounded up, so a 0.51 s run-up gives ceil(30.6) = 31 frames.
            int runupF = Mathf.CeilToInt(runup * Fps);
            int fromF = FrameOf(from), untilF = FrameOf(until);
            var stillF = stills.Select(s => FrameOf(s.t)).ToList();
            // Once frame lastF has been handled, the loop ends.
            int lastF = mode == Mode.Stills ? stillF.Max() : untilF;
            int written = 0, rendered = 0;
            double lastWall = -1;
            while (!done)
            {
                yield return end;
                // Frames before the replay starts are skipped.
                if (startFrame < 0) continue;
                // Any divergence from the tape ends the film at once, with the tape player's first
                // difference as the reason.
                if (TapePlayer.Instance != null && !TapePlayer.Instance.Same)
                { Fail("the replay differs: " + TapePlayer.Instance.FirstDifference); yield break; }
                // With one game step per frame at 60 fps, f is also the frame of game time.
                int f = Time.frameCount - startFrame;
                bool render, write;
                int due = -1;
                if (mode == Mode.Stills) { due = StillFrame(f, stillF, runupF, out render); write = due >= 0; }
                else WindowFrame(f, fromF, untilF, runupF, every, out render, out write);
                // Wall-clock time at this frame's end, compared with the previous frame to give
                // the frame time.
                double wall = Time.realtimeSinceStartupAsDouble;
                if (render)
                {
                    rendered++;
                    if (mode == Mode.Cost)
                    {
                        var sw = Stopwatch.StartNew();
                        var shot = capture.RenderEncoded(cam);
                        // Reading one pixel back waits for the render, so the time covers it.
                        var prev = RenderTexture.active;
                        RenderTexture.active = shot;
                        syncPixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
                        RenderTexture.active = prev;
                        // Includes both the render and the wait for it, as read by the one-pixel
                        // readback.
                        double sync = sw.Elapsed.TotalMilliseconds;
                        if (write)
                        {
                            // The very first counted frame has no previous one, so its frame time
                            // is NaN and stays out of frameMs.
                            double frame = lastWall < 0 ? double.NaN : (wall - lastWall) * 1000.0;
                            // The GPU time of the latest frame FrameTimingManager reports, 0 when it has none.
                            double gpu = UnityEngine.FrameTimingManager.GetLatestTimings(1, timing) > 0
                                       ? timing[0].gpuFrameTime : 0;
                            // Frame NaN and GPU 0 are kept in cost.csv but left out of the
                            // medians.
                            renderMs.Add(sync); if (!double.IsNaN(frame)) frameMs.Add(frame);
                            if (gpu > 0) gpuMs.Add(gpu);
                            // -1 marks a counter whose recorder is not valid; only values above
                            // zero enter the medians.
                            long draws = recDraw.Valid ? recDraw.LastValue : -1, sp = recSetPass.Valid ? recSetPass.LastValue : -1,
                                 tris = recTris.Valid ? recTris.LastValue : -1;
                            if (draws > 0) drawN.Add(draws);
                            if (sp > 0) setPassN.Add(sp);
                            if (tris > 0) trisN.Add(tris);
                            costCsv.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1:0.000},{2:0.000},{3:0.000},{4:0.000},{5},{6},{7}",
                                f - fromF, f / (float)Fps, sync, frame, gpu, draws, sp, tris));
                        }
                    }
                    else if (write)
                    {
                        var cap = capture.Render(cam, false);
                        // Window images are numbered in the order they are saved, not by frame;
                        // frames.csv gives each file's frame.
                        string name = mode == Mode.Stills ? stills[due].name + ".png"
                                                         : "frame_" + written.ToString("00000") + ".jpg";
                        File.WriteAllBytes(Path.Combine(dir, name), mode == Mode.Stills ? cap.EncodeToPNG() : cap.EncodeToJPG(95));
                        // Without a rider the position and speed columns are zero.
                        var pos = rider != null ? rider.transform.position : Vector3.zero;
                        framesCsv.AppendLine(string.Format(CultureInfo.InvariantCulture,
                            "{0},{1},{2:0.0000},{3:0.00},{4:0.000},{5:0.000},{6:0.000},{7:0.000}",
                            name, f, f / (float)Fps, TapePlayer.Instance.RunSeconds, rider != null ? rider.Speed : 0f,
                            pos.x, pos.y, pos.z));
                        written++;
                    }
                    else capture.RenderEncoded(cam);   // the run-up: rendered, not saved
                }
                // Updated on every counted frame, rendered or not, so the next frame time spans
                // one frame.
                lastWall = wall;
                if (f >= lastF) done = true;
            }
            // Runs once, after the last frame; the replay itself goes on.
            WriteResults(written, rendered);
        }

        void WriteResults(int written, int rendered)
        {
            // Cost mode writes cost.csv and cost.txt instead of frames.csv.
            if (mode == Mode.Cost)
            {
                File.WriteAllText(Path.Combine(dir, "cost.csv"), costCsv.ToString());
                string gpu = gpuMs.Count > 0
                    ? string.Format(CultureInfo.InvariantCulture, "gpu_median {0:0.000} gpu_p95 {1:0.000} gpu_frames {2}", Percentile(gpuMs, 50), Percentile(gpuMs, 95), gpuMs.Count)
                    : "gpu none (FrameTimingManager gave no GPU time under -batchmode)";
                string line = string.Format(CultureInfo.InvariantCulture,
                    "render_median {0:0.000} render_p95 {1:0.000} frame_median {2:0.000} frame_p95 {3:0.000} frames {4} size {5}x{6} {7}",
                    Percentile(renderMs, 50), Percentile(renderMs, 95), Percentile(frameMs, 50), Percentile(frameMs, 95), renderMs.Count,
                    size.x, size.y, gpu)
                    + (drawN.Count > 0
                       ? string.Format(CultureInfo.InvariantCulture, " draw_calls_median {0:0} draw_calls_p95 {1:0} setpass_median {2:0} triangles_median {3:0} triangles_p95 {4:0}",
                           Percentile(drawN, 50), Percentile(drawN, 95), Percentile(setPassN, 50), Percentile(trisN, 50), Percentile(trisN, 95))
                       : " counters none");
                // The profiler recorders are released here, after their last reading.
                recDraw.Dispose(); recSetPass.Dispose(); recTris.Dispose();
                File.WriteAllText(Path.Combine(dir, "cost.txt"), line + "\n");
                Debug.Log("[LookFilm] cost: " + line);
            }
            else File.WriteAllText(Path.Combine(dir, "frames.csv"), framesCsv.ToString());
            // DONE line with the written and rendered counts, mode, size and which render path the
            // capture used.
            File.WriteAllText(Path.Combine(dir, "film.txt"),
                "DONE " + written + " written, " + rendered + " rendered, mode " + mode.ToString().ToLowerInvariant()
                + ", " + size.x + "x" + size.y + (capture.UsedRenderRequest ? ", render request" : ", Camera.Render") + "\n");
            Debug.Log("[LookFilm] done: " + written + " written, " + rendered + " rendered (" + (capture.UsedRenderRequest ? "render request" : "Camera.Render") + "); the replay runs on to the tape's end");
            // The capture is released while the component stays alive as the replay continues.
            capture.Dispose(); capture = null;   // the replay carries on to the tape's end
        }
    }
}
