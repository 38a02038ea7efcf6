// The feedback part of the first scene: the feedback source (rider, tracker, run) with the sound and snow tuning
// sections and the pad's rumble, the live ride sound on the main camera beside its AudioListener (the recorded snow
// clips are art: none, so the snow sounds are synthesized), the snow track (a mesh strip in world space) and the snow
// spray with its three particle systems.
using NorvaLor.Feedback;
using UnityEngine;

namespace NorvaLor.Player
{
    static partial class FirstScene
    {
        static partial void AddFeedback()
        {
            var run = GameObject.Find("Run").GetComponent<RunManager>();
            var rider = GameObject.Find("Rider").GetComponent<RiderController>();
            var camera = GameObject.Find("Main Camera");

            var feedback = new GameObject("Ride feedback");
            feedback.SetActive(false);
            var source = feedback.AddComponent<RideFeedbackSource>();
            source.rider = rider;
            source.tracker = run.tracker;
            source.run = run;
            feedback.AddComponent<FeedbackTuningSections>();
            feedback.AddComponent<RideRumble>();
            feedback.SetActive(true);

            // Its Awake finds the source (the scene's only one) before this line sets it.
            camera.AddComponent<RideAudioOutput>().source = source;

            var track = new GameObject("Snow track");
            track.SetActive(false);
            track.AddComponent<MeshFilter>();
            track.AddComponent<MeshRenderer>();
            track.AddComponent<SnowTrack>().sourceBehaviour = source;
            track.SetActive(true);

            var sprayObject = new GameObject("Snow spray");
            sprayObject.SetActive(false);
            var spray = sprayObject.AddComponent<SnowSpray>();
            spray.sourceBehaviour = source;
            spray.flakes = Particles("Spray flakes", sprayObject.transform);
            spray.powder = Particles("Spray powder", sprayObject.transform);
            spray.sparks = Particles("Rail sparks", sprayObject.transform);
            sprayObject.SetActive(true);
        }

        static ParticleSystem Particles(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<ParticleSystem>();
        }
    }
}
