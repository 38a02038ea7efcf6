using System.Globalization;
using System.IO;
using NorvaLor.Look;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Detail
{
    // -detailShots <file> [-detailOut <dir>] renders a few frames around each named
    // view and quits, so device closeups of the in-game closeups don't need a human
    // holding the camera.
    //
    // The file holds one view per line: name  ex ez eh ax az ah fov [frames tx tz].
    // Height (eh) is above the ground raycast at (ex,ez); the aim point rides ah
    // above its own ground. Lines ending in a frame count move the camera linearly
    // from e to t over that many frames. It prints the position, which is how the
    // views used by the closeup captures are chosen.
    public class DetailShots : MonoBehaviour
    {
        const string Flag = "-detailShots";

        string file;
        string dir;
        int groundMask;
        Vector2Int size = new(1920, 1080);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, Flag);
            // Without a path after the flag, nothing is captured.
            if (i < 0 || i + 1 >= args.Length) return;
            RunManager.StartHeld = true;
            var go = new GameObject("DetailShots");
            DetailShots r = go.AddComponent<DetailShots>();
            r.file = args[i + 1];
            int o = System.Array.IndexOf(args, "-detailOut");
            // By default the images go next to the view file.
            r.dir = o >= 0 && o + 1 < args.Length ? args[o + 1] : Path.GetDirectoryName(Path.GetFullPath(r.file));
            int s = System.Array.IndexOf(args, "-stillSize");
            r.size = LookViews.ParseSize(s >= 0 && s + 1 < args.Length ? args[s + 1] : null, r.size);
            // Time advances a fixed 1/60 s per frame, however slowly each frame renders.
            Time.captureFramerate = 60;
            Application.runInBackground = true;
        }

        float Ground(float x, float z)
        {
            // The cast starts at 400 and reaches 1000 down, so ground between 400 and -600 is
            // found. On a miss, heights count from zero.
            if (!Physics.Raycast(new Vector3(x, 400f, z), Vector3.down, out RaycastHit h, 1000f, groundMask,
                    QueryTriggerInteraction.Ignore)) return 0f;
            return h.point.y;
        }

        System.Collections.IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            groundMask = LayerMask.GetMask("Ground");
            for (int i = 0; i < 60; i++) yield return null;

            Camera main = Camera.main;
            var go = new GameObject("DetailCamera");
            Camera cam = go.AddComponent<Camera>();
            if (main != null) cam.CopyFrom(main);
            var data = go.AddComponent<UniversalAdditionalCameraData>();
            UniversalAdditionalCameraData mainData = main != null ? main.GetComponent<UniversalAdditionalCameraData>() : null;
            data.renderPostProcessing = mainData == null || mainData.renderPostProcessing;
            data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            if (main != null) main.enabled = false;

            var cap = new OffscreenCapture(size.x, size.y);
            var w = File.ReadAllLines(file);
            for (int ln = 0; ln < w.Length; ln++)
            {
                string raw = w[ln].Trim();
                if (raw.Length == 0 || raw.StartsWith("#", System.StringComparison.Ordinal)) continue;
                string[] v = raw.Split(null as char[], System.StringSplitOptions.RemoveEmptyEntries);
                if (v.Length < 8)
                {
                    Debug.LogWarning("[DetailShots] skipped: " + raw);
                    continue;
                }
                // The invariant culture makes decimals parse with a dot on any locale.
                float F(int k) => float.Parse(v[k], CultureInfo.InvariantCulture);
                string name = v[0];
                float e = F(1), e2 = F(2), eh = F(3), ax = F(4), az = F(5), ah = F(6);
                cam.fieldOfView = F(7);
                // A frame count is used only when tx and tz follow it, so nine or ten fields give
                // a still.
                int frames = v.Length >= 11 ? int.Parse(v[8], CultureInfo.InvariantCulture) : 0;

                if (frames <= 0)
                {
                    Place(cam, e, e2, eh, ax, az, ah);
                    // Eight renders are thrown away so the pipeline settles before the one that is
                    // kept.
                    for (int i = 0; i < 8; i++)
                    {
                        yield return new WaitForEndOfFrame();
                        cap.Render(cam);
                    }
                    File.WriteAllBytes(Path.Combine(dir, name + ".png"), cap.Render(cam).EncodeToPNG());
                    Debug.Log(string.Format("[DetailShots] {0} at {1}", name, cam.transform.position));
                    continue;
                }

                float tx = F(9), tz = F(10);
                // -10..0 settles the pipeline at the first position.
                for (int f = -10; f < frames; f++)
                {
                    // p runs from 0 to 1 over frames 0 to frames-1. The warm-up frames clamp to 0,
                    // and a single frame stays at 0. With frames 5, p is 0, 0.25, 0.5, 0.75, 1.
                    float p = Mathf.Clamp01(f / (float)Mathf.Max(frames - 1, 1));
                    // The aim point moves by the same offset as the eye, so the look direction
                    // changes only with the ground heights under both.
                    float px = (tx - e) * p, pz = (tz - e2) * p;
                    Place(cam, e + px, e2 + pz, eh, ax + px, az + pz, ah);
                    yield return new WaitForEndOfFrame();
                    Texture2D big = cap.Render(cam);
                    // Kept frames are numbered from 0, as name_00003.jpg. A repeated view name
                    // overwrites its files.
                    if (f >= 0)
                        File.WriteAllBytes(Path.Combine(dir, string.Format("{0}_{1:00000}.jpg", name, f)),
                            big.EncodeToJPG(92));
                }
                Debug.Log(string.Format("[DetailShots] {0}: {1} frames", name, frames));
            }
            cap.Dispose();
            Debug.Log("[DetailShots] done in " + dir);
            Application.Quit(0);
        }

        void Place(Camera cam, float ex, float ez, float eh, float ax, float az, float ah)
        {
            Vector3 e = new Vector3(ex, Ground(ex, ez) + eh, ez);
            Vector3 a = new Vector3(ax, Ground(ax, az) + ah, az);
            cam.transform.SetPositionAndRotation(e, Quaternion.LookRotation(a - e));
        }
    }
}
