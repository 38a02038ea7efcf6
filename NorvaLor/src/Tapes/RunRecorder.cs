using System;
using System.Globalization;
using System.IO;
using NorvaLor.Look;
using NorvaLor.Menu;
using UnityEngine;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// Writes a .tape of every run from reset to finish: the per-tick controls, the occurrences, and full
    /// state checks for the replayer to compare itself against. The tapes go to a "Tapes" folder next to the
    /// save file, or under the persistent data path.
    ///
    /// Only a run that reaches the finish line is written: a bail, a dropped recording (an online round)
    /// or a run the tuning changed under isn't a tape of the game. Nothing is written unless Writes is set.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class RunRecorder : MonoBehaviour
    {
        public static RunRecorder Instance { get; private set; }
        public bool Writes { get; set; }
        public string FolderOverride { get; set; }
        public string LastTapePath { get; private set; }
        public int TapesWritten { get; private set; }

        public static event System.Action<string> TapeWritten;

        RunManager run;
        RiderController rider;
        Rigidbody body;
        RunStory story;

        bool recording;
        int startStep;
        /// <summary>
        /// Invariant while recording: n is the next tick expected and also the count of inputs
        /// stored.
        /// </summary>
        int n, nc;  // ticks then, checks
        RideInputFrame[] inputs = new RideInputFrame[StartTicks];
        TapeCheck[] checks = new TapeCheck[1202];
        Tape head;
        const int StartTicks = 12000;

        /// when it returns true at the reset, the run is not recorded (an online round)
        public static Func<bool> SkipRun;

        public void Attach(RunManager r)
        {
            Instance = this;
            run = r;
            rider = r.rider;
            body = rider.GetComponent<Rigidbody>();
            // Story ticks count from the run's first recorded step.
            story = new RunStory(r, () => TapeClock.Step - startStep);
            r.Restarted += Begin;
            // Multicast handlers run in subscription order. The story subscribed to Finished in
            // its constructor above, so its FINISH line is added before End stops it listening.
            r.Finished += () => End("finish");
            r.HeldNow += () => Discard("held (the main menu)");
            rider.TickInput = OnTick;
        }
        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // The hook is cleared only if it is still this recorder's, so a handler installed
            // since then is left in place.
            if (rider != null && rider.TickInput == (Func<RideInputFrame, RideInputFrame>)OnTick) rider.TickInput = null;
        }

        public bool Recording { get { return recording; } }

        void Begin()
        {
            if (recording) Debug.Log("[Tapes] run restarted: the recording of the last one is dropped" + (story.Bailed ? " (a bail in it)" : ""));
            recording = true;
            story.Clear();
            story.Listening = true;
            // The next step is tick 0, the first one OnTick records.
            startStep = TapeClock.NextStep;
            n = nc = 0;
            // what the run was driven BY, before it's read: the replayer plays the tape back on exactly these
            head = new Tape {
                startStep = startStep, dt = Time.fixedDeltaTime,
                spawn = run.SpawnName,
                spawnPosition = run.CurrentSpawn != null ? run.CurrentSpawn.position : Vector3.zero,
                spawnForward = run.CurrentSpawn != null ? run.CurrentSpawn.forward : Vector3.forward,
                build = Application.version + " " + Application.buildGUID + (Application.isEditor ? " editor" : ""),
                rideTuning = JsonUtility.ToJson(rider.tuning),
                trickTuning = JsonUtility.ToJson(run.tracker.tricks),
                rider = "", wearing = "", mood = ""
            };
            // the rider's looks and the street's mood
            try
            {
                var f = GameFlow.Instance;
                if (f != null && f.Model != null) { head.rider = f.Model.Name.Shown; head.wearing = f.Model.Worn.ToString(); }
                var sl = UnityEngine.Object.FindAnyObjectByType<StreetLook>();
                if (sl != null && sl.Tuning != null) head.mood = sl.Tuning.mood.ToString();
            }
            catch (Exception e) { Debug.Log("[Tapes] the rider's looks were not read: " + e.Message); }
            // SkipRun is checked after the head is built. A skipped run simply stops recording.
            if (SkipRun != null && SkipRun()) Discard("an online round (no tape of it)");
        }
        void Discard(string why)
        {
            if (!recording) return;
            recording = false;
            story.Listening = false;
            Debug.Log("[Tapes] no tape: " + why);
        }

        /// the input of the physics now running (fixed ticks only): recorded every tick, a full state
        /// check every 10 and at the end
        RideInputFrame OnTick(RideInputFrame inp)
        {
            if (!recording) return inp;
            int tick = TapeClock.Step - startStep;
            // A skipped or repeated tick would desync the replay, so the whole run is dropped.
            if (tick != n)
            {
                Discard("tick " + tick + " is not the next one (" + n + ")");
                return inp;
            }
            if (tick == 0)
            {
                // The tuning is re-read at tick 0 because the rider reads it when it starts. End
                // compares against this copy.
                head.rideTuning = JsonUtility.ToJson(rider.tuning);  // the tuning is read when the rider starts
                head.trickTuning = JsonUtility.ToJson(run.tracker.tricks);
                head.rotation = body.rotation;
            }
            // A check is taken every 10 ticks from 0. A 1000-tick run gets 100 here, plus one at
            // the end.
            if (tick % 10 == 0) AddCheck(tick);
            if (TapeState.Dir != null && (tick == 0 || tick == 10))
                TapeState.Write("rec-run" + run.RunId + "-t" + tick, run);
            if (n == inputs.Length)
            {
                Array.Resize(ref inputs, n * 2);
            }
            inputs[n++] = inp;
            return inp;
        }

        void AddCheck(int tick)
        {
            if (nc == checks.Length) Array.Resize(ref checks, nc * 2);
            checks[nc++] = Now(tick, rider, body);
        }

        public static TapeCheck Now(int tick, RiderController rider, Rigidbody body)
        {
            return new TapeCheck
            {
                tick = tick, position = body.position, velocity = rider.Velocity,
                state = rider.State, hasTurn = true, heading = rider.Heading, yawRate = rider.AirYawRate
            };
        }

        /// a replayed run's autopilot ended the run (kind "script" adds an END line to the story)
        public void EndByAutopilot(string kind)
        {
            if (!recording) return;
            if (kind == "script") story.Add("END", 0, "script", "");
            End(kind);
        }

        void End(string kind)
        {
            if (!recording) return;
            recording = false;
            story.Listening = false;
            int tick = TapeClock.Step - startStep;
            // The end must come before the next tick's input is recorded, so the final check and
            // the inputs cover the same ticks.
            if (tick != n)
            {
                Debug.Log("[Tapes] no tape: the end at tick " + tick + " is not the next one (" + n + ")");
                return;
            }
            AddCheck(tick);
            if (kind != "finish" && kind != "script")
            {
                Debug.Log("[Tapes] no tape: the run " + kind);
                return;
            }
            if (story.Bailed)
            {
                Debug.Log("[Tapes] no tape: a bail in the run");
                return;
            }
            // Tuning is compared as JSON text, so any field change rejects the tape.
            if (JsonUtility.ToJson(rider.tuning) != head.rideTuning || JsonUtility.ToJson(run.tracker.tricks) != head.trickTuning)
            {
                Debug.Log("[Tapes] no tape: the tuning changed during the run");
                return;
            }
            if (!Writes)
            {
                Debug.Log("[Tapes] clean run of " + n + " ticks; not written (-batchmode without -recordTapes)");
                return;
            }
            // the head was read at the reset
            var t = head;
            t.end = kind;
            t.made = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            t.ticks = n;
            t.score = run.tracker.Scorer.Banked;
            t.inputs = new RideInputFrame[n];
            Array.Copy(inputs, t.inputs, n);
            t.story.AddRange(story.Events);
            for (int i = 0; i < nc; i++) t.checks.Add(checks[i]);
            try
            {
                string folder = Folder();
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "tape_" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                    + "_run" + run.RunId + "_" + t.score + ".tape");
                string text = t.Write();
                File.WriteAllText(path, text);
                LastTapePath = path;
                TapesWritten++;
                Debug.Log("[Tapes] tape written: " + path + " (" + n + " ticks, " + t.Seconds.ToString("0.00", CultureInfo.InvariantCulture)
                    + " s, score " + t.score + ", " + t.story.Count + " story lines, " + t.checks.Count + " checks, " + text.Length + " bytes)");
                TapeWritten?.Invoke(path);
            }
            catch (Exception e) { Debug.LogWarning("[Tapes] the tape was not written: " + e.Message); }
        }

        /// the save folder's Tapes subfolder: an override (tests), else next to the save file
        public string Folder()
        {
            if (!string.IsNullOrEmpty(FolderOverride)) return FolderOverride;
            string save = GameFlow.Instance != null ? GameFlow.Instance.SavePath : null;
            // With no save path this uses the persistent data path.
            string dir = !string.IsNullOrEmpty(save) ? Path.GetDirectoryName(Path.GetFullPath(save)) : Application.persistentDataPath;
            return Path.Combine(dir, "Tapes");
        }
    }
}
