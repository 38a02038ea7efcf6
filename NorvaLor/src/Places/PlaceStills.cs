using System.Collections;
using System.IO;
using NorvaLor.Look;
using NorvaLor.Tapes;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Places
{
    // The place left out still, for reading without a person in it. -placeStills
    // DIR looks from where the riders go, then from where every authored camera
    // of the place looks, and closes.
    public sealed class PlaceStills : MonoBehaviour
    {
        public const string Flag = "-placeStills";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, Flag);
            // A flag with no value after it does nothing, and the game runs as usual.
            if (i < 0 || i + 1 >= args.Length)
                return;
            RunManager.StartHeld = true;  // it must still be standing when it is read
            var go = new GameObject(nameof(PlaceStills));
            var shot = go.AddComponent<PlaceStills>();
            shot.dir = args[i + 1];
            shot.size = LookViews.ParseSize(TapeBoot.Arg(args, "-stillSize"), shot.size);
            // objects to hide by name, comma-separated
            shot.hide = TapeBoot.Arg(args, "-stillHide");
        }

        string dir, hide;
        Vector2Int size = new Vector2Int(1920, 1080);

        IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            for (int i = 0; i < 40; i++)  // let it load and start falling
                yield return null;

            // Names are matched exactly and not trimmed, so "a, b" looks for " b". Every active
            // match is hidden, not just the first.
            if (!string.IsNullOrEmpty(hide))
                foreach (var name in hide.Split(','))
                    foreach (var t in FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
                        if (t != null && t.name == name)
                        {
                            t.gameObject.SetActive(false);
                            Debug.Log($"[{nameof(PlaceStills)}] hid {name}");
                        }

            var main = Camera.main;
            var camGo = new GameObject("StillCamera");
            var cam = camGo.AddComponent<Camera>();
            if (main != null)
                cam.CopyFrom(main);
            var stillData = camGo.AddComponent<UniversalAdditionalCameraData>();
            // the real camera's post settings when it has any
            var mainData = main != null ? main.GetComponent<UniversalAdditionalCameraData>() : null;
            // With no main camera, or no URP data on it, post-processing stays on.
            stillData.renderPostProcessing = mainData == null || mainData.renderPostProcessing;
            stillData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            if (main != null)
                main.enabled = false;
            PlaceBoot.SeeFar(cam);
            var cap = new OffscreenCapture(size.x, size.y);

            // the rider standing at the start, so a human scale is in the frame
            var runner = RunManager.Instance != null
                ? RunManager.Instance : FindAnyObjectByType<RunManager>();
            // The place's own spawn wins over the runner's.
            var spawn = PlaceBoot.Current != null && PlaceBoot.Current.spawn != null
                ? PlaceBoot.Current.spawn
                : runner != null ? runner.spawn : null;
            if (spawn != null)
            {
                var at = runner != null && runner.rider != null
                    ? runner.rider.transform.position : spawn.position;
                // Forward is flattened so a tilted spawn doesn't tilt the view.
                var dirv = spawn.forward; dirv.y = 0f; dirv.Normalize();
                // The camera sits 4.5 behind and 2.3 above the rider. Facing +z from the origin,
                // it is at (0, 2.3, -4.5) and aims at (0, -4, 40), slightly downward.
                cam.transform.position = at - dirv * 4.5f + Vector3.up * 2.3f;
                cam.transform.rotation = Quaternion.LookRotation(
                    at + dirv * 40f + Vector3.down * 4f - cam.transform.position);
                Debug.Log($"[{nameof(PlaceStills)}] the rider at {at}, the start at {spawn.position}");
                cam.fieldOfView = 55f;
                yield return Shot(cap, cam, "top");
            }

            // every authored camera of the place: where it is meant to be read from
            var stills = PlaceBoot.Current != null
                ? PlaceBoot.Current.transform.Find("Stills") : null;
            if (stills != null)
                foreach (Transform at in stills)
                {
                    cam.transform.SetPositionAndRotation(at.position, at.rotation);
                    // the fov rides on the entry's scale x - the authored camera is
                    // transform-only, this camera is the stand-in
                    cam.fieldOfView = at.localScale.x > 1f ? at.localScale.x : 50f;
                    // The file is named after the entry, so duplicate names, or an entry named
                    // "top", overwrite an earlier still.
                    yield return Shot(cap, cam, at.name);
                }

            cap.Dispose();
            Debug.Log($"[{nameof(PlaceStills)}] done in {dir}");
            Application.Quit(0);
        }

        /// <summary>
        /// Six renders are thrown away and the seventh is saved.
        /// </summary>
        IEnumerator Shot(OffscreenCapture cap, Camera cam, string name)
        {
            // let it settle a few frames before reading it
            for (int i = 0; i < 6; i++)
            {
                yield return new WaitForEndOfFrame();
                cap.Render(cam, false);
            }
            var tex = cap.Render(cam, false);
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
            Debug.Log($"[{nameof(PlaceStills)}] {name} at {cam.transform.position} fov {cam.fieldOfView}");
        }
    }
}
