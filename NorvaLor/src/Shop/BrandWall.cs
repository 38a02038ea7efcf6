/*
 * Builds a shelf of brand plates and products inside the shop interior, and can also render it to
 * PNG files. After the first scene loads, Create reads the command line and adds a hidden,
 * persistent BrandWall object. Enabling that object starts Build, which polls for
 * ShopRoot.Instance and then gives Make a new parent transform under the interior. Make lays the
 * board, splits the span evenly among the active brands, and calls Plate and Product at the centre
 * of each brand's slot. Only when a shot folder was given does Build go on to Shoot, which
 * captures three views and quits.
 */
using System.IO;
using NorvaLor.Brands;
using NorvaLor.Look;
using NorvaLor.Menu;
using UnityEngine;

namespace NorvaLor.Shop
{
    /// <summary>A lit shelf along the shop's side wall, with a plate showing
    /// the mark of each active brand and, beside it, the first garment the
    /// brand lists. Started with -brandWallShot and a folder, it also renders
    /// the shelf to PNG files there and quits.</summary>
    public sealed class BrandWall : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are looked up once and shared by every material this class makes.
        /// </summary>
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");

        /// <summary>
        /// World coordinates: the shelf runs along z from ZFrom to ZTo at x WallX, a span of 3.2
        /// units, and plates sit 0.1 above the shelf's top line.
        /// </summary>
        public const float
            WallX = -3.5f,
            ZFrom = -19.55f,
            ZTo   = -16.35f,
            ShelfY = 2.44f,
            PlateY = 2.54f,
            PlateSize = 0.16f;

        /// <summary>
        /// Uniform scale on each product holder; Product scales the mesh-space offset by the same
        /// factor so the anchor point still lands on the shelf.
        /// </summary>
        const float Scale = 0.5f;

        /// <summary>
        /// Set only when -brandWallShot is followed by another argument; it stays null otherwise,
        /// and that is what keeps Build from shooting.
        /// </summary>
        static string shotDir;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            var args = System.Environment.GetCommandLineArgs();
            // IndexOf gives -1 when the flag is absent, and the length check ignores a flag given
            // last with no folder after it.
            int i = System.Array.IndexOf(args, "-brandWallShot");
            if (i >= 0 && i + 1 < args.Length) shotDir = args[i + 1];

