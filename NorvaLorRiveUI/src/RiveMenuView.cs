using System;
using System.Collections.Generic;
using System.Globalization;
using NorvaLor.Look;
using NorvaLor.Menu;
using Rive;
using Rive.Components;
using RiveViewModelProperty = Rive.ViewModelPropertyData;
using UnityEngine;

namespace NorvaLor.RiveUI
{
    /// <summary>
    /// The menu screen drawn from a Rive file: the file gets its own
    /// surface, binding and sink, is laid over the game's off-screen
    /// stills in batch mode and shown on screen otherwise, and sleeps
    /// while the game's menu scene is not up.
    /// </summary>
    public sealed class RiveMenuView : IMenuView, IMenuLayoutCheck
    {
        public const string ArtboardName = "Menu";
        public const string StateMachineName = "Menu";
        public const int SortingOrder = 110;

        /// <summary>
        /// The narrowest and the shortest menu, in artboard units, that
        /// the layout scale keeps on the window.
        /// </summary>
        public const float MinWidthUnits = 1385.7f;
        public const float MinHeightUnits = 900f;
        /// <summary>
        /// Seconds without the menu scene up after which the view sleeps:
        /// its canvas is turned off and the file is no longer advanced.
        /// </summary>
        public const float IdleAfter = 0.5f;

        /// <summary>
        /// The highest foot, in units, the layout check wants the column at.
        /// </summary>
        public const float ColumnFootAtCaps = 873f;

        /// <summary>
        /// Only one view is up at a time: Start refuses while this is set, and Close clears it only
        /// when it still points at the closing view.
        /// </summary>
        public static RiveMenuView Current { get; private set; }

        public bool Awake { get; private set; } = true;

        private float idle;
        private bool said;
        /// <summary>
        /// NaN means no scale is recorded yet; since NaN equals nothing, the next ApplyScale always
        /// writes the widget's scale.
        /// </summary>
        private float appliedScale = float.NaN;

        public RiveSurface Surface { get; private set; }

        public RiveBinding Binding { get; private set; }
        public RiveHudSink RiveSink { get; private set; }
        public IMenuSink Sink => RiveSink;

        public string FileName { get; private set; }

        /// <summary>
        /// The artboard's original height in units; 1080 when the file
        /// reports none.
        /// </summary>
        public float ArtboardHeight { get; private set; }

        public int Ticks { get; private set; }

        public double Clock { get; private set; }

        /// <summary>
        /// What the widget is scaled by now; 1 without a widget.
        /// </summary>
        public float Scale => Surface != null && Surface.Widget != null
            ? Surface.Widget.ScaleFactor
            : 1f;

        /// <summary>
        /// The artboard's size in its own units; zero without an artboard.
        /// </summary>
        public Vector2 Units
        {
            get
            {
                var artboard = Surface != null ? Surface.Artboard : null;
                return artboard == null
                    ? Vector2.zero
                    : new Vector2(artboard.Width, artboard.Height);
            }
        }

