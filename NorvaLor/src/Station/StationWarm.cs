/*
 * Compiles the Station interior's shaders ahead of time by drawing its renderers into small
 * off-screen textures with a private camera, one batch per frame. A boot hook makes a persistent
 * holder whose Start switches the interior's reflection probes to scripted refresh. When the
 * layout is "civic" and warm-up isn't off, Start runs the Warm coroutine. Warm saves each
 * renderer's enabled flag and the interior and train active states into static fields, disables
 * every renderer, then enables only renderers that bring new mesh/material keys, batch by batch.
 * It captures the probes and ends in Restore, which Abort also calls if the Station is thrown away
 * mid-run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Station
{
    // The game compiles a Shader the first time one of its materials is drawn.
    // Here the compile is paid before the Station is under the camera.
    // Each renderer is drawn once with its `enabled`/`activeSelf` forced true
    // through the full URP forward pass, fog on so the variants match, with a
    // camera of our own.
    // `-stationProbes awake` leaves the reflection probes to render on awake,
    // `-stationWarm off` leaves the Station uncompiled.
    public sealed class StationWarm : MonoBehaviour
    {
        public const string WarmFlag = "-stationWarm";
        public const string ProbesFlag = "-stationProbes";
        /// <summary>
        /// Done also reads true before any warm-up has started, since warming starts false; Warmed
        /// turns true only when Warm reaches its end.
        /// </summary>
        public static bool Done => !warming;
        public static bool Warmed => warmed;
        /// <summary>
        /// Both are realtimeSinceStartup seconds and stay -1 until set; their difference is the
        /// logged duration.
        /// </summary>
        public static float WarmStart = -1, WarmEnd = -1;
        public static float WarmWorstFrameMs;
        /// <summary>
        /// WarmSteps counts rendered batches, WarmKeys the distinct renderer keys and WarmRenderers
        /// the renderers picked to draw them.
        /// </summary>
        public static int WarmSteps, WarmKeys, WarmRenderers;
        /// <summary>
        /// The component made by Boot; the static Abort and AfterWake reach coroutines through it.
        /// </summary>
        static StationWarm runner;
        static bool warming, warmed;
        static StationRoot warmRoot;
        static bool keepInterior, keepTrain;
        /// <summary>
        /// warmEnabled[i] holds the original enabled flag of warmRenderers[i], so the two arrays
        /// must keep the same length and order for Restore.
        /// </summary>
        static Renderer[] warmRenderers = Array.Empty<Renderer>();
        static bool[] warmEnabled = Array.Empty<bool>();
        static Camera warmCam;
        static RenderTexture screenRt, probeRt;

        /// <summary>
        /// Returns the lower-cased argument after flag, or null when the flag is missing or is the
        /// last argument. Example: `-stationWarm Late` gives "late".
        /// </summary>
        static string Arg(string flag)
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, flag);
            return at >= 0 && at + 1 < args.Length ? args[at + 1].ToLowerInvariant() : null;
        }

        static bool WarmOff => Arg(WarmFlag) == "off";
        /// <summary>
        /// Reads "on" when the flag is absent; the modes the code checks are off, menu, newshape,
        /// late and screen.
        /// </summary>
        static string WarmMode => Arg(WarmFlag) ?? "on";
        static bool ProbesAwake => Arg(ProbesFlag) == "awake";

        /// <summary>
        /// Runs once after the first scene loads; the holder survives scene changes so the
        /// coroutine and saved state outlive them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var holder = new GameObject("Station warm");
            UnityEngine.Object.DontDestroyOnLoad(holder);
            runner = holder.AddComponent<StationWarm>();
        }

        void Start()
        {
            var root = StationRoot.CivicRoot;
            if (root == null)
            {
                return;
            }

            // Done before the early returns, so even with warm-up off the probes capture only when
            // RenderProbe is called, unless BeforeWake sets them back to OnAwake.
            foreach (var probe in Probes(root))
            {
                probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
                probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
            }

            if (WarmOff)
            {
                Debug.Log("[Station] warm-up: off (" + WarmFlag + " off)");
                return;
            }

            // Other layouts return with warming still false, so Done reads true.
            if (StationLayouts.Chosen != "civic")
            {
                return;
            }

            warming = true;
            StartCoroutine(Warm(root));
        }

        /// <summary>
        /// Includes probes on inactive children; a null root or interior gives an empty array, so
        /// callers can loop without checks.
        /// </summary>
        static ReflectionProbe[] Probes(StationRoot r) =>
            r != null && r.interior != null
                ? r.interior.GetComponentsInChildren<ReflectionProbe>(true)
                : Array.Empty<ReflectionProbe>();

        // The right keys for what one compiles: the vertex layout comes from the
        // mesh, and it is not visible from the material alone.
        static IEnumerable<string> Keys(Renderer r)
        {
            // A key joins the renderer kind, a layout number and the material's hash. Example: a
            // MeshRenderer whose mesh has 3 vertex attributes in 1 buffer, with one material
            // hashing to 42, yields "M3001:42". A renderer without a mesh gets layout 0, and null
            // material slots add no key.
            var kind = r is SkinnedMeshRenderer ? "S" : r is MeshRenderer ? "M" : r.GetType().Name;
            Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh
                : r.TryGetComponent(out MeshFilter f) ? f.sharedMesh
                : null;
            var layout = mesh != null ? mesh.vertexAttributeCount * 1000 + mesh.vertexBufferCount : 0;
            foreach (var m in r.sharedMaterials)
            {
                if (m != null)
                {
                    yield return kind + layout + ":" + m.GetHashCode();
                }
            }
        }

        IEnumerator Warm(StationRoot root)
        {
            // launch holds for on, late, screen or any other value; menu and newshape spread the
            // work over the menu with adaptive batches.
            bool launch = WarmMode != "menu" && WarmMode != "newshape";

            // On and screen start at once; late, menu and newshape wait 45 frames first.
            int wait = launch && WarmMode != "late" ? 0 : 45;
            for (int i = 0; i < wait; i++)
            {
                yield return null;
            }

            // When the player is already inside, the warm-up is dropped and warming is cleared so
            // Done reads true.
            if (StationLook.Inside || root == null || root.interior == null)
            {
                warming = false;
                yield break;
            }

            var cam = Camera.main;
            // Waits up to 60 frames for a main camera to copy settings from.
            for (int i = 0; i < 60 && cam == null; i++)
            {
                yield return null;
                cam = Camera.main;
            }

            if (StationLook.Inside)
            {
                warming = false;
                yield break;
            }

            if (cam == null)
            {
                warming = false;
                Debug.Log("[Station] warm-up: no game camera, skipped");
                yield break;
            }

            // The original states are captured before anything is changed; Restore reads them to
            // put the scene back.
            WarmStart = Time.realtimeSinceStartup;
            warmRoot = root;
            keepInterior = root.interior.activeSelf;
            keepTrain = root.train != null && root.train.gameObject.activeSelf;
            warmRenderers = root.interior.GetComponentsInChildren<Renderer>(true);
            warmEnabled = new bool[warmRenderers.Length];
            for (int i = 0; i < warmRenderers.Length; i++)
            {
                warmEnabled[i] = warmRenderers[i].enabled;
                // Every renderer starts disabled so each Render call draws only the current batch.
                warmRenderers[i].enabled = false;
            }

            // The interior and train are activated so their renderers can draw; their activeSelf
            // values were saved above.
            root.interior.SetActive(true);
            if (root.train != null)
            {
                root.train.gameObject.SetActive(true);
            }

            var camGo = new GameObject("Station warm camera");
            camGo.transform.SetParent(transform, false);
            warmCam = camGo.AddComponent<Camera>();
            warmCam.CopyFrom(cam);
            // Disabled so it renders only on the explicit Render calls below, not every frame.
            warmCam.enabled = false;
            // HDR and the rest of the pipeline matter for getting the same variants
            var camData = cam.GetUniversalAdditionalCameraData();
            var myData = warmCam.GetUniversalAdditionalCameraData();
            if (camData != null && myData != null)
            {
                myData.renderPostProcessing = camData.renderPostProcessing;
                myData.antialiasing = camData.antialiasing;
                myData.antialiasingQuality = camData.antialiasingQuality;
                myData.renderShadows = camData.renderShadows;
                myData.requiresColorOption = camData.requiresColorOption;
                myData.requiresDepthOption = camData.requiresDepthOption;
                myData.volumeLayerMask = camData.volumeLayerMask;
                myData.stopNaN = camData.stopNaN;
                myData.dithering = camData.dithering;
            }

            // Starts as a 1-unit box at the root and grows to cover every renderer, disabled ones
            // included.
            var bounds = new Bounds(root.transform.position, Vector3.one);
            foreach (var r in warmRenderers)
            {
                if (r != null)
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            // An orthographic camera above the bounds, looking down, covers the whole interior.
            // Example: extents x 30, z 20, y 5 give size 32, the camera 15 above the center and a
            // far plane at 30.
            warmCam.orthographic = true;
            warmCam.orthographicSize = Mathf.Max(bounds.extents.x, bounds.extents.z) + 2f;
            warmCam.aspect = 1f;
            warmCam.nearClipPlane = 0.05f;
            warmCam.farClipPlane = bounds.size.y + 20f;
            warmCam.transform.SetPositionAndRotation(
                bounds.center + Vector3.up * (bounds.extents.y + 10f),
                Quaternion.LookRotation(Vector3.down, Vector3.forward));
            // Uses the packed 11-11-10 float format where it can be rendered to, else half-float
            // RGBA; the probe target is always half-float, with 1x MSAA, or 2x in newshape mode.
            var fmt = SystemInfo.IsFormatSupported(GraphicsFormat.B10G11R11_UFloatPack32,
                    GraphicsFormatUsage.Render)
                ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.ARGBHalf;
            screenRt = new RenderTexture(64, 64, 24, fmt, RenderTextureReadWrite.Linear)
            {
                antiAliasing = 4,
                name = "StationWarmScreen",
            };
            screenRt.Create();
            probeRt = new RenderTexture(64, 64, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                antiAliasing = WarmMode == "newshape" ? 2 : 1,
                name = "StationWarmProbe",
            };
            probeRt.Create();

            // One per key.
            var seen = new HashSet<string>();
            // A renderer is kept only if it adds at least one unseen key; destroyed, disabled or
            // inactive renderers are skipped. Example: two renderers sharing a mesh layout and
            // material give one entry.
            var order = new List<int>();
            for (int i = 0; i < warmRenderers.Length; i++)
            {
                var r = warmRenderers[i];
                if (r == null || !warmEnabled[i] || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var add = false;
                foreach (var k in Keys(r))
                {
                    if (seen.Add(k))
                    {
                        add = true;
                    }
                }

                if (add)
                {
                    order.Add(i);
                }
            }

            WarmKeys = seen.Count;
            WarmRenderers = order.Count;

            // At launch a step of 1048576 draws every chosen renderer in one batch; otherwise it
            // starts at 2 and adapts below.
            int step = launch ? 1048576 : 2;
            int warmAt = 0;
            string lastStep = "";
            var frameWatch = Stopwatch.StartNew();
            var stepWatch = new Stopwatch();
            bool keepFog = RenderSettings.fog;
            FogMode keepMode = RenderSettings.fogMode;
            while (warmAt < order.Count)
            {
                // Stops when the player has gone inside or Abort has cleared warming.
                if (StationLook.Inside || !warming)
                {
                    yield break;
                }

                // frameWatch restarts just before each batch yields, so this measures from the
                // last batch through the frame that followed it.
                var lastMs = (float)frameWatch.Elapsed.TotalMilliseconds;
                // a slow step names the renderers it drew
                if (WarmSteps > 0 && lastMs > 100f)
                {
                    Debug.Log("[Station] warm-up: slow step " + WarmSteps + " " + lastMs.ToString("0")
                        + " ms: " + lastStep);
                }

                if (WarmSteps > 0)
                {
                    WarmWorstFrameMs = Mathf.Max(WarmWorstFrameMs, lastMs);
                    // Outside launch the batch halves after a frame over 24 ms and grows by one
                    // under 14 ms, held between 1 and 16. Example: step 4 after a 30 ms frame
                    // becomes 2.
                    if (!launch)
                    {
                        if (lastMs > 24f)
                        {
                            step = Mathf.Max(1, step / 2);
                        }
                        else if (lastMs < 14f)
                        {
                            step = Mathf.Min(16, step + 1);
                        }
                    }
                }

                int end = Mathf.Min(order.Count, warmAt + step);
                // Enables the batch and builds its description for the slow-step log.
                var sb = new StringBuilder();
                for (int at = warmAt; at < end; at++)
                {
                    var r = warmRenderers[order[at]];
                    r.enabled = true;
                    sb.Append(r.name).Append(" [");
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m != null)
                        {
                            sb.Append(m.name).Append(':')
                              .Append(m.shader != null ? m.shader.name : "?")
                              .Append(' ').Append(string.Join(",", m.shaderKeywords))
                              .Append("; ");
                        }
                    }

                    sb.Append("] ");
                }

                lastStep = sb.ToString();
                // Fog is forced to exponential squared only for these draws and put back right
                // after, so the compiled variants include fog.
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                stepWatch.Restart();
                // A failing draw is logged and the loop goes on; target, fog and renderers are
                // reset below either way.
                try
                {
                    // Screen mode draws only the screen target, newshape only the probe target,
                    // every other mode both.
                    if (WarmMode != "newshape")
                    {
                        warmCam.targetTexture = screenRt;
                        warmCam.Render();
                    }

                    if (WarmMode != "screen")
                    {
                        warmCam.targetTexture = probeRt;
                        warmCam.Render();
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Station] warm-up: a draw failed: " + e.Message);
                }

                warmCam.targetTexture = null;
                RenderSettings.fog = keepFog;
                RenderSettings.fogMode = keepMode;
                // The batch is disabled again so the next Render draws only the next batch.
                for (int at = warmAt; at < end; at++)
                {
                    warmRenderers[order[at]].enabled = false;
                }

                warmAt = end;
                WarmSteps++;
                frameWatch.Restart();
                yield return null;
            }

            // back as it was, before the reflection capture's first look at them
            for (int i = 0; i < warmRenderers.Length; i++)
            {
                if (warmRenderers[i] != null)
                {
                    warmRenderers[i].enabled = warmEnabled[i];
                }
            }

            // at the launch every probe is captured at once, waited on for at
            // most 30 frames
            if (launch)
            {
                // The ids returned by RenderProbe are kept to poll IsFinishedRendering once a
                // frame; the wait ends early when all report finished.
                var ids = new List<(ReflectionProbe probe, int id)>();
                foreach (var p in Probes(root))
                {
                    if (p.isActiveAndEnabled)
                    {
                        ids.Add((p, p.RenderProbe()));
                    }
                }

                for (int i = 0; i < 30; i++)
                {
                    yield return null;
                    if (StationLook.Inside || !warming)
                    {
                        yield break;
                    }

                    bool finished = true;
                    foreach (var (probe, id) in ids)
                    {
                        if (!probe.IsFinishedRendering(id))
                        {
                            finished = false;
                        }
                    }

                    if (finished)
                    {
                        break;
                    }
                }
            }

            // In menu and late-free menu mode probes are captured one at a time, each waited on up
            // to 30 frames plus one more, and the frame time after each counts toward
            // WarmWorstFrameMs; newshape captures none.
            if (WarmMode != "newshape" && !launch)
            {
                var list = Probes(root);
                for (int i = 0; i < list.Length; i++)
                {
                    var p = list[i];
                    if (StationLook.Inside || !warming)
                    {
                        yield break;
                    }

                    if (!p.isActiveAndEnabled)
                    {
                        continue;
                    }

                    int id = p.RenderProbe();
                    for (int guard = 0; guard < 30 && !p.IsFinishedRendering(id); guard++)
                    {
                        yield return null;
                    }

                    WarmWorstFrameMs = Mathf.Max(WarmWorstFrameMs, Time.unscaledDeltaTime * 1000f);
                    yield return null;
                }
            }

            // Restore puts the states back, frees the camera and textures and clears warming, so
            // Done and Warmed both read true.
            warmed = true;
            WarmEnd = Time.realtimeSinceStartup;
            Restore();
            Debug.Log("[Station] warm-up: " + WarmRenderers + " renderers for " + WarmKeys + " material"
                + " and mesh keys in " + WarmSteps + " steps, "
                + ((WarmEnd - WarmStart) * 1000f).ToString("0") + " ms ("
                + (launch ? "at the launch" : "over the menu") + ")");
        }

        /// <summary>
        /// Puts back saved enabled and active states only while warmRoot is set, then drops the
        /// saved arrays, camera and textures and clears warming; a second call finds nothing left
        /// to undo.
        /// </summary>
        static void Restore()
        {
            if (warmRoot != null)
            {
                for (int i = 0; i < warmRenderers.Length; i++)
                {
                    if (warmRenderers[i] != null)
                    {
                        warmRenderers[i].enabled = warmEnabled[i];
                    }
                }

                if (warmRoot.train != null)
                {
                    warmRoot.train.gameObject.SetActive(keepTrain);
                }

                if (warmRoot.interior != null)
                {
                    warmRoot.interior.SetActive(keepInterior);
                }
            }

            warmRoot = null;
            warmRenderers = Array.Empty<Renderer>();
            warmEnabled = Array.Empty<bool>();
            if (warmCam != null)
            {
                Destroy(warmCam.gameObject);
                warmCam = null;
            }

            if (screenRt != null)
            {
                // Release frees the texture's GPU memory and Destroy removes the object itself.
                screenRt.Release();
                Destroy(screenRt);
                screenRt = null;
            }

            if (probeRt != null)
            {
                probeRt.Release();
                Destroy(probeRt);
                probeRt = null;
            }

            warming = false;
        }

        // Called as the way down starts, which throws the Station away; leaving the
        // coroutine running would put its renderers back over nothing.
        public static void Abort()
        {
            // Returns at once when no warm-up is running, so a call after the warm-up ended
            // changes nothing.
            if (!warming)
            {
                return;
            }

            if (warmRoot != null)
            {
                Debug.Log("[Station] warm-up: stopped by the way down after " + WarmSteps + " steps");
            }

            if (runner != null)
            {
                // Stops Warm before Restore so it can't enable renderers after the states are put
                // back; this also stops a ProbesOneAFrame run on the same component.
                runner.StopAllCoroutines();
            }

            Restore();
        }

        // Before the interior wakes: with `-stationProbes awake` the probes render
        // on awake again.
        public static void BeforeWake(StationRoot root)
        {
            if (!ProbesAwake)
            {
                return;
            }

            foreach (var probe in Probes(root))
            {
                // OnAwake with individual faces lets the probes capture over several frames as the
                // interior wakes, undoing what Start set.
                probe.refreshMode = ReflectionProbeRefreshMode.OnAwake;
                probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
            }
        }

        // After the wake: capture them one per frame, nearest the camera first.
        public static void AfterWake(StationRoot root)
        {
            // With probes on awake there is nothing to schedule; runner is needed to host the
            // coroutine.
            if (ProbesAwake || runner == null || root == null)
            {
                return;
            }

            runner.StartCoroutine(runner.ProbesOneAFrame(root));
        }

        IEnumerator ProbesOneAFrame(StationRoot root)
        {
            var list = new List<ReflectionProbe>(Probes(root));
            var cam = Camera.main;
            // Distances are measured from the main camera, or from root.stand when there is none;
            // the list is sorted once, so a moving camera doesn't reorder it.
            var from = cam != null ? cam.transform.position : root.stand;
            list.Sort((a, b) =>
            {
                var da = (a.transform.position - from).sqrMagnitude;
                return da.CompareTo((b.transform.position - from).sqrMagnitude);
            });
            // Waits one frame before the first capture.
            yield return null;
            foreach (var probe in list)
            {
                // Skipped probes don't yield, so once the player is outside the rest are passed
                // over within the same frame.
                if (!StationLook.Inside || probe == null || !probe.isActiveAndEnabled)
                {
                    continue;
                }

                probe.RenderProbe();
                yield return null;
            }
        }
    }
}
