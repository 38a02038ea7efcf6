/*
 * Builds a self-contained lit scene (a gridded floor, three directional lights, optional box props
 * and a disabled camera) and returns rendered frames as Color32 arrays. RenderView and
 * RenderViewAt frame a sphere around a point and go through RenderPose, which renders a square
 * image of CellSize times SuperSample pixels. RenderRect renders a rectangle of any size into its
 * own separate target. Both paths render, read the target back into a CPU texture, then box-filter
 * it down by SuperSample. They share the camera, lights, floor and the requestFailed flag, and
 * Dispose releases the render textures, the grid texture, the props and the root object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Rig
{
    /// <summary>
    /// A lit rendering surface for the rig lab. It holds a floor, three
    /// directional lights, optional props and a disabled camera that renders
    /// into its own render textures, which are read back as pixels.
    ///
    /// Rendering goes through RenderPipeline.SubmitRenderRequest where the
    /// pipeline supports it and falls back to Camera.Render otherwise;
    /// UsedRenderRequest tells which path ran for the last square render.
    /// </summary>
    public sealed class LabStudio : IDisposable
    {
        /// <summary>
        /// Vertical field of view in degrees for square renders. RenderView's framing distance and
        /// the rim light's pitch both rest on it, so changing it moves both.
        /// </summary>
        public const float Fov = 28f;
        readonly GameObject root;
        readonly Camera cam;
        readonly Light key, fill, rim;
        readonly Transform floor;
        readonly float floorY;
        Texture2D gridTexture;
        /// <summary>
        /// Prop materials cached by colour, so props of the same colour share one material and
        /// repeated SetProps calls make no new ones for colours already seen.
        /// </summary>
        readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();
        readonly List<GameObject> propObjects = new List<GameObject>();
        RenderTexture target;
        Texture2D readTexture;
        /// <summary>
        /// Side length of target and readTexture in pixels; EnsureTargets rebuilds both only when a
        /// render asks for a different size.
        /// </summary>
        int targetSize;
        RenderTexture rectTarget;
        Texture2D rectRead;
        /// <summary>
        /// Becomes true after the first exception from the render-request path and never resets, so
        /// both RenderPose and RenderRect use Camera.Render from then on.
        /// </summary>
        bool requestFailed;

        public int CellSize { get; private set; }
        public int SuperSample { get; private set; }
        public bool UsedRenderRequest { get; private set; }

        public Camera Camera => cam;

        public LabStudio(int cellSize, int superSample, Vector3 origin)
        {
            // Clamped so a square render is 64 to 2048 cells across. With SuperSample at most 4,
            // the largest target is 8192 pixels square.
            CellSize = Mathf.Clamp(cellSize, 64, 2048);
            SuperSample = Mathf.Clamp(superSample, 1, 4);
            // Only the origin's height is kept; SetFloorCenter later uses it to keep the floor's
            // top surface at this height wherever the floor is moved.
            floorY = origin.y;

            root = new GameObject("RigLab Studio");

            // These are scene-wide RenderSettings, so they also apply to any other camera
            // rendering the same scene.
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.42f, 0.43f, 0.46f);
            RenderSettings.skybox = null;
            RenderSettings.fog = false;

            // Key, fill and rim are aimed later by PlaceLights relative to each render's camera
            // rotation, so lighting stays the same from every viewing angle.
            key = MakeLight("Key", new Color(1f, 0.96f, 0.9f), 1.15f, LightShadows.Soft);
            fill = MakeLight("Fill", new Color(0.72f, 0.8f, 1f), 0.45f, LightShadows.None);
            rim = MakeLight("Rim", Color.white, 0.7f, LightShadows.None);

            // The key light is the only shadow caster.
            RenderSettings.sun = key;

            // A quiet grid reads as ground.
            gridTexture = MakeGrid();
            var floorMat = MakeMaterial(Color.white, 0f);
            floorMat.mainTexture = gridTexture;
            // The cube's top face is 240 units wide and its UVs span 0 to 1, so 240 repeats give
            // one grid tile per metre. SetFloorCenter rounds the centre to whole metres, so grid
            // lines stay on whole-metre world positions when the floor moves.
            floorMat.mainTextureScale = new Vector2(240f, 240f);

            var fl = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fl.name = "Floor";
            // Object.Destroy removes the collider at the end of the frame, not at once.
            RemoveCollider(fl);
            fl.transform.SetParent(root.transform, false);
            fl.transform.localScale = new Vector3(240f, 0.2f, 240f);
            fl.GetComponent<Renderer>().sharedMaterial = floorMat;
            floor = fl.transform;
            SetFloorCenter(origin);

            var camGo = new GameObject("RigLab Camera");
            camGo.transform.SetParent(root.transform, false);
            cam = camGo.AddComponent<Camera>();
            // Disabled so the camera draws only when RenderPose or RenderRect calls it explicitly.
            cam.enabled = false;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.30f, 0.31f, 0.34f, 1f);
            cam.fieldOfView = Fov;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 150f;
            cam.allowHDR = false;
            cam.allowMSAA = true;
            cam.cullingMask = ~0;
            cam.aspect = 1f;
        }

        /// <summary>
        /// Safe to call with any target never created, because each resource is checked for null
        /// first. The cached prop materials and the floor material are not destroyed here.
        /// </summary>
        public void Dispose()
        {
            if (target != null)
            {
                target.Release();
                UnityEngine.Object.Destroy(target);
                target = null;
            }
            if (readTexture != null)
            {
                UnityEngine.Object.Destroy(readTexture);
                readTexture = null;
            }
            if (gridTexture != null)
            {
                UnityEngine.Object.Destroy(gridTexture);
                gridTexture = null;
            }
            if (rectTarget != null)
            {
                rectTarget.Release();
                UnityEngine.Object.Destroy(rectTarget);
                rectTarget = null;
            }
            if (rectRead != null)
            {
                UnityEngine.Object.Destroy(rectRead);
                rectRead = null;
            }
            ClearProps();
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        Light MakeLight(string name, Color color, float intensity, LightShadows shadows)
        {
            var go = new GameObject("Light " + name);
            go.transform.SetParent(root.transform, false);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = color;
            l.intensity = intensity;
            l.shadows = shadows;
            if (shadows != LightShadows.None)
            {
                l.shadowStrength = 0.75f;
            }
            return l;
        }

        /// <summary>
        /// Destroys the first Collider found on the object, if it has one; CreatePrimitive cubes
        /// come with a BoxCollider.
        /// </summary>
        static void RemoveCollider(GameObject go)
        {
            var c = go.GetComponent<Collider>();
            if (c != null)
            {
                UnityEngine.Object.Destroy(c);
            }
        }

        public void SetFloorCenter(Vector3 near)
        {
            // Whole metres on x and z only; the floor's top surface sits at
            // the studio's floor height.
            floor.position = new Vector3(Mathf.Round(near.x), floorY - 0.1f, Mathf.Round(near.z));
        }

        /// <summary>Replaces the studio's props with box props placed relative
        /// to <paramref name="origin"/>.</summary>
        public void SetProps(IList<ScriptedRigInput.Prop> props, Vector3 origin)
        {
            // Old props are always cleared first, so passing null just empties the studio.
            ClearProps();
            if (props == null)
            {
                return;
            }
            for (int i = 0; i < props.Count; i++)
            {
                var p = props[i];
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "Prop " + p.name;
                RemoveCollider(go);
                go.transform.SetParent(root.transform, false);
                go.transform.position = origin + p.center;
                // Only a yaw about world up is applied, so props are boxes turned about the
                // vertical and never tilted.
                go.transform.rotation = Quaternion.AngleAxis(p.yaw, Vector3.up);
                go.transform.localScale = p.size;
                go.GetComponent<Renderer>().sharedMaterial = PropMaterial(p.color);
                propObjects.Add(go);
            }
        }

        public void ClearProps()
        {
            for (int i = 0; i < propObjects.Count; i++)
            {
                if (propObjects[i] != null)
                {
                    UnityEngine.Object.Destroy(propObjects[i]);
                }
            }
            propObjects.Clear();
        }

        /// <summary>
        /// Returns the cached material for an exact colour match, creating it with smoothness 0.25
        /// on first use.
        /// </summary>
        Material PropMaterial(Color c)
        {
            if (!materials.TryGetValue(c, out var m))
            {
                m = MakeMaterial(c, 0.25f);
                materials[c] = m;
            }
            return m;
        }

        static Material MakeMaterial(Color c, float smoothness)
        {
            // URP Lit first, then the pipeline's default material, then the
            // Built-in shaders; colour and smoothness are set under whichever
            // property names the chosen shader has.
            Material m = null;
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader != null)
            {
                m = new Material(shader);
            }
            if (m == null)
            {
                var rp = GraphicsSettings.currentRenderPipeline;
                if (rp != null && rp.defaultMaterial != null)
                {
                    m = new Material(rp.defaultMaterial);
                }
            }
            if (m == null)
            {
                shader = Shader.Find("Standard");
                if (shader != null)
                {
                    m = new Material(shader);
                }
            }
            if (m == null)
            {
                shader = Shader.Find("Unlit/Color");
                if (shader == null)
                {
                    shader = Shader.Find("Hidden/Internal-Colored");
                }
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }
                if (shader == null)
                {
                    // Reached only when every lookup before it returned no shader, so construction
                    // fails instead of using a null shader.
                    throw new InvalidOperationException("LabStudio: no usable shader found for studio materials");
                }
                m = new Material(shader);
            }
            // Each property is set only when the chosen shader has it, so one call covers URP
            // names (_BaseColor, _Smoothness) and Built-in names (_Color, _Glossiness).
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", c);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", c);
            }
            if (m.HasProperty("_Smoothness"))
            {
                m.SetFloat("_Smoothness", smoothness);
            }
            if (m.HasProperty("_Glossiness"))
            {
                m.SetFloat("_Glossiness", smoothness);
            }
            if (m.HasProperty("_Metallic"))
            {
                m.SetFloat("_Metallic", 0f);
            }
            return m;
        }

        static Texture2D MakeGrid()
        {
            // A 64 by 64 texture with mipmaps, created with linear set to false. One tile is one
            // metre on the floor, so each pixel is about 1.6 cm.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true, false);
            var px = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // A two-pixel darker line along two edges of each tile.
                    byte v = (x < 2 || y < 2) ? (byte)104 : (byte)138;
                    // Pixels with x below 2 or y below 2 get 104, and all others get 138; blue is
                    // raised by 3. Tiling puts the dark strip on two edges of every tile, which
                    // together form a full grid about 3 cm wide.
                    px[y * 64 + x] = new Color32(v, v, (byte)(v + 3), 255);
                }
            }
            t.SetPixels32(px);
            t.Apply(true);
            // Wrap, not clamp: the floor is 240 units across, so the grid
            // tiles instead of stretching from one corner.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 8;
            return t;
        }

        /// <summary>
        /// World-space bounds of the character from its hips down the
        /// hierarchy, together with the board, expanded by 0.3 m.
        /// </summary>
        public static bool MeasureBounds(Transform characterRoot, Transform boardRoot, out Bounds bounds)
        {
            // Starts as a zero box at the origin, which is what callers get back together with
            // false when no position was found.
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            if (characterRoot != null)
            {
                // Searches depth first for an object named exactly "Hips"; if none exists, the
                // whole character hierarchy is used.
                var hips = FindChild(characterRoot, "Hips");
                // Uses transform pivot positions, not renderer bounds, and skips inactive objects,
                // so the box covers joints and not mesh surfaces. The 0.3 m expansion below makes
                // up for that.
                foreach (var t in (hips != null ? hips : characterRoot).GetComponentsInChildren<Transform>(false))
                {
                    Vector3 p = t.position;
                    // A transform with any NaN coordinate is skipped so it cannot poison
                    // Encapsulate.
                    if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z))
                    {
                        continue;
                    }
                    if (!any)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }
            if (boardRoot != null)
            {
                foreach (var t in boardRoot.GetComponentsInChildren<Transform>(false))
                {
                    Vector3 p = t.position;
                    if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z))
                    {
                        continue;
                    }
                    if (!any)
                    {
                        bounds = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(p);
                    }
                }
            }
            if (any)
            {
                bounds.Expand(0.3f);
            }
            return any;
        }

        /// <summary>
        /// Recursive preorder search; the first match in child order wins, and the start transform
        /// itself is checked first.
        /// </summary>
        static Transform FindChild(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindChild(t.GetChild(i), name);
                if (r != null)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>Renders onto a square frame of the given size, restoring
        /// the studio's own cell size at the end.</summary>
        public Color32[] RenderViewAt(int cellSize, Vector3 center, float radius, Vector3 dirToCamera)
        {
            // The finally block restores the previous CellSize even if rendering throws. A size
            // different from the last square render makes EnsureTargets rebuild the targets on
            // this call.
            int keep = CellSize;
            CellSize = Mathf.Clamp(cellSize, 64, 2048);
            try
            {
                return RenderView(center, radius, dirToCamera);
            }
            finally
            {
                CellSize = keep;
            }
        }

        public Color32[] RenderView(Vector3 center, float radius, Vector3 dirToCamera)
        {
            // A zero or near-zero direction falls back to looking from behind the centre along
            // negative Z.
            var d = dirToCamera.sqrMagnitude > 1e-6f ? dirToCamera.normalized : Vector3.back;
            // The vertical half-fov is Fov/2 = 14 degrees; at this distance a
            // sphere of the given radius just fits that half-angle.
            float dist = Mathf.Max(0.5f, radius) / Mathf.Sin(Mathf.Deg2Rad * 14f);
            // Example: radius 1 gives 1 / sin(14°) ≈ 4.13 m from the centre. Radii below 0.5 are
            // treated as 0.5, so the camera never comes closer than about 2.07 m.
            var camPos = center + d * dist;
            var camRot = Quaternion.LookRotation(center - camPos, Vector3.up);
            // The floor is recentred under the framed point so it always fills the background near
            // the subject.
            SetFloorCenter(center);
            return RenderPose(camPos, camRot);
        }

        /// <summary>
        /// Each light's rotation is an offset from the camera's rotation. The key comes from up and
        /// to one side, the fill from lower on the other side, and the rim from behind (200° yaw).
        /// </summary>
        void PlaceLights(Quaternion camRot)
        {
            key.transform.rotation = camRot * Quaternion.Euler(38f, -32f, 0f);
            fill.transform.rotation = camRot * Quaternion.Euler(12f, 50f, 0f);
            rim.transform.rotation = camRot * Quaternion.Euler(Fov, 200f, 0f);
        }

        /// <summary>
        /// Renders a <paramref name="w"/> x <paramref name="h"/> rectangle from
        /// <paramref name="camPos"/> looking at <paramref name="lookAt"/> with
        /// the given vertical field of view. The frame is supersampled and
        /// box-filtered back down; the camera's own fov and square aspect are
        /// restored afterwards.
        /// </summary>
        public Color32[] RenderRect(int w, int h, Vector3 camPos, Vector3 lookAt,
                                    float fov, Vector3 floorNear)
        {
            // Example: w 320, h 180 and SuperSample 2 render into a 640 by 360 target, and each
            // output pixel averages a 2 by 2 block.
            int ss = SuperSample;
            int W = w * ss, H = h * ss;
            // This target is separate from the square target, so square and rectangle renders can
            // alternate without rebuilding each other's textures.
            if (rectTarget == null || rectTarget.width != W || rectTarget.height != H)
            {
                if (rectTarget != null)
                {
                    rectTarget.Release();
                    UnityEngine.Object.Destroy(rectTarget);
                }
                if (rectRead != null)
                {
                    UnityEngine.Object.Destroy(rectRead);
                }
                // 24-bit depth with MSAA off; smoothing comes from supersampling and the box
                // filter below instead.
                rectTarget = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                rectTarget.antiAliasing = 1;
                rectTarget.Create();
                rectRead = new Texture2D(W, H, TextureFormat.RGBA32, false, false);
            }

            SetFloorCenter(floorNear);
            var camRot = Quaternion.LookRotation(lookAt - camPos, Vector3.up);
            cam.transform.SetPositionAndRotation(camPos, camRot);
            PlaceLights(camRot);
            // The camera's fov is changed just for this render. Aspect is set to the target's
            // shape and then reset to 1, the value square renders expect.
            float savedFov = cam.fieldOfView;
            cam.fieldOfView = fov;
            cam.targetTexture = rectTarget;
            cam.rect = new Rect(0f, 0f, 1f, 1f);
            cam.aspect = (float)W / (float)H;

            bool usedRequest = false;
            // Unlike RenderPose, this path leaves UsedRenderRequest unchanged, so that property
            // only reports square renders.
            if (!requestFailed)
            {
                try
                {
                    var req = new RenderPipeline.StandardRequest();
                    req.destination = rectTarget;
                    // When the pipeline says it does not support the request, requestFailed stays
                    // false and the request is tried again on the next render.
                    if (RenderPipeline.SupportsRenderRequest(cam, req))
                    {
                        RenderPipeline.SubmitRenderRequest(cam, req);
                        usedRequest = true;
                    }
                }
                catch (Exception)
                {
                    requestFailed = true;
                }
            }
            if (!usedRequest)
            {
                cam.Render();
            }

            // The target is detached so the camera holds no reference to it once the pixels are
            // read.
            cam.targetTexture = null;
            cam.fieldOfView = savedFov;
            cam.aspect = 1f;
            // ReadPixels copies from whichever render texture is active, so the target is made
            // active for the copy and the previous one put back afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = rectTarget;
            rectRead.ReadPixels(new Rect(0f, 0f, W, H), 0, 0, false);
            RenderTexture.active = prev;
            var pix = rectRead.GetPixels32();

            // Output rows keep the read-back order, bottom row first, and alpha is forced to 255.
            // Channel sums are divided with integer division, which rounds down.
            var outPix = new Color32[w * h];
            int taps = ss * ss;
            for (int oy = 0; oy < h; oy++)
            {
                for (int ox = 0; ox < w; ox++)
                {
                    int r = 0, g = 0, b = 0;
                    for (int sy = 0; sy < ss; sy++)
                    {
                        int row = (oy * ss + sy) * W + ox * ss;
                        for (int sx = 0; sx < ss; sx++)
                        {
                            var c = pix[row + sx];
                            r += c.r;
                            g += c.g;
                            b += c.b;
                        }
                    }
                    outPix[oy * w + ox] = new Color32((byte)(r / taps), (byte)(g / taps), (byte)(b / taps), 255);
                }
            }
            return outPix;
        }

        /// <summary>
        /// Rebuilds the square render texture and its matching CPU texture together, so they always
        /// share the same size.
        /// </summary>
        void EnsureTargets(int size)
        {
            if (target != null && targetSize == size)
            {
                return;
            }
            if (target != null)
            {
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
            if (readTexture != null)
            {
                UnityEngine.Object.Destroy(readTexture);
            }
            target = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            target.antiAliasing = 1;
            target.Create();
            readTexture = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
            targetSize = size;
        }

        Color32[] RenderPose(Vector3 camPos, Quaternion camRot)
        {
            // CellSize times SuperSample, so Downsample's size divided by SuperSample comes out
            // exact. For example, 512 times 3 gives a 1536-pixel render and 512 output cells.
            int render = CellSize * SuperSample;
            EnsureTargets(render);

            cam.transform.SetPositionAndRotation(camPos, camRot);
            cam.aspect = 1f;
            PlaceLights(camRot);

            bool usedRequest = false;
            cam.targetTexture = target;
            cam.rect = new Rect(0f, 0f, 1f, 1f);
            cam.aspect = 1f;
            // A render request is tried on every render until one has failed.
            if (!requestFailed)
            {
                try
                {
                    var req = new RenderPipeline.StandardRequest();
                    req.destination = target;
                    if (RenderPipeline.SupportsRenderRequest(cam, req))
                    {
                        RenderPipeline.SubmitRenderRequest(cam, req);
                        usedRequest = true;
                    }
                }
                catch (Exception)
                {
                    requestFailed = true;
                }
            }
            // Records which path produced this frame, as reported by the public UsedRenderRequest.
            UsedRenderRequest = usedRequest;

            if (!usedRequest)
            {
                cam.Render();
            }
            // Detaching here lets RenderRect and later square renders assign their own target
            // without reusing this one.
            cam.targetTexture = null;

            var prev = RenderTexture.active;
            RenderTexture.active = target;
            readTexture.ReadPixels(new Rect(0f, 0f, render, render), 0, 0, false);
            RenderTexture.active = prev;
            // Pixel order is bottom row first, as ReadPixels writes it, and Downsample keeps that
            // order.
            var full = readTexture.GetPixels32();

            return Downsample(full, render, SuperSample);
        }

        /// <summary>
        /// Averages each ss by ss block of a square srcSize image into one pixel, with alpha forced
        /// to 255. For example, four red values of 100, 101, 102 and 103 sum to 406, and 406 / 4
        /// gives 101.
        /// </summary>
        static Color32[] Downsample(Color32[] src, int srcSize, int ss)
        {
            int dst = srcSize / ss;
            var outPix = new Color32[dst * dst];
            // With no supersampling the image is copied unchanged apart from alpha, which is set
            // to 255 everywhere.
            if (ss <= 1)
            {
                for (int i = 0; i < outPix.Length; i++)
                {
                    var c = src[i];
                    c.a = 255;
                    outPix[i] = c;
                }
                return outPix;
            }
            int taps = ss * ss;
            for (int y = 0; y < dst; y++)
            {
                for (int x = 0; x < dst; x++)
                {
                    int r = 0, g = 0, b = 0;
                    for (int sy = 0; sy < ss; sy++)
                    {
                        int row = (y * ss + sy) * srcSize + x * ss;
                        for (int sx = 0; sx < ss; sx++)
                        {
                            var c = src[row + sx];
                            r += c.r;
                            g += c.g;
                            b += c.b;
                        }
                    }
                    outPix[y * dst + x] = new Color32((byte)(r / taps), (byte)(g / taps), (byte)(b / taps), 255);
                }
            }
            return outPix;
        }
    }
}
