using System;
using System.Diagnostics;
using System.Globalization;
using NorvaLor.Look;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Menu
{
    /// The wipe between two parts.
    [DefaultExecutionOrder(970)]
    public sealed class PictureWipe : MonoBehaviour
    {
        public const float Seconds = 0.38f;
        public const float TiltRadians = 1.361357f;
        public const float FromX = -280f;
        public const float ToX = 300f;
        public const float EaseX1 = 0.215f;
        public const float EaseY1 = 0.610f;
        public const float EaseX2 = 0.355f;
        public const float EaseY2 = 1.000f;
        public const int TapeLagFrames = 0;

        // Makes the screen that shows the wipe.
        public static System.Func<IWipeScreen> ScreenFactory;

        // The picture's size as an artboard, in units.
        public static Func<Vector2> Units;

        // When set, the size the old picture is captured at, off the window's
        // own device.
        public static Func<Vector2Int> FrozenSize;

        /// While true, captures are left without the old picture.
        public static bool Suppressed;

        private static PictureWipe instance;
        private Camera cam;
        private Texture2D frozen;
        private Texture FrozenTexture => frozenRT != null ? (Texture)frozenRT : frozen;
        private bool running;
        private float startClock;
        private int startFrame;
        private float t;

        /// How many wipes have run, for logging.
        public static int Count { get; private set; }

        private IWipeScreen screen;
        private OffscreenCapture windowCapture;
        private Vector2Int windowCaptureSize;
        private RenderTexture frozenRT;

        /// The wipe now moving.
        public static PictureWipe Current => instance != null && instance.running ? instance : null;
        public static bool Running => Current != null;
        public float Time => t;
        public Camera Camera => cam;
        public Texture2D Frozen => frozen;
        public int StartFrame => startFrame;

        /// Wipes off the old picture and paints the new one as it goes. false
        /// when there is no camera.
        public static bool Run(Camera camera)
        {
            if (camera == null) return false;
            if (instance == null)
            {
                var go = new GameObject("PictureWipe");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<PictureWipe>();
            }
            return instance.Begin(camera);
        }

        // Everything the wipe needs is prepared BEFORE the live picture goes:
        // the wipe's screen loads in and hides, and the off-screen buffers are
        // made, so that beginning the wipe is one capture and the first frame.
        private int warmLeft;

        public static void Warm(Camera camera)
        {
            // Batch mode and a forced size take Begin's readback path, which keeps no window
            // buffer.
            if (camera == null || Application.isBatchMode || FrozenSize != null) return;
            if (instance == null)
            {
                var go = new GameObject("PictureWipe");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<PictureWipe>();
            }
            instance.WarmUp(camera);
        }

        private void WarmUp(Camera camera)
        {
            if (running) return;
            var clock = Stopwatch.StartNew();
            if (screen == null && ScreenFactory != null)
            {
                try { screen = ScreenFactory(); }
                catch (Exception e)
                {
                    Debug.LogWarning("[Menu] the wipe has no screen: " + e.Message);
                    screen = null;
                }
            }
            if (screen != null) screen.Warm();
            // The screen hides again three frames on; the capture buffers are
            // made now.
            warmLeft = 3;
            // The picture is only logged. The point is that windowCapture now exists at window
            // size for Begin to reuse.
            var picture = FreezeWindow(camera);
            Debug.Log("[Menu] the picture wipe is warm: " + picture.width + "x" + picture.height +
                      " frozen picture, drawer " + (screen != null ? "made" : "none") + ", " +
                      clock.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
        }

        private RenderTexture FreezeWindow(Camera camera)
        {
            // At least 16 pixels a side, even for a zero-sized window.
            var size = new Vector2Int(Mathf.Max(16, Screen.width), Mathf.Max(16, Screen.height));
            if (windowCapture == null || windowCaptureSize != size)
            {
                windowCapture?.Dispose();
                windowCapture = new OffscreenCapture(size.x, size.y);
                windowCaptureSize = size;
            }
            return windowCapture.RenderEncoded(camera);
        }

        private bool Begin(Camera camera)
        {
            // Off the window's own device, unless in batch mode, with a forced
            // size, or while a wipe already runs.
            if (!Application.isBatchMode && FrozenSize == null && !running)
            {
                // First, so the frozen pixels are never this part's own picture.
                if (frozen != null) { Destroy(frozen); frozen = null; }

                var clock = Stopwatch.StartNew();
                // The frozen picture stays on the card: no readback.
                frozenRT = FreezeWindow(camera);
                this.cam = camera;
                BeginRunning();
                Debug.Log("[Menu] wipe " + Count + ": the old picture drawn and the wipe begun in " +
                    clock.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms");
                return true;
            }
            frozenRT = null;

            // Batch mode without a forced size captures at 1920x1080.
            var size = (Application.isBatchMode || FrozenSize != null)
                ? (FrozenSize != null ? FrozenSize() : new Vector2Int(1920, 1080))
                : new Vector2Int(Screen.width, Screen.height);
            size.x = Mathf.Max(16, size.x);
            size.y = Mathf.Max(16, size.y);
            using (var capture = new OffscreenCapture(size.x, size.y))
            {
                // While a wipe runs, the camera stays the wiping one during this capture. LayOver
                // matches only that camera, so it can still lay the running wipe's old picture in.
                this.cam = running ? this.cam : camera;
                var picture = capture.Render(camera, false);
                // Remade only on a size change, since SetPixelData fills a texture of this exact
                // size.
                if (frozen == null || frozen.width != picture.width || frozen.height != picture.height)
                {
                    if (frozen != null) Destroy(frozen);
                    // RGB24, three bytes a pixel, is the layout Composite and LayOver assume.
                    frozen = new Texture2D(picture.width, picture.height, TextureFormat.RGB24, false, false)
                    {
                        name = "PictureWipeFrozen", wrapMode = TextureWrapMode.Clamp,
                    };
                }
                frozen.SetPixelData(picture.GetRawTextureData<byte>(), 0);
                frozen.Apply(updateMipmaps: false);
            }
            this.cam = camera;
            BeginRunning();
            return true;
        }

        private void BeginRunning()
        {
            running = true;
            startClock = UiClock.Now;
            startFrame = UnityEngine.Time.frameCount;
            t = 0f;
            Count++;
            if (!Application.isBatchMode && ScreenFactory != null && screen == null)
            {
                try { screen = ScreenFactory(); }
                catch (Exception e)
                {
                    Debug.LogWarning("[Menu] the wipe has no screen: " + e.Message);
                    screen = null;
                }
            }
            // The first frame at once: the old menu is gone from this frame,
            // so no frame ever shows it writing itself.
            Draw();
        }

        // Late in the frame, so the cameras have rendered.
        private void LateUpdate()
        {
            if (!running)
            {
                // Counts down only while no wipe runs, so the screen hides on the third idle
                // frame.
                if (warmLeft > 0 && --warmLeft == 0) screen?.Hide();
                return;
            }
            // Clamped so a clock stepping back never gives negative time.
            t = Mathf.Max(0f, UiClock.Now - startClock);
            // Stop comes before Draw, so no frame is drawn at or past Seconds.
            if (Done(t)) { Stop(); return; }
            Draw();
        }

        private void Draw()
        {
            if (screen == null) return;
            Vector2 units = UnitsFor(Screen.width, Screen.height);
            // For example, a 2160-high window on a 1080-high artboard gives 2 pixels a unit.
            float pixelsPerUnit = Screen.height / units.y;
            // The edge's x at the artboard's top and bottom rows, in pixels.
            screen.Show(FrozenTexture,
                pixelsPerUnit * EdgeUnits(t, units, 0f),
                pixelsPerUnit * EdgeUnits(t, units, units.y));
        }

        private static bool Done(float time) => time >= Seconds;

        /// Ends the wipe and lets go of the old picture.
        public void Stop()
        {
            running = false;
            screen?.Hide();
            if (frozen != null) { Destroy(frozen); frozen = null; }
            frozenRT = null;
            cam = null;
        }

        private void OnDestroy()
        {
            if (frozen != null) Destroy(frozen);
            windowCapture?.Dispose();
            screen?.Dispose();
            if (instance == this) instance = null;
        }

        /// Puts the frozen old picture under every interface pass.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            OffscreenCapture.UnderInterface = LayOver;
        }

        /// Lays the old picture over a capture of the wiping camera; false when
        /// there is nothing to lay over.
        private static bool LayOver(Camera c, Texture2D picture)
        {
            var wipe = Current;
            // Only the wiping camera's RGB24 captures are overlaid. The on-card path leaves frozen
            // null, so it never overlays here.
            if (wipe == null || Suppressed || c == null || c != wipe.cam || wipe.frozen == null
                || picture == null || picture.format != TextureFormat.RGB24)
                return false;
            Vector2 units = UnitsFor(picture.width, picture.height);
            Composite(picture.GetRawTextureData<byte>(), picture.width, picture.height,
                wipe.frozen.GetRawTextureData<byte>(), wipe.frozen.width, wipe.frozen.height,
                wipe.t, units);
            return true;
        }

        /// Where the wipe stands now: the picture as of `time` seconds.
        public static void Composite(
            NativeArray<byte> dst, int w, int h,
            NativeArray<byte> old, int ow, int oh,
            float time, Vector2 units)
        {
            float scale = h / units.y;
            // At equal sizes each row's old tail is copied byte for byte. Otherwise the old
            // picture is sampled nearest-neighbour.
            bool same = ow == w && oh == h;
            for (int row = 0; row < h; row++)
            {
                // Raw texture rows run bottom-up, but the edge is measured in units from the
                // artboard's top. fromTop turns one into the other.
                int fromTop = h - 1 - row;
                int firstOld = Mathf.Clamp(
                    Mathf.CeilToInt(scale * EdgeUnits(time, units, (fromTop + 0.5f) / scale) - 0.5f), 0, w);
                if (firstOld >= w) continue;
                int at = row * w * 3;
                if (same)
                {
                    NativeArray<byte>.Copy(old, at + firstOld * 3, dst, at + firstOld * 3, (w - firstOld) * 3);
                    continue;
                }
                int srcRow = Mathf.Clamp((int)((row + 0.5f) * oh / h), 0, oh - 1) * ow * 3;
                for (int col = firstOld; col < w; col++)
                {
                    int sc = Mathf.Clamp((int)((col + 0.5f) * ow / w), 0, ow - 1) * 3;
                    dst[at + col * 3] = old[srcRow + sc];
                    dst[at + col * 3 + 1] = old[srcRow + sc + 1];
                    dst[at + col * 3 + 2] = old[srcRow + sc + 2];
                }
            }
        }

        /// The artboard in units — when none is given, 1080 high at the
        /// picture's aspect.
        private static Vector2 UnitsFor(int width, int height)
        {
            Vector2 u = Units != null ? Units() : Vector2.zero;
            // Both sides must exceed 1; otherwise the picture's aspect at 1080 high is used, so
            // 1280x1024 gives 1350x1080.
            return u.x > 1f && u.y > 1f
                ? u
                : new Vector2(1080f * width / Mathf.Max(1, height), 1080f);
        }

        /// A common timing curve, evaluated: how far along a wipe is `u`.
        public static float Ease(
            float u,
            float x1 = EaseX1, float y1 = EaseY1, float x2 = EaseX2, float y2 = EaseY2)
        {
            // Also catches NaN, which gives 0.
            if (!(u > 0f)) return 0f;
            if (u >= 1f) return 1f;
            // Solves x(s) = u for the curve's parameter by Newton steps from s = u, then returns
            // y(s).
            double s = u;
            for (int i = 0; i < 8; i++)
            {
                double f = Bez(s, x1, x2) - u;
                if (Math.Abs(f) < 1e-7) return (float)Bez(s, y1, y2);
                double d = BezD(s, x1, x2);
                // A flat slope would throw s far off, so bisection takes over.
                if (Math.Abs(d) < 1e-6) break;
                s -= f / d;
            }
            // Bisection over [0, 1] needs x(s) to rise throughout, which holds when x1 and x2 lie
            // in [0, 1]. Forty halvings narrow s to about 1e-12.
            double lo = 0.0, hi = 1.0;
            s = u;
            for (int i = 0; i < 40; i++)
            {
                double fx = Bez(s, x1, x2);
                if (Math.Abs(fx - u) < 1e-7) break;
                if (fx < u) lo = s; else hi = s;
                s = 0.5 * (lo + hi);
            }
            return (float)Bez(s, y1, y2);
        }

        /// <summary>
        /// One coordinate of a cubic Bezier from 0 to 1 with control values a and b, in powers of
        /// s. BezD is its derivative.
        /// </summary>
        private static double Bez(double s, double a, double b) => ((1 - 3 * b + 3 * a) * s + (3 * b - 6 * a)) * s * s + 3 * a * s;
        private static double BezD(double s, double a, double b) => 3 * (1 - 3 * b + 3 * a) * s * s + 2 * (3 * b - 6 * a) * s + 3 * a;

        /// Where the divide's middle is, in artboard units from the left.
        public static float TapeMiddle(float time, float width)
        {
            float u = Ease(Mathf.Clamp01(time / Seconds));
            // Eases the middle from FromX to width + 300. The 580 is ToX - FromX and has to move
            // with them. On a 1920-wide artboard the middle runs from -280 to 2220.
            return u * width + FromX + 580f * u;
        }

        public static float EdgeUnits(float time, Vector2 units, float y)
            => TapeMiddle(time, units.x) + (y - units.y * 0.5f) / Mathf.Tan(TiltRadians);

        public static int FirstOldColumn(float time, Vector2 units, int w, int h, int fromTop)
        {
            float scale = h / units.y;
            return Mathf.Clamp(Mathf.CeilToInt(scale * EdgeUnits(time, units, (fromTop + 0.5f) / scale) - 0.5f), 0, w);
        }
    }
}
