/*
 * Records the camera rig's world position and rotation, plus the field of view of a Camera on the
 * same object, as one CSV row per frame. A static hook runs after the first scene loads and
 * creates a persistent object with this component, opens the writer and writes the header row.
 * LateUpdate keeps looking for a rig until one exists and then appends rows. Destroying the object
 * flushes and closes the file.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor
{
    /// Writes the camera rig's pose, once a frame, to the file named after
    /// "-camTrace" on the command line. Without that argument it is not created.
    [DefaultExecutionOrder(20000)]
    public sealed class CameraTrace : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Make()
        {
            var args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-camTrace");
            // The path must follow the flag, so a flag given as the last argument writes no trace
            // either.
            if (at < 0 || at + 1 >= args.Length) return;
            var go = new GameObject("Camera trace");
            DontDestroyOnLoad(go);
            var trace = go.AddComponent<CameraTrace>();
            // Overwrites any existing file, in UTF-8 with no byte-order mark, through a 64 KiB
            // buffer.
            trace.w = new StreamWriter(args[at + 1], false, new UTF8Encoding(false), 1 << 16);
            trace.w.WriteLine("frame,x,y,z,qx,qy,qz,qw,fov");
        }

        /// <summary>
        /// One builder is reused for every row, so no new builder is made per frame.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder(160);
        private StreamWriter w;
        private CameraRig rig;
        private Camera cam;

        private void LateUpdate()
        {
            if (w == null) return;
            if (rig == null)
            {
                rig = FindAnyObjectByType<CameraRig>();
                if (rig != null) cam = rig.GetComponent<Camera>();
            }
            if (rig == null) return;
            var t = rig.transform;
            Vector3 p = t.position;
            Quaternion q = t.rotation;
            // The invariant culture keeps '.' as the decimal mark, so commas only separate fields,
            // and "R" writes floats that parse back to the same value.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            sb.Clear();
            sb.Append(Time.frameCount).Append(',')
              .Append(p.x.ToString("R", c)).Append(',').Append(p.y.ToString("R", c)).Append(',').Append(p.z.ToString("R", c)).Append(',')
              .Append(q.x.ToString("R", c)).Append(',').Append(q.y.ToString("R", c)).Append(',').Append(q.z.ToString("R", c)).Append(',').Append(q.w.ToString("R", c)).Append(',')
              .Append(cam != null ? cam.fieldOfView.ToString("R", c) : "");
            w.WriteLine(sb.ToString());
        }

        private void OnDestroy() { w?.Flush(); w?.Dispose(); w = null; }
        private void OnApplicationQuit() { w?.Flush(); }
    }
}
