/*
 * Runs an automated check of a local two-player session when the command line has
 * -localExperience, writing PNG captures and a facts.txt summary into that folder and quitting
 * with exit code 0 on pass or 1 on fail. Boot adds the component after scene load, Start begins
 * the session (through LocalPadProof when -localPhysical is on), and LateUpdate does the checks
 * each frame: it samples camera framing, forces bails, watches player 2's feedback and offline
 * audio, and records motion clips. Finish turns the counters and flags into one verdict. It runs
 * 100 frames after the session completes, or once 12000 frames pass.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NorvaLor.Feedback;
using NorvaLor.Look;
using NorvaLor.Online;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Local {
/// <summary>PNGs, decoded GUI geometry, distinct scores, bail branch and exit code</summary>
[DefaultExecutionOrder(1200)]
public sealed class LocalExperienceProof : MonoBehaviour {
  /// <summary>
  /// Only -localExperience turns the proof on; the other flags are read once here and only pick
  /// which checks run.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Boot() {
    string dir = LocalSession.Arg("-localExperience"); if (dir == null) return;
    var p = new GameObject("Local experience proof").AddComponent<LocalExperienceProof>();
    p.secondLine = LocalSession.Arg("-localSecondLine") == "on";
    p.dir     = Path.GetFullPath(dir);
    p.bails   = LocalSession.Arg("-localBailCase") == "both";
  }
  LocalSession session;
  string dir;
  bool bails, carve, jump, fall, result;
  /// <summary>
  /// Starts true and is ANDed at each forced bail, so it stays true only if every forced bail
  /// showed "BAILED" inside that player's own viewport on the same frame.
  /// </summary>
  bool immediate = true;
  readonly bool[] forced = new bool[2];
  /// <summary>
  /// Indexed by clip: 0 carve, 1 jump, 2 bail. clipUntil holds each clip's end time and clipNext
  /// the time of its next saved frame.
  /// </summary>
  readonly float[] clipUntil = new float[3], clipNext = new float[3];
  readonly int[] clipFrame = new int[3];
  int frames, tail, samples, unsafeFrames;
  float maxCentreError;
  /// <summary>
  /// Negative until player 2 first has a score above zero; then it holds that time.
  /// </summary>
  float scoreAt = -1f;
  bool secondLine;
  bool scoreShot, grindShot;
  RideAudioEngine offline;
  double audioEnergy;
  int railFrames, airFrames, boardRenderers;
  bool owned = true, sharedWorld = true;
  /// <summary>
  /// Uses the same 1907 seed that is passed to the offline engine in LateUpdate.
  /// </summary>
  RideAudioModelState audioState = RideAudioModelState.Create(1907u);
  readonly RideAudioTriggerList triggers = new RideAudioTriggerList();
  /// <summary>
  /// Scratch buffer reused every frame; only the sum of its squared samples is kept.
  /// </summary>
  readonly float[] audioBuffer = new float[960];
  readonly HashSet<RideAudioShot> shots = new HashSet<RideAudioShot>();
  RideFeedbackEvents events;
  OffscreenCapture capture;
  IEnumerator Start() {
    Directory.CreateDirectory(dir);
    // Fixes Time.time at 0.01 s per frame whatever the real speed, so 0.8 s clips, 0.05 s clip
    // spacing and the 12000-frame cap (120 s) are fixed frame counts.
    Time.captureFramerate = 100;
    yield return null;
    if (LocalSession.Arg("-localPhysical") == "on") {
      var physical = gameObject.AddComponent<LocalPadProof>();
      physical.Begin();
      session = physical.Session;
    } else session = LocalSession.Begin(true);
  }
  /// <summary>
  /// The capture is created at the first call, at the picture size of that moment, and always
  /// renders camera 0.
  /// </summary>
  Texture2D Picture() {
    if (capture == null)
      capture = new OffscreenCapture(session.PictureSize.x, session.PictureSize.y);
    return capture.Render(session.Cameras[0]);
  }
  void Shot(string name) => File.WriteAllBytes(Path.Combine(dir, name + ".png"),
                                               Picture().EncodeToPNG());
  /// <summary>
  /// Saves a still, then schedules frames every 0.05 s for 0.8 s from t, about 16 motion PNGs
  /// numbered 000 onward.
  /// </summary>
  void BeginClip(int index, string name, float t) { Shot(name); clipUntil[index] = t + 0.8f; clipNext[index] = t; }
  void LateUpdate() {
    // Waits until player 2 has a run and the HUD has both surfaces, since the checks below read
    // both.
    if (session == null || session.Players == null || session.Players[1].RunId == 0 ||
        LocalHud.Current == null || !LocalHud.Current.Ready) return;
    float t = Time.time;
    for (int c = 0; c < 2; c++) {
      var run = session.Players[c];
      var framing = session.Cameras[c].GetComponent<LocalCameraFraming>();
      // Counts only frames with non-empty body bounds. The error is measured from viewport point
      // (0.5, 0.44), so a body centred at x 0.503 gives 0.003, under Finish's 0.005 limit.
      if (framing != null && framing.Body.size.sqrMagnitude > 0f) {
        samples++;
        if (!framing.Safe) unsafeFrames++;
        Vector3 v = session.Cameras[c].WorldToViewportPoint(framing.Body.center);
        maxCentreError = Mathf.Max(maxCentreError, Mathf.Abs(v.x - 0.5f), Mathf.Abs(v.y - 0.44f));
      }
      // Bail case: player 1 is bailed once at 4.3 s of run time and player 2 once at 15 s. The
      // forced flags stop a repeat.
      if (bails && !forced[c] && run.RunTime >= (c == 0 ? 4.3f : 15f)) {
        forced[c] = true;
        run.rider.Bail(c == 0 ? BailReason.Offscreen : BailReason.OutOfAir);
        // Turns the viewport into pixel columns. For example, a rect from 0 to 0.5 on a 1920-wide
        // picture gives 0 to 960, and the BAILED ink must lie within that.
        Rect viewport = session.Cameras[c].rect;
        float left = viewport.x * session.PictureSize.x,
              right = viewport.xMax * session.PictureSize.x;
        immediate &= LocalHud.Current.Decorations(session.PictureSize).Items.Any(x =>
          x.Text == "BAILED" && x.Ink.xMin >= left && x.Ink.xMax <= right);
      }
    }
    if (secondLine && !bails) {
      var facts = session.Feedback;
      // Stays true only if on every frame the feedback source is player 2's rider, tracker and
      // run, the two players use different devices and scorers, and no rider has an input
      // override.
      owned &= facts.Source.rider == session.Players[1].rider &&
               facts.Source.tracker == session.Players[1].tracker &&
               facts.Source.run == session.Players[1] &&
               session.Players[1].tracker.rider == session.Players[1].rider &&
               session.Players[1].input.LocalDevice != session.Players[0].input.LocalDevice &&
               session.Players[0].tracker.Scorer != session.Players[1].tracker.Scorer &&
               session.Players.All(p => p.rider.InputOverride == null);
      // Every camera's culling mask must include the layer of each spray renderer and of the track
      // renderer. There must also be exactly one AudioListener and one GameMusic.
      foreach (var cam in session.Cameras)
        foreach (var renderer in facts.Spray.GetComponentsInChildren<Renderer>()
                                      .Concat(new[] {facts.Track.GetComponent<Renderer>()}))
          sharedWorld &= (cam.cullingMask & 1 << renderer.gameObject.layer) != 0;
      sharedWorld &= Object.FindObjectsByType<AudioListener>(FindObjectsSortMode.None).Length == 1 &&
                     Object.FindObjectsByType<GameMusic>(FindObjectsSortMode.None).Length == 1;
      // The offline engine and the count of enabled board renderers are set up once, on the first
      // frame of the second-line checks.
      if (offline == null) {
        offline = new RideAudioEngine(48000, RideAudioOutput.Instance.tuning, 1907, null);
        boardRenderers = session.Players[1].rider.GetComponentInChildren<RiderRig>().BoardRoot
                                .GetComponentsInChildren<Renderer>()
                                .Count(r => r.enabled && r.gameObject.activeInHierarchy);
      }
      var frame = facts.Source.Current;
      // Bitwise OR keeps every event flag seen on any frame.
      events |= frame.events;
      if (frame.state == RideState.Grinding) railFrames++;
      if (frame.state == RideState.Airborne) airFrames++;
      // Steps the audio model on player 2's frame. The triggers it fills are replayed into the
      // offline engine, and their shot kinds are collected for Finish.
      var audio = RideAudioModel.Step(ref audioState, ref frame,
                                      RideAudioOutput.Instance.tuning, triggers);
      audio.streetGain = 0;
      offline.SetFrame(ref audio, t);
      for (int i = 0; i < triggers.Count; i++) {
        offline.Trigger(ref triggers.items[i]);
        shots.Add(triggers.items[i].shot);
      }
      // The sum of squares only needs to become positive for Finish to pass.
      offline.Render(audioBuffer, 2);
      foreach (float sample in audioBuffer) audioEnergy += sample * sample;
      if (scoreAt < 0f && session.Outcome(1).Score > 0) scoreAt = t;
      // Renders without saving from 0.3 s after the first score, so the capture has rendered on
      // earlier frames before the scoring shot.
      if (!scoreShot && scoreAt >= 0f && t - scoreAt > 0.3f) Picture();
      if (!grindShot && frame.state == RideState.Grinding) Picture();
      // The scoring still waits 0.8 s after the first score. It also needs the HUD to show a
      // score, the session to be still running and more than 100 track segments.
      if (!scoreShot && scoreAt >= 0f && t - scoreAt > 0.8f &&
          LocalHud.Current.ShownScore(1) > 0 && !session.Complete &&
          facts.Track.Model.CountSegments() > 100) {
        scoreShot = true; Shot("player-2-scoring-tracks");
      }
      // More than 30 grinding frames is over 0.3 s of grinding.
      if (!grindShot && railFrames > 30) { grindShot = true; Shot("player-2-grinding"); }
    }
    // Clips follow player 1 in the bail case, otherwise player 2 when -localSecondLine is on, else
    // player 1.
    var p = session.Players[bails ? 0 : (secondLine ? 1 : 0)];
    if (!bails && !carve && p.RunTime > 2f && p.rider.State == RideState.Pumping &&
        Mathf.Abs(p.rider.GetComponentInChildren<RiderRig>().Inclination) > 0.04f) {
      carve = true;
      BeginClip(0, "carve", t);
    }
    if (!bails && !jump && p.RunTime > 10f && p.rider.State == RideState.Airborne &&
        Mathf.Abs(p.rider.AirYaw) > 30f) { jump = true;     BeginClip(1, "jump", t); }
    // Player 1 failed while player 2 still runs, which is the branch where one bails and the other
    // rides on.
    if (bails && !fall && p.Mode == RunMode.Failed &&
        session.Players[1].Mode == RunMode.Running) { fall = true; BeginClip(2, "player-1-bailed-player-2-riding", t); }
    // One render is shared by every active clip. The capture exists here because BeginClip's Shot
    // created it.
    if (clipUntil.Any(end => t < end)) {
      var frame = capture.Render(session.Cameras[0]);
      for (int i = 0; i < 3; i++)
        if (t < clipUntil[i] && t >= clipNext[i]) {
          var bytes = frame.EncodeToPNG();
          int n = clipFrame[i]++;
          File.WriteAllBytes(Path.Combine(dir, "motion-" + i + "-" + n.ToString("D3") + ".png"),
                             bytes);
          // Frame 8 is 0.4 s into the clip, and it is also saved under a fixed name.
          if (i == 1 && n == 8) File.WriteAllBytes(Path.Combine(dir, "jump-warmed.png"), bytes);
          if (i == 2 && n == 8) File.WriteAllBytes(Path.Combine(dir, "bail-follow-through.png"), bytes);
          clipNext[i] += .05f;
        }
    }
    // From 75 frames after completion, renders without saving ahead of the results shot at 100.
    if (session.Complete && tail >= 75) {
      if (capture == null)
        capture = new OffscreenCapture(session.PictureSize.x, session.PictureSize.y);
      capture.Render(session.Cameras[0]);
    }
    // result is set only here, so reaching the 12000-frame cap always ends in FAIL.
    if (session.Complete && ++tail == 100) {
      Shot(bails ? "both-bailed-results" : "winner-results");
      result = true;
      Finish();
    }
    if (++frames > 12000) Finish();
  }
  void Finish() {
    // Needs over 100 framing samples, none unsafe and a centre error under 0.005. It also needs
    // the fall clip plus both forced bails in the bail case, or the carve and jump clips
    // otherwise.
    bool pass = result && immediate && samples > 100 && unsafeFrames == 0 &&
                maxCentreError < .005f && (bails ? fall && forced[0] && forced[1] :
                                                   carve && jump);
    if (secondLine && !bails) pass &= owned && sharedWorld && scoreShot && grindShot &&
        session.Outcome(1).Score > 0 && session.Feedback.Track.Model.CountSegments() > 100 &&
        session.Feedback.Spray.EmitCalls > 100 && railFrames > 5 && airFrames > 5 &&
        boardRenderers > 0 && audioEnergy > 0 && shots.Contains(RideAudioShot.TrackDraw) &&
        shots.Contains(RideAudioShot.Jump) && shots.Contains(RideAudioShot.Plant);
    string r = "RESULT " + (pass ? "PASS" : "FAIL") + " samples=" + samples +
               " unsafe=" + unsafeFrames +
               " centre_error=" + maxCentreError.ToString("0.000000", CultureInfo.InvariantCulture) +
               " carve=" + carve + " jump=" + jump + " bail=" + fall +
               " immediate=" + immediate + "\n";
    for (int i = 0; i < 2; i++) {
      var o = session.Outcome(i);
      r += o.Status + " score=" + o.Score + " time=" + StreetHudText.Clock(o.Time) +
           " reason=" + o.Reason + "\n";
    }
    if (secondLine && !bails)
      r += "player2_tracks=" + session.Feedback.Track.Model.CountSegments() +
           " spray_emits=" + session.Feedback.Spray.EmitCalls +
           " board_renderers=" + boardRenderers +
           " independent_owners=" + owned +
           " both_camera_masks=" + sharedWorld +
           " rail_frames=" + railFrames + " air_frames=" + airFrames +
           " offline_audio_energy=" + audioEnergy +
           " events=" + events +
           " shots=" + string.Join(",", shots) + "\n";
    File.WriteAllText(Path.Combine(dir, "facts.txt"), r);
    Debug.Log("[LocalExperience] " + r);
    // Disabling stops LateUpdate, so Finish does not run again before quitting.
    enabled = false; capture?.Dispose(); Application.Quit(pass ? 0 : 1);
  }
}
}
