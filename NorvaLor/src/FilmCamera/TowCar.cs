using System;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.FilmCamera
{
    // Scene 04 - the tow car
    //
    // The rider is towed by a car that runs ahead of her and off to one side. A rope runs from her
    // right hand down to a mount behind the car's chassis. At the release time she lets it go: the
    // rope drops to the ground, and the car rolls on by itself. A few seconds later the rope is gone.
    //
    // The car is a copy of one of the bought cars in the scene ("Sample car body ...", found by
    // name, which needs -sampleBlock on), or the copied SUV when suv= is set.
    //
    // The rope is a single line renderer, no physics.

    [DefaultExecutionOrder(29000)]
    public sealed class TowCar : MonoBehaviour
    {
        /// <summary>
        /// Runs once at load and does nothing without -filmTow. The next argument is read as
        /// comma-separated key=value pairs. Pieces without exactly one '=' and unknown keys are
        /// skipped, and a repeated key keeps its last value. A value float.Parse cannot read throws
        /// and leaves the remaining keys unread.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-filmTow");
            if (i < 0) return;
            var go = new GameObject("TowCar");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var tc = go.AddComponent<TowCar>();
            if (i + 1 < args.Length)
                foreach (string p in args[i + 1].Split(','))
                {
                    string[] kv = p.Split('=');
                    if (kv.Length != 2) continue;
                    float v = float.Parse(kv[1], CultureInfo.InvariantCulture);
                    switch (kv[0])
                    {
                        case "release": tc.release = v; break;
                        case "ahead": tc.ahead = v; break;
                        case "side": tc.side = v; break;
                        // The cast truncates, so car=1.7 picks index 1.
                        case "car": tc.carIndex = (int)v; break; //  which of the bought cars tows her
                        case "suv": tc.suv = v > 0; break;       //  the copied SUV tows her instead
                        case "fish": tc.fish = v; break;         //  at this clock time the car swings round by fishDeg, once
                        case "fishDeg": tc.fishDeg = v; break;
                    }
                }
        }

        private int carIndex = 0;
        private bool suv;
        private float release = 13f;
        private float ahead = 8f;
        private float side = 2.4f;
        private float height = 0.55f;

        private Transform car, rider, hand;
        private RiderController rc;
        private LineRenderer rope;
        private Vector3 lastPos, vel, fwd = Vector3.forward;
        private bool have, released;
        /// <summary>
        /// Any negative value leaves the fishtail off, because Place only checks fish &gt;= 0.
        /// </summary>
        private float fish = -1f;   //  set when fish= arrives
        private float fishDeg = 14f;

        /// <summary>
        /// Called every frame. Each piece is looked up only while it is still null, so after the
        /// first success this costs little.
        /// </summary>
        private void Find()
        {
            if (rc == null)
            {
                rc = UnityEngine.Object.FindAnyObjectByType<RiderController>();
                if (rc != null)
                {
                    rider = rc.transform;
                    foreach (Transform t in rider.GetComponentsInChildren<Transform>())
                        if (t.name == "Hand_R" && t.GetComponent<Renderer>() == null) { hand = t; break; }
                    if (hand == null) // fall back to a bone whose name only ends in Hand_R
                        foreach (Transform t in rider.GetComponentsInChildren<Transform>())
                            if (t.name.EndsWith("Hand_R", StringComparison.Ordinal)) { hand = t; break; }
                }
            }
            // If CopySuv gives nothing, the sample-car search below still runs.
            if (car == null && suv)
            {
                car = FilmSuv.CopySuv("Tow car");
                if (car != null)
                {
                    FilmSuv dressing = car.gameObject.AddComponent<FilmSuv>();
                    dressing.hazards = false; //  the car passes empty, its hazards are not hers
                }
            }
            if (car == null)
            {
                int seen = 0;
                foreach (Transform t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
                    if (t.name.StartsWith("Sample car body ", StringComparison.Ordinal) && seen++ >= carIndex)
                    {
                        GameObject go = UnityEngine.Object.Instantiate(t.gameObject);
                        go.name = "Tow car";
                        // The copy's colliders would otherwise be hit by the all-layer ground rays
                        // in Place and Ground.
                        foreach (Collider c in go.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(c);
                        foreach (Renderer r in go.GetComponentsInChildren<Renderer>()) r.enabled = true;
                        go.SetActive(true);
                        car = go.transform;
                        break;
                    }
                if (car == null && seen == 0)
                    Debug.LogWarning("[TowCar] no bought car in the scene (needs -sampleBlock on)");
            }
            if (rope == null)
            {
                rope = gameObject.AddComponent<LineRenderer>();
                rope.positionCount = 24; // a deep catenary carries the long span without a joint in the middle
                rope.widthMultiplier = 0.03f; rope.numCapVertices = 2; rope.useWorldSpace = true;
                // A copy, so the tint leaves the loaded SetLit material unchanged.
                var m = new Material(Resources.Load<Material>("Sets/SetLit"));
                m.SetColor("_BaseColor", new Color(0.75f, 0.7f, 0.55f));
                rope.sharedMaterial = m; rope.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
        }

        // Late, after the rider's own late pass has set her pose this frame, so the hand we read is
        // the one she actually holds the rope with.
        private void LateUpdate()
        {
            Find();
            if (rider == null || car == null || !FilmClock.Running) return;
            float t = FilmClock.Now;
            float dt = Mathf.Max(0.0001f, Time.deltaTime);

            // Once released stays set, it holds even if the clock later reads below release.
            if (!released && t < release)
            {
                Vector3 v = rc.Velocity; v.y = 0;
                // 0.25 is 0.5 m/s squared. Below that the heading is kept, so a near-still rider
                // does not spin the car.
                if (v.sqrMagnitude > 0.25f)
                    fwd = have ? Vector3.Slerp(fwd, v.normalized, 0.06f).normalized : v.normalized;
                have = true;
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                Vector3 target = rider.position + fwd * ahead + right * side;
                vel = (target - lastPos) / dt;
                // On the first frame lastPos is still zero. Without this line the car would get a
                // huge speed from the jump off the origin.
                if (lastPos == Vector3.zero) vel = fwd * v.magnitude;
                lastPos = target;
                Place(target);
            }
            else
            {
                released = true;
                // rolls on by itself, easing toward at least 9 m/s
                vel.y = 0f;
                Vector3 pos = Ground(lastPos + vel * dt);
                // Closes 2% of the gap to 9 m/s each frame. At 5 m/s, the next frame gives 5.08
                // m/s. A zero velocity stays zero.
                vel = Vector3.Lerp(vel, vel.normalized * Mathf.Max(vel.magnitude, 9f), 0.02f);
                lastPos = pos;
                Place(pos);
            }

            // chassis mount, behind the car and a little above the ground
            Vector3 mount = car.position - car.forward * 2.25f + Vector3.up * height;
            Vector3 hold = hand != null ? hand.position : rider.position + Vector3.up * 1f;
            float age = released ? t - release : 0f;
            if (released)
            {
                Vector3 drop = Ground(mount - car.forward * Mathf.Min(6f, Vector3.Distance(mount, hold))) + Vector3.up * 0.02f;
                // the far end settles onto the road once she has let go, the way a held rope drops
                // when nobody is pulling it
                hold = Vector3.Lerp(hold, drop, Mathf.Clamp01(age * 3f));
            }
            float dist = Vector3.Distance(mount, hold);
            // a heavy towing line sags, and the sag is what makes the tow read as a real pull
            float droop = released ? 0.05f : 0.08f + 0.02f * Mathf.Sin(t * 5f);
            for (int i = 0; i < rope.positionCount; i++)
            {
                float s = i / (rope.positionCount - 1f);
                // 4s(1-s) peaks at 1 midway, so mid-span sag is droop*dist/4. With dist 8 and
                // droop 0.08, that is 0.16 m.
                Vector3 p = Vector3.Lerp(mount, hold, s) - Vector3.up * (4f * s * (1f - s) * droop * dist * 0.25f);
                rope.SetPosition(i, p);
            }
            rope.enabled = !released || age < 6f; //  six seconds after the release the rope is gone
        }

        private void Place(Vector3 p)
        {
            Vector3 g = Ground(p);
            Vector3 fwd2 = vel.sqrMagnitude > 0.01f ? new Vector3(vel.x, 0, vel.z).normalized : fwd;
            // Along the ground curve ahead and behind, not toward the sky, so a car on the
            // crest of a dune sits flat instead of lifting into mid-air.
            Vector3 up = Vector3.up;
            // Both probes, 1.5 m ahead and behind, must hit, or else the car keeps a level
            // heading.
            if (Physics.Raycast(g + Vector3.up * 3f + fwd2 * 1.5f, Vector3.down, out var hf, 10f, ~0, QueryTriggerInteraction.Ignore) &&
                Physics.Raycast(g + Vector3.up * 3f - fwd2 * 1.5f, Vector3.down, out var hr, 10f, ~0, QueryTriggerInteraction.Ignore))
                fwd2 = (hf.point - hr.point).normalized;
            // The up vector is projected onto the plane so it stays perpendicular to the sloped
            // forward for LookRotation.
            Quaternion base2 = Quaternion.LookRotation(fwd2, Vector3.ProjectOnPlane(up, fwd2).normalized);
            float lift = 0f;
            if (fish >= 0f)
            {
                //  one fishtail swing, then settled again
                float a = FilmClock.Now - fish;
                // A 2.2 s window. Clamp01(a*6) eases the swing in over a sixth of a second. At
                // a=0.36 this gives about 14*1*0.58 ≈ 8°.
                if (a > 0f && a < 2.2f) lift = fishDeg * Mathf.Sin(a * 4.4f) * Mathf.Exp(-a * 1.5f) * Mathf.Clamp01(a * 6f);
            }
            if (lift != 0f)
            {
                Vector3 pivot = g + fwd2 * 1.4f; //  it swings about the front
                Quaternion sway = Quaternion.AngleAxis(lift, Vector3.up);
                car.SetPositionAndRotation(pivot + sway * (g - pivot), sway * base2);
            }
            else car.SetPositionAndRotation(g, base2);
        }

        /// <summary>
        /// Casts from 4 m above, 12 m long, so it reaches 8 m below p. On a miss it returns p
        /// unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 p)
        {
            if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out var h, 12f, ~0, QueryTriggerInteraction.Ignore)) return h.point;
            return p;
        }
    }
}
