/*
 * Runs a scripted local ride, solo with a bot or as a two-player session, and saves composited
 * stills plus a cost.txt timing summary into the directory from -localSolo or -localTwo. Start
 * waits for the round, then sizes one offscreen capture per player from each camera's viewport
 * rect. It then steps up to 14000 frames, tracking the worst rig foot error and any NaN pose, and
 * renders only near sample times, in the cost window or just after completion. Results go to the
 * log as FACT lines, and the game quits with 0 on pass and 1 on fail.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using NorvaLor.Look;
using NorvaLor.Online;
using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.Profiling;
using Rect = UnityEngine.Rect;
using Object = UnityEngine.Object;

namespace NorvaLor.Local
{
    public sealed class LocalProof : MonoBehaviour
    {
        string dir;
        bool solo;
        readonly List<double> renderMs = new List<double>(), frameMs = new List<double>();
        readonly List<long> memory = new List<long>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string two = LocalSession.Arg("-localTwo"), one = LocalSession.Arg("-localSolo");
            if (two == null && one == null) return;
            var host = new GameObject("Local batch proof");
            var proof = host.AddComponent<LocalProof>();
            // When both arguments are present, -localTwo supplies the directory and solo stays
            // false.
            proof.dir = Path.GetFullPath(two ?? one);
            proof.solo = two == null;
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            Time.captureFramerate = 100;
            yield return null;
            RunManager run = RunManager.Instance;
            LocalSession session = null;
            OnlineRideBot bot = null;
            if (solo)
            {
                run.Restart();
                bot = new OnlineRideBot("line");
                bot.Attach(run.rider);
            }
            else
            {
                session = LocalSession.Begin(true);
                while (session != null && (session.Players == null
                    || session.Players[1].RunId == 0 || LocalHud.Current == null)) yield return null;
            }

            var size = LookViews.ParseSize(LocalSession.Arg("-stillSize"), new Vector2Int(1512, 982));
            int count = solo ? 1 : 2;
            var captures = new OffscreenCapture[count];
            var rigs = new RiderRig[count];
            var footError = new float[count]; var badPose = new bool[count];
            for (int i = 0; i < count; i++)
            {
                rigs[i] = (solo ? run.rider : session.Players[i].rider).GetComponentInChildren<RiderRig>();
                // Each capture is the still size scaled by its camera rect: a half-width rect at
                // the default 1512 gives 756 px.
                var rect = solo ? new Rect(0, 0, 1, 1) : session.Cameras[i].rect;
                captures[i] = new OffscreenCapture(Mathf.RoundToInt(size.x * rect.width),
                    Mathf.RoundToInt(size.y * rect.height));
            }
            var composite = new Texture2D(size.x, size.y, TextureFormat.RGB24, false);
            var clock = Stopwatch.StartNew();
            double previous = clock.Elapsed.TotalMilliseconds;
            bool shot1 = false, shot2 = false;
            int tail = 0;
            // At 100 captured frames per second, 14000 frames caps the ride at 140 game seconds.
            for (int frames = 0; frames < 14000; frames++)
            {
                yield return null;
                // Read from RunManager in both modes, so two-player sampling follows the solo
                // manager's clock.
                float rideTime = run.RunTime;
                if (rideTime > 1)
                    for (int i = 0; i < count; i++)
                        if (rigs[i] != null)
                        {
                            footError[i] = Mathf.Max(footError[i], rigs[i].Metrics.footPosError);
                            badPose[i] |= rigs[i].Metrics.hasNaN;
                        }
                bool complete = solo ? run.Mode == RunMode.Results || run.rider.State == RideState.Win
                    : session.Complete;
                // Sample fires first at 5 s, until shot1 is set, then at 20 s. Warm frames render
                // without saving in the half second before each sample, before the cost window,
                // and on the first 21 completed frames.
                bool sample = !shot1 && rideTime >= 5 || !shot2 && rideTime >= 20;
                bool costFrame = LocalSession.Arg("-lookFilmMode") == "cost" && rideTime >= 12 && rideTime <= 14;
                bool warm = !shot1 && rideTime >= 4.5f && rideTime < 5
                    || !shot2 && rideTime >= 19.5f && rideTime < 20
                    || LocalSession.Arg("-lookFilmMode") == "cost" && rideTime >= 11.5f && rideTime < 12
                    || complete && tail <= 20;
                if (sample || costFrame || warm)
                {
                    double render = clock.Elapsed.TotalMilliseconds;
                    for (int i = 0; i < count; i++)
                    {
                        var camera = solo ? run.cameraRig.GetComponent<Camera>() : session.Cameras[i];
                        Texture2D capture = captures[i].Render(camera, solo);
                        if (!solo) LocalHud.Current.Overlay(i, capture);
                        var rect = solo ? new Rect(0, 0, 1, 1) : camera.rect;
                        composite.SetPixels(Mathf.RoundToInt(rect.x * size.x), Mathf.RoundToInt(rect.y * size.y),
                            capture.width, capture.height, capture.GetPixels());
                    }
                    if (costFrame)
                    {
                        renderMs.Add(clock.Elapsed.TotalMilliseconds - render);
                        // Measured from the end of the previous iteration, so it covers the yield
                        // as well as this render.
                        frameMs.Add(clock.Elapsed.TotalMilliseconds - previous);
                        memory.Add(Profiler.GetTotalAllocatedMemoryLong());
                    }
                    // Written on the completed frame where tail is still 20, which is the 21st.
                    // The loop breaks on the 31st, when tail reaches 31. A results shot sets shot1
                    // if no split was taken.
                    if (sample || complete && tail == 20)
                    {
                        string name = complete ? "results" : !shot1 ? "split-5" : "split-20";
                        if (!solo) PanelPainter.OntoStill(composite, LocalHud.Current.Decorations(size));
                        composite.Apply(false);
                        File.WriteAllBytes(Path.Combine(dir, name + ".png"), composite.EncodeToPNG());
                        if (!shot1) shot1 = true; else shot2 = true;
                    }
                }
                previous = clock.Elapsed.TotalMilliseconds;
                if (complete && ++tail > 30) break;
            }
            foreach (var capture in captures) capture.Dispose();
            Object.Destroy(composite);
            // Sorting lets Median and the memory figure take the element at Count / 2, the upper
            // middle: with 4 values, index 2. Without -lookFilmMode cost nothing is recorded, so
            // Median gives -1 and memory 0.
            renderMs.Sort(); frameMs.Sort(); memory.Sort();
            string cost = "render_sync_ms_median=" + Median(renderMs)
                .ToString("0.000", CultureInfo.InvariantCulture) + " frame_ms_median="
                + Median(frameMs).ToString("0.000", CultureInfo.InvariantCulture)
                + " samples=" + renderMs.Count + " allocated_bytes="
                + (memory.Count == 0 ? 0 : memory[memory.Count / 2]);
            File.WriteAllText(Path.Combine(dir, "cost.txt"), cost + "\n");
            // Solo always passes, while two players need a session that reports Complete.
            bool pass = solo || session != null && session.Complete;
            for (int i = 0; i < count; i++)
                UnityEngine.Debug.Log("[Local] FACT rig player=" + (i + 1) + " foot_m="
                    + footError[i].ToString("0.000000", CultureInfo.InvariantCulture) + " nan=" + badPose[i]);
            UnityEngine.Debug.Log("[Local] FACT cost " + cost);
            UnityEngine.Debug.Log("[Local] " + (pass ? "PASS" : "FAIL") + " proof complete");
            bot?.Detach(run.rider);
            Application.Quit(pass ? 0 : 1);
        }

        static double Median(List<double> values) => values.Count == 0 ? -1 : values[values.Count / 2];
    }
}
