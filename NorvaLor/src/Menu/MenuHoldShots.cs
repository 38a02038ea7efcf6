/*
 * Checks the menu stage with nobody at the keys, but only when the command line carries -menuHold
 * without -menuShots or -menuStoryboard. A static hook runs after the scene loads, creates a
 * holder object and sets its RunManager and output directory. Start puts a MenuStage on that
 * object, holds the rider at the spawn and starts the Shots coroutine. Shots waits fixed frame
 * counts between phases: the main-menu stance, the move to the rider screen, a released ride, and
 * a second hold that is compared bone by bone with the first. Every check appends to one shared
 * report and clears allPass on failure, and a finally block writes hold-check.txt.
 */
using System;
using System.Globalization;
using System.Text;
using System.IO;
using System.Collections;
using UnityEngine;
using NorvaLor.Rig;
using NorvaLor.Look;
using NorvaLor.Shop;

namespace NorvaLor.Menu
{
    /// <summary>
    /// -menuHold DIR: holds the rider on the menu stage with nobody at the keys
    /// and tests it: the stance over the ground, the shop contacts, the camera
    /// staying out of solids on the move to the rider screen, the ride after
    /// RIDE, and the 53-joint spread between the first hold and the hold after
    /// the run. Stills and hold-check.txt go into DIR.
    /// </summary>
    public sealed class MenuHoldShots : MonoBehaviour
    {
        public const string Flag = "-menuHold";
        readonly StringBuilder report = new StringBuilder();
        bool allPass = true;
        RunManager run;
        string dir;
        MenuStage stage;
        RiderRig rig;

        /// <summary>
        /// Runs once after the first scene loads and returns without creating anything unless the
        /// flag is on the command line.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, Flag);
            if (at < 0)
            {
                return;
            }
            // The other two capture modes are refused rather than combined, so only one of them
            // drives the stage and camera in a run.
            if (Array.IndexOf(args, "-menuShots") >= 0 || Array.IndexOf(args, "-menuStoryboard") >= 0)
            {
                Debug.LogWarning("[MenuHold] -menuHold runs alone (not with -menuShots or -menuStoryboard): ignored");
                return;
            }
            RunManager run = RunManager.Instance;
            if (run == null || run.rider == null)
            {
                Debug.LogWarning("[MenuHold] no RunManager in the scene");
                return;
            }
            // StartHeld is set only after both guards pass, so a run without a usable RunManager
            // is left untouched.
            RunManager.StartHeld = true;
            MenuHoldShots holder = new GameObject("MenuHoldShots").AddComponent<MenuHoldShots>();
            holder.run = run;
            // The word after the flag is the directory unless it is missing or starts with '-'.
            // For example, "-menuHold out" writes to "out", while "-menuHold -batch" falls back to
            // persistentDataPath/menuhold.
            holder.dir = at + 1 < args.Length && !args[at + 1].StartsWith("-", StringComparison.Ordinal) ? args[at + 1] : Path.Combine(Application.persistentDataPath, "menuhold");
        }

        /// <summary>
        /// Start runs after Boot has returned, so run and dir are already assigned here even though
        /// AddComponent came before them.
        /// </summary>
        void Start()
        {
            Directory.CreateDirectory(dir);
            stage = gameObject.AddComponent<MenuStage>();
            stage.Init(run);
            rig = run.rider.GetComponentInChildren<RiderRig>(true);
            if (stage.UsesShop)
            {
                ShopLook.Enter();
            }
            stage.Hold(run.spawn);
            StartCoroutine(Shots());
        }

        Quaternion Downhill { get { return stage.FacingFor(false); } }
        MenuHoldCheck.Ground Ground { get { return stage.GroundNow; } }
        /// <summary>
        /// Indexes the rig's bone array directly; the comparison loops below assume it holds at
        /// least 53 bones.
        /// </summary>
        Transform Bone(int b) { return rig.Skeleton.bones[b]; }

