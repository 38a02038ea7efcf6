using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using NorvaLor.Station;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The tour of the menu: a plan, read from a file, played frame by frame at sixty frames a
    /// second into the running game through a virtual keyboard and pad. Its checks and stills
    /// go into an output folder. A line of the plan is the seconds into the run, then the verb,
    /// then what the verb is asked; `#` starts a comment.
    ///
    ///   0.00  press  space          a key or a pad button (pad.a, pad.start ...) held for a
    ///                               thirtieth of a second, or for the seconds a second word gives
    ///   1.00  stick  0 1 0.5        the left stick held that long; `rstick` holds the right one
    ///   2.00  wait   attract 30     the plan waits until the check holds or the seconds pass
    ///                               (`30r`: seconds of real time)
    ///   3.00  expect title          the check must hold now
    ///   4.00  type   roam           each character typed as its key and its text
    ///   5.00  walkto 12.6 7.0 4     steer the walk to that place, relative to the station, for at
    ///                               most that long; `quick` as a fourth word holds the right trigger
    ///   6.00  turn   90 1           turn the walker that many degrees over that many seconds
    ///   7.00  ridelane trace.txt    steer along the lanes a trace recorded
    ///   8.00  capture side          the walk capture camera: side, behind, front, sideleft, board,
    ///                               boardtop, boardtail, or none
    ///   9.00  stride NAME           eight stills across one stride
    ///   9.00  solephases NAME       the left sole at heelstrike, midstance and toeoff
    ///   9.00  soles  NAME           both soles, once both are on the floor
    ///  10.00  frames on DIR 60      a JPG every second frame (every frame with `60`) into DIR;
    ///                               `frames off` stops it
    ///  11.00  fixture DIR           copy a folder beside the plan onto the tape shelf
    ///  12.00  station list          how the station is picked: by its list or by walking
    ///  13.00  family NAME           the HUD's control family
    ///  14.00  layout                the view checks its own layout
    ///  15.00  bail                  the rider bails
    ///  16.00  shot NAME             a PNG of the game's camera, and of the window when there is one
    ///  17.00  end                   the tour is over
    ///
    /// `ifrow music STEP` runs the step only where the menu's file has a MUSIC row; elsewhere the
    /// result gets a SKIP line and nothing is done. The result is result.txt, whose last line is
    /// RESULT PASS or RESULT FAIL.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed partial class MenuTour : MonoBehaviour
    {
        /// <summary>
        /// The plan's frames a second. Plan seconds become frames by multiplying by this.
        /// </summary>
        public const int Rate = 60;
        public static ExtraCheck Extra;
        /// <summary>
        /// The default hold is two frames at Rate.
        /// </summary>
        public const float PressHold = 1f / 30f;

        public struct Step
        {
            public float t;          // seconds from the start of the run
            public string verb;      // press, expect, wait, shot ...
            public string[] args;    // what the verb is asked
            public string rest;      // the rest of the line, for `type` and the result
            public int line;
            public string guard;     // a row the step waits on: `ifrow music press h` runs only where the file has it

            public override string ToString()
            {
                return t.ToString("0.###", CultureInfo.InvariantCulture) + " "
                     + (guard != null ? "ifrow " + guard + " " : "") + verb + (rest.Length > 0 ? " " + rest : "");
            }
        }

        public delegate bool ExtraCheck(string what, string want, out bool ok, out string said);

        readonly HashSet<Key> down = new HashSet<Key>();
        /// <summary>
        /// A release falls due on its frame. `axis` marks a stick, with Key.RightBracket for the
        /// right one. Otherwise a button marks the pad and no button the keyboard.
        /// </summary>
        readonly List<(int frame, Key key, GamepadButton? button, bool axis)> releases
            = new List<(int, Key, GamepadButton?, bool)>();
        readonly List<(int frame, char c)> typing = new List<(int, char)>();
        float waitStarted = -1f;
        readonly StringBuilder result = new StringBuilder();
        List<Step> steps;
        string dir;
        Keyboard kb;
        Gamepad pad;
        GamepadState padState;
        bool kbDirty, padDirty;

        int frame;       // frames passed since the run started
        /// <summary>
        /// Grows by one frame for each frame a wait holds, and is subtracted from the frame clock
        /// in Now.
        /// </summary>
        float offset;    // seconds the plan's clock was held back by waits
        int next;
        OffscreenCapture capture;
        int passed, failed;
        int popRun = -1;        // the run the count is for
        int poppedThisRun;      // takeoffs that popped in this run
        RiderController hookedRider;   // the controller a takeoff is counted against

        string tourDir;     // where the plan is; a fixture is named relative to it
        int skipped;        // steps a row's absence made not pressed
        string framesDir = "frames";
        bool framesOn;
        int framesWritten;
        int framesEvery = 2;             // one recorded frame in this many; 2 is a 30 fps movie, while 1 is a 60 fps one
        string strideName;  // `stride NAME`: the walk still across one stride
        string solesName;   // `soles NAME`: the two soles on the floor
        string phaseName;   // `solephases NAME`: the left sole at each phase
        int phaseNext;      // the phase point the next phase still waits on
        float phasePrev;    // the walk's phase the frame before this one
        int strideNext;     // the stride still the next to be taken, until all eight have been
        readonly List<float> laneZ = new List<float>(), laneX = new List<float>(); // the trace's lanes, with "now" the start
        float stridePrev;
        bool steering;      // a leg the tour steers to a place, until it is there or its time is up
        bool steerQuick;    // the leg holds the right trigger
        int legFrom;        // frame the leg began
        int legLine;        // its plan line, for the result
        float legPath;      // the path walked meanwhile, metres
        Vector2 legLast;    // the walker where the last frame left it
        bool legHave;
        Vector2 steerTo;    // the place, relative to the station
        int steerUntil;     // frame the leg ends

        // `turn BY SECONDS` turns the walker, and `ridelane trace.txt` steers along the lanes a trace
        // recorded — each lane until its z is crossed.
        float turnPerFrame; // the yaw added each frame the turn runs
        int turnFrames;     // the frames still to turn
        bool laneRiding;    // the lanes are steered while this is on
        int laneUntil;      // the frame the lane steering stops

        /// <summary>
        /// This must run before Start. Without a parsed plan, Start does nothing.
        /// </summary>
        public void Configure(string file, string outDir)
        {
            dir = outDir;
            tourDir = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(dir);
            string text = null;
            try { text = File.ReadAllText(file); }
            catch (Exception e) { Abort("the tour " + file + " was not read: " + e.Message); return; }
            steps = Parse(text, out var error);
            if (steps == null) { Abort("the tour " + file + ": " + error); return; }
            Debug.Log("[Tour] " + steps.Count + " steps from " + file + " into " + dir);
            result.Append("# the menu's tour, ").Append(file).Append('\n');
        }

        void Abort(string why)
        {
            Debug.LogError("[Tour] " + why);
            // Without an output folder the result goes into the working folder.
            try { File.WriteAllText(Path.Combine(dir ?? ".", "result.txt"), "FAIL start: " + why + "\nRESULT FAIL\n"); }
            catch (Exception) { }
            // Exit code 2 tells a tour that could not start from one that ran and failed (1) or
            // passed (0).
            Application.Quit(2);
        }

        /// <summary>
        /// The plan, in the order it is played; a line is a moment, a verb, and what the
        /// verb is asked.
        /// </summary>
        public static List<Step> Parse(string text, out string error)
        {
            error = null;
            var steps = new List<Step>();
            // Carriage returns are dropped, so a plan saved with Windows line endings parses the
            // same.
            var lines = text.Replace("\r", "").Split('\n');
            for (int l = 0; l < lines.Length; l++)
            {
                string line = lines[l];
                // Everything after a `#` is a comment, so a `#` cannot appear in a step's words,
                // nor in text to type.
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // The invariant culture reads 1.5 the same on any system locale.
                if (words.Length < 2 || !float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                { error = "line " + (l + 1) + ": \"" + lines[l].Trim() + "\" is not SECONDS VERB ARGS"; return null; }
                string guard = null;
                if (words[1].ToLowerInvariant() == "ifrow")
                {
                    // `ifrow music press h`: runs only where the menu's file has the row; a file without it is not that
                    // and nothing is pressed (SKIP in the result), so a tour runs on a file before and after the publish.
                    if (words.Length < 4 || words[2] != "music")
                    { error = "line " + (l + 1) + ": \"ifrow\" takes a row (music) and a step"; return null; }
                    // A wait is handled in Run and never reaches Do, where the guard is looked at,
                    // so a guard on a wait would not be kept.
                    if (words[3].ToLowerInvariant() == "wait")
                    { error = "line " + (l + 1) + ": a \"wait\" cannot be guarded"; return null; }
                    guard = words[2];
                    // The line is rebuilt without `ifrow music`, so the verb, the args and the
                    // rest all come from the guarded step, as if it were written alone.
                    line = words[0] + " " + string.Join(" ", words, 3, words.Length - 3);
                    words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                }
                string verb = words[1].ToLowerInvariant();
                // The search for the verb starts after the time word, so a verb whose text also
                // occurs in the time word is not found there. The rest is cut from the line
                // itself, so the spacing inside it survives, and `type` types those spaces.
                string rest = line.Substring(line.IndexOf(words[1], words[0].Length, StringComparison.Ordinal) + words[1].Length).Trim();
                var args = new string[words.Length - 2];
                Array.Copy(words, 2, args, 0, args.Length);
                switch (verb)
                {
                    case "press":
                        if (args.Length == 0)
                        { error = "line " + (l + 1) + ": \"" + verb + "\" needs words after it"; return null; }
                        if (verb == "press" && !TryKey(args[0], out _, out _))
                        { error = "line " + (l + 1) + ": no key or pad button \"" + args[0] + "\""; return null; }
                        break;
                    case "wait":
                    case "shot":
                    case "type":
                    case "fixture":
                    case "frames":
                    case "station":
                    case "family":
                    case "ridelane":
                    case "expect":
                    case "soles":
                    case "stride":
                    case "solephases":
                        if (args.Length == 0)
                        { error = "line " + (l + 1) + ": \"" + verb + "\" needs words after it"; return null; }
                        break;
                    case "stick":
                    case "rstick":
                    case "walkto":
                    case "capture":
                    case "turn":
                    case "layout":
                    case "bail":
                    case "end": break;
                    default:
                        error = "line " + (l + 1) + ": no verb \"" + words[1] + "\""; return null;
                }
                steps.Add(new Step { t = t, verb = verb, args = args, rest = rest, line = l + 1, guard = guard });
            }
            // Steps at the same moment keep their file order through the line number, since
            // List.Sort alone does not keep the order of equal items.
            steps.Sort((a, b) => a.t != b.t ? a.t.CompareTo(b.t) : a.line.CompareTo(b.line));
            return steps;
        }

        /// <summary>
        /// A name the plan uses for a key (the Key names) or a pad button (`pad.` and the
        /// GamepadButton names).
        /// </summary>
        public static bool TryKey(string name, out Key key, out GamepadButton? button)
        {
            key = Key.None; button = null;
            if (name.StartsWith("pad.", StringComparison.OrdinalIgnoreCase))
            {
                if (Enum.TryParse(name.Substring(4), true, out GamepadButton b)) { button = b; return true; }
                return false;
            }
            // Key.None parses as a name, but it is refused because it is not a key to press.
            return Enum.TryParse(name, true, out key) && key != Key.None;
        }

        // The key a typed character is pressed with: letters, digits, space and minus;
        // None for the rest.
        public static Key KeyOf(char c)
        {
            c = char.ToUpperInvariant(c);
            // The letters are taken as one run from Key.A, and the digits 1 to 9 as one run from
            // Digit1. Zero is mapped on its own.
            if (c >= 'A' && c <= 'Z') return Key.A + (c - 'A');
            if (c >= '1' && c <= '9') return Key.Digit1 + (c - '1');
            if (c == '0') return Key.Digit0;
            if (c == ' ') return Key.Space;
            if (c == '-') return Key.Minus;
            return Key.None;
        }

        float Now => frame / (float)Rate - offset;

        void Start()
        {
            // When Configure failed, Abort has already asked to quit and there is nothing to play.
            if (steps == null) return;
            // frames at the plan's rate, input kept when the window loses focus, and the
            // virtual keyboard and pad the plan presses
            Time.captureFramerate = Rate;
            Application.runInBackground = true;
            // Events from the virtual devices are still taken while the window is out of focus.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            kb = InputSystem.AddDevice<Keyboard>("TourKeyboard");
            pad = InputSystem.AddDevice<Gamepad>("TourPad");
            // The virtual devices are made current, so code reading the current keyboard or pad
            // reads the ones the plan presses.
            kb.MakeCurrent();
            pad.MakeCurrent();
            padState = default;
            var size = LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080));
            capture = new OffscreenCapture(size.x, size.y);
            Debug.Log("[Tour] a virtual keyboard (" + kb.name + ") and pad (" + pad.name + ") added; stills "
                      + size.x + "x" + size.y);
            StartCoroutine(Run());
        }

        static string Arg(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        void OnDestroy()
        {
            capture?.Dispose();
            if (hookedRider != null) hookedRider.Takeoff -= OnTakeoff;
            if (kb != null && kb.added) InputSystem.RemoveDevice(kb);
            if (pad != null && pad.added) InputSystem.RemoveDevice(pad);
        }

        void OnTakeoff(int segment)
        {
            if (RunManager.Instance != null && hookedRider != null && hookedRider.LastTakeoffPopped)
                poppedThisRun++;
        }

        IEnumerator Run()
        {
            var end = new WaitForEndOfFrame();
            while (true)
            {
                yield return end;
                frame++;
                WatchRun();
                // The list runs backwards so RemoveAt does not skip the entry after a removed one.
                for (int i = releases.Count - 1; i >= 0; i--)
                    if (releases[i].frame <= frame)
                    {
                        if (releases[i].axis)
                        {
                            // An axis release carries Key.RightBracket for the right stick and
                            // anything else for the left. The whole stick is zeroed, including any
                            // value a later step set on it.
                            if (releases[i].key == Key.RightBracket) padState.rightStick = Vector2.zero;
                            else padState.leftStick = Vector2.zero;
                            padDirty = true;
                        }
                        else if (releases[i].button.HasValue) { padState = padState.WithButton(releases[i].button.Value, false); padDirty = true; }
                        else { down.Remove(releases[i].key); kbDirty = true; }
                        releases.RemoveAt(i);
                    }
                // each character a form is told is a key held for two frames, and its text
                for (int i = typing.Count - 1; i >= 0; i--)
                    if (typing[i].frame <= frame)
                    {
                        char ch = typing[i].c;
                        Key k = KeyOf(ch);
                        // Each character is held down for two frames and also sent as text, for
                        // controls that read keys and for fields that read text. A character KeyOf
                        // has no key for is sent as text only.
                        if (k != Key.None) { down.Add(k); kbDirty = true; releases.Add((frame + 2, k, null, false)); }
                        InputSystem.QueueTextEvent(kb, ch);
                        typing.RemoveAt(i);
                    }
                bool go = false;
                // The 1e-4 slack lets a step written at 1.00 play on frame 60, even when frame /
                // Rate minus the offset rounds to just under it. Steps due at the same moment all
                // play in this one frame, in the order they were sorted.
                while (next < steps.Count && steps[next].t <= Now + 1e-4f)
                {
                    var s = steps[next];
                    if (s.verb == "wait")
                    {
                        // the plan waits until the check holds or its seconds pass
                        string need = s.args[s.args.Length - 1];
                        bool real = need.EndsWith("r", StringComparison.Ordinal);   // seconds of real time rather than frames
                        if (real) need = need.Substring(0, need.Length - 1);
                        // With the capture frame rate fixed, frame / Rate is game time: 30 waits
                        // 1800 frames however slow they render. `30r` waits on the wall clock
                        // instead.
                        float clock = real ? Time.realtimeSinceStartup : frame / (float)Rate;
                        // One start time serves whichever wait is current. It is reset to -1 when
                        // the wait holds or gives up, so the next wait starts its own count.
                        if (waitStarted < 0) waitStarted = clock;
                        bool hit = Check(s.args, s.args.Length - 1, out string got);
                        float held = clock - waitStarted;
                        // The last word is the limit, and the check is given only the words before
                        // it. A limit that does not parse becomes 30 s.
                        float max = float.TryParse(need, NumberStyles.Float, CultureInfo.InvariantCulture, out float m) ? m : 30f;
                        if (hit) { Report(true, s, got + " after " + held.ToString("0.00", CultureInfo.InvariantCulture) + " s"); waitStarted = -1f; next++; continue; }
                        if (held >= max) { Report(false, s, got + " (gave up after " + max + " s)"); waitStarted = -1f; next++; continue; }
                        // asked for, and not yet there: the plan's clock is held back by a frame
                        offset += 1f / Rate;
                        // Breaking here keeps any later step from playing while an earlier wait
                        // still holds.
                        break;
                    }
                    next++;
                    // Do returns true only for `end`. Any steps after it are never played.
                    if (Do(s)) { go = true; break; }
                }
                Steer();
                CaptureWalk();
                if (framesOn && frame % framesEvery == 0) WriteFrame();
                if (kbDirty)
                {
                    // The keyboard event carries every key still down, not just the change. A key
                    // left out of `down` therefore reads as released.
                    InputSystem.QueueStateEvent(kb, new KeyboardState(new List<Key>(down).ToArray()));
                    kbDirty = false;
                }
                if (padDirty)
                {
                    // Input is queued after this frame's steps, steering and stills, so one event
                    // carries all of the frame's changes. The game reads it in the next frame's
                    // update.
                    InputSystem.QueueStateEvent(pad, padState);
                    padDirty = false;
                }
                // The tour finishes at `end`, or as soon as the last step has played. A leg, a
                // turn or a frame sequence still running stops with it.
                if (go || next >= steps.Count)
                    break;
            }
            Finish();
        }

        void WatchRun()
        {
            var rm = RunManager.Instance;
            if (rm == null) return;
            // The handler is moved to each new rider and taken off the old one, so takeoffs are
            // counted once, against the current rider.
            if (rm.rider != hookedRider)
            {
                if (hookedRider != null) hookedRider.Takeoff -= OnTakeoff;
                hookedRider = rm.rider;
                if (hookedRider != null) hookedRider.Takeoff += OnTakeoff;
            }
            // The popped count starts over whenever the run's id changes.
            if (rm.RunId != popRun) { popRun = rm.RunId; poppedThisRun = 0; }
        }

        bool Do(Step s)
        {
            if (s.guard == "music")
            {
                var flow = GameFlow.Instance;
                if (flow == null || flow.Model == null || !flow.Model.MusicRowInFile)
                {
                    // A skipped step is neither passed nor failed; it is only counted for the
                    // RESULT line.
                    skipped++;
                    string why = "SKIP " + s + " — the menu's file has no MUSIC row (setMusicOn): waits for the publish";
                    result.Append(why).Append('\n');
                    Debug.Log("[Tour] " + why);
                    return false;
                }
            }
            switch (s.verb)
            {
                case "press":
                    TryKey(s.args[0], out var key, out var button);
                    float hold = s.args.Length > 1
                        && float.TryParse(s.args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float h) ? h : PressHold;
                    // The hold becomes whole frames, with a floor of one. The default 1/30 s is 2
                    // frames, and 0.25 s is 15.
                    int frames = Mathf.Max(1, Mathf.RoundToInt(hold * Rate));
                    if (button.HasValue) { padState = padState.WithButton(button.Value, true); padDirty = true; }
                    else { down.Add(key); kbDirty = true; }
                    releases.Add((frame + frames, key, button, false));
                    return false;
                case "stick":
                    float sx = s.args.Length > 0 ? F(s.args[0]) : 0f;
                    float sy = s.args.Length > 1 ? F(s.args[1]) : 0f;
                    float sh = s.args.Length > 2 ? F(s.args[2]) : PressHold;
                    padState.leftStick = new Vector2(sx, sy); padDirty = true;
                    // a hold of no seconds still holds for one frame
                    releases.Add((frame + Mathf.Max(1, Mathf.RoundToInt(sh * Rate)), Key.None, null, true));
                    return false;
                case "rstick":
                    // the look stick, on the right
                    float rx = s.args.Length > 0 ? F(s.args[0]) : 0f;
                    float ry = s.args.Length > 1 ? F(s.args[1]) : 0f;
                    float rh = s.args.Length > 2 ? F(s.args[2]) : PressHold;
                    padState.rightStick = new Vector2(rx, ry); padDirty = true;
                    releases.Add((frame + Mathf.Max(1, Mathf.RoundToInt(rh * Rate)), Key.RightBracket, null, true));  // Key.None would pick the left thumb stick to release
                    return false;
                case "walkto":
                    steerTo = new Vector2(s.args.Length > 0 ? F(s.args[0]) : 0f, s.args.Length > 1 ? F(s.args[1]) : 0f);
                    // Without a third word the leg lasts one second.
                    steerUntil = frame + Mathf.Max(1, Mathf.RoundToInt((s.args.Length > 2 ? F(s.args[2]) : 1f) * Rate));
                    steerQuick = s.args.Length > 3 && s.args[3] == "quick";
                    steering = true;
                    legFrom = frame; legPath = 0f; legHave = false; legLine = s.line;
                    return false;
                case "capture":
                {
                    var flow = GameFlow.Instance;
                    string which = s.args.Length == 0 ? "none" : s.args[0];
                    var kind = which == "side" ? WalkCapture.Side : which == "behind" ? WalkCapture.Behind
                             : which == "front" ? WalkCapture.Front : which == "sideleft" ? WalkCapture.SideLeft
                             : which == "board" ? WalkCapture.Board : which == "boardtop" ? WalkCapture.BoardTop
                             : which == "boardtail" ? WalkCapture.BoardTail : WalkCapture.None;
                    // The capture camera is set only while walking; otherwise the step fails.
                    if (flow == null || flow.Stage == null || !flow.Stage.Walking) { Report(false, s, "not walking"); return false; }
                    flow.Stage.SetCapture(kind);
                    Report(true, s, "the capture camera: " + kind); return false;
                }
                case "ridelane":
                    // the walk's line, along in z: a trace's "lane" steps, each held until its z is crossed
                    string trace = s.args[0];
                    // A relative trace is found beside the plan, not in the working folder.
                    if (!Path.IsPathRooted(trace)) trace = Path.GetFullPath(Path.Combine(tourDir, trace));
                    laneZ.Clear(); laneX.Clear();
                    try
                    {
                        foreach (var ln in File.ReadAllLines(trace))
                        {
                            // A trace line reads `now | lane X` or `z Z | lane X`; any other line
                            // is passed over.
                            var m = System.Text.RegularExpressions.Regex.Match(ln, @"^\s*(now|z\s+(-?[0-9.]+))\s*\|\s*lane\s+(-?[0-9.]+)");
                            if (m.Success) { laneZ.Add(m.Groups[1].Value == "now" ? float.NegativeInfinity : F(m.Groups[2].Value)); laneX.Add(F(m.Groups[3].Value)); }
                        }
                    }
                    catch (Exception e) { Report(false, s, "no lanes read from " + trace + ": " + e.Message); return false; }
                    if (laneX.Count == 0) { Report(false, s, "no \"lane\" steps in " + trace); return false; }
                    // Without a second word the lanes are steered for 240 s.
                    laneUntil = frame + Mathf.Max(1, Mathf.RoundToInt((s.args.Length > 1 ? F(s.args[1]) : 240f) * Rate));
                    laneRiding = true;
                    Report(true, s, laneX.Count + " lanes from " + Path.GetFileName(trace));
                    return false;
                case "turn":
                    // turn BY SECONDS: the walker's facing turned that much over that long
                    turnPerFrame = (s.args.Length > 0 ? F(s.args[0]) : 90f) / Mathf.Max(1f, (s.args.Length > 1 ? F(s.args[1]) : 1f) * Rate);
                    turnFrames = Mathf.Max(1, Mathf.RoundToInt((s.args.Length > 1 ? F(s.args[1]) : 1f) * Rate));
                    return false;
                case "soles":
                    solesName = s.args[0];
                    Report(true, s, "sole close-ups armed: " + solesName); return false;
                case "stride":
                    strideName = s.args[0]; strideNext = -1; stridePrev = -1f;
                    Report(true, s, "eight stills across a stride armed: " + strideName); return false;
                case "solephases":
                    phaseName = s.args[0]; phaseNext = -1; phasePrev = -1f;
                    Report(true, s, "sole close-ups at three phases armed: " + phaseName); return false;
                case "station":
                    GameFlow.StationListByTour = s.args[0] == "list";
                    Report(true, s, "the station by " + (GameFlow.StationListByTour ? "its list" : "walking")); return false;
                case "type":
                    // each character a form's field is given, one every four frames
                    for (int ci = 0; ci < s.rest.Length; ci++) typing.Add((frame + ci * 4, s.rest[ci]));
                    return false;
                case "family":
                {
                    var binder = StreetHudBinder.Current;
                    if (!Enum.TryParse(s.args[0], true, out ControlFamily fam))
                    { Report(false, s, "no family \"" + s.args[0] + "\""); return false; }
                    if (binder == null) { Report(false, s, "no HUD binder"); return false; }
                    binder.Keys.SetFamily(fam);
                    // The step passes only if the binder reports the family it was given.
                    Report(binder.Family == fam, s, "the HUD's keys: " + binder.Family);
                    return false;
                }
                case "expect":
                    bool got = Check(s.args, s.args.Length, out string said);
                    Report(got, s, said);
                    return false;
                case "layout":
                {
                    var flow = GameFlow.Instance;
                    var view = flow != null ? flow.View as IMenuLayoutCheck : null;
                    if (view == null || flow.Stage == null || flow.Stage.Camera == null)
                    { Report(false, s, "no view that can check its layout"); return false; }
                    // The view is given a way to render the stage camera offscreen whenever it
                    // wants to look.
                    bool ok = view.CheckLayout(() => capture.Render(flow.Stage.Camera, false), out string detail);
                    Report(ok, s, detail);
                    return false;
                }
                case "frames":
                    framesOn = s.args[0] == "on";
                    // The frame count restarts only with a new folder. Turning frames on again
                    // into the same folder goes on numbering after the last frame.
                    if (framesOn && s.args.Length > 1) { framesDir = s.args[1]; framesWritten = 0; }
                    // Every `frames` step sets the rate again: 60 gives every frame, anything else
                    // every second frame.
                    framesEvery = framesOn && s.args.Length > 2 && s.args[2] == "60" ? 1 : 2;  // 30 a second norm; "60" makes a 60 fps movie
                    if (framesOn) Directory.CreateDirectory(Path.Combine(dir, framesDir));
                    Report(true, s, "frames " + (framesOn ? "on" : "off") + " (" + framesWritten + " written into " + framesDir + ")");
                    return false;
                case "fixture":
                {
                    // a folder beside the plan, copied onto the tape shelf, which is then read again
                    var shelfInstance = NorvaLor.Tapes.TapeShelf.Instance;
                    string srcDir = Path.Combine(tourDir, s.args[0]);
                    if (shelfInstance == null || !Directory.Exists(srcDir)) { Report(false, s, shelfInstance == null ? "no shelf" : "no fixture at " + srcDir); return false; }
                    int copied = NorvaLor.Tapes.TapeShelf.CopyFixture(srcDir, shelfInstance.Folder);
                    shelfInstance.Refresh();
                    // The step passes only if the shelf lists at least one tape after it is read
                    // again.
                    Report(shelfInstance.Entries.Count > 0, s, copied + " files copied onto " + shelfInstance.Folder + ": " + shelfInstance.Entries.Count + " tapes listed");
                    return false;
                }
                case "bail":
                {
                    var rm = RunManager.Instance;
                    if (rm == null || rm.rider == null) { Report(false, s, "no rider"); return false; }
                    if (rm.Mode != RunMode.Riding) { Report(false, s, "not riding (" + rm.Mode + ")"); return false; }
                    rm.rider.Bail(BailReason.Crash);
                    bool failed = rm.rider.State == RideState.Bailed;
                    Report(failed, s, "the rider " + rm.rider.State + " (" + rm.rider.LastBailReason + ")");
                    return false;
                }
                case "shot":
                    Shoot(s);
                    return false;
                case "end":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The walk's stills the plan has armed: a stride in eight, the left sole at three
        /// phases, and both soles once they are on the floor.
        /// </summary>
        void CaptureWalk()
        {
            var flow = GameFlow.Instance;
            if (flow == null || flow.Stage == null || !flow.Stage.Walking || flow.Stage.Camera == null)
                return;
            var pose = flow.Stage.WalkPoseNow;
            if (pose == null) return;
            var cam = flow.Stage.Camera;

            if (strideName != null)
            {
                // eight stills across one stride, heelstrike to the next: the walk's phase goes
                // from zero at a footfall to one at the next
                float ph = pose.Phase;
                // Stills start only once the phase wraps, at a footfall. Setting the previous
                // phase to -1 when armed keeps the arming frame itself from counting as a wrap.
                if (strideNext < 0 && stridePrev >= 0f && ph < stridePrev) strideNext = 0;
                stridePrev = ph;
                // Still n is taken once the phase reaches n/8 (0, 0.125 ... 0.875), at most one
                // per frame. The first is taken only early in the stride, before phase 0.5.
                if (strideNext >= 0 && strideNext < 8 && ph >= strideNext / 8f && (strideNext > 0 || ph < 0.5f))
                {
                    capture.RenderPng(cam, Path.Combine(dir, strideName + "-" + strideNext + ".png"), false);
                    strideNext++;
                    if (strideNext >= 8)
                    {
                        result.Append("STILL ").Append(strideName).Append("-0..7.png: a stride in eight, speed ")
                              .Append(flow.Stage.WalkerNow.Speed.ToString("0.00", CultureInfo.InvariantCulture))
                              .Append(" m/s, ").Append(pose.StepsPerSecond.ToString("0.00", CultureInfo.InvariantCulture))
                              .Append(" steps a second\n");
                        strideName = null;
                    }
                }
            }

            // The sole stills wait for a walk faster than 1 m/s, with soles to measure.
            if (phaseName != null && pose.HasSoles && flow.Stage.WalkerNow.Speed > 1f)
            {
                // the left sole at each phase point (`solephases NAME`), named in its result
                // line: heelstrike, midstance, toeoff — each taken once the phase has crossed its point
                float ph = pose.Phase;
                if (phaseNext < 0 && phasePrev >= 0f && ph < phasePrev) phaseNext = 0;
                phasePrev = ph;
                // Below 0.6 only, so a point the phase passed in this stride waits for the same
                // point in a later stride. The three stills need not come from one stride.
                if (phaseNext >= 0 && phaseNext < PhasePoints.Length && ph >= PhasePoints[phaseNext] && ph < 0.6f
                    && flow.Stage.FeetView(0, out var fp, out var ff, out var fall, 24f))
                {
                    // The game camera is borrowed for the close-up and put back, with its field of
                    // view, before the frame ends.
                    var back = cam.transform.position; var r0 = cam.transform.rotation; float f0 = cam.fieldOfView;
                    cam.transform.SetPositionAndRotation(fp, Quaternion.LookRotation(ff - fp, Vector3.up));
                    cam.fieldOfView = fall;
                    capture.RenderPng(cam, Path.Combine(dir, phaseName + "-" + PhaseNames[phaseNext] + ".png"), false);
                    cam.transform.SetPositionAndRotation(back, r0); cam.fieldOfView = f0;
                    result.Append("STILL ").Append(phaseName).Append('-').Append(PhaseNames[phaseNext]).Append(".png: left sole at phase ")
                          .Append(ph.ToString("0.00", CultureInfo.InvariantCulture)).Append(", lowest point ")
                          .Append(((pose.Sole(0).y - StationRoot.Instance.floorY) * 1000f).ToString("0.0", CultureInfo.InvariantCulture))
                          .Append(" mm over the floor, ").Append(pose.FootInfo(0)).Append('\n');
                    phaseNext++;
                    if (phaseNext >= PhasePoints.Length) phaseName = null;
                }
            }

            // Taken once, on the first frame with both soles down at over 1 m/s. A foot with no
            // view is left out, and the name is still cleared.
            if (solesName != null && pose.HasSoles && !pose.AnyFootUp && flow.Stage.WalkerNow.Speed > 1f)
            {
                // both soles on the floor (`soles NAME`), left and right into
                // NAME-L.png and NAME-R.png
                var back = cam.transform.position; var r0 = cam.transform.rotation; float f0 = cam.fieldOfView;
                var info = new StringBuilder();
                for (int f = 0; f < 2; f++)
                {
                    Vector3 from, at2; float fov;
                    if (!flow.Stage.FeetView(f, out from, out at2, out fov, 26f)) continue;
                    cam.transform.SetPositionAndRotation(from, Quaternion.LookRotation(at2 - from, Vector3.up));
                    cam.fieldOfView = fov;
                    capture.RenderPng(cam, Path.Combine(dir, solesName + (f == 0 ? "-L" : "-R") + ".png"), false);
                    info.Append(f == 0 ? " left" : " right").Append(" sole ")
                        .Append(((pose.Sole(f).y - StationRoot.Instance.floorY) * 1000f).ToString("0.0", CultureInfo.InvariantCulture))
                        .Append(" mm over the floor;");
                }
                cam.transform.SetPositionAndRotation(back, r0); cam.fieldOfView = f0;
                result.Append("STILL ").Append(solesName).Append("-L.png, -R.png: both soles on the floor at speed ")
                      .Append(flow.Stage.WalkerNow.Speed.ToString("0.00", CultureInfo.InvariantCulture)).Append(" m/s;").Append(info).Append('\n');
                solesName = null;
            }
        }

        /// <summary>
        /// `ridelane`: the left stick steers toward the lane the rider's z has reached, until the
        /// lane time is up, there is no run or rider, or the run shows its results.
        /// </summary>
        void SteerLane()
        {
            var run = RunManager.Instance;
            var ctrl = Online.RemoteRiderView.FindPlayer<RiderController>();
            if (frame >= laneUntil || run == null || ctrl == null || run.Mode == RunMode.Results)
            {
                laneRiding = false; padState.leftStick = Vector2.zero; padDirty = true; return;
            }
            var pos = ctrl.transform.position;
            float want = laneX[0];
            // The lane used is the last listed one whose z the rider has passed. The `now` lane
            // has z at minus infinity, so it holds from the start.
            for (int i = 0; i < laneZ.Count; i++) if (pos.z >= laneZ[i]) want = laneX[i];
            var velH = new Vector3(ctrl.Velocity.x, 0f, ctrl.Velocity.z);
            // Below 1 m/s the heading gives the direction instead of the velocity.
            if (velH.magnitude < 1f) velH = new Vector3(ctrl.Heading.x, 0f, ctrl.Heading.z);
            // The aim is a point 9 m further along z, at the lane's x. The angle is signed about
            // the up axis.
            float err = Vector3.SignedAngle(velH.normalized, new Vector3(want - pos.x, 0f, 9f).normalized, Vector3.up);
            // Twelve degrees off gives a full stick: 6° is 0.5, and anything past 12° is clamped
            // to ±1.
            padState.leftStick = new Vector2(Mathf.Clamp(err / 12f, -1f, 1f), 0f);
            padDirty = true;
        }

        void Steer()
        {
            if (laneRiding) SteerLane();
            // the turn runs for the frames it was asked
            if (turnFrames > 0)
            {
                turnFrames--;
                var flow2 = GameFlow.Instance;
                if (flow2 != null && flow2.Stage != null && flow2.Stage.Walking)
                    flow2.Stage.WalkerNow.Yaw = Mathf.Repeat(flow2.Stage.WalkerNow.Yaw + turnPerFrame, 360f);
            }
            if (!steering) return;
            var flow = GameFlow.Instance;
            var root = StationRoot.Instance;
            bool gone = frame >= steerUntil || flow == null || flow.Stage == null || !flow.Stage.Walking || root == null;
            var held = Vector2.zero;
            if (!gone)
            {
                var anchor = root.transform.position;
                var walker = flow.Stage.WalkerNow.Position;
                var offsetTiles = new Vector2(anchor.x + steerTo.x - walker.x, anchor.z + steerTo.y - walker.y);
                // Within 0.15 m of the place the leg counts as there and ends.
                if (offsetTiles.magnitude < 0.15f) gone = true;   // there
                else
                {
                    // the offset along the world's axes, onto the walk camera's yaw
                    float yrad = flow.Stage.WalkCameraNow.Yaw * Mathf.Deg2Rad;
                    // The walk camera's forward and right on the ground, as (x, z). At yaw 90
                    // forward is +x, so a place straight along +x gives the stick (0, 1).
                    var fwd = new Vector2(Mathf.Sin(yrad), Mathf.Cos(yrad));
                    var right = new Vector2(Mathf.Cos(yrad), -Mathf.Sin(yrad));
                    offsetTiles.Normalize();
                    held = new Vector2(Vector2.Dot(offsetTiles, right), Vector2.Dot(offsetTiles, fwd));
                }
            }
            if (!gone && flow != null && flow.Stage != null && flow.Stage.Walking)
            {
                var walker = flow.Stage.WalkerNow.Position;
                if (legHave) legPath += Vector2.Distance(walker, legLast);
                legLast = walker; legHave = true;
            }
            // `steering` is still true only on the frame the leg ends, so each leg writes one LEG
            // line.
            if (gone && steering && root != null && flow != null && flow.Stage != null && flow.Stage.Walking)
            {
                // a leg the tour walked to a place: how far from it where the tour let go
                var at = root.transform.position;
                var walker = flow.Stage.WalkerNow.Position;
                // 0.16 is wider than the 0.15 that ends a leg, so a leg ended by arriving reads as
                // reached.
                bool reached = Vector2.Distance(walker, new Vector2(at.x + steerTo.x, at.z + steerTo.y)) < 0.16f;
                result.Append("LEG to ").Append(steerTo.x.ToString("0.00", CultureInfo.InvariantCulture))
                      .Append(' ').Append(steerTo.y.ToString("0.00", CultureInfo.InvariantCulture))
                      .Append(steerQuick ? " quick" : " walk").Append(reached ? " reached" : " NOT reached")
                      .Append(" in ").Append(((frame - legFrom) / (float)Rate).ToString("0.00", CultureInfo.InvariantCulture))
                      .Append(" s, path ").Append(legPath.ToString("0.00", CultureInfo.InvariantCulture)).Append(" m, at ")
                      .Append((walker.x - at.x).ToString("0.00", CultureInfo.InvariantCulture)).Append(' ')
                      .Append((walker.y - at.z).ToString("0.00", CultureInfo.InvariantCulture)).Append(" (line ").Append(legLine).Append(")\n");
            }
            if (gone) steering = false;
            // When steering stops the stick is set to zero, and Steer leaves the stick alone from
            // then on until the next walkto.
            padState.leftStick = held;
            // the right trigger is held only while a `quick` leg is steered
            padState.rightTrigger = steering && steerQuick ? 1f : 0f;
            padDirty = true;
        }

        static float F(string w)
        {
            return float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        }

        /// <summary>
        /// The phase points `solephases` takes its stills at, and their names.
        /// </summary>
        static readonly float[] PhasePoints = { 0.01f, 0.20f, 0.45f };
        static readonly string[] PhaseNames = { "heelstrike", "midstance", "toeoff" };

        void WriteFrame()
        {
            var flow = GameFlow.Instance;
            var cam = flow != null && flow.Stage != null && flow.Stage.Camera != null
                ? flow.Stage.Camera : Camera.main;
            if (cam == null) return;
            var tex = capture.Render(cam, flow == null || flow.Stage == null || !flow.Stage.WalkCaptureOn);
            // Five-digit names, 00000.jpg and on, sort in the order the frames were taken.
            File.WriteAllBytes(Path.Combine(dir, framesDir, framesWritten.ToString("00000", CultureInfo.InvariantCulture) + ".jpg"),
                UnityEngine.ImageConversion.EncodeToJPG(tex, 92));
            framesWritten++;
        }

        void Shoot(Step s)
        {
            var flow = GameFlow.Instance;
            var cam = flow != null && flow.Stage != null && flow.Stage.Camera != null
                ? flow.Stage.Camera : Camera.main;
            if (cam == null) { Report(false, s, "no camera for the still"); return; }
            string path = Path.Combine(dir, s.args[0] + ".png");
            capture.RenderPng(cam, path, true);
            var panel = Online.OnlinePanel.Instance;
            if (panel != null && Online.OnlineSession.Current != null)
            {
                var state = panel.StateNow(new Vector2(capture.Width, capture.Height));
                result.Append("PANEL ").Append(s.args[0]).Append(": ").Append(state != null ? state.Name : "none").Append('\n');
                // a bare still of the same screen, wanted by -onlinePanelBare
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-onlinePanelBare") >= 0)
                {
                    Online.OnlinePanel.Bare = true;
                    // The bare flag is turned back off even when the render throws.
                    try { capture.RenderPng(cam, Path.Combine(dir, s.args[0] + "-bare.png"), true); }
                    finally { Online.OnlinePanel.Bare = false; }
                }
            }
            result.Append("STILL ").Append(Now.ToString("0.00", CultureInfo.InvariantCulture))
                  .Append(' ').Append(s.args[0]).Append(".png: ").Append(Where()).Append('\n');
            Debug.Log("[Tour] still " + path + ": " + Where());
            // the window as a whole, beside the camera's own picture, when there is a window
            if (!Application.isBatchMode) StartCoroutine(WindowShot(Path.Combine(dir, s.args[0] + "-window.png")));
        }

        /// <summary>
        /// The game's window, as a PNG, after the frame ends.
        /// </summary>
        IEnumerator WindowShot(string path)
        {
            // The window is read only once the frame has rendered, a frame after the step asked
            // for it.
            yield return new WaitForEndOfFrame();
            var texture = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                File.WriteAllBytes(path, texture.EncodeToPNG());
                result.Append("WINDOW ").Append(Path.GetFileName(path)).Append(": ")
                      .Append(texture.width).Append('x').Append(texture.height).Append('\n');
                Debug.Log("[Tour] the window's frame " + path + " (" + texture.width + "x" + texture.height + ")");
            }
            catch (Exception e) { Debug.LogWarning("[Tour] the window's frame was not saved: " + e.Message); }
            finally { UnityEngine.Object.Destroy(texture); }
        }

        /// <summary>
        /// The game's place, told once and used both in a step's result and a still's.
        /// </summary>
        static string Where()
        {
            var flow = GameFlow.Instance;
            var rm = RunManager.Instance;
            return flow == null || flow.Model == null ? "no menu"
                : flow.Place + (rm != null ? ", run " + rm.RunId + " " + rm.Mode + (rm.Held ? " held" : "") : "")
                  + ", route " + flow.Model.Route;
        }

        /// <summary>
        /// One check of the plan (`expect`, `wait`): the first word names what is looked at, the
        /// words after it, up to count, what it must read (true when none is given), matched
        /// without case. The menu's own are answered here; any other name goes to Extra.
        /// </summary>
        bool Check(string[] args, int count, out string said)
        {
            string what = count > 0 ? args[0] : "";
            string want = count > 1 ? string.Join(" ", args, 1, count - 1) : "true";
            var flow = GameFlow.Instance;
            var model = flow != null ? flow.Model : null;
            var run = RunManager.Instance;
            string actual;
            switch (what)
            {
                case "route": actual = model?.Route.ToString(); break;
                case "place": actual = flow != null ? flow.Place.ToString() : null; break;
                case "tab": actual = model?.Tab.ToString(); break;
                case "focus": actual = model?.MenuFocus.ToString(CultureInfo.InvariantCulture); break;
                case "prompts": actual = model?.Prompts.ToString(); break;
                case "name": actual = model?.Name.Shown; break;
                case "worn": actual = model?.Worn.ToString(); break;
                case "hudSize": actual = model?.Settings.HudSize.ToString("0", CultureInfo.InvariantCulture); break;
                case "volume": actual = model?.Settings.Volume.ToString(CultureInfo.InvariantCulture); break;
                case "sound": actual = model != null ? B(model.Settings.SoundOn) : null; break;
                case "music": actual = model != null ? B(model.Settings.MusicOn) : null; break;
                case "oldHud": actual = model != null ? B(model.Settings.OldHud) : null; break;
                case "held": actual = run != null ? B(run.Held) : null; break;
                case "walking": actual = flow != null && flow.Stage != null ? B(flow.Stage.Walking) : null; break;
                case "station": actual = B(StationLook.Inside); break;
                case "saved": actual = flow != null ? B(File.Exists(flow.SavePath)) : null; break;
                default:
                    if (Extra != null && Extra(what, want, out bool ok, out said)) return ok;
                    said = "no check \"" + what + "\"";
                    return false;
            }
            if (actual == null) { said = what + ": no menu"; return false; }
            said = what + " is " + actual;
            return string.Equals(actual, want, StringComparison.OrdinalIgnoreCase);
        }

        void Report(bool ok, Step s, string said)
        {
            if (ok) passed++; else failed++;
            string line = (ok ? "PASS " : "FAIL ") + s + " — " + said;
            result.Append(line).Append('\n');
            if (ok) Debug.Log("[Tour] " + line);
            else Debug.LogWarning("[Tour] " + line);
        }

        static string B(bool b) => b ? "true" : "false";

        /// <summary>
        /// The screen's size for the tour's own graphics: the window's own, and `-stillSize`'s
        /// only when there is no window, in batch mode.
        /// </summary>
        static Vector2 TourSize()
        {
            if (!Application.isBatchMode) return new Vector2(Screen.width, Screen.height);
            var size = LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080));
            return new Vector2(size.x, size.y);
        }

        void Finish()
        {
            // A pass needs at least one passing check, so a plan with no checks fails. Skipped
            // steps count neither way.
            bool pass = failed == 0 && passed > 0;
            result.Append("RESULT ").Append(pass ? "PASS" : "FAIL")
                  .Append(' ').Append(passed).Append(" passed, ").Append(failed).Append(" failed")
                  .Append(skipped > 0 ? ", " + skipped + " skipped (no MUSIC row in the file)" : "").Append('\n');
            var body = result.ToString();
            File.WriteAllText(Path.Combine(dir, "result.txt"), body);
            Debug.Log("[Tour] done: " + passed + " passed, " + failed + " failed; " + Path.Combine(dir, "result.txt"));
            Application.Quit(pass ? 0 : 1);
        }
    }
}
