using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using NorvaLor.Look;
using NorvaLor.Online;

namespace NorvaLor
{
    // Added by FlatInstaller's boot when launched with -flatFilm <dir> [-flatFilmFps N] [-flatFilmSize WxH] [-flatFilmHud].
    // The game steps at a fixed capture rate. Every other rendered frame writes two JPEG views: the main camera's
    // own (chase/) and one from the side of the rider's travel line (side/). Each written frame gets a row in
    // frames.csv. The travel heading comes from the rider's own positions, not from the camera's transform.
    public sealed class FlatFilm : MonoBehaviour
    {
        private const int SubFrames = 2;     // rendered frames per written frame
        private const int JpegQuality = 92;
        private string dir;
        private int fps = 60;
        private bool hud;
        private OffscreenCapture capture;
        private RiderController rider;
        private Vector3 travel = Vector3.forward;  // the rider's ground heading, slerped from frame to frame
        private Vector3 lastPos;
        private bool havePos;
        private int frame;
        private int written;
        private readonly StringBuilder csv = new StringBuilder("frame,t,z,state\n");

        // The side view: off to the side of the travel line, just above the snow, aimed at the rider's middle.
        private const float SideDistance = 4.2f;
        private const float SideHeight = 0.45f;
        private const float AimHeight = 0.75f;
        private const float SideFov = 48f;
        private const float MinAboveSnow = 0.3f;

        public static void MaybeStart(GameObject host)
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-flatFilm");
            // Without the flag, or with the flag as the last argument and no folder after it, no
            // component is added and nothing is recorded.
            if (i < 0 || i + 1 >= args.Length) return;
            FlatFilm film = host.AddComponent<FlatFilm>();
            film.dir = Path.GetFullPath(args[i + 1]);
            int f = Array.IndexOf(args, "-flatFilmFps");
            // A rate that is not a number, or falls outside 10 to 120, leaves the default of 60.
            if (f >= 0 && f + 1 < args.Length && int.TryParse(args[f + 1], out int fps) && fps >= 10 && fps <= 120) film.fps = fps;
            int s = Array.IndexOf(args, "-flatFilmSize");
            Vector2Int size = LookViews.ParseSize(s >= 0 && s + 1 < args.Length ? args[s + 1] : null, new Vector2Int(960, 540));
            film.capture = new OffscreenCapture(size.x, size.y);
            film.hud = Array.IndexOf(args, "-flatFilmHud") >= 0;
        }

        private void Start()
        {
            Directory.CreateDirectory(Path.Combine(dir, "chase"));
            Directory.CreateDirectory(Path.Combine(dir, "side"));
            // Fixed time steps: the game runs at the capture rate whatever the machine manages.
            Time.captureFramerate = fps * SubFrames;
            capture.Warm();
            UnityEngine.Debug.Log($"[FlatFilm] {fps} fps ({fps * SubFrames} updates a second), {capture.Width}x{capture.Height}, to {dir}");
            StartCoroutine(Write());
        }

        private IEnumerator Write()
        {
            var end = new WaitForEndOfFrame();
            while (true)
            {
                yield return end;
                if (rider == null) rider = RemoteRiderView.FindPlayer<RiderController>();
                Camera cam = Camera.main;
                if (rider == null || cam == null) continue;
                // Only frames with both a rider and a main camera are counted, so the every-other
                // rule runs over those frames alone.
                if (frame++ % SubFrames != 0) continue;
                Vector3 pos = rider.transform.position;
                if (havePos)
                {
                    Vector3 d = pos - lastPos;
                    d.y = 0f;
                    // The heading moves only when the rider has gone more than 0.001 on the ground
                    // plane, so standing still keeps the last heading. The 0.08 slerp per written
                    // frame smooths out jitter in the side view.
                    if (d.sqrMagnitude > 1e-6f) travel = Vector3.Slerp(travel, d.normalized, 0.08f).normalized;
                }
                lastPos = pos;
                havePos = true;
                string file = $"frame_{written:00000}.jpg";
                File.WriteAllBytes(Path.Combine(dir, "chase", file), capture.Render(cam, hud).EncodeToJPG(JpegQuality));
                SaveSide(file, cam, pos);
                csv.Append(written).Append(',')
                    .Append(Time.time.ToString("F4", CultureInfo.InvariantCulture)).Append(',')
                    .Append(pos.z.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(rider.State).Append('\n');
                written++;
                // The whole file is rewritten every 30 rows, so a crash loses at most 29 rows.
                // OnDestroy writes the rest.
                if (written % 30 == 0) File.WriteAllText(Path.Combine(dir, "frames.csv"), csv.ToString());
            }
        }

        // The view from the side of the travel line, lifted off the snow where the ground rises to it.
        private void SaveSide(string file, Camera cam, Vector3 center)
        {
            Transform camT = cam.transform;
            Vector3 pos0 = camT.position;
            Quaternion rot0 = camT.rotation;
            float fov0 = cam.fieldOfView;
            // The travel heading is kept flat, so this is a unit vector on the ground plane,
            // square to the travel line.
            Vector3 side = Vector3.Cross(Vector3.up, travel).normalized;
            Vector3 sidePos = center + side * SideDistance + Vector3.up * SideHeight;
            // The ray starts 6 above the side point and reaches 6 below it. Ground outside that
            // span leaves the height as it is.
            if (Physics.Raycast(sidePos + Vector3.up * 6f, Vector3.down, out RaycastHit ground, 12f, ~0, QueryTriggerInteraction.Ignore))
                sidePos.y = Mathf.Max(sidePos.y, ground.point.y + MinAboveSnow);
            // The main camera itself is moved for this render, so every change is undone below,
            // before gameplay or the next chase render sees it.
            camT.position = sidePos;
            camT.rotation = Quaternion.LookRotation(center + Vector3.up * AimHeight - sidePos, Vector3.up);
            cam.fieldOfView = SideFov;
            // The side view never shows the HUD, whatever -flatFilmHud says.
            File.WriteAllBytes(Path.Combine(dir, "side", file), capture.Render(cam, false).EncodeToJPG(JpegQuality));
            camT.position = pos0;
            camT.rotation = rot0;
            cam.fieldOfView = fov0;
        }

        private void OnDestroy()
        {
            // Final write with every row, including those since the last 30-row save.
            if (dir != null) File.WriteAllText(Path.Combine(dir, "frames.csv"), csv.ToString());
            capture?.Dispose();
        }
    }
}