        /// <summary>
        /// The standing check for the given facing, logged and added to the
        /// report; in the shop the rider and board must also touch the floor.
        /// </summary>
        MenuHoldCheck Check(string what, Quaternion facing)
        {
            // Measure gets the same two bones that Orbit frames for its hand and whole-rider
            // views, plus the stage's current ground.
            MenuHoldCheck result = MenuHoldCheck.Measure(rig.CharacterRoot, rig.BoardRoot, facing,
                Bone(RigSkeleton.SideBone(3, false)), Bone(1), Ground);
            string line = "[MenuHold] check " + what + ": " + result.Line();
            Debug.Log(line);
            report.AppendLine(line);
            // One failed check fails the whole run, because nothing sets allPass back to true.
            if (!result.Pass)
            {
                allPass = false;
            }
            // in the shop: the rider never floats off the floor
            if (stage.InShop)
            {
                bool contacts;
                string where = ShopShots.Contacts(stage.Shop, rig.CharacterRoot, rig.BoardRoot, out contacts);
                string shopLine = "[MenuHold] shop check " + what + ": " + (contacts ? "PASS" : "FAIL") + " " + where;
                Debug.Log(shopLine);
                report.AppendLine(shopLine);
                if (!contacts)
                {
                    allPass = false;
                }
            }
            return result;
        }

