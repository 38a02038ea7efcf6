using System;
using UnityEngine;
using UnityEngine.InputSystem;
using NorvaLor.Tapes;

namespace NorvaLor
{
    /// <summary>
    /// Runs before default-order scripts, so Instance is set before their Awake or Start reads it.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class RunManager : MonoBehaviour
    {
        public static RunManager Instance { get; private set; }

        // A spawn's name as trick scripts say it. Main line is the default.
        public string SpawnName { get; private set; } = "main";

        public RunMode Mode { get; private set; }
        public int RunId { get; private set; }

        // Identity of the run everything this run produces attaches to; a new one on every restart.
        public string RunKey { get; private set; }

        // The tape step range this run occupies.
        public int StartStep { get; private set; }
        public int EndStep { get; private set; }

        // The run clock, in seconds.
        public float RunTime { get; private set; }
        /// <summary>
        /// Kept across restarts; only Finish raises it.
        /// </summary>
        public int SessionBest { get; private set; }

        // For the end panel, set when the run ends.
        public int FinalScore { get; private set; }
        public bool MadeTrain { get; private set; }

        public PauseMenu Menu { get; } = new PauseMenu();
        public bool ShowDebug { get; private set; }
        public bool Held { get; private set; }
        public event Action MainMenuRequested;
        public bool MainMenuOffered => MainMenuRequested != null;

        // Offered on the results screen of a run that didn't bail.
        public event Action StationRequested;
        public bool BailedThisRun { get; private set; }
        /// <summary>
        /// Only on the results of a non-bailed run, outside a local round, while not held, and only
        /// when something listens.
        /// </summary>
        public bool StationOffered => !LocalRound && StationRequested != null && !Held && Mode == RunMode.Results && !BailedThisRun;
        public event Action Restarted;
        public event Action Finished;
        public event Action HeldNow;

        // Nobody is at the controls: an autopilot or a tape is driving the ride.
        public static bool Unattended => Autopilot.Active || TapePlayer.Active;

        public Transform CurrentSpawn => currentSpawn;

        [Tooltip("Seconds to reach the subway \"on time\".")]
        public float parTime = 45f;

        public RiderController rider;
        public RiderInput input;
        public TrickTracker tracker;
        public CameraRig cameraRig;
        public Transform spawn;

        // Other spawns in the scene, cycled with F1-F3: 0 = main line, 1 = flat test
        // pad, 2 = test slope. Null entries are skipped.
        [Tooltip("F1 = main line, F2 = flat test pad, F3 = test slope")]
        public Transform[] debugSpawns;

        // A second local instance: it starts held and never overwrites Instance.
        public bool LocalSecondary;

        // This life has no finish line and is never offered the station.
        public bool LocalRound;

        // Set before this instance starts, read once in Start: the run begins held
        // instead of restarting.
        public static bool StartHeld;

        // KeepTimeRunning leaves the time scale alone while paused; SoloControlsOff hands
        // the keys to HandleKeysOnline and limits the pause menu to resuming.
        public static bool KeepTimeRunning;
        public static bool SoloControlsOff;

        // The station key is ignored for at least this long after the run ends.
        public const float StationGrace = 0.4f;

        /// <summary>
        /// Time.time of the last Finish. The station key is measured against it.
        /// </summary>
        float resultsAt;

        Transform currentSpawn;
        bool finishPending;

        // Offset from the spawn, applied on every restart.
        public Vector3 StartOffset;

        public void NotifyLocalFinish()
        {
            if (Mode == RunMode.Riding) finishPending = true;
        }

        public void EndLocalRun()
        {
            if (!Held && Mode == RunMode.Riding) Finish();
        }

        void Awake()
        {
            // A secondary instance leaves Instance to the primary one.
            if (!LocalSecondary) Instance = this;
            // -1 means the platform's default frame rate.
            Application.targetFrameRate = -1;
            currentSpawn = spawn;
        }

        void Start()
        {
            input.DeviceLost += OnDeviceLost;

            // A secondary never restarts on its own. It waits held.
            if (LocalSecondary) { Hold(); return; }
            if (StartHeld)
            {
                // Cleared before holding, so the flag covers one start only and a later instance
                // restarts normally.
                StartHeld = false;
                Hold();
                return;
            }
            Restart();
        }

        void OnDestroy()
        {
            if (input != null) input.DeviceLost -= OnDeviceLost;
            // Don't leave Instance pointing at a destroyed manager.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Keys come first. The clock runs only while riding and not bailed.
        /// </summary>
        void Update()
        {
            if (Held) return;
            // Under autopilot or tape no keys are read. A handled key ends the frame, so a restart
            // frame adds no time.
            if (!Unattended && HandleKeys()) return;

            if (Mode != RunMode.Riding) return;

            // Once set it stays set until Restart, even if the rider recovers.
            if (rider.State == RideState.Bailed) BailedThisRun = true;
            if (rider.State != RideState.Bailed)
                RunTime += Time.deltaTime;
        }

        void FixedUpdate()
        {
            // A pending finish waits here until the rider settles, so a landing in progress at the
            // line resolves before scoring.
            if (Held || Mode != RunMode.Riding || !finishPending) return;
            // Wait for the rider to settle: grounded or buttering with no landing pending, or bailed.
            if ((rider.State == RideState.Grounded || rider.State == RideState.Buttering) && !rider.LandingPending ||
                rider.State == RideState.Bailed)
                Finish();
        }

        // Returns true if the keys were handled this frame, so nothing else this frame also acts on them.
        bool HandleKeys()
        {
            if (SoloControlsOff) return HandleKeysOnline();

            // Restart wins in every mode, paused and results included.
            if (input.RestartPressed)
            {
                Restart();
                return true;
            }

            if (Mode == RunMode.Paused)
            {
                // With the menu closed, Pause resumes directly. With it open, the menu gets the
                // press.
                if (!Menu.IsOpen && input.PausePressed)
                {
                    Resume();
                    return true;
                }

                // Read before Handle, so a press the menu takes without a command still ends this
                // frame's key handling.
                bool acted = input.PausePressed || input.CancelPressed || input.ConfirmPressed;
                switch (Menu.Handle(input.NavigateStep, input.ConfirmPressed, input.CancelPressed, input.PausePressed, UiClock.Now))
                {
                    case PauseMenu.Command.Resume:    Resume(); return true;
                    case PauseMenu.Command.Restart:   Restart(); return true;
                    case PauseMenu.Command.MainMenu:  ToMainMenu(); return true;
                    default:                          if (acted) return true; break;
                }
            }
            else if (input.PausePressed && Mode != RunMode.Results)
            {
                SetPaused(true);
                return true;
            }
            if (Mode == RunMode.Results)
            {
                // The grace stops a key pressed at the finish from leaving the results at once.
                // For example, a finish at 10.0 s accepts the station key from 10.4 s.
                if (StationOffered && input.StationPressed && Time.time - resultsAt >= StationGrace)
                {
                    ToStation();
                    return true;
                }

                if (input.ConfirmPressed) { Restart(); return true; }
                // Cancel or Pause leave for the main menu only if a listener exists. Otherwise
                // they do nothing here.
                if (MainMenuOffered && (input.CancelPressed || input.PausePressed)) { ToMainMenu(); return true; }
            }

            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.backquoteKey.wasPressedThisFrame || kb.f4Key.wasPressedThisFrame) ShowDebug = !ShowDebug;

                // Only the first three entries get keys. Slot 0 counts as the main line for the
                // finish only if it is the same Transform as spawn.
                for (int i = 0; i < debugSpawns.Length && i < 3; i++)
                {
                    var key = i == 0 ? kb.f1Key : i == 1 ? kb.f2Key : kb.f3Key;
                    if (key.wasPressedThisFrame && debugSpawns[i] != null)
                    {
                        currentSpawn = debugSpawns[i];
                        SpawnName = i == 0 ? "main" : i == 1 ? "pad" : "slope";
                        Restart();
                        return true;
                    }
                }
            }

            return false;
        }

