using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Look;
using UnityEngine;

namespace NorvaLor.Bails
{
    /// <summary>
    /// -splitCamProbe PATH: every frame, for each rider's camera (one per split of the screen), where
    /// its view target is (the rider plus the ragdoll's BailView offset), whether that target is in
    /// its picture, and the fall's phase; written to PATH as CSV on quit. With -splitCamFilm a b,
    /// each camera's picture from a to b seconds goes beside it, in PATH.film/camN/.
    /// </summary>
    [DefaultExecutionOrder(32003)]
    public sealed class SplitCamProbe : MonoBehaviour
    {
        public string path;
        public float filmFrom = -1f, filmUntil = -1f;
        public int filmWidth = 480, filmHeight = 270;

        readonly StringBuilder sb = new StringBuilder("t,cam,rect_x,rect_w,rider,phase,target_x,target_y,target_z,distance,view_x,view_y,in_view\n");
        readonly List<CameraRig> rigs = new List<CameraRig>();
        OffscreenCapture capture;
        int frame;

        void LateUpdate()
        {
            rigs.Clear();
            rigs.AddRange(FindObjectsByType<CameraRig>());
            rigs.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            bool film = filmUntil > filmFrom && Time.time >= filmFrom && Time.time <= filmUntil;
            var inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < rigs.Count; i++)
            {
                CameraRig r = rigs[i];
                Camera cam = r.GetComponent<Camera>();
                if (r.rider == null || cam == null) continue;
                var bail = BailRagdoll.For(r.rider);
                Vector3 target = r.rider.transform.position + BailView.Offset(r.rider);
                Vector3 v = cam.WorldToViewportPoint(target);
                bool inView = v.z > 0f && v.x >= 0f && v.x <= 1f && v.y >= 0f && v.y <= 1f;
                sb.Append(string.Format(inv, "{0:0.000},{1},{2:0.00},{3:0.00},{4},{5},{6:0.000},{7:0.000},{8:0.000},{9:0.000},{10:0.000},{11:0.000},{12}\n",
                    Time.time, i, cam.rect.x, cam.rect.width, r.rider.name, bail != null ? bail.State.ToString() : "none",
                    target.x, target.y, target.z, Vector3.Distance(cam.transform.position, target), v.x, v.y, inView ? 1 : 0));
                if (!film) continue;
                capture ??= new OffscreenCapture(filmWidth, filmHeight);
                string dir = Path.Combine(path + ".film", "cam" + i);
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(Path.Combine(dir, frame.ToString("00000", inv) + ".jpg"), capture.Render(cam).EncodeToJPG(90));
            }
            frame++;
        }

        void Flush()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }

        void OnApplicationQuit() { Flush(); }
        void OnDestroy() { capture?.Dispose(); }
    }
}