        IEnumerator Shots()
        {
            // A fixed capture rate advances game time by 1/60 s per frame whatever the render
            // speed, so 120 frames are 2 s and 180 are 3 s of game time. runInBackground keeps the
            // loop going while the window is unfocused.
            Time.captureFramerate = 60;
            Application.runInBackground = true;
            WaitForEndOfFrame end = new WaitForEndOfFrame();
            // The square target takes the orbit stills and the 16:9 target takes the menu framings
            // and the ride still.
            OffscreenCapture capture = new OffscreenCapture(1600, 1600);
            OffscreenCapture wide = new OffscreenCapture(1920, 1080);
            // The finally block writes the report and frees both targets even when the rig check
            // fails or an exception ends the coroutine early.
            try
            {
                if (rig == null || !rig.IsBound || stage.Camera == null)
                {
                    Debug.LogError("[MenuHold] no bound rig or no camera: nothing to check");
                    allPass = false;
                }
                else
                {
                    // let the spawner onto the street and the rider through its settle
                    for (int i = 0; i < 120; i++)
                    {
                        yield return null;
                    }
                    // Waiting for the end of the frame lets that frame finish rendering before
                    // bones are read and stills are taken.
                    yield return end;
                    Quaternion down = Downhill;

                    // -------- main menu: the rider stands --------
                    Check("world (the main menu's facing)", down);
                    // World positions of the first hold, kept for the bone-by-bone comparison
                    // after the ride.
                    Vector3[] first = new Vector3[53];
                    for (int i = 0; i < 53; i++)
                    {
                        first[i] = Bone(i).position;
                    }
                    Vector3 firstBoard = rig.BoardRoot.position;
                    Quaternion firstBoardRot = rig.BoardRoot.rotation;
                    Orbit(capture, "world", down);
                    Shot(wide, "world", MenuStage.Shot.Menu);
                    string where = stage.InShop ? "in the shop" : "on the street";
                    report.AppendLine("[MenuHold] the stage holds the rider " + where + ": " + stage.Where());

                    // -------- the move to the rider screen --------
                    stage.Look(MenuStage.Shot.Rider, false);
                    // 90 frames (1.5 s) for the camera move and the turn to settle before anything
                    // is measured.
                    stage.SetClose(true);
                    for (int i = 0; i < 90; i++)
                    {
                        yield return null;
                    }
                    yield return end;
                    Quaternion wanted = stage.FacingFor(true);
                    // Only in the shop are the turn and the camera's frames inside solids tested.
                    // A yaw more than 0.1 deg off the wanted facing fails, and so does any frame
                    // inside a solid.
                    if (stage.InShop)
                    {
                        string turned = "[MenuHold] the move to the rider screen: the rider turned to yaw "
                            + stage.FacingNow.eulerAngles.y.ToString("0.0", CultureInfo.InvariantCulture)
                            + " (wanted " + wanted.eulerAngles.y.ToString("0.0", CultureInfo.InvariantCulture)
                            + "); the camera inside a solid in " + stage.CameraInSolidFrames + " frames"
                            + (stage.CameraInSolidFrames > 0 ? " (" + stage.CameraInSolidWhere + ")" : "");
                        Debug.Log(turned);
                        report.AppendLine(turned);
                        // in the shop the camera must stay out of solids and the rider must turn
                        if (stage.CameraInSolidFrames > 0 || Quaternion.Angle(stage.FacingNow, wanted) > 0.1f)
                        {
                            allPass = false;
                        }
                    }
                    Check("close (the rider-and-gear screen's facing)", wanted);
                    // -------- close, shop or not, at rider-screen framing --------
                    Orbit(capture, "close", wanted);
                    // Each of the four framings is saved as shot_close_<Shot>.png, named from the
                    // enum value.
                    foreach (MenuStage.Shot s in new[] { MenuStage.Shot.Rider, MenuStage.Shot.Goggles, MenuStage.Shot.Jacket, MenuStage.Shot.Board })
                    {
                        Shot(wide, "close", s);
                    }

                    // -------- and back, then the rider drops in --------
                    stage.SetClose(false);
                    stage.Look(MenuStage.Shot.Menu, false);
                    for (int i = 0; i < 90; i++)
                    {
                        yield return null;
                    }
                    // The shop state is captured before leaving the shop look, so the same look
                    // can be re-entered after the ride.
                    bool inShop = stage.InShop;
                    if (inShop)
                    {
                        ShopLook.Leave();
                    }
                    // The run is restarted before the stage lets go of the rider, then 180 frames
                    // give three seconds of ride.
                    run.Restart();
                    stage.Release();
                    for (int i = 0; i < 180; i++)
                    {
                        yield return null;
                    }
                    yield return end;
                    // three seconds into the ride: the board stays under the feet
                    // and the rig steps itself
                    Vector3 feet = 0.5f * (Bone(RigSkeleton.SideBone(6, true)).position + Bone(RigSkeleton.SideBone(6, false)).position);
                    Vector3 deck = rig.BoardRoot.up;
                    string fell = string.Format(CultureInfo.InvariantCulture,
                        "[MenuHold] riding 3 s after RIDE: the board's centre {0:F2} m from between the ankles, its deck {1:0} deg from the snow's up; rig stepping itself: {2}",
                        Vector3.Distance(rig.BoardRoot.position, feet), Vector3.Angle(deck, Vector3.up), !rig.ManualStep);
                    Debug.Log(fell);
                    report.AppendLine(fell);
                    if (rig.ManualStep || Vector3.Distance(rig.BoardRoot.position, feet) > 0.5f)
                    {
                        allPass = false;
                    }
                    string ride = ShootRide(wide);
                    report.AppendLine(ride);
                    // The hold is restored in reverse order of its release: run held, shop look
                    // back on, stage holding at the spawn, then 2 s to settle.
                    run.Hold();
                    if (inShop)
                    {
                        ShopLook.Enter();
                    }
                    stage.Hold(run.spawn);
                    for (int i = 0; i < 120; i++)
                    {
                        yield return null;
                    }
                    yield return end;
                    // Finds the single bone that moved farthest since the first hold. which stays
                    // empty if no bone moved at all.
                    float worst = 0f;
                    string which = "";
                    for (int i = 0; i < 53; i++)
                    {
                        float d = (Bone(i).position - first[i]).magnitude;
                        if (d > worst)
                        {
                            worst = d;
                            which = RigSkeleton.BoneNames[i];
                        }
                    }
                    float boardDrift = (rig.BoardRoot.position - firstBoard).magnitude;
                    float boardTurn = Quaternion.Angle(rig.BoardRoot.rotation, firstBoardRot);
                    string back = string.Format(CultureInfo.InvariantCulture,
                        "[MenuHold] held again after the run: bones {0:0.000} mm from the first hold (worst {1}), board {2:0.000} mm and {3:0.000} deg",
                        worst * 1000f, which, boardDrift * 1000f, boardTurn);
                    Debug.Log(back);
                    report.AppendLine(back);
                    // The limits are 1 mm for any bone or the board, and 0.05 deg for the board's
                    // turn. A worst drift of 0.0004 m logs as 0.400 mm and passes.
                    if (worst > 0.001f || boardDrift > 0.001f || boardTurn > 0.05f)
                    {
                        allPass = false;
                    }
                    Check("world, held again after the run", down);
                    // handOnly leaves nine close hand stills for this last hold.
                    Orbit(capture, "again", down, true);
                }
            }
            finally
            {
                // The summary covers every check that ran before the loop ended or was cut short.
                string summary = "[MenuHold] summary: " + (allPass ? "PASS" : "FAIL") + " (stills and hold-check.txt in " + dir + ")";
                report.AppendLine(summary);
                File.WriteAllText(Path.Combine(dir, "hold-check.txt"), report.ToString());
                Debug.Log(summary);
                capture.Dispose();
                wide.Dispose();
            }
            // Reached only when the coroutine ends normally.
            Application.Quit();
        }