        /// <summary>
        /// Shows the menu's Rive file in place of the still. None when a
        /// precondition is missing or the file fails, with why.
        /// </summary>
        public static RiveMenuView Start(string path, Vector2Int stillSize, out string whyNot)
        {
            whyNot = null;
            if (Current != null)
            {
                whyNot = "the menu's file is already up";
                return null;
            }
            // The file is read before any surface exists, so a missing file leaves nothing to
            // dispose.
            var bytes = RiveSurface.ReadFile(path, out var err);
            if (bytes == null)
            {
                whyNot = "the menu's file: " + err;
                return null;
            }
            var surface = RiveSurface.Create("RiveMenu", stillSize, false);
            if (surface == null)
            {
                whyNot = "Rive could not start for the menu (" + RiveSurface.CreateError + ")";
                return null;
            }
            // Batch mode scales to the still's size, play mode to the screen's.
            var scale = Application.isBatchMode
                ? MenuScale(HudSizePercent(), stillSize.x, stillSize.y)
                : MenuScale(HudSizePercent(), Screen.width, Screen.height);
            if (!surface.Load(bytes, "menu file " + path, "Menu", "Menu",
                              Rive.Fit.Layout, null, LayoutScalingMode.ConstantPixelSize, false, scale))
            {
                whyNot = "the menu's file " + path + " did not load (" + surface.Error + ")";
                // Every failure after Create disposes the surface, so a failed Start leaves no
                // surface behind.
                surface.Dispose();
                return null;
            }
            var view = new RiveMenuView
            {
                Surface = surface,
                FileName = path,
                ArtboardHeight = surface.OriginalSize.y > 0f ? surface.OriginalSize.y : 1080f,
            };
            try
            {
                view.Binding = RiveBinding.For(surface);
                IReadOnlyList<RiveViewModelProperty> viewModelProperties = null;
                try
                {
                    viewModelProperties = surface.Artboard?.DefaultViewModel?.Properties;
                }
                catch (Exception)
                {
                    // A default view model the listing cannot read is no cause to give up.
                    viewModelProperties = null;
                }
                view.RiveSink = new RiveHudSink(view.Binding, viewModelProperties,
                    "menu file");
                surface.DrawInTick = true;
                if (!Application.isBatchMode)
                    surface.ShowOnScreen(SortingOrder);
            }
            catch (Exception e)
            {
                whyNot = "the menu's file " + path + " did not start (" + e.GetType().Name + ": " + e.Message + ")";
                surface.Dispose();
                return null;
            }
            // Current and the overlay hook are set only once every step has succeeded, so a failed
            // Start leaves both as they were.
            Current = view;
            OffscreenCapture.OverlayAbove = view.OverlayOnto;
            MenuLayout.FileWordsQuoted = surface.QuotedNames.Count > 0;
            // Seeded from the load's scale, so ApplyScale logs a move only when the panel-size
            // scale differs from it.
            view.appliedScale = surface.Widget.ScaleFactor;
            view.ApplyScale();
            Debug.Log($"[Menu] the menu's Rive file is up: {path}, artboard {surface.Artboard.Name} " +
                     $"{surface.Artboard.Width}x{surface.Artboard.Height}, panel {surface.Size.x}x{surface.Size.y}" +
                     (Application.isBatchMode
                         ? ", laid over the off-screen stills"
                         : ", on screen above the HUD") +
                     $", scale {view.Scale.ToString("0.###", CultureInfo.InvariantCulture)}");
            return view;
        }

        /// <summary>
        /// The HUD size in percent from the game's settings hook; 120
        /// until the hook is set.
        /// </summary>
        public static float HudSizePercent() =>
            HudSettingsHook.GetSize != null ? HudSettingsHook.GetSize() : 120f;

        /// <summary>
        /// The layout scale the menu's Rive file draws at: the HUD size
        /// setting, clamped to 50..200 %, made no larger than the scales
        /// that leave the menu its minimum height and, on a window of the
        /// given size, its minimum width, and never below 0.5.
        /// </summary>
        public static float MenuScale(float hudPercent, float width, float height,
            float minWidthUnits = 1385.7f, float artboardHeight = 1080f,
            float minHeightUnits = 900f)
        {
            // Example: HUD 120 % on a 1920x1080 window gives 1.2; the height cap is 1080 / 900 =
            // 1.2 and the width cap is 1920 / 1080 × 1080 / 1385.7 ≈ 1.386, so the result is 1.2.
            // On 1280x1024 the width cap is ≈ 0.974, and that wins.
            var wanted = Mathf.Clamp(hudPercent, 50f, 200f) / 100f;
            // The negated test also catches NaN.
            if (!(artboardHeight > 0f))
                artboardHeight = 1080f;
            if (minHeightUnits > 0f)
                wanted = Mathf.Max(0.5f, Mathf.Min(wanted, artboardHeight / minHeightUnits));
            // A zero or negative size skips the width cap and keeps the height-capped value.
            if (width > 0f && height > 0f)
            {
                // The scale at which the window holds the minimum width.
                var aspectFactor = width / height * artboardHeight / minWidthUnits;
                wanted = Mathf.Max(0.5f, Mathf.Min(wanted, aspectFactor));
            }
            return wanted;
        }

        /// <summary>
        /// Brings the widget to the scale <see cref="MenuScale"/> gives for
        /// the panel's size, reporting a move from an earlier scale.
        /// false when nothing changed or no scale was set before.
        /// </summary>
        bool ApplyScale()
        {
            if (Surface == null || Surface.Widget == null)
                return false;
            var size = Surface.Size;
            var wanted = MenuScale(HudSizePercent(), size.x, size.y,
                MinWidthUnits, ArtboardHeight, MinHeightUnits);
            // Exact compare: the same inputs give the same float, so steady ticks write nothing.
            if (wanted == appliedScale)
                return false;
            var first = float.IsNaN(appliedScale);
            appliedScale = wanted;
            Surface.Widget.ScaleFactor = wanted;
            if (!first)
                Debug.Log($"[Menu] the menu's layout scale is now {wanted.ToString("0.###", CultureInfo.InvariantCulture)} (HUD size " +
                          $"{HudSizePercent().ToString("0", CultureInfo.InvariantCulture)} %, at least " +
                          $"{MinWidthUnits} units wide and {MinHeightUnits} high; artboard " +
                          $"{Units.x.ToString("0", CultureInfo.InvariantCulture)}x{Units.y.ToString("0", CultureInfo.InvariantCulture)})");
            return !first;
        }

        public bool CheckLayout(Action render, out string said)
        {
            said = null;
            // Renders, reads the panel back and finds the lowest painted
            // row in the column's strip, which must lie near the wanted foot.
            if (Surface == null || !Awake)
            {
                said = "the menu's file is not up";
                return false;
            }
            render?.Invoke();
            if (!Surface.ReadBack(out var texture))
            {
                said = "no picture read back";
                return false;
            }
            // Pixels per artboard unit. Example: a 1080 px readback of a 1080-unit artboard gives
            // 1.
            var unitsPerPixel = texture.height / Units.y;
            // The strip runs from 106 to 246 units across, clamped into the texture.
            var sampleLeft = Mathf.Clamp(Mathf.RoundToInt(106f * unitsPerPixel), 0,
                texture.width - 1);
            var sampleRight = Mathf.Clamp(Mathf.RoundToInt(246f * unitsPerPixel), 0,
                texture.width - 1);
            var pixels = texture.GetPixels32();
            int minTop = -1;
            int maxTop = -1;
            // GetPixels32 starts at the bottom row, so top counts from the upper edge downward.
            // The first row with a hit sets maxTop to the lowest painted row, later rows only
            // lower minTop, and each row stops at its first painted pixel.
            for (int row = 0; row < texture.height; row++)
            {
                for (int col = sampleLeft; col <= sampleRight; col++)
                {
                    // Pixels below half alpha count as unpainted.
                    if (pixels[row * texture.width + col].a < 128)
                        continue;
                    var top = texture.height - 1 - row;
                    if (minTop < 0 || top < minTop)
                        minTop = top;
                    if (top <= maxTop)
                        break;
                    maxTop = top;
                    break;
                }
            }
            if (maxTop < 0)
            {
                said = "nothing painted in the column's strip";
                return false;
            }
            // The +1 puts the foot at the lower edge of the lowest painted row.
            float footUnits = (maxTop + 1) / unitsPerPixel;
            // The wanted foot is 54 units above the artboard's bottom, capped at 873. Example:
            // 1080 high gives min(1026, 873) = 873, and 900 high gives 846.
            float floorUnits = Mathf.Min(Units.y - 54f,
                ColumnFootAtCaps);
            // The foot passes when it lies within 14 units of that line either way.
            bool seamFree = Mathf.Abs(footUnits - floorUnits) <= 14f;
            said = $"the column's foot at {footUnits.ToString("0", CultureInfo.InvariantCulture)} of " +
                   $"{Units.y.ToString("0", CultureInfo.InvariantCulture)} units, wanted " +
                   $"{floorUnits.ToString("0", CultureInfo.InvariantCulture)} (top " +
                   $"{(minTop / unitsPerPixel).ToString("0", CultureInfo.InvariantCulture)}; artboard " +
                   $"{Units.x.ToString("0", CultureInfo.InvariantCulture)}x{Units.y.ToString("0", CultureInfo.InvariantCulture)}, scale " +
                   $"{Scale.ToString("0.###", CultureInfo.InvariantCulture)})";
            return seamFree;
        }

        /// <summary>
        /// Up while the game's flow model names a route other than none.
        /// </summary>
        static bool MenuUp()
        {
            var flow = GameFlow.Instance;
            return flow != null && flow.Model != null && flow.Model.Route != MenuRoute.Off;
        }

        public void Advance(float dt)
        {
            if (Surface == null)
                return;
            // The contract count is logged once, on the first advance.
            if (!said)
            {
                said = true;
                // The key box names are held out of the match count while
                // the game paints the keys.
                var drawsKeys = KeyBoxes.Supported(RiveSink, false);
                Debug.Log($"[Menu] the menu's file has {RiveSink.Found - (drawsKeys ? 3 : 0)} of " +
                          $"{MenuBinder.Names.Count} of the contract's names" +
                          (RiveSink.MissingNames.Count > 0
                              ? " (missing or of another kind: " + string.Join(", ", RiveSink.MissingNames) + ")"
                              : "") +
                          (drawsKeys
                              ? "; the key boxes: yes (the game paints the keys)"
                              : "; the key boxes: none (the file draws its key words)"));
            }
            // Awake while the menu scene is up, asleep once it has been
            // gone for IdleAfter seconds.
            var up = MenuUp();
            // Any tick with the menu up resets the wait, and the canvas is switched only when the
            // state flips.
            idle = up ? 0f : idle + dt;
            var awake = idle < IdleAfter;
            if (awake != Awake)
            {
                Awake = awake;
                if (Surface.Canvas != null)
                    Surface.Canvas.enabled = awake;
            }
            // Asleep, the scale, the file's tick, Ticks and Clock all stand still.
            if (!awake)
                return;
            ApplyScale();
            Surface.Tick(dt);
            ++Ticks;
            Clock += dt;
        }

        /// <summary>
        /// Lays the menu over a still for <see cref="OffscreenCapture.OverlayAbove"/>;
        /// false while asleep or when the overlay fails.
        /// </summary>
        bool OverlayOnto(Texture2D still)
        {
            try
            {
                return Awake && Surface != null && Surface.OverlayOnto(still, false);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Menu] the menu not laid over the still: {e.Message}");
                return false;
            }
        }

