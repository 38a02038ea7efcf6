using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Menu
{
    // The title on the main menu. By default it is the flat lettering WHAT EVEN MATTERS?. With
    // -menuLogo badge it is the 3-D brand mark, turning. Either one is drawn by a render pass on the
    // menu's own camera after the frame is finished. It fades in as the menu comes up and peels away
    // as the menu goes.
    //
    //   -menuLogo off        to leave it out of the menu.
    //   -menuLogo badge      to show the brand mark rather than the flat title.
    //   -menuLogoAngle <d>   to hold the brand mark at one angle, in degrees.
    //   -menuLogoShots <dir> to write comparison shots into a directory.
    //
    // The badge is drawn into a small multisampled target of its own, in a perspective of its own,
    // and graded the way the game grades its frame. It is then laid over the frame.
    public sealed partial class MenuBadge : MonoBehaviour
    {
        // off leaves the badge out; badge puts the 3-D mark back (the flat title is the default).
        public const string Flag = "-menuLogo";
        // Holds the brand mark at one angle instead of turning it, in degrees.
        public const string AngleFlag = "-menuLogoAngle";
        // Takes the shots comparison needs, into this directory, then hands the menu back as it was.
        public const string ShotsFlag = "-menuLogoShots";

        // Where the logo sits on the artboard, and the bounds it is fitted between, in artboard units.
        public const float BoxFullFrom = 766f;
        public const float BoxLeastAt = 689f;
        public const float BoxLeast = 96f;
        public static readonly Rect Box = new Rect(96f, 54f, 408f, 173f);

        public const float Distance = 3.2f;           // from the eye, in the mark's own units; fixed by eye
        public const float TurnSeconds = 7f;          // one revolution
        public const float StartSeconds = 1.6f;       // to build up to full turning speed, eased
        public const float ArriveSeconds = .8f;       // the arrival: the spin in and the rise from .82 to full size
        public const float FadeInSeconds = .18f;
        public const float ArriveScale = .82f;
        public const float PeelSeconds = .14f;        // the fade away when the menu is left
        public const float ArriveDelay = .14f;        // held back before the arrival begins
        public const float Linger = .9f;              // how long a glint lasts while turning, in phase
        public const float GlintStrength = .9f;
        public const float GlintArriveFrom = .38f;    // the flash may begin during the arrival
        public const float GlintSeconds = .7f;        // from off either edge, to off the other
        public const float GlintTurnHalf = .45f;      // where in each half turn the sweep starts
        // How far the mark drifts as it peels away, in artboard units: 46 left and 10 down.
        public static readonly Vector2 PeelUnits = new Vector2(-46f, -10f);
        // Half a turn per 3.5 of phase, eased so it slows at each half turn.
        public static float Angle(float t)
        {
            // This is half of TurnSeconds, 3.5 of phase, and each one adds 180 degrees.
            const float revolution = TurnSeconds / 2f;
            float phase = t / revolution;
            float spin = Mathf.Floor(phase);
            float turn = phase - spin;
            // The eased turn's slope is 1 - .9·cos(2π·turn). That is a tenth of full speed at each
            // half turn and 1.9 times it midway, so the mark lingers at every half turn. For t =
            // 1.75 the phase is .5 and the sine is 0, giving 90 degrees; t = 3.5 gives 180.
            float eased = turn - .9f * Mathf.Sin(Mathf.PI * 2f * turn) / (Mathf.PI * 2f);
            return (spin + eased) * 180f;
        }

        static MenuBadge instance;

        Mesh mesh;
        Texture2D flatTex;
        public const string TitleResource = "WhatEvenMattersTitle"; // Resources/WhatEvenMattersTitle
        Material[] mats;
        Material composite;
        float sinceIn;
        float phase;
        float? held;
        bool scripted;
        Camera menuCam;
        BadgePass pass;
        bool hooked;
        bool saidLut;
        /// <summary>
        /// Static, because the pass reads it while recording; only the shots set it.
        /// </summary>
        static bool maskShot;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // The flag is checked at launch and not again; there is nothing to watch for afterwards.
            var args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, Flag);
            // Only "-menuLogo off" stops the install. Any other value, or the flag with nothing
            // after it, still installs, and Start reads the value again.
            if (at >= 0 && at + 1 < args.Length && string.Equals(args[at + 1], "off", StringComparison.OrdinalIgnoreCase)) return;
            // The object persists across scenes, so a later load must not add a second one.
            if (instance != null) return;
            var go = new GameObject("MenuBadge");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<MenuBadge>();
        }

        static string Arg(string name)
        {
            var args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, name);
            // Returns the word after the flag, or null when the flag is absent or last. The first
            // occurrence wins.
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        }

        static bool Has(string name) { return Array.IndexOf(Environment.GetCommandLineArgs(), name) >= 0; }

        // Default is the flat title WHAT EVEN MATTERS? (-menuLogo badge keeps the 3-D brand mark instead).
        // -menuLogoAngle <deg> holds the brand mark at one angle instead of turning it.
        void Start()
        {
            // Any value but "badge", including none at all, gives the flat title.
            flat = !string.Equals(Arg(Flag), "badge", StringComparison.OrdinalIgnoreCase);
            // Parsed culture-invariantly, so the angle reads the same on every locale.
            float a;
            // A missing or unreadable angle leaves held null, so the mark turns.
            if (float.TryParse(Arg(AngleFlag), NumberStyles.Float, CultureInfo.InvariantCulture, out a)) held = a;
            string directory = Arg(ShotsFlag);
            if (!string.IsNullOrEmpty(directory)) StartCoroutine(Shots(directory));
        }

        /// <summary>
        /// The render hook is a static event; left attached, it would keep calling into a destroyed
        /// component.
        /// </summary>
        void OnDestroy() { Hook(false); }

        void Hook(bool on)
        {
            // Calling this twice with the same value does nothing, so the handler is never added
            // or removed twice.
            if (on == hooked) return;
            if (on) RenderPipelineManager.beginCameraRendering += Begin;
            else RenderPipelineManager.beginCameraRendering -= Begin;
            hooked = on;
        }

        bool Made { get { return mesh != null || flatTex != null; } }

        /// <summary>
        /// Made short-circuits, so the resources load once. A failed load disables the component
        /// instead of retrying every frame.
        /// </summary>
        bool Make() => Made || (flat ? MakeFlat() : MakeBrand());

        // The brand mark: KeeperBadge's submeshes, each given its material by the name of the one it
        // wears. The mark is turned so its thinnest side faces the depth, scaled to unit size and
        // centred. Its reach from the middle, as seen head-on, is what the pose is sized by.
        bool MakeBrand()
        {
            var prefab = Resources.Load<GameObject>("KeeperBadge");
            var chrome = Resources.Load<Material>("KeeperBadgeChrome");
            var enamel = Resources.Load<Material>("KeeperBadgeEnamel");
            var smoke = Resources.Load<Material>("KeeperBadgeSmoke");
            composite = Resources.Load<Material>("KeeperBadgeComposite");
            var part = prefab != null ? prefab.GetComponentInChildren<MeshFilter>() : null;
            if (part == null || part.sharedMesh == null || chrome == null || enamel == null ||
                smoke == null || composite == null)
            {
                Debug.LogWarning("[MenuBadge] the badge's model or materials are missing: no badge");
                enabled = false; return false;
            }
            var source = part.sharedMesh;
            var mr = part.GetComponent<MeshRenderer>();
            mats = new Material[source.subMeshCount];
            for (int s = 0; s < mats.Length; s++)
            {
                string name = mr != null && s < mr.sharedMaterials.Length && mr.sharedMaterials[s] != null
                    ? mr.sharedMaterials[s].name : "";
                // The material names decide first. With no match, submesh 0 is chrome, 1 is enamel
                // and any later one is smoke.
                mats[s] = name.IndexOf("Enamel", StringComparison.OrdinalIgnoreCase) >= 0 ? enamel
                        : name.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0 ? smoke
                        : name.IndexOf("Chrome", StringComparison.OrdinalIgnoreCase) >= 0 ? chrome
                        : (s == 1 ? enamel : s == 0 ? chrome : smoke);
            }
            var b = source.bounds;
            var e = b.size;
            float major = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
            Quaternion landscape = Quaternion.identity;
            // The thinnest side becomes z, the depth. A thin y is turned -90 about x, a thin x is
            // turned 90 about y, and a thin z is left alone.
            if (e.y <= e.x && e.y <= e.z) landscape = Quaternion.Euler(-90f, 0f, 0f);
            else if (e.x <= e.y && e.x <= e.z) landscape = Quaternion.Euler(0f, 90f, 0f);
            // Applied right to left: the mesh is centred on its bounds, then turned, then scaled
            // so its longest side is 1. The 1e-4 floor keeps a zero-size mesh from dividing by
            // zero.
            fix = Matrix4x4.TRS(Vector3.zero, landscape, Vector3.one / Mathf.Max(1e-4f, major))
                * Matrix4x4.Translate(-b.center);
            float nl = 0f, nr = 0f, nu = 0f, nd = 0f;
            string how;
            if (source.isReadable)
            {
                // Measured from every vertex, as seen from Distance.
                var corners = source.vertices;
                for (int k = 0; k < corners.Length; k++)
                {
                    var p = fix.MultiplyPoint3x4(corners[k]);
                    // The pass draws with z mirrored and Distance away, so a point's depth from
                    // the eye is Distance + z. Each reach is a tangent, x or y over depth, and
                    // times the focal length it gives pixels. A vertex at x .5, z 0 reaches .5 /
                    // 3.2 = .15625.
                    float depth = Distance + p.z;
                    nl = Mathf.Max(nl, -p.x / depth);
                    nr = Mathf.Max(nr, p.x / depth);
                    nu = Mathf.Max(nu, p.y / depth);
                    nd = Mathf.Max(nd, -p.y / depth);
                }
                how = "measured from " + corners.Length + " vertices";
            }
            else
            {
                // Read-only mesh data cannot be measured; fall back to its axis-aligned bounds.
                var size = fix.MultiplyVector(e);
                // Every corner is taken at the near face's depth, Distance less half the depth.
                // That is the largest reach a box of this size could have, so the fit errs on the
                // small side.
                float half = Mathf.Abs(size.z) * .5f;
                nl = nr = Mathf.Abs(size.x) * .5f / (Distance - half);
                nu = nd = Mathf.Abs(size.y) * .5f / (Distance - half);
                how = "from the bounds (the mesh is not readable): may miss by a pixel or two";
            }
            mesh = source;
            // These replace the defaults, which are what a 1 by .4 mark at depth 3.2 would reach:
            // .5 / 3.2 and .2 / 3.2.
            reachL = nl; reachR = nr; reachU = nu; reachD = nd;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[MenuBadge] badge {0} triangles, bounds {1:F3}, submeshes {2} ({3}); face-on reach L {4:F5} R {5:F5} U {6:F5} D {7:F5} ({8})",
                Tris(source), e, source.subMeshCount, string.Join(", ", Array.ConvertAll(mats, x => x.name)),
                nl, nr, nu, nd, how));
            pass = new BadgePass(this);
            Hook(true);
            return true;
        }

        // The title WHAT EVEN MATTERS? taken from its own lettering image. Its rows are flipped top to
        // bottom and each pixel is premultiplied by its alpha, so the composite can lay it on as it is.
        bool MakeFlat()
        {
            var asset = Resources.Load<TextAsset>(TitleResource);
            composite = Resources.Load<Material>("KeeperBadgeComposite");
            // LoadImage resizes this 2 by 2 texture to the image's own size.
            var raw = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            if (asset == null || composite == null || !raw.LoadImage(asset.bytes, false))
            {
                Destroy(raw);
                Debug.LogWarning("[MenuBadge] the title's lettering or the composite material is missing: no title");
                enabled = false; return false;
            }
            int sw = raw.width, sh = raw.height;
            var pixels = raw.GetPixels32();
            var flipped = new Color32[pixels.Length];
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    // Source row sh-1-y goes to row y, which reverses the row order. The
                    // premultiply is done in integers: red 200 at alpha 128 gives 200·128/255 =
                    // 100.
                    var q = pixels[(sh - 1 - y) * sw + x];
                    flipped[y * sw + x] = new Color32(
                        (byte)(q.r * q.a / 255), (byte)(q.g * q.a / 255), (byte)(q.b * q.a / 255), q.a);
                }
            Destroy(raw);
            // Mipmapped and trilinear, clamped at the edges.
            var tex = new Texture2D(sw, sh, TextureFormat.RGBA32, true, false)
            {
                name = TitleResource, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 1
            };
            tex.SetPixels32(flipped);
            // Builds the mip chain, then drops the CPU copy; the pixels cannot be read back after
            // this.
            tex.Apply(true, true);
            flatTex = tex;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[MenuBadge] the title what even matters? as flat lettering, {0}x{1} px", sw, sh));
            pass = new BadgePass(this);
            Hook(true);
            return true;
        }

        // Where the title's lettering lands: as large as fits the box, against its left edge and
        // centred in its height, then moved and scaled by the pose.
        Rect FlatRect(in BadgeFrame f, int w, int h)
        {
            float ratio = (float)flatTex.width / Mathf.Max(1, flatTex.height);
            // Limited by whichever side of the box runs out first: a 3 to 1 image in a 408 by 173
            // box is 408 by 136.
            float by = Mathf.Min(f.box.height, f.box.width / ratio), bx = by * ratio;
            var u = Units(w, h);
            // Centred on the fitted width, not the box's, so the title stays against the left
            // edge. travel is in artboard units, and h / u.y turns it into pixels.
            var centre = new Vector2(f.box.x + bx * .5f, f.box.y + f.box.height * .5f) + f.pose.travel * (h / u.y);
            bx *= f.pose.scale; by *= f.pose.scale;
            return new Rect(centre.x - bx * .5f, centre.y - by * .5f, bx, by);
        }

        // The pixels the mark is measured over, with its own slack (the anti-aliased rim's bleed).
        RectInt ScanRect(int w, int h)
        {
            var f = Frame(w, h);
            if (flatTex == null) return f.rect;
            // Two pixels of slack on each side, four in all, for the filtered rim.
            var r = FlatRect(f, w, h);
            return new RectInt(Mathf.FloorToInt(r.x) - 2, Mathf.FloorToInt(r.y) - 2,
                Mathf.CeilToInt(r.width) + 4, Mathf.CeilToInt(r.height) + 4);
        }

        static long Tris(Mesh m)
        {
            long n = 0;
            // GetIndexCount is unsigned, and dividing by 3 counts triangles.
            for (int s = 0; s < m.subMeshCount; s++) n += m.GetIndexCount(s) / 3;
            return n;
        }

        // The menu is up on its main screen, unveiled, with a live camera to draw on.
        static bool MenuUp(out Camera cam)
        {
            cam = null;
            var flow = GameFlow.Instance;
            if (flow == null || flow.Model == null || flow.Stage == null) return false;
            cam = flow.Stage.Camera;
            if (cam == null || !cam.isActiveAndEnabled) return false;
            return flow.Place == Place.MainMenu &&
                flow.Model.Route == MenuRoute.Main && flow.Stage.Current == MenuStage.Shot.Menu && !GameFlow.IsVeiled;
        }

        void LateUpdate()
        {
            float now = UiClock.Now;
            // The first frame steps by 0, and a hitch counts at most a tenth of a second, so a
            // stall cannot skip the arrival or the peel in one go.
            float dt = lastNow < 0f ? 0f : Mathf.Clamp(now - lastNow, 0f, .1f);
            lastNow = now;
            if (scripted) return; // the shots set every frame themselves
            bool want = MenuUp(out var cam);
            // While a picture wipe runs, a badge that is fully gone stays gone.
            if (want && outT >= 1f && PictureWipe.Running) want = false;
            // The resources are loaded only once the menu is first up.
            if (want && !Made && !Make()) return;
            if (!Made) return;
            // The camera is only taken while the badge is wanted, so the peel keeps drawing on the
            // camera it last had.
            if (want) menuCam = cam;
            Step(want, dt);
        }

        void Step(bool want, float dt)
        {
            if (want)
            {
                // sinceIn starts below zero, which holds the arrival back by ArriveDelay. While it
                // is negative, the fade in keeps alpha at 0.
                if (outT >= 1f) { sinceIn = -ArriveDelay; phase = 0f; } // a fresh arrival once it was fully gone
                outT = 0f;
                float begun = sinceIn;
                sinceIn += dt;
                // Only the part of this frame past the arrival turns the phase.
                float spin = Mathf.Max(0f, sinceIn - Mathf.Max(begun, ArriveSeconds));
                if (spin > 0f)
                {
                    // A smoothstep from 0 to 1 over StartSeconds after the arrival, so the phase
                    // gathers speed without a jump. Past that, phase grows one for one with time.
                    float e = Mathf.Clamp01((sinceIn - ArriveSeconds) / StartSeconds);
                    phase += spin * e * e * (3f - 2f * e); // eased up to full speed over StartSeconds
                }
            }
            else outT = Mathf.Min(1f, outT + dt / PeelSeconds);
        }

        // The spin, the fade in, the arrival and the peel, as they are NOW (and held when -menuLogoAngle is given).
        BadgePose Pose()
        {
            var p = new BadgePose();
            float a = Mathf.Clamp01(sinceIn / ArriveSeconds);
            float ia = 1f - a;
            // The flat title does not turn. The brand mark spins in by a whole turn during the
            // arrival, then turns with the phase.
            if (flat)
                p.angle = 0f;
            else
                p.angle = held.HasValue ? held.Value : sinceIn < ArriveSeconds ? -360f * ia * ia * ia : Angle(phase);
            // The peel eases in. Halfway through, alpha is down by a quarter and the mark has
            // drifted 11.5 units left and 2.5 down.
            float pe = outT * outT;
            p.alpha = Mathf.Clamp01(sinceIn / FadeInSeconds) * (1f - pe);
            // A held angle is shown at once, without the fade in.
            if (held.HasValue) p.alpha = 1f - pe;
            // Scale rises from .82 to 1 on the same cubic ease-out as the spin in.
            p.scale = held.HasValue ? 1f : Mathf.Lerp(ArriveScale, 1f, 1f - ia * ia * ia);
            p.travel = PeelUnits * pe;
            if (held.HasValue || flat) { p.glint = 0f; return p; }
            // A glint sweeps across once during the arrival, and again near each half turn.
            float le = (sinceIn - GlintArriveFrom) / GlintSeconds;
            if (le <= 0f || le >= 1f)
            {
                float step = 3.5f;
                float twhole = Mathf.Round(phase / step);
                // Each half turn is 3.5 of phase. le lies inside 0..1 from .45 before to .45 after
                // a half turn, so the glint is centred on it. The turn at phase 0 is left out,
                // because the arrival's own glint covers it.
                le = twhole >= 1f ? (phase - twhole * step + GlintTurnHalf) / Linger : -1f;
            }
            if (le > 0f && le < 1f)
            {
                // The sweep crosses from -.85 to .85 on a smoothstep and is brightest midway,
                // where sin(π·le) is 1.
                p.glintX = Mathf.Lerp(-.85f, .85f, le * le * (3f - 2f * le));
                p.glint = GlintStrength * Mathf.Sin(Mathf.PI * le);
            }
            return p;
        }

        /// <summary>
        /// An outT of 1 means fully peeled, and no pass is enqueued then.
        /// </summary>
        bool Shown { get { return Made && menuCam != null && outT < 1f; } }

        // The artboard's own units (900 tall; the width follows the viewport's aspect), else 900 tall
        // with the width this pixel station's own aspect has to be.
        static Vector2 Units(int w, int h)
        {
            var flow = GameFlow.Instance;
            var u = flow != null ? flow.ViewUnits() : Vector2.zero;
            // A missing or unset artboard falls back to 900 tall, so a 1920 by 1080 view is 1600
            // by 900 units.
            return u.y > 1f ? u : new Vector2(900f * w / Mathf.Max(1, h), 900f);
        }

        // The logo box in pixels, from the top left. On a short artboard the box gives up its height
        // one for one as the artboard falls below BoxFullFrom, down to BoxLeast at BoxLeastAt.
        static Rect BoxPixels(int w, int h)
        {
            var u = Units(w, h);
            float scale = h / u.y;
            float high = Mathf.Lerp(BoxLeast, Box.height, Mathf.InverseLerp(BoxLeastAt, BoxFullFrom, u.y));
            return new Rect(Box.x * scale, Box.y * scale, Box.width * scale, high * scale);
        }

        // Where the mark is in pixels. It is fitted into the logo box from the box's left edge by its
        // measured reach and centred in height. The pose then moves and scales it. The rect it is
        // drawn into goes with it.
        BadgeFrame Frame(int w, int h)
        {
            var f = new BadgeFrame { pose = Pose() };
            var u = Units(w, h);
            float scale = h / u.y; // artboard units to pixels
            f.box = BoxPixels(w, h);
            // Fitted by width first, then narrowed if that would overrun the box's height. With
            // the default reaches, .3125 wide and .125 tall, a 408 by 173 box gives a focal of
            // 1305.6 and a height of 163.2.
            float focal = f.box.width / (reachL + reachR);
            if (focal * (reachU + reachD) > f.box.height)
                focal = f.box.height / (reachU + reachD);
            // The left reach lands on the box's left edge. Vertically, the silhouette is centred
            // rather than the mesh's middle.
            var centre = new Vector2(f.box.x + focal * reachL, f.box.y + f.box.height * .5f + focal * (reachU - reachD) * .5f);
            centre += f.pose.travel * scale;
            focal *= f.pose.scale;
            f.focal = focal;
            f.centre = centre;
            // The rect drawn into: the mark's reach with some slack either way, at least 8 pixels each way.
            float scanU = .04f * focal * (reachL + reachR) + 4f, scanV = .12f * focal * (reachU + reachD) + 4f;
            int left = Mathf.FloorToInt(centre.x - focal * reachL - scanU), right = Mathf.CeilToInt(centre.x + focal * reachR + scanU);
            int bottom = Mathf.FloorToInt(centre.y - focal * reachU - scanV), top = Mathf.CeilToInt(centre.y + focal * reachD + scanV);
            // The floor of 8 keeps a tiny or collapsed mark on a usable target.
            f.rect = new RectInt(left, bottom, Mathf.Max(8, right - left), Mathf.Max(8, top - bottom));
            return f;
        }

        // Puts the pass on the menu camera's renderer, while the mark is shown.
        void Begin(ScriptableRenderContext ctx, Camera cam)
        {
            // Every camera raises this event. Only the menu camera gets the pass, and only while
            // the mark shows; URP takes enqueued passes again each frame.
            if (!Shown || cam != menuCam || pass == null) return;
            if (!cam.TryGetComponent<UniversalAdditionalCameraData>(out var data) || data.scriptableRenderer == null) return;
            data.scriptableRenderer.EnqueuePass(pass);
        }

        // Shader property bindings.
        static readonly int idFix = Shader.PropertyToID("_BadgeFix");
        static readonly int idMV = Shader.PropertyToID("_BadgeMV");
        static readonly int idP = Shader.PropertyToID("_BadgeP");
        static readonly int idRect = Shader.PropertyToID("_BadgeRect");
        static readonly int idPic = Shader.PropertyToID("_BadgePic");
        static readonly int idGlint = Shader.PropertyToID("_BadgeGlint");
        static readonly int idLutParams = Shader.PropertyToID("_BadgeLutParams");
        static readonly int idGrade = Shader.PropertyToID("_BadgeGrade");
        static readonly int idLut = Shader.PropertyToID("_BadgeLut");
        static readonly int idVig1 = Shader.PropertyToID("_BadgeVig1");
        static readonly int idVig2 = Shader.PropertyToID("_BadgeVig2");
        static readonly int idTex = Shader.PropertyToID("_BadgeTex");
        static readonly int idCRect = Shader.PropertyToID("_Rect");
        static readonly int idCPic = Shader.PropertyToID("_Pic");
        static readonly int idFlip = Shader.PropertyToID("_FlipY");
        static readonly int idAlpha = Shader.PropertyToID("_Alpha");
        // Set once at start: the default is the flat title; -menuLogo badge puts the 3-D mark back.
        bool flat = true;
        // The brand mark's fit into unit size about its centre.
        Matrix4x4 fix = Matrix4x4.identity;
        // How far the silhouette reaches from the mark's own middle, each way, at full scale, head on.
        float reachL = .15625f, reachR = .15625f, reachU = .0625f, reachD = .0625f;
        /// <summary>
        /// outT starts at 1, fully gone, so the first wanted frame begins a fresh arrival. A
        /// lastNow of -1 means no frame has passed yet.
        /// </summary>
        float outT = 1f, lastNow = -1f;

        // Where the mark is drawn this frame: the box, the focal length, the centre, the rect drawn
        // into and the pose.
          struct BadgeFrame {
            public Rect box;
            public float focal;
            public Vector2 centre;
            public RectInt rect;
            public BadgePose pose;
          }
          struct BadgePose { public float angle, alpha, scale, glintX, glint; public Vector2 travel; }

        // Draws the mark (or lays on the flat title) over the finished frame. The mark is graded
        // with the game's own grading.
        sealed class BadgePass : ScriptableRenderPass
        {
            readonly MenuBadge owner;
            readonly MaterialPropertyBlock badgeProps = new MaterialPropertyBlock();
            readonly MaterialPropertyBlock compProps = new MaterialPropertyBlock();

            public BadgePass(MenuBadge owner)
            {
                this.owner = owner;
                renderPassEvent = RenderPassEvent.AfterRendering;
                profilingSampler = new ProfilingSampler("Keeper badge");
            }

            sealed class DrawData
            {
                public Mesh mesh;
                public Material[] mats;
                public MaterialPropertyBlock props;
                public TextureHandle lut; // only read when the frame was graded
                public bool hasLut;
            }
            sealed class CompData
            {
                public Material mat;
                public MaterialPropertyBlock props;
                public TextureHandle badge;
                public TextureHandle target;
                public Texture flat; // non-null is the flat title
                public int pass;     // the composite's pass: the mark, or the mask the shots measure
            }
            public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
            {
                var res = frameData.Get<UniversalResourceData>();
                var color = res.activeColorTexture;
                if (!color.IsValid() || !owner.Made) return;
                var cam = frameData.Get<UniversalCameraData>().camera;
                int w = cam.pixelWidth, h = cam.pixelHeight;
                // Very small viewports, such as a collapsed window, are skipped.
                if (w < 16 || h < 16) return;
                var f = owner.Frame(w, h);
                // Written negated so that a NaN alpha is skipped too.
                if (!(f.pose.alpha > .002f)) return;
                if (owner.flatTex != null)
                {
                    // The title is laid straight over whatever the game drew, in its own plane.
                    LayOn(renderGraph, res, owner.FlatRect(f, w, h), w, h, f.pose.alpha, color, owner.flatTex);
                    return;
                }
                // Drawn at twice the rect's size into a 4x multisampled target, then laid back
                // onto the rect at its own size.
                int ww = f.rect.width * 2, wh = f.rect.height * 2;
                // Drawn at twice the rect's size; the reaches aim the frustum off-axis so the mark's
                // middle lands on its centre.
                float focal = f.focal * 2f, cx = (f.centre.x - f.rect.x) * 2f, cy = (f.centre.y - f.rect.y) * 2f;
                // The mark is fitted to unit size, so no point lies more than about .71 from its
                // middle at any turn. A depth range of 2.4 to 4, Distance ± .8, therefore holds it
                // at every angle.
                const float near = 2.4f, far = 4f;
                // The frustum's sides at the near plane are pixel offsets from the centre times
                // near / focal, which puts the mark's middle at (cx, cy) in the target.
                var frustum = Matrix4x4.Frustum(-cx * near / focal, (ww - cx) * near / focal, -(wh - cy) * near / focal, cy * near / focal, near, far);
                var mv = Matrix4x4.Translate(new Vector3(0f, 0f, -Distance))
                    * Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Rotate(Quaternion.AngleAxis(f.pose.angle, Vector3.up));

                badgeProps.Clear();
                badgeProps.SetMatrix(idFix, owner.fix);
                badgeProps.SetMatrix(idMV, mv);
                // Adapts the OpenGL-style frustum to the graphics API's clip space and depth
                // range.
                badgeProps.SetMatrix(idP, GL.GetGPUProjectionMatrix(frustum, false));
                badgeProps.SetVector(idRect, new Vector4(f.rect.x, f.rect.y, f.rect.width, f.rect.height));
                badgeProps.SetVector(idPic, new Vector4(w, h, ww, wh));
                badgeProps.SetVector(idGlint, new Vector4(f.pose.glintX, f.pose.glint, Distance, 0f));

                // The game's own grading, so the mark belongs to the picture rather than floating
                // over it. Without a LUT (post-processing off, or none this frame) it is drawn ungraded.
                var post = frameData.Get<UniversalPostProcessingData>();
                var lutH = res.internalColorLut;
                bool hasLut = cam.postProcessEnabled && post != null && lutH.IsValid();
                if (!hasLut && !owner.saidLut)
                {
                    owner.saidLut = true;
                    Debug.Log("[MenuBadge] no colour grading this frame (post-processing off or no LUT): " +
                              "the badge is drawn ungraded");
                }
                var stack = VolumeManager.instance.stack;
                var adjust = stack.GetComponent<ColorAdjustments>();
                var tone = stack.GetComponent<Tonemapping>();
                var vig = stack.GetComponent<Vignette>();
                // 32 is used when there is no post-processing data, and the floor of 2 keeps
                // lutSize - 1 above zero. A size of 32 gives 1/1024, 1/32 and 31.
                int lutSize = post != null ? Mathf.Max(2, post.lutSize) : 32;
                int lutDim = lutSize * lutSize;
                // Post exposure is in stops: 1 doubles the light and -1 halves it.
                float postExposure = adjust != null && adjust.active ? Mathf.Pow(2f, adjust.postExposure.value) : 1f;
                badgeProps.SetVector(idLutParams, new Vector4(1f / lutDim, 1f / lutSize, lutSize - 1f, postExposure));
                // Tonemapping mode: 0 none, 1 Neutral, 2 ACES
                float tonemapMode = tone != null && tone.active ? tone.mode.value == TonemappingMode.ACES ? 2f
                    : tone.mode.value == TonemappingMode.Neutral ? 1f : 0f : 0f;
                // x says whether to grade, y whether the grading is HDR, and z which tonemapper
                // applies.
                badgeProps.SetVector(idGrade, new Vector4(hasLut ? 1f : 0f, post != null && post.gradingMode == ColorGradingMode.HighDynamicRange ? 1f : 0f, tonemapMode, 0f));
                // A rounded vignette carries the aspect ratio; otherwise 1.
                if (vig != null && vig.IsActive())
                {
                    var vc = vig.color.value;
                    float correct = vig.rounded.value ? (float)w / h : 1f;
                    badgeProps.SetVector(idVig1, new Vector4(vc.r, vc.g, vc.b, correct));
                    // Scaled the way URP's own vignette scales these settings, so the mark's
                    // vignette matches the frame's.
                    badgeProps.SetVector(idVig2, new Vector4(vig.center.value.x, vig.center.value.y,
                        vig.intensity.value * 3f, vig.smoothness.value * 5f));
                }
                else badgeProps.SetVector(idVig2, Vector4.zero); // intensity 0: no vignette

                var mskDesc = new TextureDesc(ww, wh)
                {
                    format = GraphicsFormat.R16G16B16A16_SFloat, msaaSamples = MSAASamples.MSAA4x,
                    bindTextureMS = false, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, clearBuffer = true, clearColor = Color.clear,
                    name = "KeeperBadge"
                };
                var depDesc = new TextureDesc(ww, wh)
                {
                    depthBufferBits = DepthBits.Depth32, msaaSamples = MSAASamples.MSAA4x, clearBuffer = true,
                    name = "KeeperBadgeDepth"
                };
                // Render graph transients, made for this frame and cleared to transparent.
                var badge = renderGraph.CreateTexture(mskDesc);
                var depth = renderGraph.CreateTexture(depDesc);
                using (var b = renderGraph.AddRasterRenderPass<DrawData>("Keeper badge: draw", out var x, profilingSampler))
                {
                    x.mesh = owner.mesh; x.mats = owner.mats; x.props = badgeProps; x.hasLut = hasLut; x.lut = lutH;
                    b.SetRenderAttachment(badge, 0); b.SetRenderAttachmentDepth(depth);
                    if (hasLut) b.UseTexture(lutH);
                    b.AllowPassCulling(false);
                    b.SetRenderFunc<DrawData>(static (x, ctx) =>
                    {
                        if (x.hasLut) x.props.SetTexture(idLut, (RTHandle)x.lut); // the handle resolves on the render thread
                        // One draw per submesh, each with its own material, all sharing the one
                        // property block.
                        for (int s = 0; s < x.mats.Length; s++) ctx.cmd.DrawMesh(x.mesh, Matrix4x4.identity, x.mats[s], s, shaderPass: 0, x.props);
                    });
                }
                LayOn(renderGraph, res, new Rect(f.rect.x, f.rect.y, f.rect.width, f.rect.height),
                    w, h, f.pose.alpha, badge);
            }

            // Lays a picture over the frame within rect: the drawn badge, or the title's own lettering
            // when flatTex is given. One blend, over everything already drawn.
            void LayOn(RenderGraph renderGraph, UniversalResourceData res, Rect rect, int w, int h,
                float alpha, TextureHandle badge, Texture flatTex = null)
            {
                compProps.Clear();
                compProps.SetVector(idCRect, new Vector4(rect.x, rect.y, rect.width, rect.height));
                compProps.SetVector(idCPic, new Vector4(w, h, 0f, 0f));
                compProps.SetFloat(idAlpha, alpha);
                using (var b = renderGraph.AddRasterRenderPass<CompData>("Keeper badge: lay on", out var x, profilingSampler))
                {
                    // Pass 1 draws the mask the shots measure; 0 is the mark itself.
                    x.mat = owner.composite; x.props = compProps; x.pass = maskShot ? 1 : 0;
                    x.badge = badge; x.flat = flatTex; x.target = res.activeColorTexture;
                    // The flat title is a plain texture outside the graph, so only the drawn badge
                    // is declared as read.
                    if (flatTex == null) b.UseTexture(badge);
                    // ReadWrite, because the blend needs what is already in the target.
                    b.SetRenderAttachment(res.activeColorTexture, 0, AccessFlags.ReadWrite);
                    b.AllowPassCulling(false);
                    b.SetRenderFunc<CompData>(static (x, ctx) =>
                    {
                        if (x.flat != null) x.props.SetTexture(idTex, x.flat);
                        else x.props.SetTexture(idTex, (RTHandle)x.badge);
                        // Flipped only when the API's UV origin is at the top and the target is
                        // stored bottom-left.
                        bool flip = SystemInfo.graphicsUVStartsAtTop &&
                            ctx.GetTextureUVOrigin(ref x.target) == TextureUVOrigin.BottomLeft;
                        x.props.SetFloat(idFlip, flip ? 1f : 0f);
                        // Six vertices make two triangles, one quad over the rect, with no vertex
                        // buffer.
                        ctx.cmd.DrawProcedural(Matrix4x4.identity, x.mat, shaderPass: x.pass,
                            MeshTopology.Triangles, 6, 1, x.props);
                    });
                }
            }
        }

        // The shots comparison, asked for on the command line. Each angle is rendered offscreen
        // alone, as a measuring mask and with the UI. A timing, a turn and an arrival may follow.
        // The menu is then handed back as it was.
        IEnumerator Shots(string dir)
        {
            Directory.CreateDirectory(dir);
            var log = new StringBuilder();
            float wait;
            float delayAt = float.TryParse(Arg("-menuLogoShotsAt"), NumberStyles.Float, CultureInfo.InvariantCulture, out wait) ? wait : 3f;
            while (!MenuUp(out _) || !Made || sinceIn < delayAt) yield return null;
            yield return new WaitForEndOfFrame(); // let the frame finish first
            var cam = menuCam;
            var res = Look.LookViews.ParseSize(Arg("-stillSize"), new Vector2Int(1920, 1080));
            var shot = new Look.OffscreenCapture(res.x, res.y);
            // Stops LateUpdate from stepping, so the poses set here are the ones drawn.
            scripted = true;
            float? saved = held;
            try
            {
                // The shots are named for the menu's current backdrop.
                string station = MenuStage.ShopWanted() ? "shop" : "street";
                var u = Units(shot.Width, shot.Height);
                var box = BoxPixels(shot.Width, shot.Height);
                log.AppendFormat(CultureInfo.InvariantCulture,
                    "{0} {1}x{2}: artboard {3:F1}x{4:F1} units, a unit {5:F4} px; the logo box x {6:F2} y {7:F2} w {8:F2} h {9:F2} px\n",
                    station, shot.Width, shot.Height, u.x, u.y, shot.Height / u.y, box.x, box.y, box.width, box.height);
                // Otherwise a menu caught mid-peel would leave Shown false and no pass drawn.
                outT = 0f; // a scripted frame is not a peeled one, whatever the game is already doing
                foreach (float angle in new float[] { 0f, 45f, 90f })
                {
                    held = angle;
                    string name = station + "_" + shot.Width + "x" + shot.Height + "_" + angle.ToString("0", CultureInfo.InvariantCulture);
                    var alone = shot.Render(cam, false);
                    File.WriteAllBytes(Path.Combine(dir, name + "_alone.png"), alone.EncodeToPNG());
                    maskShot = true; // the composite's mask pass, for measuring
                    // Reset in finally, so a failed render cannot leave later frames drawing the
                    // mask.
                    try { log.Append(Measure(angle, shot.Render(cam, false).GetPixels32(), shot.Width, shot.Height, box, ScanRect(shot.Width, shot.Height))); }
                    finally { maskShot = false; }
                    var ui = shot.Render(cam, true);
                    File.WriteAllBytes(Path.Combine(dir, name + "_ui.png"), ui.EncodeToPNG());
                    Outline(ui, box, new Color32(25, 211, 255, 255)); // the logo box, outlined in cyan
                    File.WriteAllBytes(Path.Combine(dir, name + "_ui_box.png"), ui.EncodeToPNG());
                }
                // The cost of the pass: the mean of 30 renders with the badge, and without it.
                var timer = new System.Diagnostics.Stopwatch();
                var times = new double[2];
                held = 0f;
                for (int state = 0; state < 2; state++)
                {
                    // An outT of 1 makes Shown false, so the second set is drawn without the pass.
                    outT = state == 0 ? 0f : 1f; // with the badge, then with it gone
                    // A first render outside the timer, so one-off setup is not counted.
                    shot.Render(cam, false);
                    timer.Restart();
                    for (int n = 0; n < 30; n++) shot.Render(cam, false);
                    times[state] = timer.Elapsed.TotalMilliseconds / 30;
                }
                outT = 0f;
                log.AppendFormat(CultureInfo.InvariantCulture,
                    "{0}: a picture rendered and read back: {1:F2} ms with the badge, {2:F2} ms without\n",
                    station, times[0], times[1]);
                // '-menuLogoClip' writes one turn, frame by frame at 60 a second, cropped around the box.
                if (Has("-menuLogoClip"))
                {
                    held = null;
                    string clip = Path.Combine(dir, station + "_clip");
                    Directory.CreateDirectory(clip);
                    // A crop a little larger than the box, its left edge and its size kept even.
                    int cl = Mathf.Max(0, Mathf.FloorToInt(box.x - .06f * box.width)) & ~1;
                    int cb = Mathf.Max(0, Mathf.FloorToInt(box.y - .15f * box.height));
                    int cw = Mathf.Min(shot.Width - cl, Mathf.CeilToInt(box.width * 1.12f)) & ~1;
                    int ch = Mathf.Min(shot.Height - cb, Mathf.CeilToInt(box.height * 1.30f)) & ~1;
                    // The crop's y counted from the top, to match the readback's top-down rows.
                    int top = shot.Height - cb - ch;
                    var crop = new Texture2D(cw, ch, TextureFormat.RGB24, false);
                    int frames = Mathf.RoundToInt(TurnSeconds * 60f);
                    // Far past the arrival and StartSeconds, so Pose uses Angle(phase) and no
                    // arrival glint.
                    sinceIn = 100f; // long settled, so only the phase moves the mark
                    outT = 0f;
                    for (int n = 0; n < frames; n++)
                    {
                        // At full speed the phase gains one a second. The 420 frames cover 7 of
                        // phase, two half turns, or one revolution.
                        phase = n / 60f; // the run's phase at this frame
                        var full = shot.Render(cam, false);
                        crop.SetPixels(full.GetPixels(cl, top, cw, ch));
                        crop.Apply(false);
                        File.WriteAllBytes(Path.Combine(clip, "f_" + n.ToString("000", CultureInfo.InvariantCulture) + ".png"), crop.EncodeToPNG());
                    }
                    Destroy(crop);
                    log.AppendFormat(CultureInfo.InvariantCulture,
                        "{0}: one turn, {1} frames of {2}x{3} (from x {4}, y {5} from the top) into {6}\n",
                        station, frames, cw, ch, cl, cb, clip);
                }
                // '-menuLogoArrive' writes the arrival and what follows, ten seconds at 30 a second,
                // logging the pose every third frame, then the peel in six frames.
                if (Has("-menuLogoArrive"))
                {
                    held = null;
                    string arrive = Path.Combine(dir, station + "_arrive");
                    Directory.CreateDirectory(arrive);
                    outT = 1f; // fully gone, so the next step starts a fresh arrival
                    // A dt of 0 only resets, to a sinceIn of -.14 and a phase of 0.
                    Step(true, 0f);
                    const float between = 1f / 30f;
                    int frames = Mathf.RoundToInt(10f * 30f);
                    for (int n = 0; n < frames; n++)
                    {
                        if (n > 0) Step(true, between);
                        var full = shot.Render(cam, true);
                        File.WriteAllBytes(Path.Combine(arrive, "f_" + n.ToString("000", CultureInfo.InvariantCulture) + ".png"), full.EncodeToPNG());
                        if (n % 3 == 0)
                        {
                            var p = Pose();
                            log.AppendFormat(CultureInfo.InvariantCulture,
                                "arrive f {0} t {1:F3}: angle {2:F1} alpha {3:F2} scale {4:F3} glint {5:F2} at {6:F2}\n",
                                n, n / 30f, p.angle, p.alpha, p.scale, p.glint, p.glintX);
                        }
                    }
                    // Six steps of 1/30 are .2 s against a PeelSeconds of .14, so outT reaches 1
                    // on the fifth frame and the sixth is empty.
                    const int peel = 6;
                    for (int n = 0; n < peel; n++)
                    {
                        Step(false, between);
                        var full = shot.Render(cam, true);
                        File.WriteAllBytes(Path.Combine(arrive, "p_" + n.ToString("000", CultureInfo.InvariantCulture) + ".png"), full.EncodeToPNG());
                    }
                    // Puts the badge back to shown before the menu is handed back.
                    outT = 0f;
                    log.AppendFormat(CultureInfo.InvariantCulture,
                        "{0}: the arrival and one turn, {1} frames at 30 a second, and the peel, 6 frames, into {2}\n",
                        station, frames, arrive);
                }
                // Appended, so runs into the same directory accumulate.
                File.AppendAllText(Path.Combine(dir, "badge.txt"), log.ToString());
                Debug.Log("[MenuBadge] shots: " + log.ToString().Replace("\n", "; "));
            }
            finally { shot.Dispose(); held = saved; scripted = false; }
        }

        // Where the mark landed, read back from the mask picture's green channel over the scan rect.
        // The result is measured against the box: its bounds, the gap to the box's left edge, and how
        // far it sits inside the box.
        static string Measure(float angle, Color32[] mask, int w, int h, Rect box, RectInt rect)
        {
            var cols = new float[w];
            var rows = new float[h];
            for (int y = Mathf.Max(0, rect.y); y < Mathf.Min(h, rect.yMax); y++)
                for (int x = Mathf.Max(0, rect.x); x < Mathf.Min(w, rect.xMax); x++)
                {
                    // The readback's rows run top down; the box's run bottom up.
                    float o = Mathf.GammaToLinearSpace(mask[(h - 1 - y) * w + x].g / 255f);
                    if (o > cols[x]) cols[x] = o;
                    if (o > rows[y]) rows[y] = o;
                }
            // Any column or row above .02 counts as covered.
            int left = Array.FindIndex(cols, c => c > .02f), right = Array.FindLastIndex(cols, c => c > .02f);
            int bottom = Array.FindIndex(rows, c => c > .02f), top = Array.FindLastIndex(rows, c => c > .02f);
            if (left < 0 || bottom < 0) return string.Format(CultureInfo.InvariantCulture,
                "  {0:0} degrees: NO BADGE COVERAGE\n", angle);
            // Subpixel bounds from the antialiased rim: a part-covered edge pixel counts by its coverage.
            float xl = left + 1f - cols[left], xr = right + cols[right];
            float yb = bottom + 1f - rows[bottom], yt = top + rows[top];
            return string.Format(CultureInfo.InvariantCulture,
                "  {0:0} degrees: badge x {1:F2}..{2:F2}, y {3:F2}..{4:F2} px; GAP left {5:F2} px "
                + "(its left edge less the column's edge {6:F2}); width {7:F2} of the box's {8:F2}; "
                + "top {9:F2} and bottom {10:F2} px inside the box; middle {11:F2} px below the box's middle\n",
                angle, xl, xr, yb, yt, xl - box.x, box.x, xr - xl, box.width,
                yb - box.y, (box.yMax - yt), (yb + yt) * .5f - box.center.y);
        }

        // A pixel outline of the box, so there is something to look at when the mark is checked.
        static void Outline(Texture2D t, Rect box, Color32 c)
        {
            // r and tp are inclusive, hence the -1.
            int l = Mathf.RoundToInt(box.x), r = Mathf.RoundToInt(box.xMax) - 1;
            int b = Mathf.RoundToInt(box.y), tp = Mathf.RoundToInt(box.yMax) - 1;
            int h = t.height;
            // The box's rows run bottom up, so each y is flipped, as in Measure.
            for (int x = l; x <= r; x++) { Put(t, x, h - 1 - b, c); Put(t, x, h - 1 - tp, c); }
            for (int y = b; y <= tp; y++) { Put(t, l, h - 1 - y, c); Put(t, r, h - 1 - y, c); }
            t.Apply(false);
        }
        /// <summary>
        /// Pixels outside the texture are dropped, so a box past the edge still draws the part
        /// inside.
        /// </summary>
        static void Put(Texture2D t, int x, int y, Color32 c) { if (x >= 0 && y >= 0 && x < t.width && y < t.height) t.SetPixel(x, y, c); }
    }
}
