/*
 * Places sticker quads across the shop's back wall for each design that is on, and can also render
 * them to PNG files. Create reads -designWallShot and adds a hidden, persistent DesignWall object,
 * whose OnEnable starts Build. Build waits up to 120 frames for ShopRoot.Instance and its
 * interior, then Make walks the Spots table, skipping designs that are off or have no sticker
 * texture. Build logs the count Make returns and, when a shot folder was given, runs Shoot. Shoot
 * captures three views, releases the capture and quits.
 */
using System.IO;
using NorvaLor.Brands;
using NorvaLor.Look;
using NorvaLor.Menu;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Shop
{
    /// <summary>Design stickers on the shop's back wall, each placed only
    /// while its design is on. Started with -designWallShot and a folder, it
    /// also renders the wall to PNG files there and quits.</summary>
    public sealed class DesignWall : MonoBehaviour
    {
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Floor is the height that the Spots heights are measured from.
        /// </summary>
        public const float Floor = 0.30f;
        public const float Off = 0.025f;        // Out in front of the wall.

        // Each design: across the wall, height above Floor, width, tilt.
        static readonly (string design, float x, float local, float size, float rot)[] Spots =
        {
            ("keeper-schwab", 0.1f, 2.5f, 0.42f,  2.5f),
            ("save-earth", -0.4f, 2.47f, 0.3f, -5f),
            ("access-ok", -0.86f, 2.42f, 0.26f, 7f),
            ("keeper-pontiac", -0.9f, 2.1f, 0.32f, -3f),
            ("nk-world-industries", -0.88f, 1.74f, 0.24f, 6f),
            ("24-nk-lemans", -0.9f, 1.4f, 0.3f, -2f),
            ("arrest-corporate", -0.88f, 1.06f, 0.26f, -6f),
            ("nk-good-year", 0.95f, 1.62f, 0.32f, 4f),
        };

        public const float WallZ = -20.2f;

        /// <summary>
        /// Set only when -designWallShot is followed by another argument; while it is null, Build
        /// never shoots.
        /// </summary>
        static string shotDir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-designWallShot");
            if (i >= 0 && i + 1 < args.Length) shotDir = args[i + 1];
            var go = new GameObject("DesignWall") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            go.AddComponent<DesignWall>();
        }

        void OnEnable() => StartCoroutine(Build());

        System.Collections.IEnumerator Build()
        {
            ShopRoot root = null;
            // Polls once a frame for the shop; with no root or interior after 120 tries, the host
            // is destroyed and nothing is placed.
            for (int i = 0; i < 120 && root == null; i++)
            { root = ShopRoot.Instance; if (root == null) yield return null; }
            if (root == null || root.interior == null)
            { Object.Destroy(gameObject); yield break; }

            var parent = new GameObject("DesignWall").transform;
            parent.SetParent(root.interior.transform, false);
            int placed = Make(parent);
            Debug.Log("[DesignWall] " + placed + " designs on the back wall");

            if (shotDir != null) yield return Shoot();
        }

        static int Make(Transform parent)
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            // Without the URP Lit shader no sticker is placed and the count is 0.
            if (sh == null) { Debug.LogWarning("[DesignWall] no Lit shader"); return 0; }
            int placed = 0;
            for (int i = 0; i < Spots.Length; i++)
            {
                var s = Spots[i];
                if (!Designs.IsOn(s.design)) continue;
                var tex = Designs.Sticker(s.design);
                if (tex == null) continue;

                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.name = "Design_" + s.design;
                Object.DestroyImmediate(q.GetComponent<Collider>());
                q.transform.SetParent(parent, false);
                // Each sticker is pushed out by 0.001 times its index, so with eight spots the
                // last one sits 0.007 beyond Off and overlapping stickers do not share a depth.
                q.transform.position = new Vector3(s.x, Floor + s.local, WallZ + Off + 0.001f * i);
                // Turned 180 about y to face away from the wall, then tilted by rot degrees in its
                // own plane.
                q.transform.rotation = Quaternion.Euler(0, 180f, s.rot);
                // Height follows the texture's aspect: a 0.3 wide sticker from a 512 by 256
                // texture is 0.15 tall.
                q.transform.localScale = new Vector3(s.size, s.size * tex.height / (float)tex.width, 1f);

                var m = new Material(sh) { name = "Design_" + s.design };
                m.SetTexture(BaseMap, tex);
                m.SetColor(BaseColor, Color.white);
                m.SetFloat("_Smoothness", 0.35f);
                m.SetFloat("_Metallic", 0f);
                // Alpha clipping at 0.5 cuts away the sticker's transparent surround instead of
                // blending it; URP needs the keyword enabled as well as the float.
                m.SetFloat("_AlphaClip", 1f);
                m.SetFloat(Cutoff, 0.5f);
                m.EnableKeyword("_ALPHATEST_ON");
                var mr = q.GetComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                placed++;
            }
            return placed;
        }

        static readonly int Cutoff = Shader.PropertyToID("_Cutoff");

        // The wall shot: renders the back wall from three views to PNG files, then quits.
        System.Collections.IEnumerator Shoot()
        {
            ShopLook.Enter();
            for (int i = 0; i < 6; i++) yield return null;
            yield return new WaitForEndOfFrame();

            // Creates the shot folder if needed; the capture camera copies the main camera when
            // there is one and is left disabled.
            Directory.CreateDirectory(shotDir);
            var go = new GameObject("DesignWallCamera") { hideFlags = HideFlags.HideAndDontSave };
            var cam = go.AddComponent<Camera>();
            if (Camera.main != null) cam.CopyFrom(Camera.main);
            cam.enabled = false;
            var cap = new OffscreenCapture(1600, 900);

            // Three fixed views aimed at the wall plane, written as designwall_0.png to
            // designwall_2.png.
            var views = new[]
            {
                (View: new Vector3(-0.4f, 1.75f, -16.8f), Aim: new Vector3(-0.6f, 2f, WallZ), Fov: 55f),
                (View: new Vector3(-0.7f, 1.85f, -18.4f), Aim: new Vector3(-0.7f, 2.05f, WallZ), Fov: 50f),
                (View: new Vector3(1.3f, 1.62f, -16f), Aim: new Vector3(-0.8f, 1.9f, WallZ), Fov: 60f),
            };
            for (int i = 0; i < views.Length; i++)
            {
                cam.transform.position = views[i].View;
                cam.transform.rotation = Quaternion.LookRotation(
                    views[i].Aim - views[i].View, Vector3.up);
                cam.fieldOfView = views[i].Fov;
                cap.RenderPng(cam, Path.Combine(shotDir, "designwall_" + i + ".png"));
                yield return null;
            }
            cap.Dispose();
            Debug.Log("[DesignWall] pictures in " + shotDir);
            Application.Quit();
            // After Quit, a five-second real-time wait and then a hard exit make sure the process
            // ends even if Quit has not stopped it.
            yield return new WaitForSecondsRealtime(5f);
            System.Environment.Exit(0);
        }
    }
}