        bool HandleKeysOnline()
        {
            return false;
        }

        // Pause from outside this class. Same state the Pause key would reach.
        public void OnlinePause()
        {
            SetPaused(true);
        }

        // Another scene's handle onto spawns: the name of a spawn as trick scripts say it,
        // and the restart a change of ground needs once a run has started.
        public bool UseSpawn(string name)
        {
            if (!SetSpawn(name)) return false;
            // RunId is 0 until the first Restart, so before that only the spawn changes and
            // Start's restart uses it.
            if (RunId > 0) Restart();
            return true;
        }

        public bool SetSpawn(string name)
        {
            // Names are exact and case-sensitive. "main" maps to spawn, not to debugSpawns[0].
            int i = name == "main" ? 0 : name == "pad" ? 1 : name == "slope" ? 2 : -1;
            // An unknown name or a missing slot returns false and leaves the current spawn as it
            // was.
            var t = i == 0 ? spawn : (i > 0 && debugSpawns != null && i < debugSpawns.Length ? debugSpawns[i] : null);
            if (t == null) return false;
            currentSpawn = t;
            SpawnName = name;
            return true;
        }

        public void Resume()
        {
            SetPaused(false);
        }

        /// <summary>
        /// Starts a fresh run from any state, held, paused or results. Every per-run value resets,
        /// but SessionBest does not.
        /// </summary>
        public void Restart()
        {
            Held = false;
            // Restart can come from a pause, so the time scale is forced back.
            Time.timeScale = 1f;
            Mode = RunMode.Riding;
            Menu.Close();
            RunId++;
            RunKey = NewRunKey();
            // Both ends start equal. Only Finish moves EndStep, so a run that never finishes spans
            // zero steps.
            EndStep = StartStep = TapeClock.NextStep;
            RunTime = 0;
            finishPending = false;
            FinalScore = 0;
            MadeTrain = false;
            BailedThisRun = false;

            // A zero offset uses the spawn position as it is.
            rider.ResetTo(StartOffset == Vector3.zero ? currentSpawn.position : currentSpawn.position + StartOffset, currentSpawn.forward);
            tracker.ResetRun(RunId);
            input.SetRideEnabled(true);
            // Snapped after the rider moves, so the camera starts at the new spot.
            cameraRig.Snap();
            Restarted?.Invoke();
        }

