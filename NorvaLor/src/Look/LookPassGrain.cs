/*
 * Turns on URP FilmGrain in the context profile and sets its lookup type, intensity and response
 * from "grain." settings through Undo. Switching off calls Undo.Restore.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look
{
    /// <summary>FilmGrain: tip (10 lookup doku) + yoğunluk + duyarlılık. Off'ta tüm poz geri.</summary>
    public sealed class LookPassGrain : LookPass
    {
        public override string Key { get { return "grain"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { LookPasses.Register(new LookPassGrain()); }

        public override void Set(bool on, LookPassContext c)
        {
            if (!on) { Undo.Restore(); return; }
            if (c.Profile == null) return;
            FilmGrain g = Undo.Component<FilmGrain>(c.Profile);
            g.active = true;
            // The type number is rounded and clamped to 0..9 before the cast, so 3.6 gives lookup
            // 4 and 12 gives 9.
            Undo.Override(g.type, (FilmGrainLookup)Mathf.Clamp(Mathf.RoundToInt(c.Number("grain.type", 0f)), 0, 9));
            Undo.Override(g.intensity, Mathf.Clamp01(c.Number("grain.intensity", 0.25f)));
            Undo.Override(g.response, Mathf.Clamp01(c.Number("grain.response", 0.8f)));
        }
    }
}
