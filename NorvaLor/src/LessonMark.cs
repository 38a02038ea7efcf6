using System;
using System.Globalization;
using System.IO;
using NorvaLor.Online;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The line on the snow: a yellow stencil of the keys a lesson needs, sprayed on the ground
    /// ahead of the rider and to one side. It is a mesh draped over the ground, turned towards
    /// the camera, with no collider.
    /// </summary>
    public sealed class LessonMark : MonoBehaviour
    {
        /// <summary>
        /// Starting distance ahead of the rider; SeenAhead steps in from here to 7 m until both
        /// ends of the mark are in view.
        /// </summary>
        public const float Ahead = 18f;
        /// <summary>
        /// Sideways offset from the rider; the sign is chosen in Spray so the mark lands on the
        /// other half of the run.
        /// </summary>
        public const float Aside = 3.5f;
        public const float Wide = 7f;    // across the slope
        public const float Deep = 6f;    // length of the quad, tilted up beyond that
        /// <summary>
        /// Height above the sampled ground for every vertex, unless -lessonsLift gives a value.
        /// </summary>
        public const float Lift = 0.025f;
        public const float FadeTime = 0.6f;
        /// <summary>
        /// Used both as the reach of the downward ground rays and as the viewing distance for the
        /// sight angle in Lay.
        /// </summary>
        public const float ReadAt = 10f;
        /// <summary>
        /// Bounds for the quad's length along the run, which Lay derives from the sight angle.
        /// </summary>
        public const float DeepMin = 4f;
        public const float DeepMax = 9f;
        public static readonly Color Yellow = new Color32(232, 160, 18, 255);

        /// <summary>
        /// Only the flag's presence turns on the extra logging; Spray also needs a folder after it
        /// to write PNGs.
        /// </summary>
        static readonly bool debug =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-lessonsDebug") >= 0;

        Material mat;
        float fadeStart = -1f;
        float fadeFrom = 1f;

        public static LessonMark Spray(Lesson l, ControlKeys keys, RiderController rider)
        {
            var p = rider.transform.position;
            var go = new GameObject("Lesson mark " + l.id);
            var m = go.AddComponent<LessonMark>();
            // Set before Lay, which logs the rider's height.
            m.riderT = rider.transform;
            // The texture must exist before Lay, which builds the material from it.
            m.tex = Stencil(l, keys);

            var args = Environment.GetCommandLineArgs();
            int d = Array.IndexOf(args, "-lessonsDebug");
            if (d >= 0 && d + 1 < args.Length)
            {
                // Writes the stencil and its third mip level to the folder given after the flag.
                var texture = new Texture2D(TexW, TexH, TextureFormat.RGBA32, false);
                texture.SetPixels32(m.tex.GetPixels32(0));
                texture.Apply();
                Directory.CreateDirectory(args[d + 1]);
                File.WriteAllBytes(Path.Combine(args[d + 1], "mark_" + l.id + ".png"),
                    texture.EncodeToPNG());
                // Mip level 3 of the 1024x256 stencil is 1024/8 by 256/8.
                var mip3 = new Texture2D(128, 32, TextureFormat.RGBA32, false);
                mip3.SetPixels32(m.tex.GetPixels32(3));
                mip3.Apply();
                File.WriteAllBytes(Path.Combine(args[d + 1], "mark_" + l.id + "_mip3.png"),
                    mip3.EncodeToPNG());
                UnityEngine.Object.Destroy(texture);
                UnityEngine.Object.Destroy(mip3);
            }
            // Out to the side of the run the rider is not on, and far enough ahead that the
            // camera can see it.
            float s = p.x <= 0 ? Aside : -Aside;
            int mask = GroundMask(rider);
            // The y is only a starting guess; Lay sounds the ground under this point.
            m.Lay(new Vector3(p.x + s, p.y, p.z + SeenAhead(p, s, mask)), mask);
            return m;
        }

        /// <summary>
        /// How far ahead to lay the mark: steps in from <see cref="Ahead"/> until both ends of the
        /// mark can be seen from the camera without the ground in the way.
        /// </summary>
        static float SeenAhead(Vector3 p, float side, int mask)
        {
            var cam = Camera.main;
            if (cam == null) return Ahead;
            // Tries 18, 15.25, 12.5, 9.75 and 7 m.
            for (float d = Ahead; d >= 7f; d -= 2.75f)
            {
                var at = new Vector3(p.x + side, p.y, p.z + d);
                // Looks from 4 m above down 12 m, so ground from 4 m above to 8 m below the
                // rider's height is found; anything else skips that distance.
                if (!Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out var hit, 12f, mask,
                    QueryTriggerInteraction.Ignore)) continue;
                // The ends are raised 0.1 m so the linecasts do not stop on the ground they end
                // on.
                var ray = hit.point + Vector3.up * 0.1f;
                var lowEnd = ray + Vector3.back * 2.4f;
                var highEnd = ray + Vector3.forward * 2.4f;
                if (!Physics.Linecast(cam.transform.position, lowEnd, mask, QueryTriggerInteraction.Ignore)
                    && !Physics.Linecast(cam.transform.position, highEnd, mask, QueryTriggerInteraction.Ignore))
                    return d;
            }
            // Nothing was in clear view: the nearest distance tried.
            return 7f;
        }

        static int GroundMask(RiderController rider)
        {
            int m = rider.groundMask.value;
            // An empty mask would hit nothing, so all layers are used instead.
            return m == 0 ? Physics.AllLayers : m;
        }

        static float LiftNow()
        {
            var args = Environment.GetCommandLineArgs();
            int n = Array.IndexOf(args, "-lessonsLift");
            // Parsed with the invariant culture so "0.05" reads the same under any locale; a
            // missing or unreadable value keeps Lift.
            if (n < 0 || n + 1 >= args.Length || !float.TryParse(
                    args[n + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return Lift;
            return v;
        }

        void Lay(Vector3 at, int mask)
        {
            // The ground height under a point, or the fallback where there is none.
            float Ground(Vector3 at, float fallback)
            {
                // Casts from 4 m above the point down ReadAt, so it finds ground between 4 m above
                // and 6 m below it.
                return Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out var gh, ReadAt, mask,
                    QueryTriggerInteraction.Ignore)
                    ? gh.point.y
                    : fallback;
            }

            float Sound(Vector3 at) => Ground(at, at.y);

            float here = Sound(at);

            // The mark runs from the camera towards it, turned at most 40 degrees off straight down the run.
            var cam = Camera.main;
            Vector3 along = Vector3.forward;
            if (cam != null)
            {
                var toMark = at - cam.transform.position;
                toMark.y = 0;
                // A camera within 1 m horizontally gives no usable direction, so the mark keeps
                // facing straight down the run.
                if (toMark.sqrMagnitude > 1f)
                    along = Vector3.RotateTowards(Vector3.forward, toMark.normalized, 40f * Mathf.Deg2Rad, 0f);
            }
            // With along = +z this gives +x.
            Vector3 across = Vector3.Cross(Vector3.up, along).normalized;

            float hill = Ground(at + along * 3f, here);
            float behind = Ground(at - along * 3f, here);
            float hillCross = Ground(at + across * 1.5f, here), offCross = Ground(at - across * 1.5f, here);
            // Rise per metre over the 6 m between the two samples: ground 1.2 m higher ahead than
            // behind gives 0.2.
            float slope = Mathf.Clamp((hill - behind) / 6f, -0.6f, 0.6f);
            float crossSlope = Mathf.Clamp((hillCross - offCross) / 3f, -0.3f, 0.3f);
            // Light and Update measure the rider against this point.
            centre = new Vector3(at.x, here, at.z);

            // How high the camera is above the ground under it.
            float readHere = 2.2f;
            if (cam != null && Physics.Raycast(cam.transform.position, Vector3.down, out var underCam, 20f,
                mask, QueryTriggerInteraction.Ignore))
                readHere = Mathf.Clamp(cam.transform.position.y - underCam.point.y, 0.8f, 6f);

            // The angle the camera sees the slope at decides how long the quad is made, so that it
            // does not look thin when seen at a grazing angle.
            Vector3 dir = new Vector3(-crossSlope, 1f, -slope).normalized;
            Vector3 target = new Vector3(0, readHere - slope * ReadAt, -ReadAt);
            // The cosine between the sight line and the normal is the sine of the grazing angle,
            // which is why the log shows its arcsine. Clamped at 0.05 so deep stays finite.
            float cos = Mathf.Clamp(Vector3.Dot(target.normalized, dir), 0.05f, 1f);
            // On flat ground with the camera 2.2 m up, cos is 2.2/10.24 = 0.215 and deep =
            // 1.75/0.215 = 8.1 m; at 6 m up, cos is 0.51 and deep would be 3.4, raised to 4.
            float deep = Mathf.Clamp(Wide / 4f / cos, DeepMin, DeepMax);
            float lift = LiftNow();
            string under = "nothing";
            if (Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out var hit, ReadAt, mask,
                QueryTriggerInteraction.Ignore))
            {
                var r = hit.collider.GetComponent<Renderer>();
                under = hit.collider.name + (r != null && r.sharedMaterial != null
                    ? $" ({r.sharedMaterial.shader.name}, queue {r.sharedMaterial.renderQueue})"
                    : " (no renderer)");
            }
            // Logged every time a mark is laid, not only with -lessonsDebug.
            Debug.Log($"[Lessons] mark at ({at.x:F1}, {Sound(at):F2}, {at.z:F1}) on {under}, " +
                $"the rider at y {riderT.position.y:F2}, lift {lift:F2}; facing {Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg:F0} deg, " +
                $"slope {slope:F2} across {crossSlope:F2}, {deep:F1} m deep (sight {Mathf.Asin(cos) * Mathf.Rad2Deg:F0} deg)");
            if (debug)
            {
                // Anything drawn late enough to cover the mark.
                foreach (var r in FindObjectsByType<Renderer>())
                {
                    // 2450 is Unity's AlphaTest queue; only renderers at or after it whose bounds
                    // cover the mark's x and z are listed.
                    if (r.enabled && r.sharedMaterial != null && r.sharedMaterial.renderQueue >= 2450
                        && r.bounds.Contains(new Vector3(at.x, r.bounds.center.y, at.z)))
                        Debug.Log($"[Lessons] over the mark: {r.name} ({r.GetType().Name}) {r.sharedMaterial.shader.name} queue {r.sharedMaterial.renderQueue}");
                }
            }
            // 25 by 7 vertices; x spans -3.5 to 3.5 m and z spans half of deep either side.
            var verts = new Vector3[(NX + 1) * (NZ + 1)];
            var uv = new Vector2[verts.Length];
            for (int v = 0; v <= NZ; v++)
            {
                for (int u = 0; u <= NX; u++)
                {
                    float s = u / (float)NX, t = v / (float)NZ;
                    float x = (s - 0.5f) * Wide, z = (t - 0.5f) * deep;
                    float y = here + crossSlope * x + slope * z;
                    var wp = at + across * x + along * z;
                    // Sounded from 4 m above the plane point, falling back to the plane height
                    // where the ray finds nothing.
                    float g = Ground(new Vector3(wp.x, y, wp.z), y);
                    // No further off the plane than the slope would put it.
                    g = Mathf.Clamp(g, y - 0.12f, y + 0.12f);
                    // Vertices are world positions, which line up only while this object stays at
                    // the origin with no rotation or scale.
                    verts[v * (NX + 1) + u] = new Vector3(wp.x, g + lift, wp.z);
                    uv[v * (NX + 1) + u] = new Vector2(s, t);
                }
            }
            var tris = new int[NX * NZ * 6];
            int q = 0;
            for (int v = 0; v < NZ; v++)
            {
                for (int u = 0; u < NX; u++)
                {
                    int a = v * (NX + 1) + u, b = a + 1, c = a + NX + 1, d = c + 1;
                    // Clockwise when seen from above, so RecalculateNormals points the normals up.
                    tris[q++] = a; tris[q++] = c; tris[q++] = b;
                    tris[q++] = b; tris[q++] = c; tris[q++] = d;
                }
            }
            mesh = new Mesh { name = "Lesson mark", vertices = verts, uv = uv, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = gameObject.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            var shader = Shader.Find("Sprites/Default");
            mat = new Material(shader) { name = "Lesson mark", mainTexture = tex,
                // -lessonsQueue overrides the render queue.
                renderQueue = RenderQueue() };
            // Invisible until Light is called.
            mat.color = new Color(Yellow.r, Yellow.g, Yellow.b, 0f);
            mr.sharedMaterial = mat;
        }

        static int RenderQueue()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-lessonsQueue");
            // 3000 is Unity's Transparent queue.
            return i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out int q) ? 3000 : q;
        }

        float alpha;
        float nextLog;

        /// <summary>
        /// Brightens as the rider gets close: from 0.45 at 20 m or more to 0.85 at 5 m or less.
        /// Does nothing once the mark is fading out.
        /// </summary>
        public void Light(Vector3 riderPos)
        {
            if (fadeStart >= 0) return;
            float d = Vector3.Distance(riderPos, centre);
            // At 12.5 m, (12.5 - 5)/15 = 0.5 and alpha is 0.65.
            alpha = Mathf.Lerp(0.45f, 0.85f, 1f - Mathf.Clamp01((d - 5f) / 15f));
            mat.color = new Color(Yellow.r, Yellow.g, Yellow.b, alpha);
        }

        public void FadeOut()
        {
            if (fadeStart >= 0) return;
            fadeStart = Time.time;
            // If Light was never called, alpha is still 0 and the next Update destroys the mark at
            // once.
            fadeFrom = alpha;
        }

        public void Destroy() => Destroy(gameObject);

        void Update()
        {
            if (debug && Time.time >= nextLog)
            {
                nextLog = Time.time + 0.5f;
                var r = GetComponent<MeshRenderer>();
                Debug.Log($"[Lessons] mark {name}: alpha {mat.color.a:F2}, visible {r.isVisible}, " +
                    $"layer {gameObject.layer}, bounds {r.bounds.center} {r.bounds.size}, " +
                    $"cam mask {(Camera.main != null ? Camera.main.cullingMask : 0)}, fading {fadeStart >= 0}");
            }
            if (fadeStart >= 0)
            {
                // From 0.85, alpha is 0.425 after 0.3 s and reaches 0 at 0.6 s.
                float a = fadeFrom * (1f - (Time.time - fadeStart) / FadeTime);
                if (a <= 0f) { Destroy(); return; }
                mat.color = new Color(Yellow.r, Yellow.g, Yellow.b, a);
            }
            else if (riderT == null || riderT.position.z > centre.z + 30f)
            {
                FadeOut();
            }
        }

        void OnDestroy()
        {
            // These were created at runtime for this mark alone and are not freed with the
            // GameObject.
            if (mat != null) Destroy(mat);
            if (tex != null) Destroy(tex);
            if (mesh != null) Destroy(mesh);
        }

        const int TexW = 1024, TexH = 256;
        // Grid of the draped mesh: NX quads across, NZ along.
        const int NX = 24, NZ = 6;
        Texture2D tex;
        Mesh mesh;
        Transform riderT;
        Vector3 centre;

        public static Texture2D Stencil(Lesson l, ControlKeys keys)
        {
            var panel = new PanelList { State = "lesson mark" };
            var font = PanelFont.Get();
            var names = new string[l.keys.Length];
            var hints = new string[l.keys.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = keys.Name(l.keys[i]).Value;
                // Only the last key carries the sprayed word, in lower case.
                hints[i] = i == names.Length - 1 ? l.sprayed.ToLowerInvariant() : "";
            }
            var rect = new Rect(16, 0, TexW - 32, 240);
            if (font != null)
            {
                var rp = PanelBuild.PromptRow(panel, names, hints, keys.Family, rect, 3f, 32.5f, 12.9f, 11f, font);
                // Centre the row on the texture.
                float dx = Mathf.Round(512f - rp.center.x);
                for (int i = 0; i < panel.Items.Count; i++)
                {
                    var it = panel.Items[i];
                    it.R.x += dx; it.X += dx; it.Ink.x += dx;
                    panel.Items[i] = it;
                }
            }
            var target = RenderTexture.GetTemporary(TexW, TexH, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            var previous = RenderTexture.active;
            var tex = new Texture2D(TexW, TexH, TextureFormat.RGBA32, true);
            try
            {
                RenderTexture.active = target;
                // Black is zero luminance, so whatever is not painted ends up transparent.
                GL.Clear(true, true, Color.black);
                if (panel.Items.Count > 0) PanelPainter.Paint(target, panel);
                // Set again so ReadPixels reads the target whatever Paint left active.
                RenderTexture.active = target;
                tex.ReadPixels(new Rect(0, 0, TexW, TexH), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }

            // The panel is black with white text: its luminance is the stencil.
            var src = tex.GetPixels32();
            var lum = new float[src.Length];
            for (int i = 0; i < src.Length; i++)
                lum[i] = Mathf.Clamp01((src[i].r * 0.3f + src[i].g * 0.59f + src[i].b * 0.11f) / 255f * 1.15f - 0.08f);

            // Grown, with the arrow added, then wobbled like a hand-held spray, plus a soft halo
            // for the speckle around it.
            lum = Grow(lum, 3);
            Arrow(lum);
            lum = Wobble(lum, 5f, 46f);
            // Two passes of an 11-pixel box.
            var soft = Blur(Blur(lum, 5), 5);

            for (int i = 0; i < src.Length; i++)
            {
                int x = i % TexW, y = i / TexW;
                float d = Hash(x, y);
                // Offset from d so the speckle does not follow the brightness pattern.
                float speck = Hash(x + 7919, y + 104729);
                float w = lum[i] * (0.82f + 0.18f * d);
                // Only pixels whose hash exceeds 0.86 get a halo dot, at most 0.7 alpha.
                float o = speck > 0.86f ? Mathf.Clamp01(soft[i] * 2.2f) * 0.70f : 0f;
                float a = Mathf.Max(w, o);
                src[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(a) * 255f));
            }
            tex.SetPixels32(src);
            // Mipmaps by hand: each texel's alpha is three parts the strongest of the four under
            // it and one part their average, so the text stays legible from afar.
            int mw = TexW, mh = TexH;
            var prev = src;
            // 1024x256 has 11 levels; height stays at 1 from level 8 on while the width keeps
            // halving.
            for (int level = 1; level < tex.mipmapCount; level++)
            {
                int nw = Mathf.Max(1, mw / 2), nh = Mathf.Max(1, mh / 2);
                var mip = new Color32[nw * nh];
                for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int x0 = Mathf.Min(2 * x, mw - 1), x1 = Mathf.Min(2 * x + 1, mw - 1);
                    int y0 = Mathf.Min(2 * y, mh - 1), y1 = Mathf.Min(2 * y + 1, mh - 1);
                    byte a = prev[y0 * mw + x0].a, b = prev[y0 * mw + x1].a,
                         c = prev[y1 * mw + x0].a, e = prev[y1 * mw + x1].a;
                    int m = Mathf.Max(Mathf.Max(a, b), Mathf.Max(c, e));
                    int avg = (a + b + c + e) / 4;
                    // Alphas 255, 0, 0, 0 give (3*255 + 63)/4 = 207.
                    mip[y * nw + x] = new Color32(255, 255, 255, (byte)((m * 3 + avg) / 4));
                }
                tex.SetPixels32(mip, level);
                prev = mip;
                mw = nw; mh = nh;
            }
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 16;   // at the grazing angle a faint decal is ridden at
            // false keeps Unity from rebuilding the mipmaps over the hand-made ones; the texture
            // stays readable, which the debug export in Spray needs.
            tex.Apply(false);
            return tex;
        }

        // An arrow in the upper rows of the stencil: a stem and a chevron head.
        static void Arrow(float[] a)
        {
            const float cx = 512f;
            // Rows 136 to 247 and columns 452 to 572. The tip is towards the higher rows, which
            // the mesh's uv puts at the far end, away from the camera.
            for (int y = 136; y < 248; y++)
            for (int x = (int)cx - 60; x <= (int)cx + 60; x++)
            {
                float dy = y - 136f, dx = Mathf.Abs(x - cx);
                // Rows 136 to 199, 19 pixels wide.
                bool stem = dy < 64 && dx <= 9f;
                // A V 22 pixels thick, from 57 pixels either side at its top row narrowing towards
                // the centre.
                bool head = dy >= 52 && dx <= (112 - dy) * 0.95f && dx >= (112 - dy) * 0.95f - 22f;
                if (stem || head) a[y * TexW + x] = 1f;
            }
        }

        // Displaces each pixel by smooth noise, like the shake of a hand-held can.
        static float[] Wobble(float[] src, float amp, float scale)
        {
            var r = new float[src.Length];
            for (int y = 0; y < TexH; y++)
            for (int x = 0; x < TexW; x++)
            {
                float dx = amp * (2f * Smooth(x / scale, y / scale, 11) - 1f);
                float dy = amp * (2f * Smooth(x / scale, y / scale, 29) - 1f);
                // Sources off the edge are clamped to the border pixels.
                int sx = Mathf.Clamp(Mathf.RoundToInt(x + dx), 0, TexW - 1);
                int sy = Mathf.Clamp(Mathf.RoundToInt(y + dy), 0, TexH - 1);
                r[y * TexW + x] = src[sy * TexW + sx];
            }
            return r;
        }

        // Value noise, smooth rather than the per-pixel hash.
        static float Smooth(float x, float y, int seed)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            // Smoothstep easing so the noise has no creases at cell edges.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            float a = Hash(ix + seed * 101, iy), b = Hash(ix + 1 + seed * 101, iy);
            float c = Hash(ix + seed * 101, iy + 1), d = Hash(ix + 1 + seed * 101, iy + 1);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        // Max over a square window, so thin strokes survive at distance.
        static float[] Grow(float[] src, int r)
        {
            var a = new float[src.Length];
            var b = new float[src.Length];
            for (int y = 0; y < TexH; y++)
                for (int x = 0; x < TexW; x++)
                {
                    float m = 0;
                    // A max over rows then over columns equals a max over the whole square.
                    for (int k = -r; k <= r; k++) m = Mathf.Max(m, src[y * TexW + Mathf.Clamp(x + k, 0, TexW - 1)]);
                    a[y * TexW + x] = m;
                }
            for (int y = 0; y < TexH; y++)
                for (int x = 0; x < TexW; x++)
                {
                    float m = 0;
                    for (int k = -r; k <= r; k++) m = Mathf.Max(m, a[Mathf.Clamp(y + k, 0, TexH - 1) * TexW + x]);
                    b[y * TexW + x] = m;
                }
            return b;
        }

        // Separable box blur, repeated for a gaussian.
        static float[] Blur(float[] src, int r)
        {
            var tmp = new float[src.Length];
            var dst = new float[src.Length];
            for (int y = 0; y < TexH; y++)
            {
                float s = 0;
                // Sliding sum with the edge pixel repeated past the border, so each pixel costs
                // one add and one subtract whatever r is.
                for (int x = -r; x <= r; x++) s += src[y * TexW + Mathf.Clamp(x, 0, TexW - 1)];
                for (int x = 0; x < TexW; x++)
                {
                    tmp[y * TexW + x] = s / (2 * r + 1);
                    s += src[y * TexW + Mathf.Min(x + r + 1, TexW - 1)] - src[y * TexW + Mathf.Max(x - r, 0)];
                }
            }
            for (int x = 0; x < TexW; x++)
            {
                float s = 0;
                for (int y = -r; y <= r; y++) s += tmp[Mathf.Clamp(y, 0, TexH - 1) * TexW + x];
                for (int y = 0; y < TexH; y++)
                {
                    dst[y * TexW + x] = s / (2 * r + 1);
                    s += tmp[Mathf.Min(y + r + 1, TexH - 1) * TexW + x] - tmp[Mathf.Max(y - r, 0) * TexW + x];
                }
            }
            return dst;
        }

        static float Hash(int x, int y)
        {
            // Relies on int multiplication wrapping, as in C#'s default unchecked context.
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            // The low 16 bits scaled to 0..1 inclusive.
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xffff) / 65535f;
        }
    }
}
