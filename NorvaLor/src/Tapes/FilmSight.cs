/*
 * Measures how much of a rider a given camera can see. It renders the scene into a small 54 by 96
 * texture cleared to a magenta key colour, with the rider and a set of left-out renderers hidden,
 * and counts the pixels that are not the key. The constructor builds a hidden, disabled camera and
 * its targets, gathers the renderers to hide, and finds body bones and the board's longest mesh
 * axis. RiderPoints yields five probe positions, and Look uses them with the rider's box to fill a
 * Sight with cover, deck and a count of unblocked points. Draw is the render path for both of
 * Look's passes, and Dispose destroys the camera and textures.
 */
namespace NorvaLor.Tapes
{
    using System.Collections.Generic;
    using NorvaLor.Feedback;
    using UnityEngine;
    using UnityEngine.Rendering.Universal;
    public sealed class FilmSight
    {
        public FilmSight(Camera like, Transform riderRoot, Transform characterRoot, Transform boardRoot)
        {
            // The host is kept inactive while components are added, and DontSave keeps it out of
            // saved scenes.
            var host = new GameObject("FilmSight") { hideFlags = HideFlags.DontSave };
            host.SetActive(false);
            eye = host.AddComponent<Camera>();
            eye.enabled = false;
            eye.clearFlags = CameraClearFlags.SolidColor;
            // Anything drawn replaces the key background, so counting non-key pixels counts drawn
            // geometry.
            eye.backgroundColor = Key;
            eye.cullingMask = like.cullingMask;
            eye.nearClipPlane = 0.1f;
            eye.allowHDR = false;
            eye.allowMSAA = false;
            eye.aspect = 54f / 96f;
            // With post-processing and antialiasing off, the key colour should reach the texture
            // unblended, so the IsKey test stays reliable.
            var cameraData = host.AddComponent<UniversalAdditionalCameraData>();
            cameraData.renderPostProcessing = false;
            cameraData.renderShadows = false;
            cameraData.requiresDepthTexture = false;
            cameraData.requiresColorTexture = false;
            cameraData.antialiasing = AntialiasingMode.None;
            host.SetActive(true);
            // The camera stays disabled after activation, so it renders only when Draw asks it to.
            eye.enabled = false;
            rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                antiAliasing = 1,
                name = "FilmSight",
            };
            rt.Create();
            eye.targetTexture = rt;
            read = new Texture2D(W, H, TextureFormat.RGBA32, false, false);
            // The rider, character and board hierarchies are hidden in every draw, including
            // inactive children, so the rider never counts as its own cover.
            var leaveOut = new HashSet<Renderer>();
            foreach (var mine in new[] { riderRoot, characterRoot, boardRoot })
                if (mine != null)
                    foreach (var seen in mine.GetComponentsInChildren<Renderer>(true))
                        leaveOut.Add(seen);
            foreach (var seen in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (seen is ParticleSystemRenderer or TrailRenderer or LineRenderer) { leaveOut.Add(seen); continue; }
                var name = seen.gameObject.name;
                // This checks only the renderer's own object name, unlike the skyline test below,
                // which walks every ancestor.
                if (name == "Street" || name == "Sidewalks") { leaveOut.Add(seen); continue; }
                var underSkyline = false;
                for (var node = seen.transform; node != null && !underSkyline; node = node.parent)
                    if (node.name == "City Skyline") underSkyline = true;
                if (underSkyline) { leaveOut.Add(seen); continue; }
                if (seen.GetComponentInParent<SnowTrack>() != null) { leaveOut.Add(seen); continue; }
            }
            // The set drops duplicates, and the list gives Draw a fixed index order that lines up
            // with wasOff.
            foreach (var seen in leaveOut)
                this.leaveOut.Add(seen);
            // seenBy is filled only if DumpDir is set before construction; if it is set later,
            // dumps log no names.
            if (DumpDir != null)
                foreach (var seen in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                    if (!leaveOut.Contains(seen)) seenBy.Add(seen);
            if (characterRoot != null)
            {
                head = Find(characterRoot, "Head");
                chest = Find(characterRoot, "UpperChest") ?? Find(characterRoot, "Chest");
                hips = Find(characterRoot, "Hips");
                armL = Find(characterRoot, "UpperArm_L");
                armR = Find(characterRoot, "UpperArm_R");
            }
            if (boardRoot != null)
            {
                // The deck is read where the authored mesh is, never where the physical collider is.
                var best = 0f;
                // The mesh with the largest half-extent, scaled into world size, is taken as the
                // deck.
                foreach (var filter in boardRoot.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    var bounds = filter.sharedMesh.bounds;
                    var extents = Vector3.Scale(bounds.extents, filter.transform.lossyScale);
                    var span = Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
                    if (span <= best) continue;
                    best = span;
                    boardPart = filter.transform;
                    // along is the unscaled local axis of the longest scaled extent, and ties
                    // favour x, then z, over y; extents (0.1, 0.05, 0.6) pick z.
                    var along = extents.x >= extents.y && extents.x >= extents.z ? new Vector3(bounds.extents.x, 0f, 0f)
                        : extents.z >= extents.y ? new Vector3(0f, 0f, bounds.extents.z)
                        : new Vector3(0f, bounds.extents.y, 0f);
                    // Nose and tail sit 90% of the way to each end: a half-length of 0.6 puts them
                    // 0.54 either side of the centre, and TransformPoint applies scale later.
                    noseLocal = bounds.center + along * 0.9f;
                    tailLocal = bounds.center - along * 0.9f;
                }
            }
        }
        /// <summary>
        /// How many times a sight has been drawn. Zero means the sight never came on.
        /// </summary>
        public int Draws { get; private set; }
        public const int Points = 5;
        public const int W = 54, H = 96;
        /// <summary>
        /// The room kept in front of the rider's box for the near test, and behind it for the far test.
        /// </summary>
        public const float Margin = 0.4f;
        /// <summary>
        /// The deck pass's far plane reaches this far past the box's farthest corner.
        /// </summary>
        public const float DeckBehind = 2.5f;
        static readonly Color32 Key = new Color32(255, 0, 255, 255);
        readonly Camera eye;
        readonly RenderTexture rt;
        readonly Texture2D read;
        readonly Transform head, chest, hips, boardPart, armL, armR;
        readonly Vector3 noseLocal, tailLocal;
        readonly List<Renderer> leaveOut = new();
        /// <summary>
        /// Where sight pictures are written, with the names of what they could have seen logged;
        /// null leaves it off.
        /// </summary>
        public static string DumpDir;
        readonly List<Renderer> seenBy = new();
        /// <summary>
        /// Holds each left-out renderer's prior forceRenderingOff, at the same index as in
        /// leaveOut.
        /// </summary>
        readonly List<bool> wasOff = new();
        /// <summary>
        /// One buffer reused by RiderPoints, so each call overwrites the array the last call
        /// returned.
        /// </summary>
        readonly Vector3[] pts = new Vector3[Points];
        readonly Vector3[] corners = new Vector3[8];
        /// <summary>
        /// The arms are not required here, though Facing returns 0 without them.
        /// </summary>
        public bool HasBones => head != null && chest != null && hips != null;
        public Vector3[] RiderPoints(Vector3 boxMin, Vector3 boxMax)
        {
            // Without bones, the points come from the box: with a height of 1.8, the head sits
            // 0.684 above the centre and the chest 0.27.
            var centre = 0.5f * (boxMin + boxMax);
            var height = boxMax.y - boxMin.y;
            pts[0] = head != null ? head.position : centre + Vector3.up * (0.38f * height);
            pts[1] = chest != null ? chest.position : centre + Vector3.up * (0.15f * height);
            pts[2] = hips != null ? hips.position : centre;
            if (boardPart != null)
            {
                pts[3] = boardPart.TransformPoint(noseLocal);
                pts[4] = boardPart.TransformPoint(tailLocal);
            }
            else
            {
                // Without a board, nose and tail lie at the box's bottom x ends, halfway along z.
                pts[3] = new Vector3(boxMin.x, boxMin.y, centre.z);
                pts[4] = new Vector3(boxMax.x, boxMin.y, centre.z);
            }
            return pts;
        }
        /// <summary>
        /// How straight the rider's body faces a position: the normal of the shoulders against the
        /// spine, taken against the direction from the head.
        /// </summary>
        public float Facing(Vector3 from)
        {
            if (head == null || chest == null || hips == null || armL == null || armR == null) return 0f;
            // The cross product of the shoulder line and the spine gives the chest normal, so the
            // result runs from -1 to 1 and is 1 when the normal points straight at from.
            var normal = Vector3.Cross(armR.position - armL.position, chest.position - hips.position);
            var to = from - head.position;
            // Near-zero vectors return 0 rather than being normalised.
            if (normal.sqrMagnitude < 1e-8f || to.sqrMagnitude < 1e-6f) return 0f;
            return Vector3.Dot(normal.normalized, to.normalized);
        }
        static Transform Find(Transform root, string name)
        {
            // Returns the first match in GetComponentsInChildren order, root included, so
            // duplicate names resolve to the earlier one.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }
        public Sight Look(Camera cam, Vector3 boxMin, Vector3 boxMax, Vector3[] points)
        {
            var sight = default(Sight);
            var at = cam.transform;
            var c = 0;
            for (var i = 0; i < 2; i++)
                for (var j = 0; j < 2; j++)
                    for (var k = 0; k < 2; k++)
                        corners[c++] = new Vector3(i == 0 ? boxMin.x : boxMax.x, j == 0 ? boxMin.y : boxMax.y, k == 0 ? boxMin.z : boxMax.z);
            var near = float.MaxValue;
            var far = float.MinValue;
            var forward = at.forward;
            // near and far are depths along the camera's forward, not straight-line distances.
            foreach (var q in corners)
            {
                var d = Vector3.Dot(q - at.position, forward);
                near = Mathf.Min(near, d);
                far = Mathf.Max(far, d);
            }
            // The cover pass draws only what lies Margin in front of the nearest corner: near 3.0
            // gives a far clip of 2.6. Below 0.15 the pass is skipped, cover stays 0 and picture
            // stays null.
            var farClip = near - Margin;
            var sees = farClip > eye.nearClipPlane + 0.05f;
            Color32[] picture = null;
            if (sees)
            {
                eye.transform.SetPositionAndRotation(at.position, at.rotation);
                eye.fieldOfView = cam.fieldOfView;
                eye.aspect = (float)W / H;
                eye.farClipPlane = farClip;
                Draw();
                picture = read.GetPixels32();
                var given = 0;
                for (var i = 0; i < picture.Length; i++) if (!IsKey(picture[i])) given++;
                // This is the share of the 5184 pixels that something in front of the rider
                // covers.
                sight.cover = (float)given / picture.Length;
                // Draws has already been incremented by Draw, so this dumps every 25th drawn sight
                // whose cover exceeds 5%.
                if (DumpDir != null && Draws % 25 == 0 && sight.cover > 0.05f) Dump(sight.cover);
            }
            // The deck pass spans from Margin before the nearest corner to DeckBehind past the
            // farthest, with the rider still hidden, so it measures the scenery around the rider's
            // depth.
            if (far + DeckBehind > 0.3f)
            {
                eye.transform.SetPositionAndRotation(at.position, at.rotation);
                eye.fieldOfView = cam.fieldOfView;
                eye.aspect = (float)W / H;
                // At least 0.1 keeps the near plane positive when the box reaches the camera.
                eye.nearClipPlane = Mathf.Max(0.1f, near - Margin);
                eye.farClipPlane = far + DeckBehind;
                try
                {
                    Draw();
                    var deck = read.GetPixels32();
                    var meshed = 0;
                    for (var i = 0; i < deck.Length; i++) if (!IsKey(deck[i])) meshed++;
                    sight.deck = (float)meshed / deck.Length;
                }
                finally
                {
                    // This restores the near clip the cover pass relies on, while farClipPlane is
                    // simply overwritten by the next Look.
                    eye.nearClipPlane = 0.1f;
                }
            }
            foreach (var p in points)
            {
                var ndc = cam.WorldToViewportPoint(p);
                // Points behind the camera, nearer than 0.05 or outside the viewport are never
                // counted.
                if (ndc.z <= 0.05f || ndc.x < 0f || ndc.x > 1f || ndc.y < 0f || ndc.y > 1f) continue;
                if (picture != null)
                {
                    // Viewport coordinates map to pixels, x 0.5 to column 27, and both count rows
                    // from the bottom, so the index is py * W + px.
                    var px = Mathf.Clamp((int)(ndc.x * W), 0, W - 1);
                    var py = Mathf.Clamp((int)(ndc.y * H), 0, H - 1);
                    // A point that lands on a non-key pixel is blocked; if the cover pass was
                    // skipped, every in-view point counts as seen.
                    if (!IsKey(picture[py * W + px])) continue;
                }
                sight.seen++;
            }
            return sight;
        }
        /// <summary>
        /// Writes the sight's picture and logs the names of what lies within its frustum.
        /// </summary>
        void Dump(float cover)
        {
            try
            {
                System.IO.Directory.CreateDirectory(DumpDir);
                // The file name is Draws padded to five digits.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(DumpDir, "sight_" + Draws.ToString("00000") + ".png"), read.EncodeToPNG());
                // The planes use the eye's current far clip, which is the cover pass's because the
                // dump runs before the deck pass.
                var take = GeometryUtility.CalculateFrustumPlanes(eye);
                var within = new List<string>();
                foreach (var seen in seenBy)
                    if (seen != null && seen.enabled && GeometryUtility.TestPlanesAABB(take, seen.bounds))
                        within.Add(seen.gameObject.name + "<" + (seen.transform.parent != null ? seen.transform.parent.name : "") + ">");
                Debug.Log("[Film] sight " + Draws + ": cover " + cover.ToString("0.000") + " far " + eye.farClipPlane.ToString("0.0") + ": " + string.Join(", ", within));
            }
            catch (System.Exception exception)
            {
                // Failures are logged, not rethrown, so a dump cannot abort Look.
                Debug.LogWarning("[Film] sight dump: " + exception.Message);
            }
        }
        /// <summary>
        /// The tolerances accept colours close to the magenta key as well as exact ones.
        /// </summary>
        static bool IsKey(Color32 c) => c.r > 240 && c.g < 16 && c.b > 240;
        void Draw()
        {
            wasOff.Clear();
            for (var i = 0; i < leaveOut.Count; i++)
            {
                var seen = leaveOut[i];
                // Recording the prior state keeps renderers that were already forced off still off
                // after the draw.
                wasOff.Add(seen != null && seen.forceRenderingOff);
                if (seen != null) seen.forceRenderingOff = true;
            }
            try
            {
                var submitted = false;
                // After one request throws, later draws go straight to Camera.Render.
                if (!requestFailed)
                    try
                    {
                        var request = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = rt };
                        if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(eye, request))
                        {
                            UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(eye, request);
                            submitted = true;
                        }
                    }
                    catch (System.Exception exception)
                    {
                        requestFailed = true;
                        Debug.LogWarning("[Film] the sight's render request failed, using Camera.Render: " + exception.Message);
                    }
                if (!submitted) eye.Render();
                // ReadPixels reads from the active render texture, so rt is made active briefly
                // and the previous one is put back.
                var previous = RenderTexture.active;
                RenderTexture.active = rt;
                read.ReadPixels(new Rect(0, 0, W, H), 0, 0, false);
                RenderTexture.active = previous;
                // Draws counts only draws that reached readback.
                Draws++;
            }
            finally
            {
                // Restoring in finally un-hides the rider and scenery even when rendering or
                // readback throws.
                for (var i = 0; i < leaveOut.Count; i++)
                    if (leaveOut[i] != null) leaveOut[i].forceRenderingOff = wasOff[i];
            }
        }
        bool requestFailed;
        public void Dispose()
        {
            if (rt != null)
            {
                // Release frees the texture's GPU memory before the object is destroyed, and
                // destroying the host removes the camera with it.
                rt.Release();
                Object.Destroy(rt);
            }
            if (read != null) Object.Destroy(read);
            if (eye != null) Object.Destroy(eye.gameObject);
        }
    }
}
