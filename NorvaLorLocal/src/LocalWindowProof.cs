/*
 * When the process is launched with the -localWindowProof argument, this component renders UI
 * canvases through a hidden orthographic camera into a fixed-size render texture. It also
 * publishes diagnostics predicates for HUD visibility and for whether the window layout matches
 * the capture size. Start waits two frames, then remounts the street HUD surface onto that camera.
 * While enabled, it handles OffscreenCapture's overlay event by painting per-camera tiles, HUD
 * overlays and decorations into a still. OnDestroy releases captures and the framebuffer and
 * clears the diagnostics it set.
 */
using System;
using System.Collections;
using UnityEngine;
using NorvaLor;
using NorvaLor.Look;
using NorvaLor.Online;
using NorvaLor.RiveUI;

namespace NorvaLor.Local
{
    public sealed class LocalWindowProof : MonoBehaviour
    {
        /// <summary>
        /// One cached capture per split-screen camera index, recreated only when that viewport's
        /// pixel size changes.
        /// </summary>
        readonly OffscreenCapture[] captures = new OffscreenCapture[2];
        Vector2Int expected;
        bool mounted;
        Camera canvasCamera;
        RenderTexture framebuffer;

        /// <summary>
        /// Assigned in Start, so static Mount can reach the proof camera.
        /// </summary>
        static LocalWindowProof instance;

        // Publish before HUD_8.6's Instance:
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Diagnostics()
        {
            // Because && binds tighter than ||, a null RiveHudLayer.Instance falls through to the
            // LocalHud check. Otherwise the Rive layer counts as visible if it is flagged visible
            // or its canvas is enabled.
            LocalUiDiagnostics.HudVisible = () => RiveHudLayer.Instance != null
                && (RiveHudLayer.Instance.Visible
                    || (RiveHudLayer.Instance.Surface.Canvas != null
                        && RiveHudLayer.Instance.Surface.Canvas.enabled))
                || LocalHud.Current != null && LocalHud.Current.CanvasVisible;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Requires an exact match among the process arguments.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-localWindowProof") >= 0)
            {
                new GameObject("Local window-size proof").AddComponent<LocalWindowProof>();
            }
        }

        IEnumerator Start()
        {
            instance = this;
            // 1512x982 is passed to ParseSize as the fallback size.
            expected = LookViews.ParseSize(LocalSession.Arg("-stillSize"),
                new Vector2Int(1512, 982));
            LocalUiDiagnostics.CaptureSize = expected;
            framebuffer = new RenderTexture(expected.x, expected.y, 24, RenderTextureFormat.ARGB32)
            {
                name = "Local window canvas proof",
            };
            framebuffer.Create();
            var go = new GameObject("Local window canvas camera");
            go.transform.SetParent(transform);
            canvasCamera = go.AddComponent<Camera>();
            // Disabled so Unity never renders it on its own; canvases only use it as their render
            // camera.
            canvasCamera.enabled = false;
            canvasCamera.targetTexture = framebuffer;
            // Only layer 5, Unity's default UI layer, is drawn.
            canvasCamera.cullingMask = 1 << 5;
            canvasCamera.clearFlags = CameraClearFlags.SolidColor;
            canvasCamera.backgroundColor = Color.clear;
            canvasCamera.orthographic = true;

            // After StreetView has loaded the persisted state in `Awake`,
            // mint the page into this process's solo proof canvas. Besides
            // replacing the desktop-sized screen canvas, this gives interactive
            // HUD controls the same root camera as `LocalHud`; otherwise their
            // `EventSystem` can have no eligible pointer camera even though the
            // zero-size remote proof still renders. Production replaces one full
            // page, never a left/right overlay pair.
            yield return null;
            yield return null;
            var hud = RiveStreetHud.Instance;
            if (hud != null)
            {
                Mount(hud.Layer.Surface, 100);
                // The layer is shown only while a RunManager exists and is not held, and the
                // tuning's oldHud option is off.
                hud.Layer.Visible = RunManager.Instance != null
                    && !RunManager.Instance.Held
                    && !hud.Tuning.oldHud;
                Canvas.ForceUpdateCanvases();
                mounted = true;
            }
            // Evaluated later by the diagnostics. It passes only if the street HUD was mounted and
            // the camera's pixel size equals the capture size. When a LocalSession exists,
            // LocalHud must also report WindowSized.
            LocalUiDiagnostics.WindowLayout = () => mounted
                && canvasCamera.pixelWidth == expected.x
                && canvasCamera.pixelHeight == expected.y
                && (LocalSession.Current == null || (LocalHud.Current != null
                    && LocalHud.Current.WindowSized));
            Debug.Log("[LocalWindow] screen=" + Screen.width + "x" + Screen.height
                + " canvas=" + canvasCamera.pixelWidth + "x" + canvasCamera.pixelHeight
                + " capture=" + expected.x + "x" + expected.y
                + " soloCanvas=" + mounted);
        }

