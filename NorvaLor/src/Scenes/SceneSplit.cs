/*
 * Records a stretch of a local split-screen run as numbered JPEG composites when launched with the
 * flag and an output directory. Optional -sceneSize, -sceneFrom and -sceneUntil values override
 * the 1920x1080 size and the 6 to 12 second window. Start fixes the capture rate, begins a test
 * session and waits for both players. It then renders each player camera offscreen every frame and
 * pastes each at its viewport position into one composite. Frames are written only while the first
 * player's run time is inside the window.
 */
using System;
using System.Globalization;
using System.IO;
using NorvaLor.Local;
using NorvaLor.Look;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Scenes
{
    /// <summary>
    /// Records the local split-screen run: it starts a local session, renders both player
    /// cameras offscreen into one composite each frame and writes it to frame_00000.jpg on
    /// for the given stretch of run time, then quits.
    /// </summary>
    public sealed class SceneSplit : MonoBehaviour
    {
        public const string Flag = "-sceneSplit";

        private string dir;
        private Vector2Int size = new Vector2Int(1920, 1080);
        private float from = 6;
        private float until = 12;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, Flag);
            if (at < 0 || at + 1 >= args.Length) return;
            var shot = new GameObject("SceneSplit").AddComponent<SceneSplit>();
            shot.dir = args[at + 1];
            shot.size = LookViews.ParseSize(TapeBoot.Arg(args, "-sceneSize"), shot.size);
            // Parsing uses the invariant culture, and a value that is missing or cannot be parsed
            // leaves the default.
            if (float.TryParse(TapeBoot.Arg(args, "-sceneFrom"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) shot.from = f;
            if (float.TryParse(TapeBoot.Arg(args, "-sceneUntil"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float u)) shot.until = u;
        }

        private System.Collections.IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            // Game time advances exactly 1/60 s per rendered frame, however long rendering takes.
            Time.captureFramerate = 60;
            yield return null;

            LocalSession session = LocalSession.Begin(test: true);
            // Waits up to 600 frames for the players list and a nonzero RunId on the second
            // player. If that limit runs out with the list present, recording still goes ahead.
            for (int tries = 0; session != null && (session.Players == null || session.Players[1].RunId == 0)
                && tries < 600; tries++) yield return null;
            if (session == null || session.Players == null)
            {
                Debug.LogError("[SceneSplit] no local session");
                Application.Quit(3);
                yield break;
            }
            // The first player's run time alone decides which frames are recorded.
            RunManager run = session.Players[0];

            OffscreenCapture[] cap = new OffscreenCapture[2];
            for (int e = 0; e < 2; e++)
            {
                Rect rc = session.Cameras[e].rect;
                // Each capture is sized by its viewport's fraction of the output; a rect 0.5 wide
                // gives 960x1080 at 1920x1080.
                cap[e] = new OffscreenCapture(Mathf.RoundToInt(size.x * rc.width),
                    Mathf.RoundToInt(size.y * rc.height));
            }
            var composite = new Texture2D(size.x, size.y, TextureFormat.RGB24, false);
            // near-black behind both viewports
            var fill = new Color32[size.x * size.y];
            for (int p = 0; p < fill.Length; p++) fill[p] = new Color32(11, 11, 12, 255);

            int written = 0;
            // At most 7200 frames, which is 120 s of run time at the fixed capture rate.
            for (int frames = 0; frames < 60 * 120; frames++)
            {
                yield return new WaitForEndOfFrame();
                // Stops after the window ends or when the session completes, whichever comes
                // first.
                if (run.RunTime > until || session.Complete) break;
                // Cameras are already rendered from half a second before the window, but files are
                // written only from the window start.
                if (run.RunTime < from - 0.5f) continue;
                composite.SetPixels32(fill);
                for (int e = 0; e < 2; e++)
                {
                    Camera cam = session.Cameras[e];
                    Texture2D view = cap[e].Render(cam, false);
                    Rect rc = cam.rect;
                    // Texture and viewport rects both start at the bottom left, so the rect origin
                    // times the size places the view.
                    composite.SetPixels(Mathf.RoundToInt(rc.x * size.x), Mathf.RoundToInt(rc.y * size.y),
                        view.width, view.height, view.GetPixels());
                }
                // the divide between the two runs
                if (run.RunTime >= from)
                {
                    for (int y = 0; y < size.y; y++)
                    {
                        // A 4-pixel column from width/2-2 to width/2+1, which is 958..961 at 1920
                        // wide.
                        for (int x = size.x / 2 - 2; x < size.x / 2 + 2; x++)
                            composite.SetPixel(x, y, new Color32(11, 11, 12, 255));
                    }
                    composite.Apply(updateMipmaps: false);
                    File.WriteAllBytes(Path.Combine(dir, "frame_" + written.ToString("00000",
                        CultureInfo.InvariantCulture) + ".jpg"), composite.EncodeToJPG(95));
                    written++;
                }
            }
            // Releases both offscreen captures once recording ends.
            foreach (var c in cap) c.Dispose();
            Debug.Log("[SceneSplit] " + written + " frames from run second " + from + " to " + until
                + " in " + dir + "; viewports " + session.Cameras[0].rect + " and " + session.Cameras[1].rect);
            Application.Quit(0);
        }
    }
}
