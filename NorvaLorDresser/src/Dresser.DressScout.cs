using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Dresser
{
    // Reads the street's walls by machine before anything guesses them: stand on the
    // aisle, turn to each side and straight ahead, render what the camera sees, and log
    // what a ray from the screen's middle finds.
    //
    // Run:  ./Nature's Keeper.exe -dressScout <dir>
    // Output: scout_z###_<side>.png and scout.txt with the hit identity under each crosshair.
    public sealed class DressScout : MonoBehaviour
    {
        System.Collections.IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-dressScout");
            string dir = args[i + 1];
            Directory.CreateDirectory(dir);
            var d = GetComponent<Dresser>();
            while (!d.Ready) yield return null;

            var cap = new Look.OffscreenCapture(960, 540);
            var log = new StringBuilder();
            // Stops every 15 m from 10 to 280: 19 stops, three images each, 57 in all.
            for (float z = 10; z <= 280; z += 15)
            {
                // the aisle floor here, so the camera stands upright at eye height
                float ground = Physics.Raycast(new Vector3(0, 80, z), Vector3.down, out var down, 300, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ? down.point.y : 0f;
                foreach (var yaw in new[] { -90f, 90f, 0f }) // left wall, right wall, straight down the aisle
                {
                    // Eye height 1.7 m above the ground found here.
                    d.Pose(new Vector3(0, ground + 1.7f, z), yaw, 0);
                    // Waits so the pose has been applied before rendering.
                    yield return new WaitForEndOfFrame();
                    string name = "scout_z" + Mathf.RoundToInt(z).ToString("000") + "_" + (yaw < 0 ? "left" : yaw > 0 ? "right" : "down") + ".png";
                    cap.RenderPng(d.Cam, Path.Combine(dir, name));
                    string hit;
                    // A hit on a DressSurface is reported by its parent's name.
                    if (d.Aim(out var h)) hit = (h.collider.transform.name == "DressSurface" ? h.collider.transform.parent.name : h.collider.transform.name) + " at " + h.distance.ToString("0.0") + " m, point " + h.point.ToString("0.00") + ", normal " + h.normal.ToString("0.00");
                    else hit = "nothing";
                    log.AppendLine(name + "  ground " + ground.ToString("0.00") + "  cross: " + hit);
                }
            }
            File.WriteAllText(Path.Combine(dir, "scout.txt"), log.ToString());
            cap.Dispose();
            Debug.Log("[DressScout] done: " + dir);
            // Leave the process.
            Application.Quit();
            // If Quit has not ended the process after five real seconds, Exit does.
            yield return new WaitForSecondsRealtime(5);
            Environment.Exit(0);
        }
    }
}
