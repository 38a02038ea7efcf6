/*
 * Drives a Dresser through a JSON script of steps and records the result as numbered PNG frames.
 * Start reads the frames directory and the script path from the two arguments after -dressDemo,
 * clears old frames and waits until the Dresser is ready. It then walks the steps in order,
 * calling one Dresser command per step and following it with held frames; pose and fly shoot their
 * own frames instead. Shoot and Pause share the frame counter and the time step derived from fps.
 * After the last step it saves the dressing, releases the capture and ends the process.
 */
using System;
using System.IO;
using UnityEngine;

namespace NorvaLor.Dresser
{
    // Dress the street by machine: read a script, drive Dresser's own commands along it,
    // and write one PNG per frame.
    //
    // Script (a file, next to the frames):
    // {
    //   "fps": 30,  "size": [1920,1080],
    //   "steps": [
    //     {"do":"pose",   "at":[x,y,z], "yaw":90, "pitch":10},
    //     {"do":"wait",   "s":0.8},
    //     {"do":"fly",    "at":[x,y,z], "yaw":90, "pitch":10, "s":2.5},
    //     {"do":"choose", "name":"the_north_wall"},
    //     {"do":"place"},
    //     {"do":"choose", "name":"scene_01"},
    //     {"do":"next"},   {"do":"raise"},   {"do":"lower"},   {"do":"scale","by":1.2},
    //     {"do":"turn",   "deg":10},  {"do":"nudge","x":0.5,"y":0},
    //     {"do":"carry"},  {"do":"peel"},  {"do":"undo"},
    //     {"do":"poster"}, {"do":"sticker"},
    //     {"do":"day"},    {"do":"night"}
    //   ]
    // }
    // Run:  ./Nature's Keeper.exe -dressDemo <framesdir> <script.json>
    public sealed class DressDemo : MonoBehaviour
    {
        [Serializable]
        sealed class Script
        {
            /// <summary>
            /// JsonUtility keeps these initial values for any key the script leaves out.
            /// </summary>
            public int fps = 30;
            public int[] size = { 1920, 1080 };
            public System.Collections.Generic.List<Step> steps = new System.Collections.Generic.List<Step>();
        }
        [Serializable]
        sealed class Step
        {
            public string @do;
            public float[] at;          // [x,y,z]
            public float yaw, pitch;    // degrees
            public float deg;           // turn
            /// <summary>
            /// -1 marks a time that was not given, and Start then holds for 0.6 s. A value of 0
            /// holds no frames at all.
            /// </summary>
            public float s = -1;        // hold time, seconds
            public float by = 1f;       // scale factor
            public float x, y;          // nudge
            public string name;         // choose
            public string say;          // a caption, for this step's time
        }

        System.Collections.IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-dressDemo");
            string dir = args[i + 1], scriptPath = args[i + 2];
            var script = JsonUtility.FromJson<Script>(File.ReadAllText(scriptPath));
            int frame = 0;
            var frames = Path.Combine(dir, "frames");
            Directory.CreateDirectory(frames);
            // Only f_*.png files are removed, so frames left over from a longer earlier run cannot
            // trail the new sequence.
            foreach (var old in Directory.GetFiles(frames, "f_*.png")) File.Delete(old);

            var d = GetComponent<Dresser>();
            while (!d.Ready) yield return null;

            var cap = new Look.OffscreenCapture(script.size[0], script.size[1]);
            // Seconds per frame, with fps of 0 or below counted as 1. At 30 fps, dt is about
            // 0.0333.
            float dt = 1f / Mathf.Max(1, script.fps);

            // Waits for the end of the frame so the step's changes are rendered, then writes
            // f_00000.png, f_00001.png and so on, advancing the shared counter.
            System.Collections.IEnumerator Shoot() { yield return new WaitForEndOfFrame(); cap.RenderPng(d.Cam, Path.Combine(frames, "f_" + frame.ToString("00000") + ".png")); frame++; }
            // Shoots one frame per dt until s seconds are covered: 0.8 s at 30 fps gives about 24
            // frames, and 0 gives none.
            System.Collections.IEnumerator Pause(float s) { float t = 0; while (t < s) { yield return Shoot(); t += dt; } }

            foreach (var st in script.steps)
            {
                float hold = st.s >= 0 ? st.s : 0.6f;
                Debug.Log("[DressDemo] " + st.@do + (st.name != null ? " " + st.name : ""));
                // The caption stays for at least 1.5 s, or half a second past the hold: a 2.5 s
                // hold shows it for 3 s.
                if (!string.IsNullOrEmpty(st.say)) d.Say(st.say, Mathf.Max(1.5f, hold + 0.5f));
                switch (st.@do)
                {
                    case "pose":
                        d.Pose(V(st.at), st.yaw, st.pitch);
                        yield return Shoot();
                        // continue skips the shared Pause, so a pose yields exactly one frame.
                        continue;
                    case "fly":
                        {
                            // A fly without at stays where it is and only turns.
                            var from = d.Cam.transform.position; var to = st.at != null ? V(st.at) : from;
                            // DeltaAngle takes the short way round: from yaw 350 to 10, yaw1 is
                            // 370, a 20° turn rather than 340°.
                            float ya0 = d.Yaw, pi0 = d.Pitch, yaw1 = ya0 + Mathf.DeltaAngle(ya0, st.yaw);
                            // Gives about hold × fps frames. The 1e-4 slack lets a last t that
                            // sums a hair past hold through, so the final frame lands on the
                            // target with u = 1. A hold of 0 runs no frames and moves nothing.
                            for (float t = dt; t <= hold + 1e-4f; t += dt)
                            {
                                float u = Mathf.SmoothStep(0f, 1f, t / hold);
                                d.Pose(Vector3.Lerp(from, to, u), Mathf.Lerp(ya0, yaw1, u), Mathf.Lerp(pi0, st.pitch, u));
                                yield return Shoot();
                            }
                            continue;
                        }
                    case "wait": break;
                    case "choose": d.ChooseName(st.name); break;
                    case "next": d.Choose(1); break;
                    case "place": d.Place(); break;
                    case "pick": d.Pick(); break;
                    case "scale": d.Scale(st.by); break;
                    case "turn": d.Turn(st.deg); break;
                    case "raise": d.Restack(1); break;
                    case "lower": d.Restack(-1); break;
                    case "nudge": d.Nudge(new Vector2(st.x, st.y)); break;
                    case "carry": d.Carry(); break;
                    case "peel": d.Peel(); break;
                    // poster and sticker toggle only when the size is not already the one asked
                    // for, so repeating them changes nothing.
                    case "poster": if (!d.PosterSize) d.ToggleSize(); break;
                    case "sticker": if (d.PosterSize) d.ToggleSize(); break;
                    case "undo": d.Undo(); break;
                    case "night": d.Night(true); break;
                    case "day": d.Night(false); break;
                    default: Debug.LogWarning("[DressDemo] unknown step " + st.@do); break;
                }
                // Every step other than pose and fly, unknown ones included, is followed by its
                // hold.
                yield return Pause(hold);
            }
            d.Save();
            cap.Dispose();
            Debug.Log("[DressDemo] " + frame + " frames in " + frames);
            Application.Quit();
            // If the process is still alive 5 real seconds after Quit, Exit ends it.
            yield return new WaitForSecondsRealtime(5);
            Environment.Exit(0);
        }

        /// <summary>
        /// A missing or short array becomes the origin, so a pose without at goes to (0,0,0).
        /// </summary>
        static Vector3 V(float[] a) => a == null || a.Length < 3 ? Vector3.zero : new Vector3(a[0], a[1], a[2]);
    }
}
