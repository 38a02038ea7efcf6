// The first scene's ride part, built in code (the scene file is not written): a blank placeholder
// course, the run object "Run" (with its Autopilot), the rider "Rider", the main camera "Main Camera", Hud and TuningPanel,
// wired as the scene held them (the stand-in wakes the scene's objects once it is built).
using NorvaLor;
using UnityEngine;

namespace NorvaLor.Player
{
    static partial class FirstScene
    {
        // The home street runs down +z; the autopilot's lane line and stills are hard-wired to its z
        // values (0 to about 250).
        const float Slope = 7f, Length = 280f, Width = 40f, FinishAt = 250f;
        static readonly Quaternion Tilt = Quaternion.Euler(Slope, 0f, 0f);
        static Transform mainSpawn, padSpawn, slopeSpawn;

        static partial void BuildCourse()
        {
            int ground = LayerMask.NameToLayer("Ground");
            // The main line: a tilted slab whose top passes through the origin, starting 10 m uphill.
            Box("Ground", ground, Tilt * new Vector3(0f, -0.5f, Length / 2f - 10f), Tilt, new Vector3(Width, 1f, Length), false);
            mainSpawn = Spot("Spawn", new Vector3(0f, 0.02f, 0f), Tilt);
            // The flat test pad and the test slope, off to either side.
            Box("Flat Pad", ground, new Vector3(80f, -0.5f, 0f), Quaternion.identity, new Vector3(30f, 1f, 60f), false);
            padSpawn = Spot("Pad Spawn", new Vector3(80f, 0.02f, -20f), Quaternion.identity);
            Quaternion steep = Quaternion.Euler(15f, 0f, 0f);
            Box("Test Slope", ground, new Vector3(-80f, 0f, 0f) + steep * new Vector3(0f, -0.5f, 30f), steep, new Vector3(20f, 1f, 80f), false);
            slopeSpawn = Spot("Slope Spawn", new Vector3(-80f, 0.02f, 0f), steep);

            var finish = Box("Finish", LayerMask.NameToLayer("Finish"), Tilt * new Vector3(0f, 2f, FinishAt), Tilt, new Vector3(Width, 4f, 2f), true);
            finish.AddComponent<FinishTrigger>();
            var kill = Box("Kill Volume", 0, new Vector3(0f, -80f, 100f), Quaternion.identity, new Vector3(600f, 20f, 800f), true);
            kill.AddComponent<KillVolume>();
        }

        static partial void BuildRun()
        {
            var runGo = new GameObject("Run");
            var riderGo = new GameObject("Rider");
            var camGo = new GameObject("Main Camera");
            var hudGo = new GameObject("Hud");
            var panelGo = new GameObject("TuningPanel");

            // The rider: a body that rolls on the ground through physics, frictionless, upright.
            riderGo.layer = LayerMask.NameToLayer("Rider");
            riderGo.transform.SetPositionAndRotation(mainSpawn.position, Quaternion.identity);
            var body = riderGo.AddComponent<Rigidbody>();
            body.constraints = RigidbodyConstraints.FreezeRotation;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            var capsule = riderGo.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.radius = 0.3f;
            capsule.height = 1.8f;
            capsule.sharedMaterial = new PhysicsMaterial("Rider") { dynamicFriction = 0f, staticFriction = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum };
            var tuning = ScriptableObject.CreateInstance<RideTuning>();
            var input = riderGo.AddComponent<RiderInput>();
            var probe = riderGo.AddComponent<GroundProbe>();
            var rail = riderGo.AddComponent<RailMotor>();
            rail.tuning = tuning;
            rail.obstacleMask = LayerMask.GetMask("Default");
            var rider = riderGo.AddComponent<RiderController>();
            rider.tuning = tuning;
            rider.input = input;
            rider.probe = probe;
            rider.rail = rail;
            rider.groundMask = LayerMask.GetMask("Ground");
            rider.obstacleMask = LayerMask.GetMask("Default");

            var tracker = runGo.AddComponent<TrickTracker>();
            tracker.rider = rider;

            camGo.tag = "MainCamera";
            camGo.transform.SetPositionAndRotation(mainSpawn.position + new Vector3(0f, 1.7f, -3f), Quaternion.identity);
            camGo.AddComponent<Camera>();
            var cameraRig = camGo.AddComponent<CameraRig>();
            cameraRig.rider = rider;
            cameraRig.input = input;
            cameraRig.collisionMask = LayerMask.GetMask("Ground");
            camGo.AddComponent<AudioListener>();

            var run = runGo.AddComponent<RunManager>();
            run.rider = rider;
            run.input = input;
            run.tracker = tracker;
            run.cameraRig = cameraRig;
            run.spawn = mainSpawn;
            run.debugSpawns = new[] { mainSpawn, padSpawn, slopeSpawn };
            // Switches itself off without -autopilot.
            var autopilot = runGo.AddComponent<Autopilot>();
            autopilot.rider = rider;
            autopilot.run = run;
            autopilot.tracker = tracker;

            var hud = hudGo.AddComponent<Hud>();
            hud.run = run;
            hud.rider = rider;
            hud.tracker = tracker;
            var panel = panelGo.AddComponent<TuningPanel>();
            panel.run = run;
            panel.rider = rider;
            panel.cameraRig = cameraRig;
        }

        static GameObject Box(string name, int layer, Vector3 position, Quaternion rotation, Vector3 size, bool trigger)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetPositionAndRotation(position, rotation);
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            return go;
        }

        static Transform Spot(string name, Vector3 position, Quaternion rotation)
        {
            var t = new GameObject(name).transform;
            t.SetPositionAndRotation(position, rotation);
            return t;
        }
    }
}