        public void Close()
        {
            // Delegates compare equal on the same target and method, so the hook is cleared only
            // while it is still this view's, and a later installer keeps its own.
            if (OffscreenCapture.OverlayAbove == (Func<Texture2D, bool>)OverlayOnto)
                OffscreenCapture.OverlayAbove = null;
            if (Surface != null)
            {
                Debug.Log($"[Menu] the menu's file advanced {Ticks} times, " +
                          $"{Clock.ToString("0.000", CultureInfo.InvariantCulture)} s in all");
                Surface.Dispose();
            }
            // With no surface, Advance and CheckLayout do nothing, and a second Close disposes
            // nothing again.
            Surface = null;
            if (Current == this)
                Current = null;
        }
    }

    /// <summary>
    /// Puts the screen's view for the run: Rive when the launch argument
    /// names a file the loader accepts, the game's still otherwise.
    /// </summary>
    public static class RiveMenuBoot
    {
        /// <summary>
        /// BeforeSceneLoad puts the factory in place before the first scene asks for a view.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install() =>
            GameFlow.ViewFactory = Make;

        static IMenuView Make(string path)
        {
            var view = RiveMenuView.Start(path, RiveBoot.StillSize(Environment.GetCommandLineArgs()), out var whyNot);
            // The reason is recorded only when no view came up.
            if (view == null)
                GameFlow.ViewWhyNot = whyNot;
            return view;
        }
    }
}