        public static void Mount(RiveSurface surface, int order)
        {
            surface.ShowOnScreen(order);
            // Before Start has run, or after this component is destroyed, the surface keeps
            // whatever canvas ShowOnScreen gave it.
            if (instance == null || instance.canvasCamera == null)
            {
                return;
            }
            surface.Canvas.renderMode = RenderMode.ScreenSpaceCamera;
            surface.Canvas.worldCamera = instance.canvasCamera;
            surface.Canvas.planeDistance = 1f;
            Canvas.ForceUpdateCanvases();
        }

        void OnEnable()
        {
            // Paired with the removal in OnDisable, so the static event never keeps a disabled
            // component.
            OffscreenCapture.OverlayTop += SplitOnto;
        }

        void OnDisable()
        {
            OffscreenCapture.OverlayTop -= SplitOnto;
        }

        /// <summary>
        /// Each camera's normalized viewport rect picks its region. For example, rect (0.5, 0, 0.5,
        /// 1) on a 1512x982 still gives a 756x982 tile written at x 756, y 0.
        /// </summary>
        bool SplitOnto(Texture2D still)
        {
            // Upright texel regions, unlike the two-camera editor sheet.
            var session = LocalSession.Current;
            var hud = LocalHud.Current;
            if (session == null || hud == null || !hud.Ready)
            {
                return false; // base still is already two FULL-aspect views
            }
            for (var v = 0; v < 2; v++)
            {
                var rect = session.Cameras[v].rect;
                var w = Mathf.RoundToInt(still.width * rect.width);
                var h = Mathf.RoundToInt(still.height * rect.height);
                if (captures[v] == null || captures[v].Width != w || captures[v].Height != h)
                {
                    // The previous capture is disposed before a differently sized one replaces it.
                    captures[v]?.Dispose();
                    captures[v] = new OffscreenCapture(w, h);
                }
                var tile = captures[v].Render(session.Cameras[v], false);
                hud.Overlay(v, tile);
                // Texture2D.SetPixels counts from the bottom-left corner, the same origin as
                // viewport rects.
                still.SetPixels(Mathf.RoundToInt(rect.x * still.width), Mathf.RoundToInt(rect.y * still.height),
                    w, h, tile.GetPixels());
            }
            // Decorations are laid out against the whole still, after both tiles are written.
            PanelPainter.OntoStill(still, hud.Decorations(new Vector2(still.width, still.height)));
            return true;  // seat/title frames from hud.Decorations()
        }

        void OnDestroy()
        {
            foreach (var c in captures)
            {
                c?.Dispose();
            }
            LocalUiDiagnostics.WindowLayout = null;
            LocalUiDiagnostics.CaptureSize = null;
            if (framebuffer != null)
            {
                framebuffer.Release();
                Destroy(framebuffer);
            }
            // Guards against clearing the static reference when it already points to a different
            // instance.
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
