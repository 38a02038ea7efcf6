/*
 * Drives a scripted two-player local round through the shared pause menu and back into solo play.
 * It writes every check to facts.txt and screenshots into the directory given by -localPauseProof,
 * then quits with 0 on success and 1 otherwise. Boot adds the component only when that argument
 * yields a path. Start creates virtual keyboard and pad devices, feeds them presses through Pad
 * and PressKey, and records each result through Check, which folds it into the shared pass flag.
 * Picture reuses one lazily built capture, which Start disposes at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Online;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace NorvaLor.Local
{
    public sealed class LocalPauseProof : MonoBehaviour
    {
        string dir;
        Keyboard keyboard;
        Gamepad[] created;
        Gamepad[] pads;
        LocalSession session;
        OffscreenCapture capture;
        readonly List<string> facts = new List<string>();
        /// <summary>
        /// Starts true and only Check writes it, ANDing in each result, so once false it stays
        /// false.
        /// </summary>
        bool pass = true;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // On null nothing is created, so the proof stays inert unless the argument yields a
            // path.
            string output = LocalSession.Arg("-localPauseProof");
            if (output == null) return;
            var host = new GameObject("Local shared pause UI proof");
            var proof = host.AddComponent<LocalPauseProof>();
            proof.dir = Path.GetFullPath(output);
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            // Each rendered frame advances game time by 0.01 s, so the frame-count waits below are
            // fixed game time: 100 frames is one second however fast rendering runs.
            Time.captureFramerate = 100;
            yield return null;
            yield return null;
            keyboard = InputSystem.AddDevice<Keyboard>("Shared pause keyboard");
            created = new[]
            {
                InputSystem.AddDevice<Gamepad>("Shared pause first pad"),
                InputSystem.AddDevice<Gamepad>("Shared pause second pad"),
            };
            // Ignoring focus and running in the background keep queued device events and updates
            // flowing while the batch window is unfocused.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            Application.runInBackground = true;
            session = LocalSession.Begin(false);
            // Players must exist before pads can be read from them, and the second must have begun
            // a run.
            while (session.Players == null || session.Players[1].RunId == 0 || LocalHud.Current == null
                || !LocalHud.Current.Ready)
                yield return null;
            pads = session.Players.Select(p => p.input.LocalDevice as Gamepad).ToArray();
            // Each player must hold its own distinct Gamepad, otherwise the per-pad presses below
            // would not prove independent input.
            Check("two independent pad maps", pads.All(p => p != null) && !ReferenceEquals(pads[0], pads[1]));
            yield return Pad(0, GamepadButton.RightShoulder);
            yield return Pad(1, GamepadButton.RightShoulder);
            // 100 frames is one game second after both right-shoulder presses, so each RunTime
            // should be above 0 and under 10.
            for (int i = 0; i < 100; i++) yield return null;
            Check("mid-round before the line", session.Players.All(p => p.Mode == RunMode.Running
                && p.RunTime > 0 && p.RunTime < 10));

            // Inside this loop pass is the loop index and hides the field, though Check still
            // updates the field. Each round pauses and resumes from different devices: pad 1 opens
            // and pad 2 confirms, pad 2 opens and Enter confirms, Escape opens and pad 1 confirms.
            for (int pass = 0; pass < 3; pass++)
            {
                if (pass < 2) yield return Pad(pass, GamepadButton.Start);
                else yield return PressKey(Key.Escape);
                Check("pause from " + (pass < 2 ? "pad " + (pass + 1) : "keyboard"),
                    session.Paused && Time.timeScale == 0 && session.Players.All(p => p.Mode == RunMode.Paused));
                yield return Frozen("pause-" + pass);
                if (pass == 0) yield return Pad(1, GamepadButton.South);
                else if (pass == 1) yield return PressKey(Key.Enter);
                else yield return Pad(0, GamepadButton.South);
                // Sampled before the 30 resume frames, so a larger later value proves the clock is
                // flowing, not just that flags cleared.
                float before = session.Players[0].RunTime;
                for (int i = 0; i < 30; i++) yield return null;
                Check("resume after opener " + pass,
                    !session.Paused && Time.timeScale == 1 && !AudioListener.pause && !LocalRoundAudio.Paused
                    && session.Players.All(p => p.Mode == RunMode.Running)
                    && session.Players[0].RunTime > before);
            }

            int firstRun = session.Players[0].RunId, secondRun = session.Players[1].RunId;
            yield return Pad(0, GamepadButton.Start);
            // Pad one opened the menu, so pad two moving focus to index 1 shows both pads drive
            // one shared menu.
            yield return Pad(1, GamepadButton.DpadDown);
            Check("pad two moves shared focus", session.PauseMenu.Focus == 1);
            Shot("rerun-focused");
            yield return Pad(0, GamepadButton.South);
            Check("shared rerun resets both", !session.Paused
                && session.Players[0].RunId == firstRun + 1 && session.Players[1].RunId == secondRun + 1
                && Time.timeScale == 1);
            for (int i = 0; i < 50; i++) yield return null;
            yield return PressKey(Key.Escape);
            // Two DownArrow presses must leave focus at index 2, which pad two's South then
            // confirms.
            yield return PressKey(Key.DownArrow);
            yield return PressKey(Key.DownArrow);
            Check("keyboard moves to MENU", session.PauseMenu.Focus == 2);
            Shot("menu-focused");
            yield return Pad(1, GamepadButton.South);
            for (int i = 0; i < 100; i++) yield return null;
            Check("MENU leaves mid-round", LocalSession.Current == null && LocalHud.Current == null
                && RunManager.Instance.Held && GameFlow.Instance.Model.Route == MenuRoute.TitleOverRide);
            // Leaving must hand control back to solo play: no local device on the solo input, both
            // solo flags cleared, time scale 1 and audio unpaused.
            Check("HUD hidden, solo devices and sound restored",
                !LocalUiDiagnostics.HudVisible()
                && RunManager.Instance.input.LocalDevice == null && !RunManager.KeepTimeRunning
                && !RunManager.SoloControlsOff
                && Time.timeScale == 1 && !AudioListener.pause && !LocalRoundAudio.Paused);
            ShotSolo("returned-menu");
            yield return PressKey(Key.Enter);
            for (int i = 0; i < 100; i++) yield return null;
            Check("solo ride starts from menu", !RunManager.Instance.Held && LocalSession.Current == null
                && RunManager.Instance.Mode == RunMode.Running && LocalUiDiagnostics.HudVisible());
            // Taken before the Escape pause so the resume check can require the clock to have
            // moved past it.
            float soloTime = RunManager.Instance.RunTime;
            yield return PressKey(Key.Escape);
            yield return null;
            Check("solo ESC pause restored", RunManager.Instance.Mode == RunMode.Paused
                && Time.timeScale == 0);
            yield return PressKey(Key.Escape);
            for (int i = 0; i < 15; i++) yield return null;
            Check("solo ESC resume restored", RunManager.Instance.Mode == RunMode.Running
                && Time.timeScale == 1 && RunManager.Instance.RunTime > soloTime);
            ShotSolo("solo-ride");

            File.WriteAllLines(Path.Combine(dir, "facts.txt"), facts.Concat(new[]
            {
                "RESULT " + (pass ? "PASS" : "FAIL"),
            }));
            Debug.Log("[LocalPauseProof] RESULT " + (pass ? "PASS" : "FAIL"));
            capture?.Dispose();
            Application.Quit(pass ? 0 : 1);
        }

        void Check(string label, bool ok)
        {
            pass &= ok;
            string line = (ok ? "PASS " : "FAIL ") + label;
            facts.Add(line);
            Debug.Log("[LocalPauseProof] " + line);
        }

        /// <summary>
        /// Snapshots clocks, positions, score parts, cameras and effect counters, renders 45
        /// frames, then requires all unchanged. Positions compare squared distance under 1e-10 and
        /// rotations under 0.001 degrees, while clocks, scores and field of view must match
        /// exactly. Range(0, 2) expects exactly two players and cameras.
        /// </summary>
        IEnumerator Frozen(string name)
        {
            float[] times = session.Players.Select(p => p.RunTime).ToArray();
            Vector3[] pos = session.Players.Select(p => p.rider.transform.position).ToArray();
            int[] scores = session.Players.Select(p => p.tracker.Scorer.Banked).ToArray();
            int[] pending = session.Players.Select(p => p.tracker.Scorer.PendingTotal).ToArray();
            float[] grace = session.Players.Select(p => p.tracker.Scorer.Grace).ToArray();
            Vector3[] cameras = session.Cameras.Select(c => c.transform.position).ToArray();
            Quaternion[] rotations = session.Cameras.Select(c => c.transform.rotation).ToArray();
            float[] fovs = session.Cameras.Select(c => c.fieldOfView).ToArray();
            int track = session.Feedback.Track.Model.CountSegments();
            int spray = session.Feedback.Spray.EmitCalls;
            for (int i = 0; i < 45; i++)
            {
                Picture();
                yield return null;
            }
            Check(name + " freezes both clocks, positions and scores",
                Enumerable.Range(0, 2).All(i => session.Players[i].RunTime == times[i]
                    && (session.Players[i].rider.transform.position - pos[i]).sqrMagnitude < 1e-10f
                    && session.Players[i].tracker.Scorer.Banked == scores[i]
                    && session.Players[i].tracker.Scorer.PendingTotal == pending[i]
                    && session.Players[i].tracker.Scorer.Grace == grace[i]
                    && (session.Cameras[i].transform.position - cameras[i]).sqrMagnitude < 1e-10f
                    && Quaternion.Angle(session.Cameras[i].transform.rotation, rotations[i]) < .001f
                    && session.Cameras[i].fieldOfView == fovs[i]));
            // Each camera's framing body centre, projected to viewport space, must lie within
            // 0.002 of x 0.5 and y 0.44.
            Check(name + " keeps both riders centred", session.Cameras.All(camera =>
            {
                var framing = camera.GetComponent<LocalCameraFraming>();
                var viewport = camera.WorldToViewportPoint(framing.Body.center);
                return Mathf.Abs(viewport.x - 0.5f) < 0.002f
                    && Mathf.Abs(viewport.y - 0.44f) < 0.002f;
            }));
            Check(name + " freezes effects and sound",
                track == session.Feedback.Track.Model.CountSegments()
                && spray == session.Feedback.Spray.EmitCalls
                && AudioListener.pause && LocalRoundAudio.Paused
                && session.Feedback.Source.Current.paused
                && NorvaLor.Feedback.RideAudioOutput.Instance.source.Current.paused);
            // Exactly one PAUSED text item must appear, so a single panel serves both players.
            var decorations = LocalHud.Current.Decorations(session.PictureSize);
            Check(name + " one shared panel fits", LocalMenuLayout.Fits(decorations, session.PictureSize)
                && decorations.Items.Count(x => x.Kind == PanelKind.Text && x.Text == "PAUSED") == 1);
            Shot(name);
        }

        /// <summary>
        /// Queues the pressed button, waits two frames, then queues an all-released state and waits
        /// two more, so each call spans four frames and leaves the pad idle.
        /// </summary>
        IEnumerator Pad(int i, GamepadButton button)
        {
            var pad = pads[i];
            var state = default(GamepadState);
            InputSystem.QueueStateEvent(pad, state.WithButton(button), -1);
            yield return null;
            yield return null;
            pad = pads[i];
            state = default(GamepadState);
            InputSystem.QueueStateEvent(pad, state, -1);
            yield return null;
            yield return null;
        }

        /// <summary>
        /// The same four-frame press and release as Pad, for one key.
        /// </summary>
        IEnumerator PressKey(Key key)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key), -1);
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState), -1);
            yield return null;
            yield return null;
        }

        /// <summary>
        /// Built on first use at the session picture size; later calls reuse it and render only the
        /// first camera.
        /// </summary>
        Texture2D Picture()
        {
            capture ??= new OffscreenCapture(session.PictureSize.x, session.PictureSize.y);
            return capture.Render(session.Cameras[0], true);
        }

        void Shot(string name)
        {
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), Picture().EncodeToPNG());
        }

        /// <summary>
        /// Uses a throwaway capture at the menu window size and the solo camera rig, because these
        /// shots come after the local session has ended.
        /// </summary>
        void ShotSolo(string name)
        {
            var size = LocalMenuLayout.WindowSize;
            using var still = new OffscreenCapture(Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y));
            var camera = RunManager.Instance.cameraRig.GetComponent<Camera>();
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), still.Render(camera, true).EncodeToPNG());
        }
    }
}
