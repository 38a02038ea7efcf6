/*
 * Drives a scripted pass through the menus, a ride and back to the menu, or through the station
 * when -wcStation is given, while timing every frame, and writes a report at the end. Boot creates
 * the one host object, and only when the flag is present. Start prepares the output folders, a
 * virtual keyboard, the profiler recorders and any sweep settings, then starts the Script
 * coroutine. Each Update adds the wall-clock gap since the previous Update to the current Section,
 * collects new CPU/GPU frame timings and updates the virtual keyboard. Script opens named sections
 * with Begin, presses keys, takes screenshots and waits on game state; Finish runs once, at the
 * script's end or at the time limit, then writes every file and quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Menu
{
    // Runs the look of the game in a real window, where vsync and the compositor are real.
    // Started with -windowCheck <dir> (or -windowCheck alone: the persistent data folder's
    // windowcheck). A real window, NOT -batchmode.
    //
    // Every Update's realtimeSinceStartupAsDouble is stamped into frames.csv with the current
    // section; the section named "launch" holds the whole startup. Frame times are the wall
    // clock of the frame, so vsync, settling and partial frames are IN them: these are what
    // the player sees, not the GPU's own cost.

    [DefaultExecutionOrder(-1000)]
    public sealed class WindowCheck : MonoBehaviour
    {
        /// <summary>
        /// Matched exactly and case-sensitively by Array.IndexOf, so only this spelling turns the
        /// check on.
        /// </summary>
        public const string Flag = "-windowCheck";
        /// <summary>
        /// When present, Script runs StationScript in place of the menu and ride pass.
        /// </summary>
        public const string StationFlag = "-wcStation";
        /// <summary>
        /// Compared with seconds since application startup, not since Boot. It is static and
        /// writable because Start raises it to 120 when a sweep is given.
        /// </summary>
        public static float Limit = 80f;

        /// <summary>
        /// Index i ties together recorders[i], Section.counterSum[i] and report column i; each
        /// name's length also sets that column's width.
        /// </summary>
        private static readonly string[] Counters =
        {
            "Draw Calls Count", "SetPass Calls Count", "Batches Count", "Triangles Count", "Vertices Count"
        };

        // -windowCheck DIR or -windowCheck alone (then the persistent data folder); an
        // argument after the flag that starts with '-' is the next flag, not the folder.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string[] a = Environment.GetCommandLineArgs();
            // Only the first occurrence counts; without the flag k is -1 and the game runs with no
            // check.
            int k = Array.IndexOf(a, Flag);
            if (k < 0) return;
            // Batch mode has no real window, so its frame times would leave out vsync and the
            // compositor that this check is meant to include.
            if (Application.isBatchMode)
            {
                Debug.LogError("[WindowCheck] refused: -windowCheck is for a real window, not -batchmode");
                return;
            }
            // "-windowCheck out -wcSweep 0.5" gives dir "out"; "-windowCheck -wcSweep 0.5" and a
            // trailing "-windowCheck" both fall back to the windowcheck folder under
            // persistentDataPath.
            string dir = k + 1 < a.Length && !a[k + 1].StartsWith("-", StringComparison.Ordinal)
                ? a[k + 1] : Path.Combine(Application.persistentDataPath, "windowcheck");
            // dir is set as soon as AddComponent returns, before Start runs; Start is the first
            // method that reads it.
            new GameObject("WindowCheck").AddComponent<WindowCheck>().dir = dir;
        }

        private string dir;
        /// <summary>
        /// Every section in the order Begin created it; report rows follow this order, and a
        /// repeated name such as "riding-settle" gives separate rows.
        /// </summary>
        private readonly List<Section> sections = new List<Section>();
        /// <summary>
        /// One row per Update after the first; kept in memory and written only by Finish.
        /// </summary>
        private readonly StringBuilder csv = new StringBuilder("frame,t,section,dt_ms,shot\n");
        private readonly StringBuilder timingsCsv =
            new StringBuilder("frame,section,cpuFrame_ms,cpuMain_ms,cpuRender_ms,gpu_ms\n");
        private readonly List<string> notes = new List<string>();
        /// <summary>
        /// Textures stay in memory until Finish encodes and destroys them. Names get a 1-based
        /// count prefix, so a third shot "riding-1" becomes "03-riding-1".
        /// </summary>
        private readonly List<(string name, Texture2D tex, string label)> shots =
            new List<(string, Texture2D, string)>();
        private readonly List<string> shotNotes = new List<string>();
        /// <summary>
        /// The section that receives samples; it is null only until Start calls Begin.
        /// </summary>
        private Section current;
        /// <summary>
        /// Counts this component's Updates, not Time.frameCount.
        /// </summary>
        private int frame;
        /// <summary>
        /// -1 means there is no earlier Update yet, so the first Update records no gap.
        /// </summary>
        private double last = -1;
        /// <summary>
        /// Set by Shot so that the next gap, which holds the read-back, is still logged in
        /// frames.csv with shot=1 but kept out of the statistics; skipped counts these gaps.
        /// </summary>
        private bool skipNext;
        private int skipped;
        private bool timingOn;
        /// <summary>
        /// frameStartTimestamp of the newest timing already recorded. GetLatestTimings returns
        /// overlapping windows from one Update to the next, so anything at or before this mark is
        /// skipped and each frame is counted once.
        /// </summary>
        private ulong lastStamp;
        private readonly FrameTiming[] latest = new FrameTiming[8];
        private ProfilerRecorder[] recorders;
        private Keyboard kb;
        /// <summary>
        /// Keys held on the virtual keyboard. The whole set is sent as one state event each time it
        /// changes.
        /// </summary>
        private readonly HashSet<Key> down = new HashSet<Key>();
        /// <summary>
        /// A pending release fires only once both its time and its frame number have been reached.
        /// </summary>
        private readonly List<(double at, int frame, Key key)> releases =
            new List<(double, int, Key)>();
        private bool kbDirty, done;
        private int wipesSeen;
        // -wcSweep and -wcFilter: after some sections, Sweep holds each render scale in turn
        // with the given upscaler, then goes back to the tuned scale.
        private float[] sweep;
        private RenderUpscaler sweepFilter;

        private sealed class Section
        {
            public string name;
            public double start;
            public int counterFrames;
            public readonly List<float> ms = new List<float>();
            public readonly List<float> steadyMs = new List<float>();
            /// <summary>
            /// Seconds from start after which frames also go into steadyMs; a negative value means
            /// no steady subset and no extra report row.
            /// </summary>
            public float steadyAfter = -1;
            // UnityEngine.FrameTiming: what the CPU and the GPU themselves took
            // (wall-clock frame above includes waiting on vsync, settling, partial frames).
            public readonly List<float> cpu = new List<float>(), cpuMain = new List<float>(),
                cpuRender = new List<float>(), gpu = new List<float>();
            // Sums of the render counters, one per name in Counters.
            public readonly double[] counterSum = new double[Counters.Length];
        }

        private void Start()
        {
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.Combine(dir, "shots"));
            // Together with IgnoreFocus, this keeps the run and the queued key events going if the
            // window loses focus.
            Application.runInBackground = true;
            InputSystem.settings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;
            // Making the added device current lets code that reads Keyboard.current see the
            // scripted keys.
            kb = InputSystem.AddDevice<Keyboard>("CheckKeyboard");
            kb.MakeCurrent();
            // -wcSweep sets the scale list (and raises the limit to 120 s); -wcFilter: the sweep's filter.
            string[] cmd = Environment.GetCommandLineArgs();
            int si = Array.IndexOf(cmd, "-wcSweep");
            if (si >= 0 && si + 1 < cmd.Length)
            {
                List<float> ss = new List<float>();
                // "-wcSweep 0.5,0.75,1" gives {0.5, 0.75, 1}. The invariant culture reads "0.75"
                // the same under any locale, and entries that do not parse are dropped. If none
                // parse, sweep is empty, so Sweep does nothing, but Limit is still 120.
                foreach (string p in cmd[si + 1].Split(','))
                    if (float.TryParse(p, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float v)) ss.Add(v);
                sweep = ss.ToArray();
                Limit = 120f;
            }
            // Parsed case-insensitively against RenderUpscaler names. If the flag is absent or the
            // name is unknown, sweepFilter keeps the enum's default value.
            int fi = Array.IndexOf(cmd, "-wcFilter");
            if (fi >= 0 && fi + 1 < cmd.Length
                && Enum.TryParse(cmd[fi + 1], true, out RenderUpscaler u)) sweepFilter = u;
            // Read once here; when it is false, Update never captures timings and the timing table
            // stays empty.
            timingOn = FrameTimingManager.IsFeatureEnabled();
            FrameSplit.Install();
            recorders = new ProfilerRecorder[Counters.Length];
            // A capacity of one sample is enough because Update reads only LastValue, the
            // counter's value for the last frame.
            for (int i = 0; i < Counters.Length; i++)
                recorders[i] = ProfilerRecorder.StartNew(
                    ProfilerCategory.Render, Counters[i], 1, ProfilerRecorderOptions.Default);
            // Opened here so that every startup frame until the main menu is ready lands in
            // "launch".
            Begin("launch", steadyAfter: -1);
            Debug.Log("[WindowCheck] into " + dir + "; frame timing "
                      + (timingOn ? "on" : "OFF (no CPU/GPU times)"));
            StartCoroutine(Script());
        }

        private void OnDestroy()
        {
            // Releases the recorders and, if it is still registered, removes the virtual keyboard
            // so it does not outlive the check.
            if (recorders != null)
                foreach (ProfilerRecorder r in recorders) r.Dispose();
            if (kb != null && kb.added) InputSystem.RemoveDevice(kb);
        }

        /// <summary>
        /// Replacing current ends the previous section; the next gap goes to the new one even
        /// though it began earlier. With steadyAfter 2 and start 10.0, frames whose Update comes at
        /// 12.0 s or later also go into steadyMs.
        /// </summary>
        private void Begin(string name, float steadyAfter = -1)
        {
            current = new Section { name = name, start = Time.realtimeSinceStartupAsDouble,
                steadyAfter = steadyAfter };
            sections.Add(current);
            Debug.Log("[WindowCheck] " + current.start.ToString("0.00",
                CultureInfo.InvariantCulture) + " s: " + name);
        }

        private void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            frame++;
            if (last >= 0 && current != null)
            {
                // last 10.0000 and now 10.0167 give 16.7 ms.
                float ms = (float)((now - last) * 1000);
                bool aft = skipNext;
                skipNext = false;
                // A skipped gap still gets its CSV row below, so frames.csv lists every Update.
                if (aft) skipped++; else
                {
                    current.ms.Add(ms);
                    // The test uses the end time of the gap, so a frame that began before the mark
                    // but ended after it counts as steady.
                    if (current.steadyAfter >= 0 && now - current.start >= current.steadyAfter)
                        current.steadyMs.Add(ms);
                    if (recorders != null)
                    {
                        // counterFrames grows only when at least one recorder is valid, and the
                        // report divides every counter's sum by it.
                        bool any = false;
                        for (int i = 0; i < recorders.Length; i++)
                            if (recorders[i].Valid)
                            {
                                current.counterSum[i] += recorders[i].LastValue;
                                any = true;
                            }
                        if (any) current.counterFrames++;
                    }
                }
                csv.Append(frame).Append(',')
                   .Append(now.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                   .Append(current.name).Append(',')
                   .Append(ms.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                   .Append(aft ? '1' : '0').Append('\n');
            }
            last = now;
            if (timingOn && current != null)
            {
                FrameTimingManager.CaptureFrameTimings();
                // Entries are visited from n-1 down to 0, so rows go into timingsCsv in that
                // order.
                uint n = FrameTimingManager.GetLatestTimings((uint)latest.Length, latest);
                // The newest stamp is remembered in the loop and kept once: a step
                // that changes latest[] within one update would otherwise move the
                // mark past timings it never saw.
                ulong markNext = lastStamp;
                for (int i = (int)n - 1; i >= 0; i--)
                {
                    FrameTiming f = latest[i];
                    if (f.frameStartTimestamp <= lastStamp) continue;
                    // markNext only grows within the loop, and lastStamp changes only after the
                    // loop, so every entry in this batch is compared against the same old mark.
                    if (f.frameStartTimestamp > markNext) markNext = f.frameStartTimestamp;
                    current.cpu.Add((float)f.cpuFrameTime);
                    current.cpuMain.Add((float)f.cpuMainThreadFrameTime);
                    current.cpuRender.Add((float)f.cpuRenderThreadFrameTime);
                    // A zero GPU time stays out of the GPU statistics, though the CSV row below
                    // still records it.
                    if (f.gpuFrameTime > 0) current.gpu.Add((float)f.gpuFrameTime);
                    timingsCsv.Append(frame).Append(',').Append(current.name).Append(',')
                        .Append(f.cpuFrameTime.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                        .Append(f.cpuMainThreadFrameTime.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                        .Append(f.cpuRenderThreadFrameTime.ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                        .Append(f.gpuFrameTime.ToString("0.00", CultureInfo.InvariantCulture)).Append('\n');
                }
                lastStamp = markNext;
            }
            // Keys advance after this frame's sample, so a press or release made now reaches the
            // input system through a state event queued in this Update.
            PumpKeys(now);
            // done stops a second Finish. With Limit 80, the first Update after 80 s since startup
            // ends the run and names the section it was in.
            if (!done && now > Limit)
            {
                notes.Add("the " + Limit + " s limit was reached in section " + current.name
                          + ": the run was cut short");
                Finish();
            }
        }

        /// <summary>
        /// Press at t 5.0 on frame 300 with hold 0.1 is released at the first Update where now ≥
        /// 5.1 and frame ≥ 302. The frame condition keeps the key down for more than one Update
        /// even when a single frame outlasts the hold.
        /// </summary>
        private void Press(Key k, float hold = 0.1f)
        {
            down.Add(k);
            kbDirty = true;
            // Pressing a key that is already down adds a second release; the first one due
            // releases the key.
            releases.Add((Time.realtimeSinceStartupAsDouble + hold, frame + 2, k));
        }

        private void PumpKeys(double now)
        {
            // The loop runs backwards so that RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = releases.Count - 1; i >= 0; i--)
                if (releases[i].at <= now && releases[i].frame <= frame)
                {
                    down.Remove(releases[i].key);
                    kbDirty = true;
                    releases.RemoveAt(i);
                }
            if (kbDirty)
            {
                // The state carries the full held set, so it replaces the whole keyboard; an empty
                // set means all keys are up.
                InputSystem.QueueStateEvent(kb, new KeyboardState(new List<Key>(down).ToArray()));
                kbDirty = false;
            }
        }

        private IEnumerator Shot(string name)
        {
            // The capture waits until the frame has been rendered, so the image matches the frame
            // that was just timed.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            // The read-back ran between two frames and the Update after it included it.
            skipNext = true;
            GameFlow gf = GameFlow.Instance;
            RunManager rm = RunManager.Instance;
            // Reads like "MainMenu, Riding, t 42.10 s, section riding"; it falls back to "no
            // GameFlow" and leaves out the mode when there is no RunManager.
            string label = (gf != null ? gf.Place.ToString() : "no GameFlow")
                + (rm != null ? ", " + rm.Mode : "")
                + ", t " + Time.realtimeSinceStartupAsDouble.ToString("0.00",
                    CultureInfo.InvariantCulture) + " s, section " + current.name;
            shots.Add((string.Format(CultureInfo.InvariantCulture, "{0:00}-{1}",
                shots.Count + 1, name), tex, label));
        }

        private IEnumerator Wait(float seconds)
        {
            // This uses real time, so timeScale and pauses do not stretch waits. The loop also
            // ends once done is set, so the script unwinds quickly after a time-limit Finish.
            double end = Time.realtimeSinceStartupAsDouble + seconds;
            while (Time.realtimeSinceStartupAsDouble < end && !done) yield return null;
        }

        /// <summary>
        /// Returns at once when cond is already true. On a timeout it only adds a note and lets the
        /// caller carry on, so callers that depend on the state must check it again.
        /// </summary>
        private IEnumerator Until(Func<bool> cond, float timeout, string what)
        {
            double end = Time.realtimeSinceStartupAsDouble + timeout;
            while (!cond())
            {
                if (done) yield break;
                if (Time.realtimeSinceStartupAsDouble > end)
                {
                    notes.Add("gave up waiting for " + what + " after "
                              + timeout.ToString("0.#", CultureInfo.InvariantCulture) + " s");
                    yield break;
                }
                yield return null;
            }
        }

        private IEnumerator Sweep(string name)
        {
            if (sweep == null) yield break;
            // Each scale settles 0.7 s and is then held 2 s; afterwards the tuned scale and
            // upscaler come back.
            foreach (float sc in sweep)
            {
                RenderScale.Set(sc, sweepFilter);
                Begin(name + "-settle");
                yield return Wait(0.7f);
                Begin(name + "@" + sc.ToString("0.##", CultureInfo.InvariantCulture));
                yield return Wait(2f);
            }
            // Restores the tuned scale and upscaler, not the sweep's filter, before the script
            // goes on.
            RenderScale.Set(RenderScale.Tuning.renderScale, RenderScale.Tuning.upscaler);
            Begin(name + "-settle");
            yield return Wait(0.7f);
        }

        private static GameFlow Flow => GameFlow.Instance;
        /// <summary>
        /// Flow and Model are null-checked first because this is polled from the very first frames,
        /// before the menu exists.
        /// </summary>
        private static bool AtMain => Flow != null && Flow.Model != null
            && Flow.Place == Place.MainMenu;

        private IEnumerator WipeShots(string name)
        {
            // Waiting for "not Running" alone reads a wipe that has not begun yet as the
            // whole story: wait for it to start first, then shoot inside it at three
            // points of its own time.
            yield return Until(() => PictureWipe.Running, 2f, name + " to start");
            wipesSeen = PictureWipe.Count;
            // Thresholds on PictureWipe.Current.Time, taken in order with at most one shot each;
            // when a shot's coroutine returns, the loop checks the next threshold at once.
            float[] at = { 0.08f, 0.19f, 0.30f };
            int shoot = 0;
            while (PictureWipe.Running && shoot < at.Length && !done)
            {
                PictureWipe w = PictureWipe.Current;
                if (w != null && w.Time >= at[shoot])
                {
                    yield return Shot(name + "-wipe-" + (shoot + 1));
                    shoot++;
                }
                else yield return null;
            }
            // Fewer than three shots means Running turned false, or the run finished, before a
            // threshold was reached.
            if (shoot < at.Length)
                notes.Add(name + ": " + shoot + " of 3 wipe shots (the wipe ended first)");
            yield return Until(() => !PictureWipe.Running, 3f, name + " to end");
        }

        private IEnumerator Script()
        {
            // The frameCount condition makes sure a few frames have passed, even if the menu is
            // ready at once.
            yield return Until(() => AtMain && Time.frameCount > 5, 40f, "the main menu");
            // Until returns on a timeout too, so the state is tested again here.
            if (!AtMain)
            {
                notes.Add("the main menu never came: stopped");
                Finish();
                yield break;
            }
            yield return null;
            // -wcStation: go to the station and film it, instead of the menu's own pass.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), StationFlag) >= 0)
            {
                yield return StationScript();
                Finish();
                yield break;
            }

            // A quiet menu stretch of about 5.5 s, with shots at its start and end. Frames from 2
            // s onward also form the steady row.
            Begin("shop-main", steadyAfter: 2);
            yield return Wait(0.5f);
            yield return Shot("shop-main-start");
            yield return Wait(5f);
            yield return Shot("shop-main-end");
            yield return Sweep("shop-main");

            Begin("gear");
            // Keys go 0.3 s apart; what each one does is up to the menu code. Only reaching
            // RiderAndGear is checked.
            Press(Key.S, 0.1f);
            yield return Wait(0.3f);
            Press(Key.Enter, 0.1f);
            yield return Until(() => Flow.Place == Place.RiderAndGear, 2f, "the rider screen");
            yield return Wait(0.3f);
            Press(Key.E, 0.1f);
            yield return Wait(0.3f);
            Press(Key.D, 0.1f);
            yield return Wait(0.3f);
            Press(Key.S, 0.1f);
            yield return Wait(1f);
            yield return Shot("gear-goggles");
            yield return Wait(2.5f);
            yield return Shot("gear-goggles-end");
            yield return Sweep("gear");

            yield return Wait(0.5f);
            Begin("back");
            // Escape is pressed at most six times and stops once the main menu is back; W is then
            // pressed at most six times, until MenuFocus is 0.
            for (int i = 0; i < 6 && !AtMain && !done; i++)
            {
                Press(Key.Escape, 0.1f);
                yield return Wait(0.4f);
            }
            for (int i = 0; i < 6 && Flow.Model.MenuFocus != 0 && !done; i++)
            {
                Press(Key.W, 0.1f);
                yield return Wait(0.25f);
            }
            yield return Wait(0.6f);
            yield return Shot("back-main");

            Begin("wipe-in");
            // Space starts the ride from the main menu; WipeShots then films the wipe under the
            // name "ride".
            Press(Key.Space, 0.1f);
            yield return WipeShots("ride");

            Begin("riding", steadyAfter: 2);
            yield return Wait(0.2f);
            RunManager run = RunManager.Instance;
            if (run == null || run.Mode != RunMode.Riding)
                notes.Add("not riding after RIDE: " + (run != null ? run.Mode.ToString() : "no RunManager"));

            // Ride for 12 s: five pushes first, then steer right and left in turn.
            double rideStart = Time.realtimeSinceStartupAsDouble;
            // With short frames, pushes come at about 0, 0.6, 1.2, 1.8 and 2.4 s. Steering starts
            // at 3.2 s, held 0.5 s every 1.0 s, D first and then A, alternating. Shots come at
            // 1.5, 6 and 11.3 s.
            int pushes = 0, shotAt = 0;
            float[] shotTimes = { 1.5f, 6f, 11.3f };
            Key steer = Key.D;
            double nextPush = rideStart, nextSteer = rideStart + 3.2;
            while (Time.realtimeSinceStartupAsDouble - rideStart < 12 && !done)
            {
                double now = Time.realtimeSinceStartupAsDouble;
                double el = now - rideStart;
                // The else-if keeps pushes and steering from firing in the same step, and steering
                // waits for all five pushes even after 3.2 s.
                if (pushes < 5 && now >= nextPush)
                {
                    Press(Key.E, 0.1f);
                    pushes++;
                    nextPush = now + 0.6;
                }
                else if (pushes >= 5 && now >= nextSteer)
                {
                    Press(steer, 0.5f);
                    steer = steer == Key.D ? Key.A : Key.D;
                    nextSteer = now + 1.0;
                }
                if (shotAt < shotTimes.Length && el >= shotTimes[shotAt])
                {
                    // The ride loop stops while the capture coroutine runs and resumes on the next
                    // frame.
                    yield return Shot("riding-" + (shotAt + 1));
                    shotAt++;
                }
                yield return null;
            }
            yield return Sweep("riding");
            // Mode is read again after the sweep, which can add several seconds of riding.
            if (run != null && run.Mode != RunMode.Riding)
                notes.Add("the run was in " + run.Mode + " at the end of the riding section");
            // If the run has already ended, the pause path cannot apply, so the results screen is
            // left with Escape instead.
            if (run != null && run.Mode == RunMode.Results)
            {
                Begin("results");
                notes.Add("the run reached its results before the pause: left through the results");
                yield return Wait(1f);
                yield return Shot("results");
                Press(Key.Escape, 0.1f);
                yield return Until(() => AtMain, 2f, "the main menu from the results");
                yield return WipeShots("menu-from-results");
            }
            else
            {
                Begin("pause");
                Press(Key.Escape, 0.1f);
                yield return Until(() => run != null && run.Mode == RunMode.Paused, 2f,
                    "the pause");
                yield return Wait(1f);
                yield return Shot("pause");
                yield return Wait(1.7f);
                // S moves the pause focus at most five times, until MainMenu is focused. The menu
                // must be open, and the loop stops if the run has ended.
                for (int i = 0; i < 5 && run != null && run.Menu.IsOpen
                     && run.Menu.Focus != PauseMenu.Item.MainMenu && !done; i++)
                {
                    Press(Key.S, 0.1f);
                    yield return Wait(0.25f);
                }
                Begin("wipe-out");
                Press(Key.Enter, 0.1f);
                yield return WipeShots("menu");
            }
            // The steady row here counts frames from 1 s after the return.
            Begin("shop-return", steadyAfter: 1);
            yield return Wait(0.5f);
            yield return Shot("shop-return-1");
            yield return Wait(2.5f);
            yield return Shot("shop-return-2");
            if (!AtMain)
                notes.Add("not on the main menu at the end (" + (Flow != null ? Flow.Place.ToString() : "no GameFlow") + ")");
            Finish();
        }

        private IEnumerator StationScript()
        {
            // Waits for JitWarm.Done, then one more second, so that compilation is not filmed as
            // station frames.
            yield return Until(() => JitWarm.Done, 20f, "the code compiled ahead");
            yield return Wait(1f);
            Begin("station-down", steadyAfter: -1);
            Flow.GoDownstairs();
            yield return Wait(1.5f);
            // Leaving early returns to Script, which still calls Finish, so the report is written
            // with this note.
            if (Flow.Place != Place.Station)
            {
                notes.Add("not in the station after going down (" + Flow.Place + ")");
                yield break;
            }
            Begin("station-main", steadyAfter: 1);
            yield return Wait(5f);
            yield return Shot("station-main");
            yield return Wait(5f);
            Press(Key.Enter, 0.1f);
            Begin("station-board", steadyAfter: 1.5f);
            yield return Wait(5f);
            yield return Shot("station-board");
            yield return Wait(5f);
            Press(Key.Escape, 0.1f);
            yield return Wait(1.2f);
            Press(Key.DownArrow, 0.1f);
            yield return Wait(0.3f);
            Press(Key.Enter, 0.1f);
            Begin("station-booth", steadyAfter: 1.5f);
            yield return Wait(5f);
            yield return Shot("station-booth");
            yield return Wait(5f);
            Press(Key.Escape, 0.1f);
            yield return Wait(1.2f);
            // Each of the three rooms before this gets 5 s, a shot and 5 s more. Here the train is
            // called and filmed 6 s and 10 s later.
            NorvaLor.Station.StationLook.TrainAt(1f);
            Begin("station-train", steadyAfter: -1);
            yield return Wait(6f);
            yield return Shot("station-train-coming");
            yield return Wait(4f);
            yield return Shot("station-train-in");
        }

        private void Finish()
        {
            // Both the time limit in Update and the end of the script reach here; only the first
            // call writes anything.
            if (done) return;
            done = true;
            // Until this point nothing but the folders has been written to dir.
            string d = dir;
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder w = new StringBuilder();
            w.Append("WINDOW CHECK " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", inv) + "\n");
            Resolution res = Screen.currentResolution;
            Camera cam = Camera.main;
            w.Append("device: " + SystemInfo.graphicsDeviceType + ' ' + SystemInfo.graphicsDeviceName
                     + ", " + SystemInfo.processorType + ", " + SystemInfo.systemMemorySize + " MB\n");
            w.Append("window: Screen " + Screen.width + 'x' + Screen.height + " px, fullscreen "
                     + Screen.fullScreen + " (" + Screen.fullScreenMode + "), dpi "
                     + Screen.dpi.ToString("0.#", inv) + ", display "
                     + res.width + 'x' + res.height + " @ "
                     + res.refreshRateRatio.value.ToString("0.#", inv) + " Hz\n");
            if (cam != null)
                w.Append("main camera: " + cam.pixelWidth + 'x' + cam.pixelHeight
                         + " px, scaled " + cam.scaledPixelWidth + 'x' + cam.scaledPixelHeight
                         + ", HDR " + cam.allowHDR + ", MSAA " + cam.allowMSAA + "\n");
            w.Append("render scale " + RenderScale.AppliedScale.ToString("0.##", inv)
                     + ", upscaler " + RenderScale.AppliedUpscaler
                     + (sweep != null ? ", sweep " + string.Join(",", Array.ConvertAll(sweep,
                            v => v.ToString("0.##", inv))) + ' ' + sweepFilter : "")
                     + "\n");
            w.Append("sync: vSyncCount " + QualitySettings.vSyncCount + ", targetFrameRate "
                     + Application.targetFrameRate + ", quality " + QualitySettings.names[QualitySettings.GetQualityLevel()]
                     + ", frame timing " + (timingOn ? "on" : "OFF") + "\n");
            w.Append("process: " + Time.realtimeSinceStartupAsDouble.ToString("0.0", inv)
                     + " s at the end; " + skipped + " frames after a screenshot's read-back left out of the numbers\n\n");
            w.Append("FRAME TIME (ms, the whole frame between two Updates, vsync wait included)\n"
                     + "section               frames     mean      p95      p99    worst   >16.7   >33.3\n");
            foreach (Section s in sections)
                if (s.ms.Count > 0)
                {
                    // Each section with samples gets a row; a steady subset adds a second row
                    // labelled like "riding after 2s".
                    w.Append("ROW " + FrameRow.Of(s.ms).Line(s.name) + '\n');
                    if (s.steadyAfter >= 0 && s.steadyMs.Count > 0)
                        w.Append("ROW " + FrameRow.Of(s.steadyMs).Line(
                            s.name + " after " + s.steadyAfter.ToString("0.#", inv) + "s") + '\n');
                }
            w.Append("\nUNITY FRAME TIMING (ms; arrives a few frames late, so a section's edge "
                     + "holds its neighbour's frames)\n");
            w.Append("section               frames  cpuFrame  cpuMain  cpuRend  gpuMean   gpu p95  gpu worst\n");
            foreach (Section s in sections)
                if (s.cpu.Count > 0)
                {
                    FrameRow g = FrameRow.Of(s.gpu);
                    // Pad widths match the header columns above: 22 for the name, then 6, 10, 9
                    // and 9.
                    w.Append("TIM " + s.name.PadRight(22) + s.cpu.Count.ToString(inv).PadLeft(6)
                             + FrameRow.Of(s.cpu).mean.ToString("0.00", inv).PadLeft(10)
                             + FrameRow.Of(s.cpuMain).mean.ToString("0.00", inv).PadLeft(9)
                             + FrameRow.Of(s.cpuRender).mean.ToString("0.00", inv).PadLeft(9)
                             + (s.gpu.Count > 0
                                 ? g.mean.ToString("0.00", inv).PadLeft(9)
                                   + g.p95.ToString("0.00", inv).PadLeft(10)
                                   + g.worst.ToString("0.00", inv).PadLeft(11)
                                 : "      n/a".PadRight(30))
                             + '\n');
                }
            if (!timingOn)
                w.Append("(none: this build has Frame Timing Stats off; build with Tools/unity/window_check.sh --build)\n");
            w.Append("\nRENDER COUNTERS (mean a frame; n/a where the build does not give them)\n"
                     + "section               " + string.Join("  ", Counters) + '\n');
            foreach (Section s in sections)
                if (s.counterFrames > 0)
                {
                    w.Append("CNT " + s.name.PadRight(22));
                    for (int i = 0; i < Counters.Length; i++)
                        w.Append((s.counterSum[i] / s.counterFrames)
                            .ToString("0", inv).PadLeft(Counters[i].Length + 2));
                    w.Append('\n');
                }
            w.Append("\nSHOTS (" + Path.Combine(d, "shots") + ")\n");
            foreach (var s in shots)
                if (s.tex != null)
                    w.Append("SHOT " + s.name + ".png " + s.tex.width + 'x' + s.tex.height + "  " + s.label + '\n');
            w.Append("\nNOTES\n");
            if (notes.Count == 0) w.Append("none\n");
            foreach (string n in notes) w.Append("NOTE " + n + '\n');
            // The text report and the CSVs are written before the PNGs, so a failed encode cannot
            // cost them.
            File.WriteAllText(Path.Combine(d, "window-check.txt"), w.ToString());
            File.WriteAllText(Path.Combine(d, "frames.csv"), csv.ToString());
            File.WriteAllText(Path.Combine(d, "timings.csv"), timingsCsv.ToString());
            foreach (var s in shots)
                if (s.tex != null)
                {
                    // A failed encode or write is logged for that shot alone; later shots are
                    // still saved.
                    try { File.WriteAllBytes(Path.Combine(d, "shots", s.name + ".png"),
                              s.tex.EncodeToPNG()); }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[WindowCheck] shot " + s.name + ": " + e.Message);
                    }
                    // Each texture is destroyed whether or not its save worked, since nothing else
                    // holds it.
                    UnityEngine.Object.Destroy(s.tex);
                }
            // Written last, so its presence shows that every earlier file was written.
            File.WriteAllText(Path.Combine(d, "done.txt"), "done\n");
            Debug.Log("[WindowCheck] done: " + Path.Combine(d, "window-check.txt"));
            // Ends the process; in the editor, Application.Quit does not stop play mode.
            Application.Quit();
        }
    }
}
