using System;
using Rive;
using Rive.Components;
using UnityEngine;

namespace NorvaLor.RiveUI
{
    // One place that knows how to put a Rive file up as something a game screen can
    // hold: the RivePanel's render picture, drawn offscreen rather than on a widget
    // of its own, optionally shown on a fullscreen canvas.
    //
    // The file goes to the widget as a prebuilt File. A scale factor above zero
    // passed to Load goes to the widget before the file is loaded into it.
    public sealed class RiveSurface : IDisposable
    {
        public GameObject Root { get; private set; }
        public RivePanel Panel { get; private set; }
        public RiveWidget Widget { get; private set; }
        public File File { get; private set; }
        public Canvas Canvas { get; private set; }     // set by ShowOnScreen

        // Why the surface was not made, set by Create when it returns null, so a
        // screen can name it rather than the exception leaving the caller.
        public static string CreateError { get; private set; }
        public string Error { get; private set; }

        public bool Ready => Widget != null && Widget.Status == WidgetStatus.Loaded;
        public RenderTexture Texture => Panel != null ? Panel.RenderTexture : null;
        public Artboard Artboard => Ready ? Widget.Artboard : null;
        public StateMachine StateMachine => Ready ? Widget.StateMachine : null;

        // logFailure: set off when the caller does not want the warning that there
        // is no Rive picture this run.
        public static RiveSurface Create(string name, Vector2Int size, bool logFailure = true)
        {
            // Cleared first so a reason left by an earlier failed call is never read as this
            // call's.
            CreateError = null;
            var s = new RiveSurface();
            try
            {
                RiveLog.Install();
                // The panel and its widget go up inactive and are switched on once
                // both are in place.
                s.Root = new GameObject(name, typeof(RectTransform));
                s.Root.SetActive(false);
                // The root outlives scene loads, so only Dispose removes it.
                UnityEngine.Object.DontDestroyOnLoad(s.Root);
                var rt = (RectTransform)s.Root.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(size.x, size.y);

                s.Panel = s.Root.AddComponent<RivePanel>();
                // Nothing advances on its own: the animation only moves when Tick is called.
                s.Panel.UpdateMode = RivePanel.PanelUpdateMode.Manual;  // the Tick below
                s.Panel.DisableEditorPreview = true;

                var wgo = new GameObject("Widget", typeof(RectTransform));
                wgo.transform.SetParent(s.Root.transform, false);
                var wrt = (RectTransform)wgo.transform;
                wrt.anchorMin = Vector2.zero;
                wrt.anchorMax = Vector2.one;
                wrt.offsetMin = wrt.offsetMax = Vector2.zero;
                s.Widget = wgo.AddComponent<RiveWidget>();
                s.Root.SetActive(true);
                return s;
            }
            catch (Exception x)
            {
                CreateError = x.GetType().Name + ": " + x.Message;
                if (logFailure)
                    Debug.LogWarning("[RiveUI] Rive could not start (" + CreateError + "): no Rive picture this run");
                // Dispose copes with a half-built surface because each of its steps checks for
                // null. The caller gets null and reads CreateError.
                s.Dispose();
                return null;
            }
        }

        public bool DrawInTick
        {
            set
            {
                if (Panel == null) return;
                // Only has an effect when the panel's strategy is a RenderTargetStrategy. True
                // picks DrawImmediate and false picks DrawInLateUpdate.
                if (Panel.RenderTargetStrategy is RenderTargetStrategy st)
                    st.DrawTiming = value ? DrawTimingOption.DrawImmediate : DrawTimingOption.DrawInLateUpdate;
            }
        }

        // The surface's layout size in screen pixels; left alone once the surface
        // is shown on a canvas, which sizes it.
        public void SetSize(Vector2Int size)
        {
            if (Panel != null && Canvas == null)
                Panel.SetDimensions(new Vector2(size.x, size.y));
        }

        public Vector2Int Size
        {
            get
            {
                if (Panel == null) return Vector2Int.zero;
                // Rounded from the container's float rect, so a width of 1919.6 reads as 1920.
                var r = Panel.WidgetContainer.rect;
                return new Vector2Int(Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height));
            }
        }

