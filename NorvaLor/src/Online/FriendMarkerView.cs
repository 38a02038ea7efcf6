using System;
using System.Collections;
using System.Globalization;
using System.IO;
using NorvaLor.Menu;
using NorvaLor.Online.Match;
using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// Feeds one FriendMarker per other rider every frame from that rider's
    /// on-screen copy, picks the one to expose (preferring the watched place),
    /// and logs when markers show, stay and go. Can also save a few screenshots
    /// when a folder is given on the command line.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class FriendMarkerView : MonoBehaviour
    {
        // One marker per place; the entry for my own place is never fed.
        private readonly FriendMarker[] markers = MakeMarkers();
        /// <summary>
        /// Indexed by place like markers, and refilled every frame.
        /// </summary>
        private readonly MarkerOutput[] outs = new MarkerOutput[8];
        private readonly string[] names = MakeNames();
        private MarkerOutput now;
        private string friendName = "FRIEND";

        private float nextSecondLog;

        private string shotDir;
        private int shots;
        private bool shotBusy;

        public static bool StackAtRight => false;

        public static FriendMarkerView Instance { get; private set; }

        private static FriendMarker[] MakeMarkers()
        {
            var m = new FriendMarker[8];
            for (int i = 0; i < m.Length; i++) m[i] = new FriendMarker();
            return m;
        }

        // Every place starts with the default name.
        private static string[] MakeNames()
        {
            var n = new string[8];
            for (int i = 0; i < n.Length; i++) n[i] = "FRIEND";
            return n;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Only one host is made, even if Boot runs again.
            if (Instance != null) return;
            var host = new GameObject("Friend marker");
            // Kept across scene loads, so the markers and their timers survive a change of scene.
            DontDestroyOnLoad(host);
            Instance = host.AddComponent<FriendMarkerView>();
            // Screenshots are saved only when a folder is given and the game has a window.
            string shots = OnlineSession.Arg(Environment.GetCommandLineArgs(), "-onlineWindowShots");
            if (shots != null && !Application.isBatchMode) Instance.shotDir = shots;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void LateUpdate()
        {
            var session = OnlineSession.Current;
            float time = Time.unscaledTime;
            int shown = -1;
            for (int p = 0; p < markers.Length; p++)
            {
                // A default input has roundOn false. Places that are mine, absent or not gathered
                // therefore reset their marker, with the reason "round over" if it was showing.
                var f = default(MarkerInput);
                // One marker per other rider who is present.
                if (session != null && session.Match != null && p != session.Match.MyPlace && session.Match.PlayerPresent(p))
                    Gather(session, session.Primary.Place == p ? session.Primary : RemoteAt(session, p), ref f);
                outs[p] = markers[p].Step(f, Time.unscaledTimeAsDouble);
                // The first visible place is kept unless the watched place is also visible, in
                // which case the watched place wins.
                if (outs[p].visible && (shown < 0 || (session != null && p == session.WatchPlace))) shown = p;
            }
            MarkerOutput shownNow = shown >= 0 ? outs[shown] : outs[0];
            // When none shows, the last arrow is kept so Arrow does not jump back to Up.
            if (shown < 0) { shownNow = default(MarkerOutput); shownNow.arrow = now.arrow; }
            now = shownNow;
            // friendName changes only while a marker shows.
            if (shown >= 0) friendName = names[shown];

            // One log line per marker that appears or goes, and once a second for
            // the one exposed while it stays.
            for (int p = 0; p < markers.Length; p++)
            {
                var o = outs[p];
                if (o.appeared)
                {
                    // An appearance restarts the once-a-second clock, so the next repeat line
                    // comes a second later.
                    nextSecondLog = time + 1f;
                    Debug.Log("[Online] FACT marker shown: arrow " + FriendMarker.ArrowName(o.arrow)
                        + " \"" + names[p] + "\" " + o.metres.ToString(CultureInfo.InvariantCulture) + " m");
                    // Shoot raises shots before its first yield, so markers appearing in the same
                    // frame still count toward the four.
                    if (shotDir != null && shots < 4) StartCoroutine(Shoot(o.arrow));
                }
                else if (o.visible && p == shown && time >= nextSecondLog)
                {
                    nextSecondLog = time + 1f;
                    Debug.Log("[Online] FACT marker: arrow " + FriendMarker.ArrowName(o.arrow)
                        + " " + o.metres.ToString(CultureInfo.InvariantCulture) + " m");
                }
                // wentBecause is set only for a marker that was showing.
                if (o.wentBecause.Length > 0) Debug.Log("[Online] FACT marker hidden: " + o.wentBecause);
            }
        }

        private static OnlineSession.Remote RemoteAt(OnlineSession s, int place)
        {
            foreach (var r in s.Remotes) if (r.Place == place) return r;
            return null;
        }

        // Fills in one rider's input, measured through the stage camera (or the
        // main camera when there is none).
        private void Gather(OnlineSession s, OnlineSession.Remote rm, ref MarkerInput f)
        {
            var flow = s.Flow; var match = s.Match; var view = rm != null ? rm.View : null; var run = RunManager.Instance;
            if (flow == null || match == null || view == null || run == null || run.rider == null) return;
            f.roundOn = flow.State == FlowState.Riding && s.RoundOn && s.Released;
            f.copyShown = match.PlayerPresent(rm.Place) && view.Shown && view.IsBound;
            // While the watch camera drives or is dark, every marker is told the round is off.
            if (WatchCamView.Driving || WatchCamView.Dark) f.roundOn = false;
            if (!f.roundOn || !f.copyShown) return;

            var game = GameFlow.Instance;
            Camera cam = game != null && game.Stage != null && game.Stage.Camera != null
                ? game.Stage.Camera : Camera.main;
            // With no camera the copy counts as not shown, so the marker resets.
            if (cam == null) { f.copyShown = false; return; }

            // The head: the neck bone, or a fallback height above the copy, lifted
            // a little further.
            var neck = view.Skeleton.bones[Rig.RigSkeleton.Neck];
            // The 0.38 lift applies in both cases, so with no neck bone the head point is 1.98
            // above the copy's origin.
            Vector3 headW = (neck != null ? neck.position : view.transform.position + Vector3.up * 1.6f)
                + Vector3.up * 0.38f;
            // In camera space, z is the depth ahead that the NearMetres and RangeMetres tests use.
            f.headCam = cam.transform.InverseTransformPoint(headW);
            Vector3 scr = cam.WorldToScreenPoint(headW);
            f.headScreen = new Vector2(scr.x, scr.y);
            f.screen = new Vector2(Screen.width, Screen.height);

            // Direction to him on the ground, and how far along the track he is.
            Vector3 mine = run.rider.transform.position;
            Vector3 his = view.transform.position;
            Vector3 flat = his - mine;
            // Height is dropped so a rider above or below does not tilt the bearing.
            flat.y = 0f;
            f.toFriendCam = cam.transform.InverseTransformDirection(flat);
            // Only the z gap counts, so a rider 3 m aside and 40 m ahead reads 40.
            f.metres = Mathf.Abs(his.z - mine.z);
            names[rm.Place] = match.PlayerName(rm.Place);
            f.name = names[rm.Place];
        }

        // Whether the exposed marker is showing.
        public static bool Visible => Instance != null && Instance.now.visible;

        // The sentence on the exposed marker, or empty when none shows.
        public static string Words => Instance != null && Instance.now.visible ? (Instance.now.words ?? "") : "";

        // Which way the exposed marker points.
        public static MarkerArrow Arrow => Instance != null ? Instance.now.arrow : MarkerArrow.Up;

        private IEnumerator Shoot(MarkerArrow arrow)
        {
            shots++;
            // The number is taken before waiting, so file names follow the order in which shots
            // were started.
            int n = shots;
            yield return new WaitForSecondsRealtime(0.5f);
            while (shotBusy) yield return null;
            shotBusy = true;
            // The capture happens after the frame, including its UI, has finished rendering.
            yield return new WaitForEndOfFrame();
            Texture2D pic = null;
            try
            {
                pic = ScreenCapture.CaptureScreenshotAsTexture();
                Directory.CreateDirectory(shotDir);
                string file = Path.Combine(shotDir, "marker-" + n.ToString("00") + "-" + FriendMarker.ArrowName(arrow) + ".png");
                File.WriteAllBytes(file, pic.EncodeToPNG());
                Debug.Log("[Online] marker shot " + file + " (" + pic.width + " x " + pic.height + ")");
            }
            catch (Exception e) { Debug.LogWarning("[Online] marker shot was not made: " + e.Message); }
            finally { if (pic != null) Destroy(pic); shotBusy = false; }
        }
    }
}
