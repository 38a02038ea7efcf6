using System;
using System.Globalization;
using NorvaLor.Menu;
using NorvaLor.Rig;
using NorvaLor.Station;
using NorvaLor.Station.Walk;
using UnityEngine;

namespace NorvaLor.Online
{
    /// `-stationBot`: a second body in the station room for when there is no second player. It walks a
    /// square loop on the floor, and what it sends goes through the codec and `SnapshotBuffer` the way a
    /// remote rider's snapshots would, so the copy shows what a link would deliver. Side effects are in
    /// `LateUpdate`, so the copy and the camera agree in the same frame.
    [DefaultExecutionOrder(230)]
    public sealed class StationBot : MonoBehaviour
    {
        const float Pace = 1.4f;                            // m/s

        RemoteRiderView view;
        WalkSpace space;
        Vector2[] loop;
        int next;
        Vector2 at;
        float heading;
        float lastSent = -1f, sendClock, clock, lastShown = float.NaN;
        int sent, laps;
        float stuck, nextLog;

        readonly RiderSnapshot send = new RiderSnapshot();
        readonly RiderSnapshot got = new RiderSnapshot();
        readonly RiderSnapshot pose = new RiderSnapshot();
        /// <summary>
        /// 64 bytes holds an OnFoot (28) or Hidden (8) snapshot but not a Riding one (142); only
        /// OnFoot is packed here.
        /// </summary>
        readonly byte[] wire = new byte[64];
        readonly SnapshotBuffer buffer = new SnapshotBuffer(32);

        /// The largest square near the centre whose edges are all clear of the walls; a small one at the
        /// resolved centre when none fits.
        static Vector2[] FindLoop(WalkSpace space)
        {
            Vector2 c = (space.areaMin + space.areaMax) * 0.5f;
            // Half-sides from 2.5 m down to 0.8 m in 0.1 m steps. The first square that clears
            // wins, so the loop is as large as the room allows.
            for (float half = 2.5f; half >= 0.8f; half -= 0.1f)
            {
                // The centre first, then alternately further above and below it.
                for (int i = 0; i < 40; i++)
                {
                    // dy runs 0, 0, +0.5, −0.5, +1, −1 … out to ±9.5 m. The first two tries are
                    // both the centre.
                    float dy = (i % 2 == 0 ? 1f : -1f) * (i / 2) * 0.5f;
                    // The x half-width is capped so the side edges stay one body radius plus 0.1 m
                    // inside the area. In y only the clearance test decides.
                    float x = Mathf.Min(half, (space.areaMax.x - space.areaMin.x) * 0.5f - space.Radius - 0.1f);
                    var p = new[] { new Vector2(c.x - x, c.y + dy - half), new Vector2(c.x + x, c.y + dy - half),
                                    new Vector2(c.x + x, c.y + dy + half), new Vector2(c.x - x, c.y + dy + half) };
                    var ok = true;
                    // Each edge is sampled about every 5% of its length.
                    for (int e = 0; e < 4 && ok; e++)
                        for (float t = 0f; t <= 1f && ok; t += 0.05f)
                            ok = space.Clear(Vector2.Lerp(p[e], p[(e + 1) % 4], t), 0.05f, out _);
                    if (ok) return p;
                }
            }
            // This fallback square is not tested against the walls.
            var q = space.Resolve(c);
            return new[] { q, q + new Vector2(0.6f, 0f), q + new Vector2(0.6f, 0.6f), q + new Vector2(0f, 0.6f) };
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-stationBot") < 0) return;
            var rm = RunManager.Instance;
            var rig = rm != null && rm.rider != null ? rm.rider.GetComponentInChildren<RiderRig>() : null;
            if (rig == null || !rig.IsBound) return;             // no bound rig, no bot
            var go = new GameObject("Station bot");
            var b = go.AddComponent<StationBot>();
            b.view = RemoteRiderView.Build(rig, OnlineBoot.Rest ?? new RigRest(rig.transform),
                "goggles.gold-mirror,jacket.signal-ink,board.tape", "Station bot");
            b.view.Show();
            b.view.Hide();      // and shown once a snapshot says where it is
        }

