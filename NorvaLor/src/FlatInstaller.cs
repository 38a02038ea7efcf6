using UnityEngine;

namespace NorvaLor
{
    // The flatground layer's entry into the world: a hidden object that lives across scenes, starts the optional
    // film and lesson rider, and every tenth frame gives each tracker with a rider its FlatTracker.
    public sealed class FlatInstaller : MonoBehaviour
    {
        private static FlatInstaller instance;
        private int frame;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // A second boot keeps the one layer object.
            if (instance != null) return;
            GameObject go = new GameObject("Flatground layer") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<FlatInstaller>();
            FlatFilm.MaybeStart(go);
            LessonRider.MaybeStart(go);
            instance.Sweep();
        }

        private void Update()
        {
            // Trackers that appear later, or get their rider later, are picked up within ten
            // frames.
            if (++frame % 10 == 0) Sweep();
        }

        private void Sweep()
        {
            foreach (TrickTracker tracker in FindObjectsByType<TrickTracker>())
            {
                // A tracker without a rider is skipped until a later sweep finds it with one.
                if (tracker.rider != null && tracker.GetComponent<FlatTracker>() == null) FlatTracker.Attach(tracker);
            }
        }
    }
}