            // HideAndDontSave and DontDestroyOnLoad keep the host out of the hierarchy and alive
            // across scene loads; adding the component fires OnEnable and so Build.
            var go = new GameObject("BrandWall") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            go.AddComponent<BrandWall>();
        }

        System.Collections.IEnumerator Build()
        {
            ShopRoot root = null;
            // Waits one frame at a time for the shop to exist and gives up after 120 tries; if no
            // root or interior turns up, the host is destroyed and nothing is built.
            for (int i = 0; i < 120 && root == null; i++)
            {
                root = ShopRoot.Instance;
                if (root == null) yield return null;
            }
            if (root == null || root.interior == null)
            { Object.Destroy(gameObject); yield break; }

            var parent = new GameObject("BrandWall").transform;
            // The children below are placed with world positions after parenting, so the constants
            // above are world coordinates.
            parent.SetParent(root.interior.transform, false);
            Make(parent);

            // Yielding the Shoot coroutine runs it to its end inside Build.
            if (shotDir != null) yield return Shoot(root);
        }

        void OnEnable() => StartCoroutine(Build());

        /// <summary>A URP Lit material of one colour.</summary>
        static Material Lit(Shader sh, Color c, float smooth, float metal = 0f)
        {
            var m = new Material(sh);
            m.SetColor(BaseColor, c);
            m.SetFloat("_Smoothness", smooth);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        static void Make(Transform parent)
        {
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            // Without the URP Lit shader nothing is built, not even the board.
            if (sh == null) { Debug.LogWarning("[BrandWall] no Lit shader"); return; }

            // The shelf itself: one length of board along the wall.
            var board = Lit(sh, new Color(0.012f, 0.012f, 0.014f), 0.25f);
            // The board is 0.1 longer than the span, 0.24 deep and 0.03 thick, with its centre
            // 0.11 out from the wall and its top face at ShelfY.
            float length = ZTo - ZFrom;
            Box(parent, "Shelf", new Vector3(WallX + 0.11f, ShelfY - 0.015f,
                (ZFrom + ZTo) / 2f),
                new Vector3(0.24f, 0.03f, length + 0.1f), board);

            var brands = BrandData.Active;
            int n = brands.Count;
            // Each brand gets an equal slot of the span, and Max(1, n) only guards the division,
            // because with no brands the loop does not run. For example, four brands give a pitch
            // of 0.8, so their centres fall at ZFrom plus 0.4, 1.2, 2.0 and 2.8.
            float pitch = length / Mathf.Max(1, n);
            var cat = GearCatalogue.WithBrands;

            for (int i = 0; i < n; i++)
            {
                var b = brands[i];
                float z = ZFrom + pitch * (i + 0.5f);

                Plate(parent, sh, b, z);
                Product(parent, sh, cat, b, z, pitch);
            }

            Debug.Log("[BrandWall] " + n + " brands on the shelf at x "
                      + WallX.ToString("F2") + ", z " + ZFrom.ToString("F2")
                      + " to " + ZTo.ToString("F2"));
        }

        static void Box(Transform parent, string name, Vector3 at, Vector3 size,
                        Material m)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            // DestroyImmediate removes the collider at once so the decor blocks nothing.
            Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.position = at;
            g.transform.localScale = size;
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        /// <summary>The brand's own mark, on a self-lit plate above the shelf.</summary>
        static void Plate(Transform parent, Shader sh, Brand b, float z)
        {
            var tex = BrandData.Mark(b.mark);

            var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
            g.name = "Plate_" + b.id;
            Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(parent, false);
            g.transform.position = new Vector3(WallX + 0.07f, PlateY, z);
            // Turned to face out from the wall.
            g.transform.rotation = Quaternion.Euler(0, -90, 0);
            g.transform.localScale = new Vector3(PlateSize, PlateSize, 1f);

            // The mark glows a little so it reads under the room's light.
            var m = Lit(sh, Color.white, 0.3f, 0f);
            // With no texture the plate stays plain white. With one, the same texture also drives
            // emission at 0.55 grey so the mark lights itself, and the None flag keeps that glow
            // out of global illumination.
            if (tex != null)
            {
                m.SetTexture(BaseMap, tex);
                m.EnableKeyword("_EMISSION");
                m.SetTexture(EmissionMap, tex);
                m.SetColor(EmissionColor, new Color(0.55f, 0.55f, 0.55f));
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        /// <summary>The brand's first listed item, set on the shelf beside its
        /// plate. A brand with no items, or whose first item is not in the
        /// catalogue, gets its plate only.</summary>
        static void Product(Transform parent, Shader sh, GearCatalogue cat,
                            Brand b, float z, float pitch)
        {
            if (b.items == null || b.items.Count == 0) return;
            var bi = b.items[0];
            var it = cat.Find(bi.id);
            if (it == null) return;

            string[] assets;
            UnityEngine.Vector3 ofs;
            // Headphones use a bare band plus cups of the item's style, and beanies use a mesh
            // named by style. Every other slot falls back to the pair of gloves. Each ofs is the
            // point in mesh space that should rest on the shelf anchor.
            if (bi.slot == "headphones")
            { assets = new[] { "hp_band_bare", "hp_cups_" + bi.style };
              ofs = new Vector3(0f, 1.535f, 0.03f); }
            else if (bi.slot == "beanie")
            { assets = new[] { "beanie_" + bi.style };
              ofs = new Vector3(0f, 1.652f, 0.045f); }
            else
            { assets = new[] { "gloves_L", "gloves_R" };
              ofs = new Vector3(0f, 0.74f, 0.10f); }

            for (int k = 0; k < assets.Length; k++)
            {
                    int[] slots;
                    // StaticMesh also hands back one slot number per material of the mesh; a
                    // missing mesh skips only that piece.
                    Mesh mesh = BrandWear.StaticMesh(assets[k], out slots);
                    if (mesh == null) continue;

                    var holder = new GameObject("Product_" + bi.id + "_" + assets[k]);
                    holder.transform.SetParent(parent, false);
                    // A 90-degree turn about y sets which way the product faces along the wall.
                    holder.transform.rotation = Quaternion.Euler(0, 90, 0);

                    // The two gloves sit side by side, not on top of each other.
                    float side = bi.slot == "gloves"
                        ? (assets[k] == "gloves_L" ? -0.38f : 0.41f)
                        : 0f;
                    // Gloves ignore ofs and use their own offset with the side shift, which puts
                    // left and right 0.79 apart in mesh space before scaling; their anchors are
                    // also 0.12 apart in z.
                    Vector3 o = bi.slot == "gloves" ? new Vector3(side, 0.70f, 0.09f) : ofs;
                    // Just forward of the wall on the shelf line.
                    Vector3 at = new Vector3(WallX + 0.15f, ShelfY, z +
                        (bi.slot == "gloves" ? (assets[k] == "gloves_L" ? 0.06f : -0.06f) : 0f));

                    holder.transform.localScale = Vector3.one * Scale;
                    // Places the holder so the offset point lands on at: the offset is scaled and
                    // rotated as the mesh is, then subtracted. For example, a beanie's (0, 1.652,
                    // 0.045) at scale 0.5 becomes (0, 0.826, 0.0225), which the turn makes
                    // (0.0225, 0.826, 0). The origin therefore sits 0.826 below the shelf line and
                    // 0.0225 nearer the wall.
                    holder.transform.position = at - holder.transform.rotation * (o * Scale);

                    holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var mr = holder.AddComponent<MeshRenderer>();
                    var mats = new Material[slots.Length];
                    for (int s = 0; s < slots.Length; s++)
                        mats[s] = BrandWear.MakeMaterial(sh, it, slots[s]);
                    mr.sharedMaterials = mats;
            }
        }

        // The wall shot: renders the shelf from three views to PNG files, then quits.
        System.Collections.IEnumerator Shoot(ShopRoot root)
        {
            // Enters the shop look, then waits six frames and the end of a frame so the switch has
            // taken effect before anything is rendered.
            ShopLook.Enter();
            for (int i = 0; i < 6; i++) yield return null;
            yield return new WaitForEndOfFrame();

            Directory.CreateDirectory(shotDir);
            var go = new GameObject("BrandWallCamera") { hideFlags = HideFlags.HideAndDontSave };
            var cam = go.AddComponent<Camera>();
            // Copies the main camera's settings when there is one; disabled, the camera does not
            // render by itself each frame.
            if (Camera.main != null) cam.CopyFrom(Camera.main);
            cam.enabled = false;
            var cap = new OffscreenCapture(1600, 900);

            // Three fixed views, each with a world position, an aim point near the wall and a
            // vertical field of view; the files come out as wall_0.png to wall_2.png.
            var views = new[]
            {
                (View: new Vector3(-0.6f, 1.9f, -15.6f),
                 Aim:  new Vector3(WallX, 2.5f, -17.95f), Fov: 60f),
                (View: new Vector3(-1.6f, 2.1f, -18f),
                 Aim:  new Vector3(WallX, 2.55f, -17.95f), Fov: 45f),
                (View: new Vector3(-1.9f, 2.3f, -17.4f),
                 Aim:  new Vector3(WallX, 2.55f, -18.9f), Fov: 40f),
            };
            for (int i = 0; i < views.Length; i++)
            {
                cam.transform.position = views[i].View;
                cam.transform.rotation = Quaternion.LookRotation(
                    views[i].Aim - views[i].View, Vector3.up);
                cam.fieldOfView = views[i].Fov;
                cap.RenderPng(cam, Path.Combine(shotDir, "wall_" + i + ".png"));
                yield return null;
            }
            Debug.Log("[BrandWall] pictures in " + shotDir);
            Application.Quit();
        }
    }
}