        void LateUpdate()
        {
            var gf = GameFlow.Instance;
            var stage = gf != null ? gf.Stage : null;
            var sr = StationRoot.Instance;
            // While not walking, the clock stops, nothing is sent and the copy is hidden.
            if (stage == null || sr == null || !stage.Walking) { if (view != null) view.Hide(); return; }
            float dt = Time.deltaTime;

            // Built on the first walking frame and kept, so the loop is fixed from then on.
            if (space == null)
            {
                space = WalkSpace.From(sr);
                loop = FindLoop(space);
                at = loop[0];
                next = 1;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Online] station bot: a loop of four points ({0:F2},{1:F2}) ({2:F2},{3:F2}) ({4:F2},{5:F2}) ({6:F2},{7:F2}) at {8} m/s",
                    loop[0].x, loop[0].y, loop[1].x, loop[1].y, loop[2].x, loop[2].y, loop[3].x, loop[3].y, Pace));
            }
            clock += dt;

            // Walk the loop; the walk space keeps each step off the walls.
            var to = loop[next] - at;
            var step = Vector2.zero;
            // A full second below 0.28 m/s (a fifth of Pace) counts as wedged, and the bot moves
            // on to the next corner.
            if (to.magnitude < 0.15f || stuck > 1f)             // reached, or wedged against the wall
            {
                next = (next + 1) % loop.Length;
                stuck = 0f;
                // `next` becomes 1 only on reaching loop[0], so this counts whole laps.
                if (next == 1) laps++;
            }
            else
            {
                // Capped at the remaining distance, so a step never overshoots the corner.
                var want = to.normalized * Mathf.Min(Pace * dt, to.magnitude);
                var before = at;
                at = space.Move(at, want);
                // The velocity sent is the speed actually made after the walls, not the speed
                // asked for. On a corner frame it is zero.
                step = dt > 0f ? (at - before) / dt : Vector2.zero;
                stuck = step.magnitude < 0.28f ? stuck + dt : 0f;
                // Atan2(x, y) measures from +y (world +z) toward +x, the yaw Unpack rebuilds with
                // Quaternion.Euler. The turn is at most 360°/s. Below 0.1 m/s the heading is kept.
                if (step.sqrMagnitude > 0.01f) heading = Mathf.MoveTowardsAngle(heading, Mathf.Atan2(step.x, step.y) * Mathf.Rad2Deg, 360f * dt);
            }

            // What goes out, and through the codec the link would take: a body is 28 bytes on foot.
            if (clock - lastSent >= 0.05f)
            {
                // At most 20 snapshots a second. lastSent starts at −1, so the first walking frame
                // sends.
                lastSent = clock;
                send.time = clock;
                send.mode = SnapshotMode.OnFoot;
                send.resetCount = 0;
                send.rootPosition = new Vector3(at.x, sr.FloorY, at.y);
                send.heading = heading;
                send.velocity = new Vector3(step.x, 0f, step.y);
                int n = SnapshotCodec.Pack(send, wire, 0);
                int p = 0;
                // Only added when Unpack consumed exactly the bytes Pack wrote.
                if (SnapshotCodec.Unpack(wire, ref p, got) && p == n) buffer.Add(got, clock);
                sent++;
            }

            if (clock >= nextLog)
            {
                nextLog = clock + 5f;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Online] station bot at ({0:F2}, {1:F2}) heading {2:0} speed {3:0.00} m/s, toward point {4}, laps {5}, the copy's steps {6}",
                    at.x, at.y, heading, step.magnitude, next, laps, view.WalkPoseNow != null ? view.WalkPoseNow.Steps : 0));
            }

            if (buffer.Count == 0) return;
            float play = buffer.PlayTime(clock);
            var s = buffer.Sample(play, pose);
            if (s == SnapshotBuffer.Sampled.Stale) { view.Hide(); return; }
            view.Show();
            // The first shown frame advances the copy's walk by 0. After that it advances by the
            // play time elapsed, never a negative amount.
            float d = float.IsNaN(lastShown) ? 0f : Mathf.Max(0f, play - lastShown);
            lastShown = play;
            view.ApplyOnFoot(pose, sr.FloorY, d);
        }

        void OnDestroy() => Debug.Log("[Online] station bot: " + sent + " snapshots sent, " + laps
            + " laps, the copy's walk steps " + (view != null && view.WalkPoseNow != null ? view.WalkPoseNow.Steps : 0));
    }
}
