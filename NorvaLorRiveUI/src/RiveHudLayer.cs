/*
 * Puts a Rive HUD file on screen, or over off-screen stills in batch mode, as one layer that
 * persists across scene loads. Start reads and loads the file into a RiveSurface, keeps it on a
 * new GameObject, and hooks OverlayOnto into OffscreenCapture so captured stills get the HUD drawn
 * on them. On any failure it records the reason in Failed and returns null, leaving the old HUD in
 * place. The layer advances the surface itself in LateUpdate unless Driven is set, in which case
 * the host must call Advance. RiveHudOrderCheck sets a health number through the host's sink
 * before chosen advances, then counts cyan pixels read back over three frames to see in which
 * frame the change shows.
 */
using System;
using System.Globalization;
using UnityEngine;
using Rive;
using Rive.Components;
using NorvaLor.Look;

namespace NorvaLor.RiveUI
{
    /// <summary>
    /// Its LateUpdate runs ahead of scripts left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class RiveHudLayer : MonoBehaviour
    {
        public static RiveHudLayer Instance { get; private set; }
        /// <summary>
        /// Holds the reason from the last failed Start. It is cleared at the start of each attempt,
        /// but not when an existing layer is returned.
        /// </summary>
        public static string         Failed   { get; private set; }

        public RiveSurface Surface { get; private set; }
        public RiveBinding Binding { get; private set; }

        /// <summary>
        /// Clock is the sum of every step passed to Advance, in seconds. LastTickMs is the wall
        /// time of the last Surface.Tick alone.
        /// </summary>
        public double Clock      { get; private set; }
        public double LastTickMs { get; private set; }

        public const string DefaultFile = "hud.riv";

        readonly System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
        int ticks;
        float lastStep;

        public static RiveHudLayer Start(string file, Vector2Int stillSize,
                                         string artboard = null, Fit fit = Fit.Layout,
                                         Alignment? alignment = null, float scaleFactor = 1.2f)
        {
            // A second call returns the running layer and ignores all its arguments, including a
            // different file.
            if (Instance != null) return Instance;
            Failed = null;

            byte[] bytes = RiveSurface.ReadFile(file, out string whyUnread);
            // Warns only when the file exists but can't be read; a missing file is logged at info
            // level.
            if (bytes == null) return Fail($"HUD file {file}: {whyUnread}", RiveSurface.FileExists(file));

            RiveSurface surface = RiveSurface.Create("RiveHud", stillSize, false);
            if (surface == null) return Fail($"Rive could not start ({RiveSurface.CreateError})");
            if (!surface.Load(bytes, $"HUD file {file}", artboard, null, fit, alignment,
                              LayoutScalingMode.ConstantPixelSize, false, scaleFactor))
            {
                // The surface is disposed here because no layer will ever own it.
                string e = surface.Error; surface.Dispose();
                return Fail($"HUD file {file} not loaded: {e}");
            }
            // In batch mode there is no screen, so the surface is used only through the overlay
            // hook.
            if (!Application.isBatchMode) surface.ShowOnScreen(100);

            GameObject go = new GameObject("RiveHudLayer");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<RiveHudLayer>();
            Instance.Surface = surface;
            Instance.Binding = RiveBinding.For(surface);
            Instance.FileName = file;
            // Prefers the artboard's original height; a zero or negative OriginalSize.y falls back
            // to the artboard's current height.
            Instance.ArtboardHeight = surface.OriginalSize.y > 0f ? surface.OriginalSize.y
                                     : surface.Artboard.Height;
            // This replaces any overlay hook already set. OnDestroy clears it only while it still
            // points at this layer.
            OffscreenCapture.Overlay = Instance.OverlayOnto;
            Debug.Log($"[RiveUI] HUD {file}: artboard {surface.Artboard.Name} " +
                      $"{surface.Artboard.Width}x{surface.Artboard.Height}, panel " +
                      $"{surface.Size.x}x{surface.Size.y}" +
                      (Application.isBatchMode ? ", laid over the off-screen stills" : ", on screen"));
            return Instance;
        }

        static RiveHudLayer Fail(string why, bool warn = true)
        {
            Failed = why;
            // Reports how the old Hud stands, so the log shows which HUD the player actually sees.
            string line = $"[RiveUI] no Rive HUD: {why}; the old HUD stays ({OldHudState()})";
            if (warn) Debug.LogWarning(line); else Debug.Log(line);
            return null;
        }

        public static string OldHudState()
        {
            Hud old = FindAnyObjectByType<Hud>();
            return old == null ? "no Hud component in this scene"
                : $"Hud on {old.gameObject.name}" + (old.isActiveAndEnabled ? ", enabled" : ", NOT enabled")
                + (Hud.RiveHudUp ? ", debug line only" : ", drawing all of it");
        }

        public string FileName       { get; private set; }
        public float  ArtboardHeight { get; private set; }

        // Until the host drives the surface, the layer advances itself once per frame.
        public bool Driven { get; set; }

        /// <summary>
        /// The flag also gates OverlayOnto, so a hidden HUD is left off stills as well as off the
        /// canvas.
        /// </summary>
        bool visible = true;
        public bool Visible
        {
            get => visible;
            set
            {
                visible = value;
                if (Surface != null && Surface.Canvas != null) Surface.Canvas.enabled = value;
            }
        }

        public float ScaleFactor
        {
            get => Surface != null && Surface.Widget != null ? Surface.Widget.ScaleFactor : 1f;
            // Non-positive values are ignored, and so is any value when there is no widget; the
            // getter then reports 1.
            set { if (Surface != null && Surface.Widget != null && value > 0f) Surface.Widget.ScaleFactor = value; }
        }

        void LateUpdate()
        {
            // When Driven is set, the surface stands still unless the host calls Advance.
            if (!Driven) Advance(UiClock.Step());
        }

        public void Advance(float dt)
        {
            // The stopwatch brackets only Surface.Tick, so LastTickMs leaves out the bookkeeping
            // below.
            watch.Restart();
            Surface.Tick(dt);
            watch.Stop();
            LastTickMs = watch.Elapsed.TotalMilliseconds;
            Clock += dt; ticks++; lastStep = dt;
        }

        bool OverlayOnto(Texture2D still)
        {
            // Any exception is logged and turned into false, so the capture still gets its still
            // without the HUD.
            try { return visible && Surface != null && Surface.OverlayOnto(still, false); }
            catch (Exception e) { Debug.LogWarning($"[RiveUI] HUD not laid over the still: {e.Message}"); return false; }
        }

        void OnApplicationQuit() => Debug.Log($"[RiveUI] HUD advanced {ticks} times, {Clock.ToString("0.000", CultureInfo.InvariantCulture)} s " +
                                          $"in all, last step {lastStep.ToString("0.00000", CultureInfo.InvariantCulture)} s");

        void OnDestroy()
        {
            // The cast builds a delegate from this instance's method. Delegate equality compares
            // target and method, so a hook set by another layer is left in place.
            if (OffscreenCapture.Overlay == (Func<Texture2D, bool>)OverlayOnto) OffscreenCapture.Overlay = null;
            Surface?.Dispose(); Surface = null;
            // Clears Instance only if it is this component, so destroying a second copy leaves the
            // live layer registered.
            if (Instance == this) Instance = null;
        }
    }

