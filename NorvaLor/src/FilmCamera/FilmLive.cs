/*
 * Records a JPEG sequence with a per-frame CSV when the command line carries -filmLive followed by
 * an output folder. Boot reads the flags at scene load, creates a persistent object and hands it
 * the folder and time window before Start runs. Start clears old frames, then waits for the end of
 * each rendered frame and captures only while FilmClock is running and its time lies between from
 * and until. Passing until closes the files and quits the application.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections;
using UnityEngine;
using NorvaLor.Look;

namespace NorvaLor.FilmCamera
{
    // Live version of the same pipeline: renders the CameraRig's camera offscreen into a grab
    // texture and writes a JPEG sequence with a timestamp CSV next to it.
    public sealed class FilmLive : MonoBehaviour
    {
        /// <summary>
        /// Set by Boot before Start runs; from and until are FilmClock seconds, and frame both
        /// counts written frames and numbers the files.
        /// </summary>
        private string dir;
        private float from;
        private float until;
        private int frame;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, "-filmLive");
            // The flag needs a following value; without one nothing is created and nothing is
            // recorded.
            if (i < 0 || i + 1 >= a.Length)
            {
                return;
            }

            GameObject go = new GameObject("FilmLive");
            DontDestroyOnLoad(go);
            FilmLive f = go.AddComponent<FilmLive>();
            f.dir = a[i + 1];
            f.from = F(a, "-filmLiveFrom", 0f);
            f.until = F(a, "-filmLiveUntil", 20f);
        }

        private static float F(string[] a, string n, float d)
        {
            int i = Array.IndexOf(a, n);
            // A missing flag or missing value falls back to the default; text that is not a number
            // makes float.Parse throw.
            return i < 0 || i + 1 >= a.Length ? d : float.Parse(a[i + 1], CultureInfo.InvariantCulture);
        }

        private IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            // Earlier frames are removed so a shorter run leaves no stale files at the end of the
            // sequence.
            foreach (string old in Directory.GetFiles(dir, "frame_*.jpg"))
            {
                File.Delete(old);
            }

            // AutoFlush writes each row as it goes, so the CSV stays complete up to the last frame
            // before the quit.
            StreamWriter csv = new StreamWriter(Path.Combine(dir, "frames.csv")) { AutoFlush = true };
            csv.WriteLine("file,frame,t,run_seconds,speed,x,y,z");

            OffscreenCapture capture = new OffscreenCapture(1920, 1080);
            WaitForEndOfFrame wait = new WaitForEndOfFrame();
            Camera cam = null;

            while (true)
            {
                Time.captureFramerate = 60;    // re-assert: scene loads can reset it
                yield return wait;             // after rendering, includes Overlay-camera UI
                if (!FilmClock.Running)
                {
                    continue;
                }

                float now = FilmClock.Now;
                if (now < from)
                {
                    continue;                  // a lead-in the editor can frame
                }

                if (now > until)
                {
                    break;
                }

                // The camera is found once and cached; until one exists, frames are skipped
                // without advancing the counter.
                if (cam == null)
                {
                    CameraRig r = FindAnyObjectByType<CameraRig>();
                    cam = r != null ? r.GetComponent<Camera>() : Camera.main;
                    if (cam == null)
                    {
                        continue;
                    }
                }

                Texture2D t2 = capture.Render(cam, false);
                // With frame 7 this gives frame_00007.jpg.
                string name = "frame_" + frame.ToString("00000") + ".jpg";
                File.WriteAllBytes(Path.Combine(dir, name), t2.EncodeToJPG(92));

                RiderController rider = FindAnyObjectByType<RiderController>();
                // With no rider, speed and position are written as zeros.
                Vector3 p = rider != null ? rider.transform.position : Vector3.zero;
                csv.WriteLine(string.Format(
                    CultureInfo.InvariantCulture, "{0},{1},{2:0.0000},{2:0.00},{3:0.000},{4:0.000},{5:0.000},{6:0.000}",
                    name, frame, now, rider != null ? rider.Velocity.magnitude : 0f, p.x, p.y, p.z));
                frame++;
            }

            csv.Dispose();
            capture.Dispose();
            Debug.Log("[FilmLive] " + frame + " frames in " + dir);
            Application.Quit(0);
        }
    }
}
