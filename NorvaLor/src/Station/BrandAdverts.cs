/*
 * Swaps the emission textures of the station's advert boards between three texture pairs, changing
 * pair every 40 seconds of unscaled time while the station view is open. A hidden instance that
 * persists across scene loads is created after the first scene loads. Its Update polls once a
 * second and searches the scene for board materials the first time the view is open. It calls Show
 * when the current set differs from the one shown, and Show loads that set's A and B textures from
 * Resources and puts them on the shared materials. When a shot directory is given on the command
 * line, the first successful Show starts Shoot, which renders up to eight boards to PNG files and
 * then quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using NorvaLor.Look;
using UnityEngine;

namespace NorvaLor.Station
{
    // Changes the advert boards' emission images between three sets, one
    // every 40 seconds, while the station view is open. With
    // -brandAdvertShot it also saves pictures of the boards and quits.
    public sealed class BrandAdverts : MonoBehaviour
    {
        /// <summary>
        /// Length of one set in seconds; with Sets = 3 the whole cycle repeats every 120 seconds.
        /// </summary>
        public const float Seconds = 40f;
        public const int Sets = 3;

        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        /// <summary>
        /// Shared materials whose emission texture name holds the A sheet marker; b holds the B
        /// sheet ones, and each material is added to a list at most once.
        /// </summary>
        private readonly List<Material> a = new List<Material>();
        private readonly List<Material> b = new List<Material>();
        /// <summary>
        /// Renderers carrying at least one A or B material; Shoot aims the camera at their bounds.
        /// </summary>
        private readonly List<Renderer> boxes = new List<Renderer>();
        private string shotDir;
        private bool shooting;
        /// <summary>
        /// Index of the set now shown; -1 means none yet, so the first poll always differs from it
        /// and shows a set.
        /// </summary>
        private int set = -1;
        private Texture2D shownA, shownB;
        /// <summary>
        /// Unscaled time of the next poll, set one second after the current one.
        /// </summary>
        private float next;
        private bool searched;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // The object is hidden and survives scene loads, so one instance serves the whole run.
            var go = new GameObject("BrandAdverts") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            var self = go.AddComponent<BrandAdverts>();
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-brandAdvertShot");
            // The argument after the flag is the shot directory; if the flag is the last argument,
            // shotDir stays null and no shots are taken.
            if (i >= 0 && i + 1 < args.Length) { self.shotDir = args[i + 1]; }
        }

        /// <summary>
        /// Counts whole 40-second periods and wraps them into 0..2; the extra + Sets keeps negative
        /// times in range. For t = 95: 95 / 40 = 2.375, cast to 2, result 2; for t = 125: 3 % 3 =
        /// 0.
        /// </summary>
        public static int SetAt(float t) { return ((int)(t / Seconds) % Sets + Sets) % Sets; }

        private void Update()
        {
            // Polls at most once a second rather than every frame.
            if (Time.unscaledTime < next) { return; }
            next = Time.unscaledTime + 1f;
            // The entry waits for more than 3 seconds of run time and a station root, so the scene
            // has loaded first.
            if (shotDir != null && !StationLook.Inside && Time.unscaledTime > 3f && StationRoot.Instance != null)
            {
                // A test entry only, for the pictures.
                StationLook.Enter();
            }

            if (!StationLook.Inside) { return; }
            var root = StationRoot.Instance;
            if (root == null) { return; }
            // The search runs only once, so the lists hold what was in the scene the first time
            // the view was open.
            if (!searched) { Find(root); searched = true; }

            int want = SetAt(Time.unscaledTime);
            // Nothing is shown when no board material was found.
            if (want != set && (a.Count > 0 || b.Count > 0)) { Show(want); }
        }

        private void Find(StationRoot root)
        {
            // The whole scene, inactive objects included.
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // sharedMaterials is used, so a texture change reaches every renderer that shares
                // the material.
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || !m.HasProperty(EmissionMap)) { continue; }
                    var tex = m.GetTexture(EmissionMap);
                    if (tex == null) { continue; }
                    // Shot runs log poster and advert candidates, so a board whose texture name
                    // does not match can be spotted in the log.
                    if (shotDir != null && (m.name.IndexOf("poster", StringComparison.OrdinalIgnoreCase) >= 0 || tex.name.IndexOf("advert", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        Debug.Log("[Adverts] material " + m.name + " emission " + tex.name + " on " + r.name);
                    }
                    // This match is case-sensitive, unlike the logging check above.
                    bool isA = tex.name.IndexOf("adverts_A_emission", StringComparison.Ordinal) >= 0;
                    bool isB = tex.name.IndexOf("adverts_B_emission", StringComparison.Ordinal) >= 0;
                    if (isA && !a.Contains(m)) { a.Add(m); }
                    else if (isB && !b.Contains(m)) { b.Add(m); }
                    if ((isA || isB) && !boxes.Contains(r)) { boxes.Add(r); }
                }
            }
            Debug.Log("[Adverts] (the whole scene searched) found " + a.Count + " sheet A and " + b.Count + " sheet B materials on " + boxes.Count + " renderers");
        }

        private void Show(int s)
        {
            var ta = Resources.Load<Texture2D>("Adverts/advert_A_" + s);
            var tb = Resources.Load<Texture2D>("Adverts/advert_B_" + s);
            // If either texture is missing, nothing changes and set keeps its old value, so the
            // next poll a second later tries again.
            if (ta == null || tb == null) { return; }
            foreach (var m in a) { m.SetTexture(EmissionMap, ta); }
            foreach (var m in b) { m.SetTexture(EmissionMap, tb); }
            // The previous pair is unloaded only after the materials point at the new one.
            if (shownA != null) { Resources.UnloadAsset(shownA); }
            if (shownB != null) { Resources.UnloadAsset(shownB); }
            shownA = ta; shownB = tb; set = s;
            Debug.Log("[Adverts] set " + s + " shown");
            // shooting is never cleared, so shots are taken once per run.
            if (shotDir != null && !shooting) { StartCoroutine(Shoot()); }
        }

        // The shots: a camera set back from each board, facing it,
        // rendered offscreen to a PNG per board.
        private IEnumerator Shoot()
        {
            shooting = true;
            // Eight frames and then the end of a frame pass, so the new textures are in place
            // before rendering.
            for (int i = 0; i < 8; i++) { yield return null; }
            yield return new WaitForEndOfFrame();
            Directory.CreateDirectory(shotDir);
            var go = new GameObject("AdvertCamera") { hideFlags = HideFlags.HideAndDontSave };
            var cam = go.AddComponent<Camera>();
            // The camera copies the main camera's settings when one exists, then is disabled so it
            // renders only through the capture.
            if (Camera.main != null) { cam.CopyFrom(Camera.main); }
            cam.enabled = false;
            cam.fieldOfView = 45f;
            var cap = new OffscreenCapture(1280, 720);
            var stand = StationRoot.Instance != null ? StationRoot.Instance.Stand : Vector3.zero;
            int shown = 0;
            foreach (var r in boxes)
            {
                if (shown >= 8) { break; }
                var c = r.bounds.center;
                var n = stand - c;
                n.y = 0f;
                // If the stand is within 0.1 units of the board centre horizontally, forward is
                // used as the direction.
                if (n.sqrMagnitude < 0.01f) { n = Vector3.forward; }
                n.Normalize();
                // The nearest axis to the direction of the stand, so the
                // board is square to the camera rather than seen edge-on.
                var axis = Mathf.Abs(n.x) > Mathf.Abs(n.z) ? new Vector3(Mathf.Sign(n.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(n.z));
                // The camera sits 3 units out along that axis; for n = (0.6, 0, -0.8), |z| is
                // larger, so axis = (0, 0, -1) and the camera stands at c + (0, 0, -3), looking
                // back at c.
                cam.transform.position = c + axis * 3f;
                cam.transform.rotation = Quaternion.LookRotation(c - cam.transform.position, Vector3.up);
                cap.RenderPng(cam, Path.Combine(shotDir, "box_" + shown + "_set" + set + ".png"), false);
                shown++;
                // One board is pictured per frame.
                yield return null;
            }
            Debug.Log("[Adverts] " + shown + " pictures in " + shotDir);
            Application.Quit();
        }
    }
}