    public sealed class RiveHudOrderCheck : MonoBehaviour
    {
        RiveStreetHud host;
        HudHandle   health;
        string      outDir;
        OffscreenCapture capture;

        void Start()
        {
            host = RiveStreetHud.Instance;
            // Without a host, or without a number named "health", the check removes itself and
            // does nothing.
            if (host == null) { Destroy(this); return; }
            health = host.Sink.Resolve("health", HudKind.Number);
            if (health.IsMissing) { Debug.Log("[HUD] order check: the file has no number \"health\" (run it with -hud quick_start_health_bar.riv)"); Destroy(this); return; }
            string[] args = Environment.GetCommandLineArgs();
            int o = Array.IndexOf(args, "-autopilotOut");
            // The argument after -autopilotOut names a folder for the PNGs. If the flag or its
            // value is absent, none are written.
            outDir = o >= 0 && o + 1 < args.Length ? args[o + 1] : null;
            host.BeforeAdvance += Before;
            StartCoroutine(Read());
        }

        int start = -1;
        /// <summary>
        /// The first frame count seen becomes step 0, and later steps are offsets from it. For
        /// example, a start of 120 and a frame count of 151 give step 31.
        /// </summary>
        int Step(int frames) { if (start < 0) start = frames; return frames - start; }

        void Before(int frames)
        {
            int n = Step(frames);
            // Step 0 fills the bar and step 31 empties it, both before that frame's advance.
            if (n == 0) host.Sink.SetNumber(health, 100f);
            if (n == 31) host.Sink.SetNumber(health, 0f);
        }

        readonly long[] sums = new long[3];                  // A, B, C
        System.Collections.IEnumerator Read()
        {
            WaitForEndOfFrame end = new WaitForEndOfFrame();
            for (;;)
            {
                yield return end;
                if (start < 0) continue;
                // Counts steps from start using Frames minus one. Reads happen at n 30, 31 and 32,
                // named A, B and C, and B is the step at which Before set health to 0.
                int n = host.Frames - 1 - start;
                if (n < 30) continue;
                Camera cam = Camera.main;
                if (cam == null) { Debug.Log("[HUD] order check: no main camera"); yield break; }
                capture ??= new OffscreenCapture(64, 36);
                capture.Render(cam, false);
                if (host.Layer.Surface.ReadBack(out Texture2D t))
                {
                    // n minus 30 maps A, B and C to indexes 0, 1 and 2, and to the letter in the
                    // PNG name.
                    sums[n - 30] = Cyan(t);
                    if (outDir != null) System.IO.File.WriteAllBytes(System.IO.Path.Combine(outDir, "ordercheck_" + (char)('A' + n - 30) + ".png"), t.EncodeToPNG());
                }
                if (n >= 32) break;
            }
            full = sums[0];
            // Passing needs more than 1000 cyan pixels in A, with B and C each below a quarter of
            // that. For example, A at 2000 needs B and C under 500.
            bool haveReference = full > 1000 && Missing(sums[1]) && Missing(sums[2]);
            Debug.Log($"[HUD] order check, health 0 set by the host before the advance in B's frame; cyan pixels of the full bar: A {sums[0]} B {sums[1]} C {sums[2]}; expected B and C gone (shown in its own frame): " +
                      (haveReference ? "PASS" : "FAIL"));
            capture.Dispose();
            host.BeforeAdvance -= Before;
        }

        static long Cyan(Texture2D t)
        {
            Unity.Collections.NativeArray<byte> raw = t.GetRawTextureData<byte>();
            long n = 0;
            // Reads 4 bytes per pixel as red, green, blue and alpha. It counts nearly opaque
            // pixels with low red and high green and blue.
            for (int i = 0; i + 3 < raw.Length; i += 4)
                if (raw[i + 3] > 230 && raw[i] < 90 && raw[i + 1] > 200 && raw[i + 2] > 200) n++;
            return n;
        }

        bool Missing(long n) => n < full / 4;
        long full;
    }
}
