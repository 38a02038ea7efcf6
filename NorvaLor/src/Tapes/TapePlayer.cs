/*
 * Replays a recorded tape inside the running game and reports whether the replay matches it.
 * Configure reads the tape, applies its tuning, spawn and capture rate, and installs Feed as the
 * rider's TickInput, so once the run restarts the rider takes the tape's input each tick instead
 * of live input. Ticks are counted from the TapeClock step the run started on. Feed compares the
 * rider with the tape's checks and OnStory compares RunStory lines with the tape's story, both in
 * order. The first mismatch goes to Differ, EndOfTape declares SAME at the tape's last tick, and
 * Finish writes the result and quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// Plays a tape back the game's own way: the very fixed updates it recorded, counted
    /// on the tape's clock (TapeClock), and says whether the replay came out the same.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public sealed class TapePlayer : MonoBehaviour
    {
        /// <summary>
        /// Configure sets this and OnDestroy clears it only while it still points here, so Active
        /// means a player is configured and alive.
        /// </summary>
        public static TapePlayer Instance { get; private set; }
        public static bool Active => Instance != null;

        public Tape Tape { get; private set; }
        public string TapePath { get; private set; }
        /// <summary>
        /// RunTick is -1 before the run, so the clamp gives 0 seconds. For example, tick 150 with a
        /// dt of 0.02 gives 3 seconds.
        /// </summary>
        public float RunSeconds => Mathf.Max(RunTick, 0) * (Tape != null ? Tape.dt : Time.fixedDeltaTime);

        /// <summary>True once the run has begun, so <see cref="RunTick"/> has a meaning.</summary>
        public bool Started { get; private set; }

        /// <summary>
        /// False until the tape has played to its end and the replay has decided, same or
        /// differs.
        /// </summary>
        public bool Ended { get; private set; }
        /// <summary>
        /// Only Differ sets this to false, and nothing sets it back.
        /// </summary>
        public bool Same { get; private set; } = true;

        /// <summary>The story lines as this build made them.</summary>
        public IReadOnlyList<TapeEvent> Story => story.Events;

        /// <summary>
        /// Raised each tick the replay feeds, with the run's tick.
        /// </summary>
        public event Action<int> Ticked;

        private RunManager run;
        private RiderController rider;
        private Rigidbody body;
        /// <summary>
        /// Feed sets this to the steps since startStep, so it stays -1 until the first fed tick.
        /// </summary>
        public int RunTick { get; private set; } = -1;   // the run's own tick; -1 before it
        private RunStory story;

        /// <summary>
        /// Index of the next tape check not yet compared; it only moves forward.
        /// </summary>
        private int nextCheck;
        /// <summary>
        /// Index of the tape story line the next replay line must equal.
        /// </summary>
        private int storyAt;
        private string outDir;
        private StringBuilder trace;
        /// <summary>
        /// Set by Finish so that it runs once, and so that Feed passes live input through
        /// afterwards.
        /// </summary>
        private bool quitting;
        /// <summary>
        /// The TapeClock step of tick 0, or -1 before the run; Feed uses tick = TapeClock.Step -
        /// startStep.
        /// </summary>
        private int startStep = -1;
        private int fps = 50;

        /// <summary>
        /// When true, a check that is off only within the Mend limits re-anchors the rider instead
        /// of failing the replay.
        /// </summary>
        public bool Mend;
        public bool QuitAtEnd = true;
        /// <summary>Ticks to go on after the tape's end before it quits.</summary>
        public int TailTicks;

        /// <summary>
        /// Returns false and quits with exit code 2 if the tape cannot be read; otherwise it
        /// applies the recording's setup, hooks this player in, and returns true.
        /// </summary>
        public bool Configure(RunManager r, string path, string outDirectory, int framesPerSecond)
        {
            Instance = this;
            run = r;
            rider = r.rider;
            body = rider.GetComponent<Rigidbody>();
            TapePath = path;
            outDir = outDirectory;
            // A zero or negative frame rate falls back to 50.
            fps = framesPerSecond > 0 ? framesPerSecond : 50;
            try
            {
                Tape = Tape.Read(path);
            }
            catch (Exception e)
            {
                Debug.LogError("[Tapes] REPLAY UNREADABLE " + path + ": " + e.Message);
                WriteResult("UNREADABLE " + e.Message);
                Application.Quit(2);
                return false;
            }
            // A different tick length only warns; the replay still runs on this game's fixed step.
            if (Math.Abs(Tape.dt - Time.fixedDeltaTime) > 1e-7f)
            {
                Debug.LogWarning("[Tapes] the tape's tick is " + Tape.dt + " s; this game's is " + Time.fixedDeltaTime);
            }

            // The tuning the recording was made with.
            JsonUtility.FromJsonOverwrite(Tape.rideTuning, rider.tuning);
            JsonUtility.FromJsonOverwrite(Tape.trickTuning, r.tracker.tricks);
            // The mass comes from the tuning just overwritten, so the body uses the recorded mass.
            body.mass = rider.tuning.mass;
            // Both tunings are turned back into JSON and compared as text. A mismatch only warns.
            if (JsonUtility.ToJson(rider.tuning) != Tape.rideTuning || JsonUtility.ToJson(r.tracker.tricks) != Tape.trickTuning)
            {
                Debug.LogWarning("[Tapes] the tape's tuning did not read back exactly (a field this build does not have?)");
            }
            // A missing or moved spawn only warns; the replay goes on.
            if (!r.SetSpawn(Tape.spawn))
            {
                Debug.LogWarning("[Tapes] the tape's spawn '" + Tape.spawn + "' is not in this scene");
            }
            else if (r.CurrentSpawn.position != Tape.spawnPosition)
            {
                Debug.LogWarning("[Tapes] the spawn '" + Tape.spawn + "' is not where it was when the tape was made");
            }
            // The story counts ticks on the same offset Feed uses, so story ticks and check ticks
            // agree.
            story = new RunStory(r, () => TapeClock.Step - startStep);
            story.Added += OnStory;
            r.Restarted += OnRestarted;
            // From here on the rider asks Feed for each tick's input.
            rider.TickInput = Feed;

            if (Tape.startStep > 0)
            {
                // For a tape that starts on a later step, StartHeld is set and FixedUpdate
                // restarts the run on exactly that step.
                RunManager.StartHeld = true;
            }
            // At 10 frames a second each frame advances game time by 0.1 s, so the steps before a
            // late start pass in fewer frames. OnRestarted sets it back to fps.
            Time.captureFramerate = Tape.startStep > 0 ? 10 : fps;
            if (!string.IsNullOrEmpty(outDir))
            {
                Directory.CreateDirectory(outDir);
                // These columns match the row Feed appends each tick.
                trace = new StringBuilder("tick,t,x,y,z,vx,vy,vz,state\n");
            }
            Debug.Log("[Tapes] replaying " + path + ": " + Tape.ticks + " ticks (" + Tape.Seconds.ToString("0.00", CultureInfo.InvariantCulture)
                      + " s), score " + Tape.score + ", " + Tape.story.Count + " story lines, " + Tape.checks.Count
                      + " checks, from step " + Tape.startStep + ", spawn " + Tape.spawn
                      + ", built " + Tape.build + "; this build " + Application.version + " " + Application.buildGUID);
            return true;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// If the run has not started within five steps after the tape's start step, the replay
        /// differs. For example, with a start step of 0 it differs from step 6 on.
        /// </summary>
        void FixedUpdate()
        {
            // A tape that starts on a later step: start the run here, on the very step it should start.
            if (!Started && Tape != null && Tape.startStep > 0 && TapeClock.Step == Tape.startStep)
            {
                run.Restart();
            }
            if (!Started && Tape != null && TapeClock.Step > Tape.startStep + 5)
            {
                Differ("the run did not start on step " + Tape.startStep);
            }
        }

        /// <summary>
        /// The first restart marks the start, and any later restart is a difference. startStep
        /// becomes NextStep, so tick 0 falls on the step TapeClock reports as next.
        /// </summary>
        void OnRestarted()
        {
            if (Started)
            {
                Differ("the run restarted at tick " + (TapeClock.Step - startStep));
                return;
            }
            Started = true;
            startStep = TapeClock.NextStep;
            StartTurned();
            if (startStep != Tape.startStep)
            {
                Differ("the run started on step " + startStep + ", the tape's on " + Tape.startStep);
            }
            // Drops story lines made before the start, so OnStory compares from the tape's first
            // line.
            story.Clear();
            story.Listening = true;
            Time.captureFramerate = fps;
        }

        /// <summary>Turns the rider to the tape's starting rotation, or to a yaw given on the command line.</summary>
        void StartTurned()
        {
            // A -tapeYaw that parses overrides the tape's rotation. Without one, tapes below
            // version 2 keep the rotation the rider already has.
            Quaternion rotation = Tape.rotation;
            string yawArg = TapeBoot.Arg(Environment.GetCommandLineArgs(), "-tapeYaw");
            if (yawArg != null && float.TryParse(yawArg, NumberStyles.Float, CultureInfo.InvariantCulture, out float yaw))
            {
                rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            else if (Tape.version < 2)
            {
                return;
            }
            // If the rotation is bit for bit the same, the body is not touched and nothing is
            // logged.
            if (SameBits(rotation, body.rotation))
            {
                return;
            }
            body.rotation = rotation;
            rider.transform.rotation = rotation;
            // Pushes the new transform rotation into physics before the next step.
            Physics.SyncTransforms();
            Debug.Log("[Tapes] the run starts turned: " + rotation.ToString("F6"));
        }

        /// <summary>
        /// Compares raw bits, so unlike == it tells -0 from +0 and counts identical NaN bits as
        /// equal.
        /// </summary>
        static bool SameBits(Quaternion a, Quaternion b)
        {
            return BitConverter.SingleToInt32Bits(a.x) == BitConverter.SingleToInt32Bits(b.x)
                   && BitConverter.SingleToInt32Bits(a.y) == BitConverter.SingleToInt32Bits(b.y)
                   && BitConverter.SingleToInt32Bits(a.z) == BitConverter.SingleToInt32Bits(b.z)
                   && BitConverter.SingleToInt32Bits(a.w) == BitConverter.SingleToInt32Bits(b.w);
        }

        /// <summary>Must be the rider's <see cref="RiderController.TickInput"/>.</summary>
        RideInputFrame Feed(RideInputFrame live)
        {
            // Before the run starts, or while quitting, the live input goes through.
            if (!Started || quitting)
            {
                return live;
            }
            // t counts fixed steps since the run started, so it is 0 on the start step.
            int t = TapeClock.Step - startStep;
            if (trace != null)
            {
                Vector3 p = body.position;
                Vector3 v = rider.Velocity;
                // The R format round-trips floats, so the trace can be compared exactly between
                // runs.
                trace.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0},{1:R},{2:R},{3:R},{4:R},{5:R},{6:R},{7:R},{8}",
                    TapeClock.Step, Time.fixedTime, p.x, p.y, p.z, v.x, v.y, v.z, rider.State));
            }

            RunTick = t;
            // State snapshots are written only at ticks 0 and 10, and only when TapeState.Dir is
            // set.
            if (TapeState.Dir != null && (t == 0 || t == 10))
            {
                TapeState.Write("replay-t" + t, run);
            }

            if (!Ended)
            {
                // Skip the tape's checks before this tick; compare the one that falls on it.
                while (nextCheck < Tape.checks.Count && Tape.checks[nextCheck].tick < t)
                {
                    nextCheck++;
                }
                // A check passes if it is the same or if MendAt re-anchors it, and either way the
                // index moves past it. For example, with checks at ticks 0, 50 and 100, at t = 50
                // the loop skips tick 0 and this compares tick 50.
                if (nextCheck < Tape.checks.Count && Tape.checks[nextCheck].tick == t)
                {
                    TapeCheck now = RunRecorder.Now(t, rider, body);
                    TapeCheck want = Tape.checks[nextCheck];
                    if (!now.Same(want) && !MendAt(now, want))
                    {
                        Differ("the rider at tick " + t + ": tape " + want + ", replay " + now);
                    }
                    nextCheck++;
                }
                // The end is declared only while the replay is still the same; a replay that
                // differed already has Ended set by Differ.
                if (t == Tape.ticks && Same)
                {
                    EndOfTape();
                }
            }

            // After the tape, hold the brake.
            RideInputFrame f = t < Tape.ticks ? Tape.inputs[t] : new RideInputFrame { brake = 1f };
            // Before the end, the input is the recorded frame at index t, so inputs needs at least
            // Tape.ticks entries. Ticked fires after this tick's comparisons.
            Ticked?.Invoke(t);
            // With QuitAtEnd the game quits TailTicks after the end. For example, 500 ticks and a
            // TailTicks of 25 quit at t = 525.
            if (Ended && QuitAtEnd && t >= Tape.ticks + TailTicks)
            {
                Finish();
            }
            return f;
        }

        /// <summary>
        /// How far a check may be off and still be mended.
        /// </summary>
        public static float MendPosition = 0.0005f;
        /// <summary>
        /// Position is in metres and velocity in metres a second, as the mend log reports them.
        /// </summary>
        public static float MendVelocity = 0.025f;
        public static float MendHeading = 0.0025f;
        public static float MendYawRate = 0.5f;
        /// <summary>Checks mended so far, and the ones that were inside the tolerance but not mended (on a rail).</summary>
        public int Mended { get; private set; }
        public int MendedOnRail { get; private set; }
        /// <summary>The worst difference mended, with the tick it found it at.</summary>
        public float WorstPosition { get; private set; }
        public float WorstVelocity { get; private set; }
        public int FirstMendTick { get; private set; } = -1;
        public int WorstTick { get; private set; } = -1;
        public string FirstDifference { get; private set; }

        /// <summary>
        /// Mends only when Mend is on, the two states match, and all four distances are within
        /// their limits. A Reanchor that returns false still counts as mended and is tallied as on
        /// a rail, so the check never fails the replay.
        /// </summary>
        bool MendAt(TapeCheck now, TapeCheck want)
        {
            if (!Mend || now.state != want.state)
            {
                return false;
            }
            now.Distance(want, out float position, out float velocity, out float heading, out float yawRate);
            if (position > MendPosition || velocity > MendVelocity || heading > MendHeading || yawRate > MendYawRate)
            {
                return false;
            }
            bool applied = rider.Reanchor(want.position, want.velocity, want.hasTurn, want.heading, want.yawRate);
            Mended++;
            if (!applied)
            {
                MendedOnRail++;
            }
            if (FirstMendTick < 0)
            {
                FirstMendTick = now.tick;
            }
            // WorstTick moves when either worst value grows, and it is compared before the maxima
            // are updated.
            if (position > WorstPosition || velocity > WorstVelocity)
            {
                WorstTick = now.tick;
            }
            WorstPosition = Mathf.Max(WorstPosition, position);
            WorstVelocity = Mathf.Max(WorstVelocity, velocity);
            Debug.Log("[Tapes] mended at tick " + now.tick + (applied ? "" : " (on a rail: left as it is)") + ": "
                      + position.ToString("G3", CultureInfo.InvariantCulture) + " m, "
                      + velocity.ToString("G3", CultureInfo.InvariantCulture) + " m/s; tape " + want + ", replay " + now);
            return true;
        }

        /// <summary>
        /// Empty when nothing was mended; otherwise it reads, for example, "3 checks mended, first
        /// at tick 40, worst 0.0002 m and 0.01 m/s".
        /// </summary>
        public string MendNote => Mended > 0 ? Mended + " checks mended"
            + (MendedOnRail > 0 ? " (" + MendedOnRail + " on a rail, left)" : "")
            + ", first at tick " + FirstMendTick + ", worst " + WorstPosition.ToString("G3", CultureInfo.InvariantCulture) + " m and "
            + WorstVelocity.ToString("G3", CultureInfo.InvariantCulture) + " m/s" : "";

        /// <summary>
        /// Lines are matched strictly in order, and storyAt advances even on a mismatch.
        /// </summary>
        void OnStory(TapeEvent e)
        {
            if (Ended)
            {
                return; // the tape has already decided
            }
            // The replay produced more lines than the tape holds.
            if (storyAt >= Tape.story.Count)
            {
                Differ("an extra story line in the replay: " + e);
            }
            else if (!e.Equals(Tape.story[storyAt]))
            {
                Differ("the story at tick " + e.tick + ": tape \"" + Tape.story[storyAt] + "\", replay \"" + e + "\"");
            }
            storyAt++;
        }

        /// <summary>
        /// Called once, on the tape's last tick, while the replay still matches. It settles the
        /// missing story lines and the score, then declares SAME.
        /// </summary>
        void EndOfTape()
        {
            // A tape that ended by script gets its END line here.
            if (Tape.end == "script")
            {
                story.Add("END", 0, "script", "");
            }
            // Tape lines not matched by now never appeared in the replay.
            if (storyAt < Tape.story.Count)
            {
                Differ("the story at the end (tick " + Tape.ticks + "): the tape's \"" + Tape.story[storyAt] + "\" never came");
            }
            int banked = run.tracker.Scorer.Banked;
            // The score is checked only if nothing differed above. The banked score must equal the
            // tape's.
            if (Same && banked != Tape.score)
            {
                Differ("the score: tape " + Tape.score + ", replay " + banked);
            }
            // Differ has already ended the replay and written the DIFFERS result.
            if (!Same)
            {
                return;
            }
            Ended = true;
            story.Listening = false;
            string why = "SAME " + Tape.ticks + " ticks, " + Tape.checks.Count + " checks, " + Tape.story.Count
                         + " story lines, score " + banked + ", at " + fps + " frames a second"
                         + (Mended > 0 ? "; " + MendNote : "");
            Debug.Log("[Tapes] REPLAY " + why);
            WriteResult(why);
        }

        /// <summary>
        /// Only the first difference is kept, because once Same is false or Ended is true, later
        /// calls return at once.
        /// </summary>
        void Differ(string what)
        {
            if (!Same || Ended)
            {
                return;
            }
            Same = false;
            Ended = true;
            FirstDifference = what;
            story.Listening = false;
            Debug.Log("[Tapes] REPLAY DIFFERS: " + what);
            WriteResult("DIFFERS " + what);
            if (QuitAtEnd)
            {
                Finish();
            }
        }

        /// <summary>
        /// Does nothing without an output directory. Each call overwrites replay.txt with one line
        /// and writes the trace gathered so far.
        /// </summary>
        void WriteResult(string line)
        {
            if (string.IsNullOrEmpty(outDir))
            {
                return;
            }
            try
            {
                // Created again here because an unreadable tape reaches this before Configure
                // creates the directory.
                Directory.CreateDirectory(outDir);
                File.WriteAllText(Path.Combine(outDir, "replay.txt"), line + "\n");
                if (trace != null)
                {
                    File.WriteAllText(Path.Combine(outDir, "fixed.csv"), trace.ToString());
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Tapes] the replay's files were not written: " + e.Message);
            }
        }

        /// <summary>
        /// Runs once. It rewrites the result so the trace is complete up to the quit. The SAME line
        /// uses Tape.score, which equals the banked score whenever Same holds.
        /// </summary>
        void Finish()
        {
            if (quitting)
            {
                return;
            }
            quitting = true;
            WriteResult(Same
                ? "SAME " + Tape.ticks + " ticks, " + Tape.checks.Count + " checks, " + Tape.story.Count + " story lines, score " + Tape.score + ", at " + fps + " frames a second"
                  + (Mended > 0 ? "; " + MendNote : "")
                : "DIFFERS " + FirstDifference);
            // Exits with 0 for same and 1 for differs; Configure uses 2 for an unreadable tape.
            Application.Quit(Same ? 0 : 1);
        }
    }
}
