/*
 * Applies a 3D render scale, a URP upscaling filter and JIT warm-up settings from a registered
 * Render tuning section, in player builds only. Install creates a persistent object after the
 * first scene load. Its Start registers the tuning object with a callback that re-applies it,
 * reads Render fields from the -tuningSet launch argument, then applies once. Set writes the
 * pipeline asset only where values differ and records the result in AppliedScale and
 * AppliedUpscaler.
 */
using System;
using System.Globalization;
using NorvaLor.Menu;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor
{
    [Serializable]
    public sealed class RenderTuning
    {
        /// <summary>
        /// Set casts this straight to UpscalingFilterSelection, so its numeric values must line up
        /// with that enum's.
        /// </summary>
        public RenderUpscaler upscaler;
        public float renderScale = 1f;

        public bool jitWarm = true;

        // Per-frame warm-up budget, ms.
        public float jitWarmMs = 1f;
    }

    /// <summary>
    /// Sets the 3D render scale and upscaling filter of the Universal Render
    /// Pipeline asset from the "Render" tuning section, also from
    /// -tuningSet Render.name=value launch arguments.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed class RenderScale : MonoBehaviour
    {
        public const string Title = "Render";
        public const float DefaultScale = 1f;
        public const RenderUpscaler DefaultUpscaler = RenderUpscaler.Auto;
        public const float MinScale = 0.4f;
        public const float MaxScale = 1f;

        public static RenderTuning Tuning { get; } = new RenderTuning();

        // What was last written to the pipeline asset.
        public static float AppliedScale { get; private set; }
        public static RenderUpscaler AppliedUpscaler { get; private set; }

        /// <summary>
        /// False in the editor, in batch mode and outside play mode, so Install and Set do nothing
        /// there.
        /// </summary>
        public static bool Active =>
            Application.isPlaying && !Application.isEditor && !Application.isBatchMode;

        TuningSection section;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (!Active)
                return;
            var instance = new GameObject(nameof(RenderScale));
            DontDestroyOnLoad(instance);
            instance.AddComponent<RenderScale>();
        }

        void Start()
        {
            // Registration must come first because ApplyScriptedArgs returns early without a
            // section, and Apply runs last so values set from the arguments are the ones that
            // reach the asset.
            section = TuningRegistry.Register(Tuning, Title, Hints, true,
                _ => Apply());
            ApplyScriptedArgs();
            Apply();
        }

        void Apply()
        {
            Set(Tuning.renderScale, Tuning.upscaler);
            JitWarm.Enabled = Tuning.jitWarm;
            // The budget is clamped only on the way out and Tuning keeps the entered value, so for
            // example 10 is passed on as 4.
            JitWarm.BudgetMs = Mathf.Clamp(Tuning.jitWarmMs, 0.25f, 4f);
        }

        /// <summary>
        /// Writes scale and upscaler to the current pipeline asset, only where
        /// they differ from what it holds.
        /// </summary>
        public static bool Set(float scale, RenderUpscaler upscaler)
        {
            if (!Active)
                return false;
            if (!(GraphicsSettings.currentRenderPipeline
                  is UniversalRenderPipelineAsset asset))
                return false;
            // Out-of-range scales are clamped, so 0.2 is written as 0.4 and 1.5 as 1.
            scale = Mathf.Clamp(scale, MinScale, 1f);
            if (!Mathf.Approximately(asset.renderScale, scale))
                asset.renderScale = scale;
            var selection = (UpscalingFilterSelection)upscaler;
            if (asset.upscalingFilter != selection)
                asset.upscalingFilter = selection;
            // AppliedScale starts at 0 and every clamped scale is at least 0.4, so the first call
            // that reaches this point always logs.
            if (!Mathf.Approximately(scale, AppliedScale) || upscaler != AppliedUpscaler)
                Debug.Log("[Render] 3D render scale "
                    + scale.ToString("0.###", CultureInfo.InvariantCulture)
                    + ", upscaler " + upscaler);
            // Only a call that reached the asset updates these; an early false return leaves the
            // last applied values in place.
            AppliedScale = scale;
            AppliedUpscaler = upscaler;
            return true;
        }

        /// <summary>
        /// -tuningSet Render.upscaler=bilinear,Render.renderScale=0.8 applies
        /// the listed Render fields at start.
        /// </summary>
        void ApplyScriptedArgs()
        {
            if (section == null)
                return;
            var args = Environment.GetCommandLineArgs();
            // Only the first -tuningSet is honoured, and it needs a following argument that holds
            // the comma-separated list.
            int at = Array.IndexOf(args, "-tuningSet");
            if (at < 0 || at + 1 >= args.Length)
                return;
            foreach (var item in args[at + 1].Split(','))
            {
                int equals = item.IndexOf('=');
                // Skips items with no '=' or with '=' first. The name is trimmed but the value
                // text is passed on untrimmed; for example, Render.renderScale=0.8 gives the name
                // Render.renderScale and the text 0.8.
                if (equals <= 0)
                    continue;
                var name = item.Substring(0, equals).Trim();
                // Fields of other tuning sections are left alone here.
                if (!name.StartsWith("Render.", StringComparison.Ordinal))
                    continue;
                var field = TuningRegistry.FindField(name);
                if (field == null)
                {
                    Debug.Log("[Tuning] -tuningSet: no field " + name);
                    continue;
                }
                var before = field.Text;
                if (!field.SetText(item.Substring(equals + 1), true))
                {
                    Debug.Log("[Tuning] -tuningSet: unreadable " + item);
                    continue;
                }
                Debug.Log("[Tuning] -tuningSet " + name + " " + before
                    + " -> " + field.Text);
            }
        }

        /// <summary>
        /// Hint texts keyed by RenderTuning field name, passed to TuningRegistry.Register along
        /// with the section.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, TuningHint> Hints =
            new System.Collections.Generic.Dictionary<string, TuningHint>
        {
            {
                "upscaler",
                new TuningHint(
                    "FSR 1.0 (EASU plus one RCAS pass on an FsrData stub) is what the game's build draws today;\n"
                        + "bilinear is its own pipeline path. Per-frame flips are safe: the asset setter is a distinct store")
            },
            {
                "renderScale",
                new TuningHint(
                    "Also scales the UI: a below-UI camera stack renders into a buffer that is scaled "
                        + "to, which also cuts the notes/tensor-provenance.md omega-term lease on the menu map page")
            },
            {
                "jitWarm",
                new TuningHint(
                    "Once-only: compiled passes stay across scene loads and never unwarm. "
                        + "Arms allocate roughly 78 MB of command pools on this build (installed-strings open-session findings)")
            },
            {
                "jitWarmMs",
                new TuningHint("Lower trades coverage speed for a smaller per-frame spike the next frame")
            }
        };
    }
}