        /// <summary>
        /// Nine views around the given facing: close on the hand, then the
        /// whole rider unless handOnly; the camera put back after.
        /// </summary>
        void Orbit(OffscreenCapture capture, string name, Quaternion facing, bool handOnly = false)
        {
            Camera cam = stage.Camera;
            // Both aim points are pushed along the facing's right, 0.04 m for the hand and 0.25 m
            // for the body.
            Vector3 eyes = Bone(RigSkeleton.SideBone(3, false)).position + facing * Vector3.right * 0.04f;
            Vector3 heart = Bone(1).position + facing * Vector3.right * 0.25f;
            float fov = cam.fieldOfView;
            Vector3 pos = cam.transform.position;
            Quaternion rot = cam.transform.rotation;
            for (int v = 0; v < 9; v++)
            {
                // Views 0 to 7 circle at 10 deg pitch with yaw 0, 45 and so on up to 315. View 8
                // looks down at 65 deg from yaw 200.
                Quaternion twist = facing * Quaternion.Euler(v == 8 ? 65f : 10f, v == 8 ? 200f : v * 45f, 0f);
                cam.fieldOfView = 30f;
                // The camera is placed 0.8 m back along the twisted axis and turned onto the
                // point; the whole-rider view uses 3.6 m.
                cam.transform.position = eyes + twist * new Vector3(0f, 0f, -0.8f);
                cam.transform.LookAt(eyes);
                capture.RenderPng(cam, Path.Combine(dir, "hold_" + name + "_hand_" + v + ".png"), false);
                if (!handOnly)
                {
                    cam.fieldOfView = 38f;
                    cam.transform.position = heart + twist * new Vector3(0f, 0f, -3.6f);
                    cam.transform.LookAt(heart);
                    capture.RenderPng(cam, Path.Combine(dir, "hold_" + name + "_whole_" + v + ".png"), false);
                }
            }
            // The field of view and pose saved above are put back, so the stage's own camera state
            // is unchanged for the next phase.
            cam.fieldOfView = fov;
            cam.transform.SetPositionAndRotation(pos, rot);
        }

        /// <summary>
        /// One named screen framed the way the menu frames it and shot, the
        /// camera put back after.
        /// </summary>
        void Shot(OffscreenCapture capture, string name, MenuStage.Shot s)
        {
            Camera cam = stage.Camera;
            // The stage supplies the menu's own camera position, aim point and field of view for
            // that screen.
            stage.Frame(s, out Vector3 at, out Vector3 aim, out float want);
            float fov = cam.fieldOfView;
            Vector3 pos = cam.transform.position;
            Quaternion rot = cam.transform.rotation;
            cam.fieldOfView = want;
            // The camera looks from the position to the aim point with world up.
            cam.transform.SetPositionAndRotation(at, Quaternion.LookRotation(aim - at, Vector3.up));
            capture.RenderPng(cam, Path.Combine(dir, "shot_" + name + "_" + s + ".png"), false);
            cam.fieldOfView = fov;
            cam.transform.SetPositionAndRotation(pos, rot);
        }

        string ShootRide(OffscreenCapture capture)
        {
            Camera cam = stage.Camera;
            // Renders from wherever the camera already is, without moving it.
            capture.RenderPng(cam, Path.Combine(dir, "ride_3s.png"), false);
            return "[MenuHold] ride_3s.png: the chase camera 3 s after RIDE";
        }

    }
}
