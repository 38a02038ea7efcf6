using System;
using NorvaLor.Look;
using Rive;
using UnityEngine;

namespace NorvaLor.RiveUI
{
    /// <summary>
    /// The Rive UI's switch: Boot happens after scene load, for the batch runs too, so a
    /// command line's request is read here rather than in whatever a scene does.
    /// </summary>
    public static class RiveBoot
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // -riveOwnFonts is read before -riveProof, so it holds for proof runs as well.
            var args = Environment.GetCommandLineArgs();
            // -riveOwnFonts: the same files with their own fonts.
            if (Array.IndexOf(args, "-riveOwnFonts") >= 0) RiveFonts.Enabled = false;

            // The proof: every Rive file in the named folder played, as a batch run or as a
            // window, and the command line's request wins over everything downstream.
            int pi = Array.IndexOf(args, "-riveProof");
            // A proof run returns here, before any HUD flag is looked at.
            if (pi >= 0)
            {
                // The folder is the next argument unless that one starts with "-". The default is
                // "riveproof".
                string folder = pi + 1 < args.Length && !args[pi + 1].StartsWith("-", StringComparison.Ordinal) ? args[pi + 1] : "riveproof";
                var go = new GameObject("RiveProof");
                // It survives scene loads for the whole proof run.
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<RiveProof>().Configure(folder);
                return;
            }

            bool storyboard = Array.IndexOf(args, "-hudStoryboard") >= 0;
            // Null from Wanted means go on to the Rive HUD. Anything else means the old HUD stays.
            var owed = Wanted(args, Application.isBatchMode);
            if (owed != null)
            {
                // An explicit "-hudLegacy" says it; the batch default says nothing.
                if (owed.Length > 0) Debug.Log($"[HUD] the old HUD: {owed} ({RiveHudLayer.OldHudState()})");
                // The records a storyboard run gathers are built straight off the command line:
                // they exist whether or not the Rive HUD was asked for.
                if (storyboard) RiveStreetHud.RecordOnly(args);
                return;
            }

            // The file name follows the same rule as the proof folder, with "hud.riv" as the
            // default.
            int hi = Array.IndexOf(args, "-hud");
            var layer = RiveHudLayer.Start(
                hi >= 0 && hi + 1 < args.Length && !args[hi + 1].StartsWith("-", StringComparison.Ordinal) ? args[hi + 1] : "hud.riv",
                StillSize(args),
                artboard: Arg(args, "-hudArtboard"),
                fit: ParseFit(Arg(args, "-hudFit")),
                alignment: ParseAlignment(Arg(args, "-hudAlign")));
            // If the layer did not start, there is no HUD, and neither the order check nor a Begin
            // happens.
            var hud = layer != null ? RiveStreetHud.Begin(layer, storyboard, args) : null;
            // -hudStoryboard without -hud: nothing to draw with, but the gather settles the same way.
            if (hud == null && storyboard) RiveStreetHud.RecordOnly(args);
            // -hudOrderCheck: the order check, only when asked for.
            if (hud != null && Array.IndexOf(args, "-hudOrderCheck") >= 0)
                hud.gameObject.AddComponent<RiveHudOrderCheck>();
        }

        /// <summary>
        /// What the command line asks this boot to do about the HUD: null for either Rive
        /// renderer, or the old HUD's name as the reason, "" when nobody asked it (a batch run
        /// that only means to draw a still or quit). A windowed run does not fall back to the
        /// old HUD without the flag.
        /// </summary>
        public static string Wanted(string[] args, bool batchMode)
        {
            // -hudLegacy wins, batch or not.
            if (Array.IndexOf(args, "-hudLegacy") >= 0) return "-hudLegacy";
            // A batch run with only -stillSize gives "", while adding -hud or -hudStoryboard gives
            // null.
            if (batchMode && Array.IndexOf(args, "-hud") < 0 && Array.IndexOf(args, "-hudStoryboard") < 0) return "";
            return null;
        }

        static string Arg(string[] args, string flag)
        {
            int i = Array.IndexOf(args, flag);
            // The next argument is taken as it is, even one starting with "-". Null when the flag
            // is absent or last.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        /// <summary>
        /// Names match ignoring case. Null or an unknown name gives Fit.Layout.
        /// </summary>
        public static Fit ParseFit(string name) =>
            name != null && Enum.TryParse(name, true, out Fit f) ? f : Fit.Layout;

        public static Alignment? ParseAlignment(string name)
        {
            // Names match ignoring case, without spaces or hyphens. Null, or any other name, gives
            // null.
            switch (name?.ToLowerInvariant())
            {
                case "topleft": return Alignment.TopLeft;
                case "topcenter": return Alignment.TopCenter;
                case "topright": return Alignment.TopRight;
                case "centerleft": return Alignment.CenterLeft;
                case "center": return Alignment.Center;
                case "centerright": return Alignment.CenterRight;
                case "bottomleft": return Alignment.BottomLeft;
                case "bottomcenter": return Alignment.BottomCenter;
                case "bottomright": return Alignment.BottomRight;
                default: return null;
            }
        }

        public static Vector2Int StillSize(string[] args)
        {
            int i = Array.IndexOf(args, "-stillSize");
            // 1920×1080 is handed to ParseSize as the fallback.
            return LookViews.ParseSize(i >= 0 && i + 1 < args.Length ? args[i + 1] : null, new Vector2Int(1920, 1080));
        }
    }
}
