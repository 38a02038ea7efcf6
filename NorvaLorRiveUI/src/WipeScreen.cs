using System;
using NorvaLor.Menu;
using UnityEngine;
using UnityEngine.UI;

namespace NorvaLor.RiveUI
{
    // The answer to IWipeScreen: one canvas in screen space with the frozen
    // bitmap laid over the whole screen as a graphic whose mesh has slanted
    // left edge, a fixed four-vertex mesh.
    public sealed class WipeScreen : IWipeScreen
    {
        /// <summary>
        /// Below RiveSurface.ShowOnScreen's default of 100, so a surface shown at its default order
        /// draws above the wipe.
        /// </summary>
        public const int SortingOrder = 90;

        readonly Canvas canvas;
        readonly WipeGraphic graphic;
        Texture2D warmTex;

        /// <summary>
        /// Runs after the first scene has loaded, and from then on PictureWipe builds its screens
        /// here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            PictureWipe.ScreenFactory = () => new WipeScreen();
        }

        WipeScreen()
        {
            var go = new GameObject("WipeCanvas", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(go);
            canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            go.AddComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            var img = new GameObject("Frozen", typeof(RectTransform));
            img.transform.SetParent(go.transform, false);
            var rt = (RectTransform)img.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            graphic = img.AddComponent<WipeGraphic>();
            // The wipe never catches clicks meant for the screen beneath.
            graphic.raycastTarget = false;
            // Starts hidden until Show or Warm.
            canvas.enabled = false;
        }

        public void Show(Texture frozen, float xTop, float xBottom)
        {
            graphic.color = Color.white;        // the frozen frame, full strength
            graphic.Set(frozen, xTop, xBottom);
            if (!canvas.enabled) canvas.enabled = true;
        }

        // Draws the wipe once with a transparent one-pixel picture while nothing
        // is visible, so the first real wipe does not pay for the first draw.
        public void Warm()
        {
            if (warmTex == null)
            {
                warmTex = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "WipeWarm" };
                warmTex.SetPixel(0, 0, new Color(0, 0, 0, 0));
                // Made non-readable, so the CPU copy of the one pixel is freed.
                warmTex.Apply(false, true);
            }
            graphic.color = new Color(1f, 1f, 1f, 0f);  // nothing shows even if a frame is struck
            // With both x at zero the mesh covers the whole rect, so warming draws at full-screen
            // size.
            graphic.Set(warmTex, 0f, 0f);
            canvas.enabled = true;
        }

        public void Hide()
        {
            // Also true after Dispose, since a destroyed Unity object compares equal to null.
            if (canvas == null) return;
            canvas.enabled = false;
            graphic.color = Color.white;                // back for the next Show
            // Drops the reference to the frozen frame and leaves an empty mesh.
            graphic.Set(null, 0f, 0f);
        }

        public void Dispose()
        {
            if (canvas != null) UnityEngine.Object.Destroy(canvas.gameObject);
        }
    }

    // A full-rect graphic whose left edge is slanted: xTop and xBottom are the x
    // where that edge crosses the top and bottom of the rect; the right edge is
    // the rect's, or the slanted edge where it lies beyond it.
    public sealed class WipeGraphic : MaskableGraphic
    {
        Texture tex;
        float xTop, xBottom;

        public override Texture mainTexture => tex != null ? tex : s_WhiteTexture;

        public void Set(Texture t, float top, float bottom)
        {
            tex = t;
            xTop = top;
            xBottom = bottom;
            SetMaterialDirty();     // the material carries the texture the shader samples
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // With no texture the mesh stays empty, even though mainTexture falls back to white.
            if (tex == null) return;
            var r = rectTransform.rect;
            float w = r.width, h = r.height;
            if (w <= 0 || h <= 0) return;
            // Both crossings at or past the right edge means the picture has been wiped off
            // entirely.
            if (xTop >= w && xBottom >= w) return;      // nothing of the picture left to show
            // four vertices: top left, top right, bottom right, bottom left
            var c = Color.white;
            void V(float x, float yFromTop)
            {
                float yb = h - yFromTop;                // the mesh works in bottom-left origin
                // UV is the vertex's own fraction of the rect, so each visible pixel sits where it
                // would at full size. With w=1920 and xTop=960, the top-left u is 0.5.
                vh.AddVert(new Vector3(r.xMin + x, r.yMin + yb), c, new Vector2(x / w, yb / h));
            }
            V(xTop, 0);
            // Where the slant lies past the right edge, that corner sits on the slant, so that row
            // has zero width instead of turning the quad over. With xTop=2000 and w=1920, both top
            // vertices sit at 2000.
            V(Mathf.Max(w, xTop), 0);
            V(Mathf.Max(w, xBottom), h);
            V(xBottom, h);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(0, 2, 3);
        }
    }
}
