/*
 * Creates one object in play mode that survives scene loads and, in Start, registers the walk's
 * tuning values with the registry. The callback bumps the pitch counter whenever it is passed null
 * or sees a changed camera pitch. It then applies any "-tuningSet" command-line pairs.
 */
using System;
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// <summary>
    /// One scene object from the app's first frame: creating it registers the walk's tuning fields, which are then alive until the application quits.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed class WalkTuningSection : MonoBehaviour
    {
        TuningSection section;

        [RuntimeInitializeOnLoadMethod]
        static void Install()
        {
            if (!Application.isPlaying) return;
            var go = new GameObject("WalkTuningSection");
            DontDestroyOnLoad(go);
            go.AddComponent<WalkTuningSection>();
        }

        void Start()
        {
            // The closure keeps lastPitch between calls, so re-setting 13 to 13 does not bump
            // PitchVersion.
            float lastPitch = WalkTuning.Values.cameraPitch;
            section = TuningRegistry.Register(WalkTuning.Values, WalkTuning.Title, WalkTuning.Hints, true,
                f =>
                {
                    if (f == null || WalkTuning.Values.cameraPitch != lastPitch)
                    {
                        lastPitch = WalkTuning.Values.cameraPitch;
                        WalkTuning.PitchChanged();
                    }
                });
            ApplyScriptedArgs();
        }

        void ApplyScriptedArgs()
        {
            // Without a registered section, the command-line values are not applied.
            if (section == null) return;
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-tuningSet");
            // The pair list is the argument after the flag; a trailing flag with nothing after it
            // is ignored.
            if (i < 0 || i + 1 >= args.Length) return;
            foreach (string pair in args[i + 1].Split(','))
            {
                int eq = pair.IndexOf('=');
                // Skips pairs with no '=' or with an empty name.
                if (eq <= 0) continue;
                string id = pair.Substring(0, eq).Trim();
                // Only ids with this section's title prefix are handled, e.g. "Station
                // walk.walkPace=1.8".
                if (!id.StartsWith(WalkTuning.Title + ".", StringComparison.Ordinal)) continue;
                var field = TuningRegistry.FindField(id);
                if (field == null) { Debug.Log("[Tuning] -tuningSet: no field " + id); continue; }
                string was = field.Text;
                if (!field.SetText(pair.Substring(eq + 1), true)) { Debug.Log("[Tuning] -tuningSet: unreadable " + pair); continue; }
                Debug.Log("[Tuning] -tuningSet " + id + " " + was + " -> " + field.Text);
            }
        }
    }
}