        public static string NewRunKey() => Guid.NewGuid().ToString("N");

        // The finish trigger reports here. The line ends the run only while riding from
        // the main spawn.
        public void NotifyFinish()
        {
            if (LocalRound) return;
            // Only a ride from the main spawn counts. The finish itself is deferred to FixedUpdate
            // until the rider settles.
            if (Mode == RunMode.Riding && currentSpawn == spawn) finishPending = true;
        }

        /// <summary>
        /// Closes the run. It banks the open combo, stamps the score and end step, and leaves the
        /// rider auto-braking with input off.
        /// </summary>
        void Finish()
        {
            finishPending = false;
            EndStep = TapeClock.Step;
            // Banking first means an open combo at the line still counts toward FinalScore.
            tracker.Scorer.Bank();
            FinalScore = tracker.Scorer.Banked;
            SessionBest = Mathf.Max(SessionBest, FinalScore);
            // A bail never makes the train. For example, with par 45 a clean finish at 44.8 s
            // counts and one at 45.1 s does not.
            MadeTrain = rider.State != RideState.Bailed && RunTime <= parTime;
            if (rider.State == RideState.Bailed) BailedThisRun = true;
            resultsAt = Time.time;
            Mode = RunMode.Results;
            rider.InputEnabled = false;
            rider.AutoBrake = true;
            Debug.Log($"[Run] finished key={RunKey} steps={StartStep}..{EndStep} ticks={EndStep - StartStep}");
            Finished?.Invoke();
        }

        void SetPaused(bool paused)
        {
            // A held run cannot be paused or resumed.
            if (Held) return;

            // Only Riding to Paused and Paused to Riding change anything. Pausing the results
            // screen is a no-op.
            if (paused && Mode == RunMode.Riding)
            {
                Mode = RunMode.Paused;
                // With KeepTimeRunning the world keeps moving behind the menu.
                if (!KeepTimeRunning) Time.timeScale = 0f;
                input.SetRideEnabled(false);
                Menu.Open(UiClock.Now);
                Menu.HasMainMenu = MainMenuOffered;
                Menu.OnlyResume = SoloControlsOff;
            }
            else if (!paused && Mode == RunMode.Paused)
            {
                Mode = RunMode.Riding;
                // Resume sets 1 whether or not time was stopped.
                Time.timeScale = 1f;
                Menu.Close();
                input.SetRideEnabled(true);
            }
        }

        // Stops the run in place with ride input off until the next Restart.
        public void Hold()
        {
            // Mode stays Riding, but Held makes Update, FixedUpdate and SetPaused do nothing until
            // Restart.
            Held = true;
            Time.timeScale = 1f;
            Mode = RunMode.Riding;
            Menu.Close();
            finishPending = false;
            input.SetRideEnabled(false);
            HeldNow?.Invoke();
        }

        void ToMainMenu()
        {
            // Held before listeners run, so they see a stopped run.
            Hold();
            MainMenuRequested?.Invoke();
        }

        void ToStation()
        {
            Hold();
            StationRequested?.Invoke();
        }

        void OnDeviceLost()
        {
            // Only a live ride pauses. Unattended playback carries on.
            if (!Unattended) SetPaused(true);
        }

        // Losing focus pauses a live ride; unattended playback ignores it.
        void OnApplicationFocus(bool focus)
        {
            // KeepTimeRunning also keeps focus loss from pausing.
            if (!focus && !Unattended && !KeepTimeRunning) SetPaused(true);
        }
    }
}
