/*
 * Turns the running solo ride into a two-player split-screen round on the same street. Begin
 * registers the session and starts the Make coroutine, which clones the first rider, its camera
 * and a second RunManager, then binds input devices, camera framing, rig input adapters and
 * optional bots before calling Restart. Each frame, Update keeps the viewports matched to the
 * picture size, ends bailed or timed-out runs, rebinds lost devices and drives the shared pause
 * menu. Once both runs show results, it logs and saves a receipt and waits for a leave or rematch
 * press. PauseRound and RestorePause freeze and thaw time, audio and the menu stage, and OnDestroy
 * undoes the solo settings that Make changed and destroys the clones.
 */
using System;
using System.Collections;
using System.Globalization;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Online;
using NorvaLor.Places;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Local
{
    /// <summary>Two real riders, two real cameras, one real street.
    /// This component is only the local round.</summary>
    [DefaultExecutionOrder(220)]
    public sealed class LocalSession : MonoBehaviour
    {
        /// <summary>
        /// The one live session: Begin hands this back instead of building a second one, and
        /// OnDestroy clears it only when it still points at the instance being destroyed.
        /// </summary>
        public static LocalSession Current { get; private set; }
        public static event Action<LocalSession> Began;
        public static event Action Ended;
        /// <summary>
        /// Index 0 is the existing solo RunManager and index 1 the clone built in Make; both arrays
        /// stay null until Make fills them, which is why Complete, Crossed and Update test for
        /// null.
        /// </summary>
        public RunManager[] Players { get; private set; }
        public Camera[] Cameras { get; private set; }
        /// <summary>
        /// True only when both runs are in Results mode, so one rider finishing early keeps the
        /// round open.
        /// </summary>
        public bool Complete =>
            Players != null && Players[0].Mode == RunMode.Results
            && Players[1].Mode == RunMode.Results;

        public bool Test { get; private set; }
        public LocalFeedback Feedback { get; private set; }
        public bool Paused => PauseMenu.IsOpen;
        /// <summary>
        /// Feeds each side's finished flag, final score and run time to LocalRules.Winner; 0 means
        /// no winner, otherwise the 1-based player number, so a result of 2 makes Result read
        /// "PLAYER 2 WINS".
        /// </summary>
        public int Winner => LocalRules.Winner(
            Outcome(0).End == LocalEnd.Finished, Players[0].FinalScore,
            Players[0].RunTime,
            Outcome(1).End == LocalEnd.Finished, Players[1].FinalScore,
            Players[1].RunTime);
        /// <summary>
        /// With no winner, a single finished rider is enough to call it a draw; if neither
        /// finished, the round simply ended.
        /// </summary>
        public string Result =>
            Winner != 0 ? "PLAYER " + Winner + " WINS"
                        : finished[0] || finished[1] ? "A DRAW" : "ROUND OVER";
        /// <summary>
        /// The size last given to Resize; it stays zero until then, so ReadPictureSize substitutes
        /// its fixed fallback size.
        /// </summary>
        public Vector2Int PictureSize { get; private set; }
        public string StreetId { get; private set; }
        public string StreetTitle { get; private set; }
        public LocalPauseMenu PauseMenu { get; } = new LocalPauseMenu();
        /// <summary>
        /// Filled by PauseRound so RestorePause resumes only the riders that were actually paused.
        /// </summary>
        private readonly bool[] resumeRider = new bool[2];
        private readonly NavRepeat pauseNav = new NavRepeat();
        /// <summary>
        /// Set when Crossed accepts a finish, cleared by Restart and by a bail or timeout; Outcome
        /// and Result read it.
        /// </summary>
        private readonly bool[] finished = new bool[2];
        private readonly LocalCameraFraming[] framing = new LocalCameraFraming[2];
        private readonly LocalRigInput[] adapters = new LocalRigInput[2];
        private readonly OnlineRideBot[] bots = new OnlineRideBot[2];
        /// <summary>
        /// The old* fields and previousOffset hold the values Make replaces, so RestorePause and
        /// OnDestroy can put them back.
        /// </summary>
        private bool oldAudioPause;
        private bool stageWasEnabled;
        private MenuStage pausedStage;
        private GameObject secondRider, secondRun, secondCamera;
        private Vector3 previousOffset;
        /// <summary>
        /// said makes the result log and save happen once per round; closing stops a second Leave
        /// and halts Update; quitting lets OnDestroy skip teardown at application exit.
        /// </summary>
        private bool oldKeep, oldControls, said, closing, quitting;
        /// <summary>
        /// doneAt is the UiClock time when results first appeared; roundAt is the Time.time of the
        /// last Restart and drives the 120-second limit.
        /// </summary>
        private float doneAt, roundAt;
        private Vector2Int captureSize;

        /// <summary>
        /// Returns null without a solo RunManager or while an online session exists. With test set,
        /// the round skips pausing and device rebinding, never leaves the results screen on input,
        /// and always gets bots.
        /// </summary>
        public static LocalSession Begin(bool test = false)
        {
            if (Current != null) return Current;
            if (RunManager.Instance == null || OnlineSession.Current != null) return null;
            GameFlow g = GameFlow.Instance;
            var go = new GameObject("Two players on this screen");
            LocalSession s = go.AddComponent<LocalSession>();
            // Current is set before the ride and Make run, so the ride sees a local round and a call
            // during construction returns this session.
            Current = s;
            // The game flow, when present, closes its model and switches to riding before the
            // clone is built.
            if (g != null) { g.Model.Close(); g.Ride(); }
            s.Test = test;
            // Without a booted place the round falls back to the default street id and title.
            s.StreetId = PlaceBoot.Current?.id ?? "gough";
            s.StreetTitle = PlaceBoot.Current?.title ?? "GOUGH ST.";
            // An optional -stillSize argument sets the capture size used in batch mode; ParseSize
            // is given zero as the default.
            s.captureSize = LookViews.ParseSize(Arg("-stillSize"), Vector2Int.zero);
            s.StartCoroutine(s.Make());
            return s;
        }

        private IEnumerator Make()
        {
            RunManager one = RunManager.Instance;
            oldKeep = RunManager.KeepTimeRunning;
            oldAudioPause = AudioListener.pause;
            oldControls = RunManager.SoloControlsOff;
            previousOffset = one.StartOffset;
            // Both static flags stay true for the whole round and are restored in OnDestroy.
            RunManager.KeepTimeRunning = RunManager.SoloControlsOff = true;
            one.LocalRound = true;

            // Build the second rider under an inactive parent so none of its
            // components start before it is fully set up.
            var staging = new GameObject("Local construction");
            staging.SetActive(false);
            secondRider = Instantiate(one.rider.gameObject, staging.transform);
            secondRider.name = "Player two";
            var second = secondRider.GetComponent<RiderController>();
            var rider = secondRider.GetComponentInChildren<NorvaLor.Rig.RiderRig>(true);
            // The second rig takes the shared rest setup when OnlineBoot provides one.
            if (rider != null && OnlineBoot.Rest != null) OnlineBoot.Rest.ApplyTo(rider.transform);
            secondCamera = Instantiate(one.cameraRig.gameObject, staging.transform);
            secondCamera.name = "Player two camera";
            // Clearing the tag means any lookup by the source camera's tag, such as Camera.main,
            // keeps finding only the original.
            secondCamera.tag = "Untagged";
            // The duplicate camera keeps only its rig, render data and look
            // components; everything else stays with the source camera.
            foreach (var listener in secondCamera.GetComponentsInChildren<AudioListener>(true)) DestroyImmediate(listener);
            foreach (var source in secondCamera.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(source);
            // Any behaviour that is not a CameraRig, the URP camera data, or a type in a
            // NorvaLor.Look namespace is removed; a type with no namespace counts as an empty
            // string and is removed.
            foreach (var extra in secondCamera.GetComponents<MonoBehaviour>())
                if (!(extra is CameraRig) && !(extra is UnityEngine.Rendering.Universal.UniversalAdditionalCameraData)
                    && !(extra.GetType().Namespace ?? "").StartsWith("NorvaLor.Look", StringComparison.Ordinal)) DestroyImmediate(extra);
            // A duplicated camera must never render the source camera's particle effects.
            foreach (var flash in secondCamera.GetComponentsInChildren<ParticleSystem>(true)) DestroyImmediate(flash.gameObject);
            var camera = secondCamera.GetComponent<CameraRig>();
            camera.rider = second;
            camera.input = second.input;
            // Instantiate copies the source's enabled flags, so the clone's rig and rider are
            // switched on explicitly.
            camera.Driven = false;
            camera.enabled = true;
            second.enabled = true;
            if (rider != null) rider.ManualStep = false;
            secondRun = new GameObject("Player two run");
            secondRun.transform.SetParent(staging.transform);
            var tracker = secondRun.AddComponent<TrickTracker>();
            tracker.rider = second;
            // The JSON round trip gives the second tracker its own copy of the trick tuning
            // instead of sharing the first tracker's object.
            tracker.tricks = JsonUtility.FromJson<TrickTuning>(JsonUtility.ToJson(one.tracker.tricks));
            var two = secondRun.AddComponent<RunManager>();
            // The second run shares the spawn, debug spawns and par time; Restart later separates
            // the two riders with opposite start offsets.
            two.LocalSecondary = two.LocalRound = true;
            two.rider = second; two.input = second.input; two.tracker = tracker;
            two.cameraRig = camera; two.spawn = one.spawn;
            two.debugSpawns = one.debugSpawns; two.parTime = one.parTime;
            // Each camera rig is pointed at its own run.
            camera.localRun = two;
            one.cameraRig.localRun = one;
            Players = new[] { one, two };
            Cameras = new[] { one.cameraRig.GetComponent<Camera>(), camera.GetComponent<Camera>() };
            // The clones move to the scene root, keeping their world pose, before the staging
            // parent is destroyed, which also lets them become active in the hierarchy.
            secondRider.transform.SetParent(null, true);
            secondCamera.transform.SetParent(null, true);
            secondRun.transform.SetParent(null, true);
            Destroy(staging);
            // The two riders never collide with each other.
            foreach (var a in one.rider.GetComponentsInChildren<Collider>())
                foreach (var b in second.GetComponentsInChildren<Collider>())
                    Physics.IgnoreCollision(a, b);

            // Every finish line reports crossings for both riders.
            foreach (var finish in FindObjectsByType<FinishTrigger>(FindObjectsSortMode.None))
                if (finish.GetComponent<LocalFinishRelay>() == null) finish.gameObject.AddComponent<LocalFinishRelay>();

            // Waiting one frame lets the newly activated clones run their startup before feedback,
            // framing and devices are bound.
            yield return null;
            Feedback = gameObject.AddComponent<LocalFeedback>();
            Feedback.Bind(one, two);
            for (int i = 0; i < 2; i++)
            {
                framing[i] = Cameras[i].gameObject.AddComponent<LocalCameraFraming>();
                framing[i].Bind(this, i);
                // LocalRules.Device picks the starting device for each player index.
                Players[i].input.BindLocalDevice(LocalRules.Device(i));
                var playerRig = Players[i].rider.GetComponentInChildren<NorvaLor.Rig.RiderRig>();
                // adapters[i] is kept only if the rig also has a RiderMotionSampler; only then is
                // the rig's input switched to the adapter, and OnDestroy switches it back to that
                // sampler.
                if (playerRig != null) {
                    var adapter = playerRig.gameObject.AddComponent<LocalRigInput>();
                    adapter.run = Players[i]; adapter.sampler = playerRig.GetComponent<NorvaLor.Rig.RiderMotionSampler>();
                    if (adapter.sampler != null) {
                        playerRig.SetInputSource(adapter);
                        adapters[i] = adapter;
                    }
                }
                // Bots ride in test rounds or with -localMenuRide; "-localSecondLine on" swaps
                // which player takes the "bypass" line and which takes "line".
                if (Test || Array.IndexOf(Environment.GetCommandLineArgs(), "-localMenuRide") >= 0)
                    bots[i] = new OnlineRideBot(Arg("-localSecondLine") == "on"
                        ? (i == 0 ? "bypass" : "line")
                        : (i == 0 ? "line" : "bypass"));
            }
            Restart();
            Began?.Invoke(this);
            Debug.Log("[Local] FACT started two full riders, independent input, cameras and scorers street=" + StreetId);
        }

        /// <summary>
        /// Accepts a finish only for a matching rider whose run is still Idle; crossings in any
        /// other mode, or before Make has filled Players, are ignored.
        /// </summary>
        public void Crossed(RiderController rider)
        {
            if (Players == null) return;
            for (int i = 0; i < 2; i++)
                if (Players[i].rider == rider && Players[i].Mode == RunMode.Idle)
                {
                    finished[i] = true;
                    Players[i].NotifyLocalFinish();
                }
        }

        /// <summary>
        /// Used by Make, the pause menu's ReRun and the results screen's confirm; it always closes
        /// any open pause first so the restart runs at normal time scale.
        /// </summary>
        public void Restart()
        {
            RestorePause();
            said = false;
            roundAt = Time.time;
            // Put both riders back on their own spawn pads before the countdown starts.
            for (int i = 0; i < 2; i++) {
                finished[i] = false;
                // Player one starts 0.8 left of the spawn and player two 0.8 right.
                Players[i].StartOffset = new Vector3(i == 0 ? -0.8f : 0.8f, 0, 0);
                Players[i].Restart();
                bots[i]?.Attach(Players[i].rider);
            }
            // Resize is forced even when the size is unchanged, so each round logs its picture
            // size.
            Resize(ReadPictureSize());
            Restarted?.Invoke();
        }
        public event Action Restarted;

        private void Update()
        {
            // Nothing happens until player two's run has a nonzero RunId, or once Leave has
            // started closing.
            if (Players == null || adapters == null || Players[1].RunId == 0 || closing) return;
            Vector2Int picture = ReadPictureSize();
            if (PictureSize != picture) Resize(picture);
            for (int i = 0; i < 2; i++)
            {
                RunManager run = Players[i];
                // Example: with roundAt at 10, a rider still riding when Time.time passes 130 is
                // ended; paused, held or finished runs are never cut off.
                if (!Paused && !run.Held && run.Mode != RunMode.Results
                    && (run.rider.State == RideState.Bailed || Time.time - roundAt > 120))
                {
                    // A bailed or timed-out rider ends the run unfinished.
                    finished[i] = false;
                    run.Resume(); run.EndLocalRun();
                }
                // A lost device is replaced with the first usable gamepad the other player isn't
                // using; the keyboard is a fallback only if the lost device wasn't a gamepad and
                // the other player isn't on the keyboard; otherwise the check repeats next frame.
                if (!Test && !LocalRules.Usable(run.input.LocalDevice))
                {
                    InputDevice other = Players[1 - i].input.LocalDevice;
                    InputDevice spare = null;
                    foreach (var pad in Gamepad.all)
                        if (LocalRules.Usable(pad) && pad != other) { spare = pad; break; }
                    if (spare == null && !(run.input.LocalDevice is Gamepad) && Keyboard.current != other)
                        spare = Keyboard.current;
                    if (spare != null) run.input.BindLocalDevice(spare);
                }
            }
            if (!Test && !Complete)
            {
                // While the menu is open, the same pause press reaches HandlePause as a cancel; a
                // run that enters Paused mode by itself also opens the shared menu.
                bool pause = KeyboardPause() || Players[0].input.PausePressed || Players[1].input.PausePressed;
                if (Paused) HandlePause(pause);
                else if (pause || Players[0].Mode == RunMode.Paused || Players[1].Mode == RunMode.Paused) PauseRound();
            }
            if (!Complete) return;
            // The first frame with both runs in results logs each player's outcome and writes the
            // receipt once.
            if (!said)
            {
                said = true; doneAt = UiClock.Now;
                for (int i = 0; i < 2; i++)
                    Debug.Log("[Local] FACT player=" + (i + 1) + " finished=" + finished[i]
                        + " score=" + Players[i].FinalScore + " time="
                        + Players[i].RunTime.ToString("0.00", CultureInfo.InvariantCulture));
                Debug.Log("[Local] FACT result " + Result + " street=" + StreetId);
                // The round result is saved when the menu is available.
                if (GameFlow.Instance != null)
                {
                    try
                    {
                        new LocalRoundReceipt(StreetId, StreetTitle, Winner, Outcome(0), Outcome(1))
                            .Write(GameFlow.Instance.SavePath);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[Local] the round result was not kept: " + e.Message);
                    }
                }
            }
            // The 0.5 wait on UiClock keeps a press made as results appear from leaving or
            // restarting at once; test rounds never leave here.
            if (Test || UiClock.Now - doneAt < 0.5f) return;
            var k = Keyboard.current;
            bool lk = LocalRules.Usable(k) && k.escapeKey.wasPressedThisFrame;
            bool rk = LocalRules.Usable(k)
                && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame);
            // Leave is checked before restart, so a frame with both cancel and confirm leaves.
            if (lk || Players[0].input.CancelPressed || Players[0].input.PausePressed
                || Players[1].input.CancelPressed || Players[1].input.PausePressed)
                Leave();
            else if (rk || Players[0].input.ConfirmPressed || Players[1].input.ConfirmPressed)
                Restart();
        }

        private static bool KeyboardPause() => LocalRules.Usable(Keyboard.current) && Keyboard.current.escapeKey.wasPressedThisFrame;

        /// <summary>
        /// Pauses every rider not already in results, disables the menu stage while remembering its
        /// old state, and stops time and sound.
        /// </summary>
        private void PauseRound()
        {
            for (int i = 0; i < 2; i++)
            {
                // A rider already showing results stays there.
                resumeRider[i] = Players[i].Mode != RunMode.Results;
                if (resumeRider[i]) Players[i].OnlinePause();
            }
            pausedStage = GameFlow.Instance != null ? GameFlow.Instance.Stage : null;
            if (pausedStage != null) { stageWasEnabled = pausedStage.enabled; pausedStage.enabled = false; }
            PauseMenu.Open();
            pauseNav.Reset();
            LocalRoundAudio.Paused = true;
            Time.timeScale = 0;
            AudioListener.pause = true;
            Debug.Log("[LocalPause] open: both riders, clocks, physics and sound paused");
        }

        /// <summary>
        /// Each usable gamepad gives its d-pad y, or its left stick y when the d-pad is under 0.5;
        /// the largest magnitude wins, and held arrow or W/S keys override with ±1. Example: pad
        /// one stick 0.3, pad two d-pad 1, no keys, so move is 1.
        /// </summary>
        private void HandlePause(bool pause)
        {
            Keyboard k = LocalRules.Usable(Keyboard.current) ? Keyboard.current : null;
            float move = 0;
            foreach (RunManager run in Players)
                if (run.input.LocalDevice is Gamepad g && LocalRules.Usable(g))
                {
                    float y = g.dpad.y.ReadValue();
                    if (Mathf.Abs(y) < 0.5f) y = g.leftStick.y.ReadValue();
                    if (Mathf.Abs(y) > Mathf.Abs(move)) move = y;
                }
            if (k != null)
            {
                if (k.upArrowKey.isPressed || k.wKey.isPressed) move = 1;
                else if (k.downArrowKey.isPressed || k.sKey.isPressed) move = -1;
            }
            bool confirm = Players[0].input.ConfirmPressed || Players[1].input.ConfirmPressed ||
                (k != null && (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame));
            // A pause press while open counts as cancel, alongside either player's cancel.
            bool cancel = pause || Players[0].input.CancelPressed || Players[1].input.CancelPressed;
            switch (PauseMenu.Handle(pauseNav.Step(move, UiClock.Now), confirm, cancel))
            {
                case LocalPauseMenu.Command.Resume: RestorePause(); break;
                case LocalPauseMenu.Command.ReRun: Restart(); break;
                case LocalPauseMenu.Command.Menu: Leave(); break;
            }
        }

        /// <summary>
        /// The menu is always closed, but time, audio, stage and riders are restored only if
        /// LocalRoundAudio shows a pause was in effect, so calls from Restart, Leave or OnDestroy
        /// without a pause change nothing else.
        /// </summary>
        private void RestorePause()
        {
            bool was = LocalRoundAudio.Paused;
            PauseMenu.Close();
            LocalRoundAudio.Paused = false;
            if (!was) return;
            AudioListener.pause = oldAudioPause;
            Time.timeScale = 1;
            if (pausedStage != null) pausedStage.enabled = stageWasEnabled;
            pausedStage = null;
            for (int i = 0; Players != null && i < 2; i++) if (resumeRider[i]) Players[i].Resume();
            pauseNav.Reset();
            Debug.Log("[LocalPause] resumed");
        }

        /// <summary>
        /// Returns the argument after the named flag, or null when the flag is missing or last; for
        /// "-localSecondLine on" it returns "on".
        /// </summary>
        public static string Arg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        /// <summary>
        /// LocalRules chooses among the live screen, the batch capture size and the previous size,
        /// using the fixed size only before any Resize.
        /// </summary>
        private Vector2Int ReadPictureSize()
        {
            Vector2Int live = new Vector2Int(Screen.width, Screen.height);
            return LocalRules.PictureSize(
                live, Application.isBatchMode, captureSize,
                PictureSize.x > 0 && PictureSize.y > 0 ? PictureSize : new Vector2Int(1512, 982));
        }
        /// <summary>
        /// Example: 1920x1080 gives an aspect of about 1.78, logged as left/right; 1080x1920 gives
        /// 0.5625, logged as top/bottom. The viewports themselves come from LocalRules.Viewport.
        /// </summary>
        private void Resize(Vector2Int picture)
        {
            PictureSize = picture;
            float picAspect = (float)PictureSize.x / PictureSize.y;
            for (int i = 0; i < 2; i++)
                Cameras[i].rect = LocalRules.Viewport(i, picAspect);
            Debug.Log("[Local] FACT picture=" + PictureSize.x + "x" + PictureSize.y
                + " source=" + (Application.isBatchMode && captureSize.x > 0 && captureSize.y > 0
                    ? "batch-capture" : "window")
                + " screen=" + Screen.width + "x" + Screen.height
                + " split=" + (picAspect >= 1 ? "left/right" : "top/bottom"));
        }

        /// <summary>
        /// The player number is 1-based; a run in results reports its final score, otherwise the
        /// scorer's banked points, with the end kind worked out by LocalOutcome.Kind.
        /// </summary>
        public LocalOutcome Outcome(int i)
        {
            RunManager r = Players[i];
            LocalEnd end = LocalOutcome.Kind(r.Mode, r.rider.State, r.BailedThisRun, finished[i]);
            return new LocalOutcome(i + 1, r.Mode == RunMode.Results ? r.FinalScore : r.tracker.Scorer.Banked,
                r.RunTime, end, r.rider.LastBailReason);
        }
        /// <summary>
        /// Destroy takes effect at the end of the frame, so player two's rider is hidden right
        /// away; ToMainMenu is sent only if GameFlow exists, without requiring a receiver.
        /// </summary>
        public void Leave()
        {
            if (closing) return; closing = true;
            RestorePause(); Destroy(gameObject);
            if (secondRider != null) secondRider.SetActive(false);
            if (GameFlow.Instance != null) GameFlow.Instance.SendMessage("ToMainMenu", SendMessageOptions.DontRequireReceiver);
        }

        private void OnApplicationQuit() => quitting = true;

        /// <summary>
        /// At application quit only Current is cleared. Otherwise it raises Ended, releases
        /// framing, detaches bots, restores rig inputs, resets player one's offset, devices and
        /// full-screen viewport, destroys the clones and relays, and restores the static flags.
        /// </summary>
        private void OnDestroy()
        {
            if (Current != this) return; RestorePause();
            if (quitting) { Current = null; return; }
            Ended?.Invoke();
            foreach (LocalCameraFraming f in framing) if (f != null) f.Release();
            if (Players != null)
            {
                for (int i = 0; i < 2; i++) {
                    bots[i]?.Detach(Players[i].rider);
                    if (adapters[i] != null) {
                        adapters[i].GetComponent<NorvaLor.Rig.RiderRig>().SetInputSource(adapters[i].sampler);
                        Destroy(adapters[i]);
                    }
                }
                RunManager one = Players[0];
                one.LocalRound = false; one.StartOffset = previousOffset;
                one.cameraRig.localRun = null;
                one.input.RestoreSoloDevices(); Cameras[0].rect = new Rect(0, 0, 1, 1);
            }
            if (secondRider != null) Destroy(secondRider);
            if (secondRun != null) Destroy(secondRun);
            if (secondCamera != null) Destroy(secondCamera);
            foreach (LocalFinishRelay relay in FindObjectsByType<LocalFinishRelay>(FindObjectsSortMode.None)) Destroy(relay);
            RunManager.KeepTimeRunning = oldKeep; RunManager.SoloControlsOff = oldControls;
            Current = null;
        }
    }
}
