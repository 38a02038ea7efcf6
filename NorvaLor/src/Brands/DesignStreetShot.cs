using System.Collections.Generic;
using System.IO;
using UnityEngine;
using NorvaLor.Look;

namespace NorvaLor.Brands
{
    /// <summary>
    /// The design level's street end rendered to pictures from three viewpoints, then the
    /// game quits. -designStreetShot &lt;dir&gt;.
    /// </summary>
    public sealed class DesignStreetShot : MonoBehaviour
    {
        private string dir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Runs once, after the first scene loads. The flag needs a directory after it,
            // otherwise nothing happens.
            string[] a = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(a, "-designStreetShot");
            if (i < 0 || i + 1 >= a.Length)
            {
                return;
            }
            var go = new GameObject("DesignStreetShot") { hideFlags = HideFlags.HideAndDontSave };
            // Kept across scene loads so the capture can finish.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<DesignStreetShot>().dir = a[i + 1];
        }

        // The camera is built as a copy of the main camera so it renders with the same setup.
        private System.Collections.IEnumerator Start()
        {
            // Real seconds, so timeScale does not stretch the wait.
            yield return new WaitForSecondsRealtime(4f);
            yield return new WaitForEndOfFrame();
            // Creates any missing parent folders; an existing directory is fine.
            Directory.CreateDirectory(dir);
            var camGo = new GameObject("DesignStreetCamera") { hideFlags = HideFlags.HideAndDontSave };
            var cam = camGo.AddComponent<Camera>();
            if (Camera.main != null) cam.CopyFrom(Camera.main);
            // Disabled so it renders only when the capture asks, not every frame.
            cam.enabled = false;
            var cap = new OffscreenCapture(1920, 1080);
            // Three eyes down the promenade: one centred, two from either side. Each stands
            // on the ground under its own x and z.
            var views = new List<(float x, float camZ, float camY, float tx, float tyOff, float fov)>
            {
                (0f, 259f, 1.7f, 0f, 1.4f, 62f),
                (-4f, 269.5f, 1.6f, -7.75f, 1.5f, 58f),
                (4f, 269.5f, 1.6f, 7.75f, 1.5f, 58f),
            };
            for (int k = 0; k < views.Count; k++)
            {
                var v = views[k];
                float cx = v.x, cz = v.camZ;
                Vector3 cp = new Vector3(cx, Ground(cx, cz) + v.camY, cz);
                // Aim at a height above the ground under the target, at the face's z.
                Vector3 tgt = new Vector3(v.tx, Ground(v.tx, 274.26f) + v.tyOff, FaceZ);
                cam.transform.position = cp;
                cam.transform.rotation = Quaternion.LookRotation(tgt - cp, Vector3.up);
                cam.fieldOfView = v.fov;
                // Files are named streetend_0.png to streetend_2.png, in the order of views.
                cap.RenderPng(cam, Path.Combine(dir, "streetend_" + k + ".png"), false);
                yield return null;
            }
            cap.Dispose();
            Debug.Log("[DesignStreetShot] pictures in " + dir);
            Application.Quit();
            // If the game has not quit after five real seconds, the process is ended outright.
            yield return new WaitForSecondsRealtime(5f);
            System.Environment.Exit(0);
        }

        // The z the cameras aim at, and the ground height used when no collider is hit.
        private const float FaceZ = 275.76f;
        private const float GroundFallback = -33.09f;

        private static float Ground(float x, float z)
        {
            RaycastHit hit;
            // The ray runs from y 40 down to y -160 against every layer, ignoring triggers.
            return Physics.Raycast(new Vector3(x, 40f, z), Vector3.down, out hit, 200f, ~0, QueryTriggerInteraction.Ignore)
                ? hit.point.y : GroundFallback;
        }
    }
}