        // A file asked for: a bare name fetched from the Rive folder in
        // StreamingAssets, a path as given.
        public static string PathOf(string nameOrPath)
        {
            // A slash of either kind makes it a path, resolved against the current directory. A
            // bare "menu.riv" becomes StreamingAssets/Rive/menu.riv.
            if (nameOrPath.IndexOf('/') >= 0 || nameOrPath.IndexOf('\\') >= 0)
                return System.IO.Path.GetFullPath(nameOrPath);
            return System.IO.Path.Combine(Application.streamingAssetsPath, "Rive", nameOrPath);
        }

        // Whether the file is where PathOf puts it.
        public static bool FileExists(string nameOrPath)
        {
            // PathOf can throw on a name with invalid path characters, and that counts as absent.
            try { return !string.IsNullOrEmpty(nameOrPath) && System.IO.File.Exists(PathOf(nameOrPath)); }
            catch (Exception) { return false; }
        }

        // A file a screen names: read whole, checked for the RIVE header, and not
        // kept open; null with the reason in error when it cannot be used.
        public static byte[] ReadFile(string nameOrPath, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(nameOrPath)) { error = "no file named"; return null; }
            string path = PathOf(nameOrPath);
            try
            {
                if (!System.IO.File.Exists(path)) { error = "no file at " + path; return null; }
                byte[] bytes = System.IO.File.ReadAllBytes(path);
                // The first four bytes must be ASCII "RIVE". A file shorter than four bytes is
                // rejected, not read past its end.
                if (bytes.Length < 4 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'V' || bytes[3] != 'E')
                {
                    error = path + " is not a Rive file (" + bytes.Length + " bytes, no RIVE header)";
                    return null;
                }
                return bytes;
            }
            catch (Exception e) { error = path + " not read: " + e.Message; return null; }
        }

        // Load the file into the widget. alignment is how it sits when its
        // proportion within the surface is not the surface's.
        public bool Load(byte[] bytes, string label, string artboard = null, string stateMachine = null,
            Fit fit = Fit.Layout, Alignment? alignment = null, LayoutScalingMode scaling = LayoutScalingMode.ReferenceArtboardSize,
            bool logFailure = true, float scaleFactor = 1f)
        {
            // Kept in a field because Fail reads it.
            logLoadFailure = logFailure;
            // Cleared so a successful load leaves no reason from an earlier one.
            Error = null;
            if (Widget == null) return Fail(label, "no widget");
            if (bytes == null) return Fail(label, "no bytes");
            // The calls that fail saying why, gathered across the load, so a failure
            // says what Rive reported as well.
            using (var gather = RiveLog.Gather())
            {
                try
                {
                    // Rive's native library asks RiveFonts for each asset the file
                    // points at outside itself while it loads the file.
                    RiveFonts.BeginFile(label);
                    File file;
                    // EndFile runs even when File.Load throws, so the next file does not start
                    // inside this one's scope.
                    try { file = File.Load(bytes, RiveFonts.LoadAsset); }
                    finally { RiveFonts.EndFile(); }
                    // On any failure File keeps the previously loaded file.
                    if (file == null) return Fail(label, "Rive could not read it" + Said(gather));
                    Widget.Fit = fit;
                    Widget.Alignment = alignment ?? Alignment.Center;
                    Widget.ScalingMode = scaling;
                    // The art's own size in its own units, read from an artboard
                    // opened only for it.
                    using (var art = string.IsNullOrEmpty(artboard) ? file.Artboard(0) : file.Artboard(artboard))
                        if (art != null) OriginalSize = new Vector2(art.Width, art.Height);
                    // Zero or below leaves the widget's scale factor as it was.
                    if (scaleFactor > 0f)
                        Widget.ScaleFactor = scaleFactor;
                    Widget.Load(file, artboard, stateMachine);
                    if (Widget.Status != WidgetStatus.Loaded)
                    {
                        // Only the new file is released; File still holds the previous one.
                        file.Dispose();
                        return Fail(label, "the widget did not load it (status " + Widget.Status + ")" + Said(gather));
                    }
                    // The old file is released only after the new one has loaded.
                    File?.Dispose();
                    File = file;
                    // The words the file was published with before they lost their
                    // quotation marks, named once and told to the log.
                    QuotedNames = RiveOldWords.Names(bytes);
                    if (QuotedNames.Count > 0)
                        Debug.Log("[RiveUI] " + label + " was published before the words lost their quotation marks: "
                            + string.Join(", ", QuotedNames) + " sent with the marks, so its fixed comparisons still match (RiveOldWords)");
                }
                catch (Exception e)
                {
                    return Fail(label, e.GetType().Name + ": " + e.Message + Said(gather));
                }
            }
            return true;
        }

        // What the gathered calls said that failed; empty when nothing said.
        static string Said(RiveLog.Scope s) { return s.Text.Length > 0 ? "; Rive: " + s.Text : ""; }

        bool logLoadFailure = true;

        bool Fail(string label, string why)
        {
            Error = why;
            if (logLoadFailure)
                Debug.LogWarning("[RiveUI] " + label + " not loaded: " + why);
            return false;
        }

        public void Tick(float seconds)
        {
            // Does nothing until a file is loaded, so time passed before then is not caught up.
            if (Panel != null && Ready) Panel.Tick(seconds);
        }

        // The art's own size in its own units, as the file reads it: read in Load
        // (zero before one is loaded).
        public Vector2 OriginalSize { get; private set; }

        public System.Collections.Generic.HashSet<string> QuotedNames { get; private set; } = new System.Collections.Generic.HashSet<string>();

        // Composite this surface's current frame over a still RGB24 bitmap of the
        // same size, flipped if asked.
        public bool OverlayOnto(Texture2D still, bool flip = false)
        {
            if (!ReadBack(out var rivePic) || still == null) return false;
            // Sizes must match exactly. The read-back is RGBA32 while the still is RGB24.
            if (rivePic.width != still.width || rivePic.height != still.height) return false;
            // The composite walks the still's raw buffer as RGB24.
            if (still.format != TextureFormat.RGB24) return false;
            // The still's CPU data is changed in place. It reaches the GPU only once the caller
            // applies the texture.
            RiveOverlay.Composite(still.GetRawTextureData<byte>(),
                rivePic.GetRawTextureData<byte>(),
                still.width, still.height, flip);
            return true;
        }

        Texture2D readBack;

        // The current frame as a Texture2D (the surface's own, recreated when its size changes).
        public bool ReadBack(out Texture2D picture)
        {
            picture = null;
            var rt = Texture;
            if (rt == null || !Ready) return false;
            // One texture is reused, so the returned picture is overwritten by the next ReadBack
            // and is destroyed by Dispose. Callers must not keep or destroy it.
            if (readBack == null || readBack.width != rt.width || readBack.height != rt.height)
            {
                if (readBack != null) UnityEngine.Object.Destroy(readBack);
                // Created linear, so pixel values are kept as read without colour-space
                // conversion.
                readBack = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false, true) { name = "RiveReadBack" };
            }
            // The active render texture is restored afterwards so later drawing is not sent into
            // this surface's target.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            // Only the CPU copy is filled, with no Apply. That is enough for OverlayOnto, which
            // reads raw data.
            readBack.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
            RenderTexture.active = previous;
            picture = readBack;
            return true;
        }

        // Put the surface on the screen over what is behind: a fullscreen overlay
        // canvas at this sorting order, with a canvas renderer to show it.
        public void ShowOnScreen(int sortingOrder = 100)
        {
            // A second call does nothing, and so does a call after Dispose.
            if (Root == null || Canvas != null) return;
            var cgo = new GameObject("RiveCanvas", typeof(RectTransform));
            UnityEngine.Object.DontDestroyOnLoad(cgo);
            Canvas = cgo.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.sortingOrder = sortingOrder;
            cgo.AddComponent<UnityEngine.UI.CanvasScaler>().uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ConstantPixelSize;
            // Local values are kept on reparenting, then the anchors stretch the root over the
            // whole canvas.
            Root.transform.SetParent(cgo.transform, false);
            var rt = (RectTransform)Root.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var rend = Root.AddComponent<RiveCanvasRenderer>();
            // The overlay takes no pointer input, so clicks reach what lies behind it.
            rend.PointerInputMode = PointerInputMode.DisablePointerInput;
        }

        public void Dispose()
        {
            DrawInTick = false;
            if (readBack != null) { UnityEngine.Object.Destroy(readBack); readBack = null; }
            if (Canvas != null) { UnityEngine.Object.Destroy(Canvas.gameObject); Canvas = null; }
            // Unity destroys objects at the end of the frame, so they remain until then.
            if (Root != null) UnityEngine.Object.Destroy(Root);
            File?.Dispose();
            File = null;
            Root = null; Panel = null; Widget = null;
        }
    }
}
