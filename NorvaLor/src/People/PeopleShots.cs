/*
 * Turns the game into an unattended photo session when it is started with the people-shots flag
 * followed by an output folder, then quits. A static boot hook creates one object carrying this
 * component, and its Start coroutine picks one of two routines. Without -noMenu it runs the
 * station routine, which shoots each crowd member and the resting cast. With -noMenu it
 * photographs every member of the "Street People" root, plus a drive-by sequence. Both routines
 * share the dir field and the Save helper, and each shot sets the camera pose before Save renders
 * it off screen.
 */
using NorvaLor.Look;
using NorvaLor.Station;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.People
{
    public sealed class PeopleShots : MonoBehaviour
    {
        public const string Flag = "-peopleShots";
        string dir;

        /// <summary>
        /// Runs once after the first scene loads. It does nothing unless the flag has a value after
        /// it; a flag given as the last argument is ignored.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, Flag);
            if (i < 0 || i + 1 >= args.Length)
                return;
            var go = new GameObject("People Shots");
            go.AddComponent<PeopleShots>().dir = args[i + 1];
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(dir);
            // Fixes game time at 1/30 s per frame whatever the real speed, so the frame-count
            // waits below stand for a set amount of game time. For example, 240 frames is 8 s.
            Time.captureFramerate = 30;
            bool staged = Array.IndexOf(Environment.GetCommandLineArgs(), "-noMenu") < 0;
            if (staged)
            {
                yield return InStation();
                yield break;
            }
            var rig = FindAnyObjectByType<CameraRig>();
            Camera cam = rig != null ? rig.GetComponent<Camera>() : Camera.main;
            // The rig is turned off so it cannot move the camera again between Aim and the
            // capture.
            if (rig != null)
                rig.enabled = false;
            var rider = FindAnyObjectByType<RiderController>();
            if (rider != null)
            {
                // A constant default frame means the rider gets no input, so it stays where
                // ResetTo puts it.
                rider.InputOverride = () => default(RideInputFrame);
                rider.ResetTo(LookViews.RiderSpot, Vector3.forward);
            }
            for (int i = 0; i < 240; i++)
                yield return null;
            var wide = new OffscreenCapture(1920, 1080);
            var close = new OffscreenCapture(1024, 1024);
            var pass = new OffscreenCapture(960, 540);
            var wait = new WaitForEndOfFrame();
            int photographed = 0;
            // Only a root named exactly "Street People" is shot. A person entry that has been
            // destroyed or left empty is skipped.
            foreach (var root in FindObjectsByType<PeopleRoot>(FindObjectsInactive.Exclude))
            {
                if (root.name != "Street People")
                    continue;
                foreach (var person in root.people)
                {
                    if (person == null)
                        continue;
                    // For example, "Person 3" becomes "3" in the file names.
                    string name = person.name.Replace("Person ", "");
                    var t = person.transform;
                    Vector3 at = t.position, forward = t.forward, right = t.right;
                    // Each offset is built from the person's own forward and right axes, so the
                    // views follow whichever way they face. This first one stands 6.5 m in front,
                    // 1.2 m to the right and 1.6 m up, aimed at chest height.
                    Aim(at + forward * 6.5f + right * 1.2f + Vector3.up * 1.6f, at + Vector3.up * 1f, 45);
                    yield return wait;
                    Save(wide, cam, "street_" + name + "_wide");
                    Aim(at + forward * 2.5f + right * 1.3f + Vector3.up * 1.45f, at + Vector3.up * 0.95f, 45);
                    yield return wait;
                    Save(close, cam, "street_" + name + "_close");
                    Aim(at + forward * 2.3f - right * 1.6f + Vector3.up * 1.3f, at + Vector3.up * 0.95f, 45);
                    yield return wait;
                    Save(close, cam, "street_" + name + "_other");
                    Aim(at - forward * 2.6f + right * 0.4f + Vector3.up * 1.4f, at + Vector3.up * 0.95f, 45);
                    yield return wait;
                    Save(close, cam, "street_" + name + "_back");
                    Aim(at + forward * 1f + right * 0.5f + Vector3.up * 0.3f, at + Vector3.up * 0.1f, 40);
                    yield return wait;
                    Save(close, cam, "street_" + name + "_feet");
                    Aim(at + forward * 1.1f + right * 0.2f + Vector3.up * 0.95f, at + Vector3.up * 0.85f, 45);
                    yield return wait;
                    Save(close, cam, "street_" + name + "_hands");
                    // Mathf.Sign gives 1 for x = 0. The camera track is 4.5 m nearer x = 0 than
                    // the person.
                    float side = Mathf.Sign(at.x);
                    float x = at.x - side * 4.5f;
                    // Runs 84 steps of 0.4 m along z, from 24 m behind the person to 9.2 m past
                    // them (−24 + 83 × 0.4). The eye stays 2.2 m above the ground and looks 14 m
                    // ahead, 1.2 m toward the person's side.
                    for (int i = 0; i < 84; i++)
                    {
                        float z = at.z - 24 + i * 0.4f;
                        float y = Ground(x, z) + 2.2f;
                        Aim(new Vector3(x, y, z),
                            new Vector3(x + side * 1.2f, Ground(x, z + 14) + 1.2f, z + 14), 60);
                        yield return wait;
                        Save(pass, cam, "pass_" + name + "_" + i.ToString("000", CultureInfo.InvariantCulture));
                    }
                    photographed++;
                }
            }
            Debug.Log($"[PeopleShots] {photographed} people photographed into {dir}");
            Application.Quit(0);

            // Captures cam from the enclosing coroutine and sets it the same way the static Put
            // does.
            void Aim(Vector3 eye, Vector3 aim, float fov)
            {
                cam.fieldOfView = fov;
                cam.transform.SetPositionAndRotation(eye,
                    Quaternion.LookRotation(aim - eye, Vector3.up));
            }
        }

        IEnumerator InStation()
        {
            // Uses real time because game time now moves at a fixed rate per frame. After 60 s it
            // carries on even if warming is not finished.
            var timeout = Time.realtimeSinceStartup + 60;
            while (!StationWarm.Done && Time.realtimeSinceStartup < timeout)
                yield return null;
            for (int i = 0; i < 120 && !StationLook.Inside; i++)
                yield return null;
            // Enters the station itself only if 120 frames passed without getting inside and a
            // binding exists. Otherwise it goes on, and the check just below decides.
            if (!StationLook.Inside && StationLook.Bound != null)
                StationLook.Enter();
            for (int i = 0; i < 90; i++)
                yield return null;
            var station = StationRoot.Instance;
            var cam = Camera.main;
            // Exit code 2 marks a failed run; both success paths exit with 0.
            if (station == null || cam == null)
            {
                Debug.Log("[PeopleShots] FAIL no station or no camera");
                Application.Quit(2);
                yield break;
            }
            var wide = new OffscreenCapture(1920, 1080);
            var face = new OffscreenCapture(768, 768);
            var wait = new WaitForEndOfFrame();
            int photographed = 0;
            Vector3 centre = Vector3.zero, facing = Vector3.zero;
            int residents = 0;
            foreach (var member in station.crowd)
            {
                if (member.body == null)
                    continue;
                string name = member.name.Replace(" ", "_");
                // The box starts at the body's root, so its height is measured from the feet even
                // when every renderer sits higher.
                var bounds = new Bounds(member.body.position, Vector3.zero);
                foreach (var r in member.body.GetComponentsInChildren<Renderer>())
                    bounds.Encapsulate(r.bounds);
                Vector3 feet = member.body.position;
                float yaw = member.body.eulerAngles.y;
                float height = bounds.max.y - feet.y;
                // Only bodies that play an idle clip count as residents for the group shots.
                if (member.body.GetComponentInChildren<PersonIdle>() != null)
                {
                    centre += feet;
                    facing += member.body.forward;
                    residents++;
                }
                foreach (int side in new[] { -1, 1 })
                {
                    string s = side < 0 ? "L" : "R";
                    Vector3 torso = feet + Vector3.up * height * 0.5f;
                    Vector3 head = feet + Vector3.up * (height - 0.17f);
                    Vector3 hands = feet + Vector3.up * height * 0.5f;
                    Vector3 low = feet + Vector3.up * 0.12f;
                    // Rotates (0, rise, back) about the vertical axis by the body's yaw plus turn
                    // degrees toward this side. With turn 0, the camera sits back metres out along
                    // the body's facing and rise metres up.
                    Vector3 Orbit(float turn, float rise, float back) =>
                        Quaternion.Euler(0, yaw + side * turn, 0) * new Vector3(0, rise, back);
                    // Here the wait comes before Put, and Save renders right after the camera
                    // moves.
                    yield return wait;
                    Put(cam, torso + Orbit(35, 0.2f, 3.1f), torso, 40);
                    Save(face, cam, "station_" + name + "_body" + s);
                    yield return wait;
                    Put(cam, head + Orbit(40, 0.04f, 1f), head, 32);
                    Save(face, cam, "station_" + name + "_head" + s);
                    yield return wait;
                    Put(cam, hands + Orbit(65, 0.1f, 1.3f), hands, 45);
                    Save(face, cam, "station_" + name + "_hands" + s);
                    yield return wait;
                    Put(cam, low + Orbit(60, 0.28f, 1.1f), low, 40);
                    Save(face, cam, "station_" + name + "_feet" + s);
                }
                Vector3 front = feet + Vector3.up * height * 0.5f;
                yield return wait;
                Put(cam, front + Quaternion.Euler(0, yaw, 0) * new Vector3(0, 0.15f, 1.5f), front, 45);
                Save(face, cam, "station_" + name + "_handsF");
                photographed++;
            }
            if (residents > 0)
            {
                // The resident facings are summed, then flattened to the horizontal plane. Their
                // common direction becomes the serving yaw the cast shots orbit around.
                centre /= residents;
                float servingYaw = Quaternion.LookRotation(
                    Vector3.ProjectOnPlane(facing, Vector3.up).normalized, Vector3.up).eulerAngles.y;
                var at = centre + Vector3.up;
                // orbit is in degrees about the serving yaw and distance is in metres. drop is
                // added above the target, so "front" sits 3.4 m out and 0.25 m up.
                var shots = new (string name, float orbit, float distance, float drop, float fov)[]
                {
                    ("front", 0, 3.4f, 0.25f, 38),
                    ("left", -28, 3.2f, 0.3f, 38),
                    ("right", 28, 3.2f, 0.3f, 38),
                    ("faces", 8, 2.2f, 0.1f, 30)
                };
                foreach (var (name, orbit, distance, drop, fov) in shots)
                {
                    // The "faces" shot aims at 1.42 m above the residents' average foot point; the
                    // others aim at 1 m.
                    var stand = name == "faces" ? centre + Vector3.up * 1.42f : at;
                    yield return wait;
                    Put(cam, stand + Quaternion.Euler(0, servingYaw + orbit, 0) * new Vector3(0, drop, distance),
                        stand, fov);
                    Save(wide, cam, "station_cast_" + name);
                }
            }
            Debug.Log($"[PeopleShots] {photographed} of the station's people photographed into {dir}");
            Application.Quit(0);
        }

        static void Put(Camera cam, Vector3 eye, Vector3 aim, float fov)
        {
            cam.fieldOfView = fov;
            cam.transform.SetPositionAndRotation(eye,
                Quaternion.LookRotation(aim - eye, Vector3.up));
        }

        static float Ground(float x, float z)
        {
            // Casts straight down from y = 400 over 1000 m, so it only finds Ground-layer surfaces
            // between 400 and −600. Trigger colliders are ignored, and a miss returns 0.
            bool down = Physics.Raycast(new Vector3(x, 400, z), Vector3.down, out var hit, 1000f,
                LayerMask.GetMask("Ground"), QueryTriggerInteraction.Ignore);
            return down ? hit.point.y : 0;
        }

        /// <summary>
        /// Depth of field is switched off on every active volume profile before each shot, not just
        /// once, so effects enabled after a shot are turned off again.
        /// </summary>
        void Save(OffscreenCapture capture, Camera cam, string name)
        {
            /* Shallow depth of field hides the very thing being inspected. */
            foreach (var volume in FindObjectsByType<Volume>(FindObjectsInactive.Exclude))
                if (volume.profile != null && volume.profile.TryGet(out DepthOfField dof))
                    dof.active = false;
            // The second argument to Render is passed as false. The file is named dir/name.png and
            // overwrites any earlier file of that name.
            byte[] png = capture.Render(cam, false).EncodeToPNG();
            File.WriteAllBytes(Path.Combine(dir, name + ".png"), png);
        }
    }
}
