/*
 * When started with -wear and comma-separated ids, dresses the rider in that loadout and can
 * photograph the result. The persistent component checks four times a second, on unscaled time,
 * for a RiderRig it has not yet dressed. For a new rig it replaces the old wardrobe, wears the
 * loadout, logs the worn parts and, when a shots directory is set, starts Shots. Shots runs until
 * the rig is gone or replaced. Each capture renders PNGs from a hidden camera placed around the
 * head and hands, and rewrites frames.csv.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using NorvaLor.Menu;
using NorvaLor.Rig;

namespace NorvaLor.Brands
{
    public sealed class WearFromCommandLine : MonoBehaviour
    {
        private float shotsEvery = 0.25f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            var a = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a trailing -wear with no ids is ignored. The
            // return means only the first -wear is used.
            for (int i = 0; i < a.Length - 1; i++)
            {
                if (a[i] != "-wear") continue;
                var go = new GameObject("WearFromCommandLine");
                DontDestroyOnLoad(go);
                var w = go.AddComponent<WearFromCommandLine>();
                w.ids = a[i + 1];
                int j = Array.IndexOf(a, "-wearShots");
                if (j >= 0 && j + 1 < a.Length) w.shotsDir = a[j + 1];
                // -wearClip overrides the -wearShots directory and sets 20 captures per second.
                // -wearShotsEvery is read afterwards, so it overrides both.
                int k = Array.IndexOf(a, "-wearClip");
                if (k >= 0 && k + 1 < a.Length)
                {
                    w.shotsDir = a[k + 1];
                    w.clip = true;
                    w.shotsEvery = 1f / 20f;
                }
                int e = Array.IndexOf(a, "-wearShotsEvery");
                float every;
                if (e >= 0 && e + 1 < a.Length &&
                    float.TryParse(a[e + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out every))
                    w.shotsEvery = every;
                return;
            }
        }

        private string ids;
        private string shotsDir;
        private bool clip;
        private Look.OffscreenCapture gameCapture;
        private RiderWardrobe wardrobe;
        private float next;

        private void Update()
        {
            // Unscaled time keeps the check running even while the game's time scale is 0.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            var rig = FindAnyObjectByType<RiderRig>();
            // Comparing against riderFor keeps the same rig from being dressed twice; only a
            // different rig triggers a new wardrobe.
            if (rig == null || rig.CharacterRoot == null || rig == riderFor) return;

            var career = GearCatalogue.Career;
            wardrobe?.Dispose();
            var controller = rig.GetComponentInParent<RiderController>();
            // The wardrobe is rooted at the RiderController when the rig has one above it,
            // otherwise at CharacterRoot.
            wardrobe = new RiderWardrobe(controller != null ? controller.transform : rig.CharacterRoot);
            wardrobe.Wear(career, Loadout.FromSaved(career, ids.Split(','), null));
            riderFor = rig;
            Debug.Log("[Wear] " + ids + " on the rider: " + wardrobe.Found + ", worn parts " + wardrobe.Brand.Count);
            StartCoroutine(Describe());
            // An earlier Shots loop ends on its own because riderFor no longer matches its rig.
            if (!string.IsNullOrEmpty(shotsDir)) StartCoroutine(Shots(rig));
        }

        private IEnumerator Describe()
        {
            yield return new WaitForSeconds(1.5f);
            if (wardrobe != null) Debug.Log("[Wear] parts:\n" + wardrobe.Brand.Describe());
        }

        private RiderRig riderFor;

        private static Transform Find(Transform root, string name)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private Look.OffscreenCapture capture;
        private Camera shotCam;
        private Transform head;
        private Transform handL;
        private Transform handR;
        private Vector3 headFwdLocal;
        private Vector3 headUpLocal;
        private int shotIndex;
        private System.Text.StringBuilder csv;

        private IEnumerator Shots(RiderRig rig)
        {
            Directory.CreateDirectory(shotsDir);
            csv = new System.Text.StringBuilder("index,fixedTime,time\n");
            // The 640x640 capture is reused across rigs.
            if (capture == null) capture = new Look.OffscreenCapture(640, 640);
            var root = rig.CharacterRoot;
            head = Find(root, "Head");
            handL = Find(root, "Hand_L");
            handR = Find(root, "Hand_R");
            yield return new WaitForEndOfFrame();
            // The head-relative forward and up of the body root are recorded once, so later shots
            // turn with the head from this pose.
            headFwdLocal = head.InverseTransformDirection(root.forward);
            headUpLocal = head.InverseTransformDirection(root.up);
            var shotHost = new GameObject("WearShotCamera"){ hideFlags = HideFlags.HideAndDontSave };
            shotCam = shotHost.AddComponent<Camera>();
            shotCam.CopyFrom(Camera.main);
            shotCam.enabled = false;
            shotCam.fieldOfView = 24;
            shotCam.nearClipPlane = 0.03f;
            // This local schedule uses scaled Time.time, unlike Update's unscaled one, and it
            // hides the field of the same name.
            float next = 0f;
            while (rig != null && riderFor == rig)
            {
                if (Time.time >= next)
                {
                    next = Time.time + shotsEvery;
                    yield return new WaitForEndOfFrame();
                    Capture(root);
                }
                yield return null;
            }
        }

        private void Capture(Transform root)
        {
            // Since u is up and f is forward, Cross(u, f) gives the head's right in Unity's
            // left-handed axes.
            Vector3 f = head.TransformDirection(headFwdLocal);
            Vector3 u = head.TransformDirection(headUpLocal);
            Vector3 right = Vector3.Cross(u, f);
            // The centre is 6.5 cm up along the head and 3.4 cm behind it.
            Vector3 centre = head.position + u * 0.065f - f * 0.034f;
            // Zero-padded to four digits, so index 7 becomes "0007" and files sort in order.
            string tag = shotIndex.ToString("D4");

            // Clip mode takes a 960x540 frame from the main camera plus one right-side head view
            // at 0.9 m.
            if (clip)
            {
                if (gameCapture == null) gameCapture = new Look.OffscreenCapture(960, 540);
                var main = Camera.main; if (main != null)
                    gameCapture.RenderPng(main, Path.Combine(shotsDir, tag + "_game.png"), false);
                Shoot(centre, right, u, 0.9f, tag + "_head_right");
                csv.Append(shotIndex).Append(',')
                   .Append(Time.fixedTime.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
                   .Append(Time.time.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
                // The whole CSV is rewritten after each capture, so the file on disk is complete
                // after every shot.
                File.WriteAllText(Path.Combine(shotsDir, "frames.csv"), csv.ToString());
                shotIndex++;
                return;
            }

            // Still mode takes five head views, four at 0.75 m and the top one at 0.8 m. It then
            // takes four hand views at 0.55 m, aimed 4 cm below each hand and oriented by the body
            // root rather than the head.
            Shoot(centre, f, u, 0.75f, tag + "_head_front");
            Shoot(centre, right, u, 0.75f, tag + "_head_right");
            Shoot(centre, -right, u, 0.75f, tag + "_head_left");
            Shoot(centre, -f, u, 0.75f, tag + "_head_back");
            Shoot(centre, u * 0.6f + f * 0.5f, f, 0.8f, tag + "_head_top");

            Vector3 rootF = root.forward, rootR = root.right;
            Shoot(handL.position + Vector3.down * 0.04f, rootF, Vector3.up, 0.55f, tag + "_handL_front");
            Shoot(handL.position + Vector3.down * 0.04f, -rootR, Vector3.up, 0.55f, tag + "_handL_out");
            Shoot(handR.position + Vector3.down * 0.04f, rootF, Vector3.up, 0.55f, tag + "_handR_front");
            Shoot(handR.position + Vector3.down * 0.04f, rootR, Vector3.up, 0.55f, tag + "_handR_out");

            csv.Append(shotIndex).Append(',')
               .Append(Time.fixedTime.ToString("F3", CultureInfo.InvariantCulture)).Append(',')
               .Append(Time.time.ToString("F3", CultureInfo.InvariantCulture)).Append('\n');
            File.WriteAllText(Path.Combine(shotsDir, "frames.csv"), csv.ToString());
            shotIndex++;
        }

        /// <summary>
        /// Puts the camera dist metres from centre along dir and turns it back to face centre.
        /// Normalizing first keeps dist in metres: the top view's 0.6u + 0.5f has length about 0.78
        /// before normalizing.
        /// </summary>
        private void Shoot(Vector3 centre, Vector3 dir, Vector3 up, float dist, string name)
        {
            dir.Normalize();
            shotCam.transform.position = centre + dir * dist;
            shotCam.transform.rotation = Quaternion.LookRotation(-dir, up);
            capture.RenderPng(shotCam, Path.Combine(shotsDir, name + ".png"), false);
        }
    }
}
