/*
 * Adds film grain and a lift on the blacks to scene volume profiles whose name contains "station",
 * and takes them away when turned off. Set reads both strengths, hooks OnScene to scene loads and
 * runs it once on the active scene. OnScene records each profile it handles with the components it
 * created, and turning off removes only those, so a profile's own grain or lift stays.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace NorvaLor.Look
{
    /// <summary>Grain, and the floor its blacks stand on, added to every station volume profile that does not already carry them.</summary>
    public sealed class LookPassFilm : LookPass
    {
        public override string Key { get { return "film"; } }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Register() { LookPasses.Register(new LookPassFilm()); }

        private readonly List<VolumeProfile> stations = new List<VolumeProfile>();
        /// <summary>
        /// Index-matched to stations; a null entry means the profile already had that effect, so
        /// removal leaves it.
        /// </summary>
        private readonly List<(FilmGrain g, LiftGammaGain l)> stationAdded = new List<(FilmGrain, LiftGammaGain)>();
        private GameObject root;
        /// <summary>
        /// Only the instance stored here acts on scene loads; any other handler returns early.
        /// </summary>
        private static LookPassFilm on;
        private float grain;
        private float lift;

        /// <summary>On: this pass adds the grain and the black floor to every station profile now and at each scene load; off: takes back what it added.</summary>
        public override void Set(bool turnOn, LookPassContext c)
        {
            // Unhooking first keeps a repeated turn-on from registering the handler twice.
            SceneManager.sceneLoaded -= OnScene;
            if (turnOn)
            {
                grain = c.Number("film.grain", 0.3f);
                lift = c.Number("film.lift", 0.03f);
                on = this;
                SceneManager.sceneLoaded += OnScene;
                OnScene(SceneManager.GetActiveScene(), LoadSceneMode.Single);
                return;
            }
            if (on == this) on = null;
            for (int i = 0; i < stations.Count; i++)
            {
                if (stationAdded[i].g != null) stations[i].Remove<FilmGrain>();
                if (stationAdded[i].l != null) stations[i].Remove<LiftGammaGain>();
            }
            stations.Clear();
            stationAdded.Clear();
        }

        private void OnScene(Scene s, LoadSceneMode m)
        {
            if (on != this) return;
            foreach (var v in Object.FindObjectsByType<Volume>(FindObjectsInactive.Exclude))
            {
                var p = v.sharedProfile;
                // A profile already in the list is skipped, so finding the same shared profile
                // after a later load adds nothing twice.
                if (p == null || !p.name.ToLowerInvariant().Contains("station") || stations.Contains(p)) continue;
                FilmGrain g = null; LiftGammaGain l = null;
                if (!p.Has<FilmGrain>()) { g = p.Add<FilmGrain>(true); g.type.Override(FilmGrainLookup.Medium2); g.intensity.Override(grain); g.response.Override(0.65f); }
                // The w component carries the lift amount, 0.03 by default; the colour channels
                // stay at 1.
                if (!p.Has<LiftGammaGain>()) { l = p.Add<LiftGammaGain>(true); l.lift.Override(new Vector4(1f, 1f, 1f, lift)); }
                stations.Add(p); stationAdded.Add((g, l));
                Debug.Log("[Film] station: grain and crushed blacks");
            }
        }
    }
}
