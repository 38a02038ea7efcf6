using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// <summary>The places on the walk where there is something to see: the
    /// departures board, the booth, the stair and the way out to the shop.
    /// Each is read off the station once it exists, with a spot to stand at
    /// and how near a walker has to be to it. Walking the stair sets where
    /// the visitor arrives, which way they face, and where the rack stands
    /// against the stair wall.</summary>
    public sealed class WalkOffers
    {
        /// <summary>
        /// Item ids stored in WalkOffer.item. Pick returns one of these, or -1 when nothing is in
        /// reach.
        /// </summary>
        public const int Board = 0, Booth = 1, Rerun = 2, Shop = 3;

        public readonly List<WalkOffer> offers = new List<WalkOffer>();
        /// <summary>
        /// -1 until Pick first finds something. Pick uses it to give the held item its extra reach.
        /// </summary>
        public int Current { get; private set; } = -1;

        public Vector3 Rack;
        public float RackWallX, RackYaw;
        public Vector2 Arrive;               // where the walk ends
        public float ArriveYaw;

        static bool Solid(StationRoot st, string name, out Bounds b)
        {
            // Bounded by both arrays, so a name whose index lies past the shorter one is never
            // found.
            for (int i = 0; i < st.solidNames.Length && i < st.solids.Length; i++)
                if (st.solidNames[i] == name) { b = st.solids[i]; return true; }
            b = new Bounds(); return false;
        }

        static Vector2 XZ(Vector3 v) => new Vector2(v.x, v.z);

        public static WalkOffers From(StationRoot st)
        {
            var w = new WalkOffers();
            if (st.boardRenderer != null)
            {
                var bd = st.boardRenderer.bounds;
                var c = XZ(bd.center);
                // Out past the front face, on the side the frame says the
                // camera comes from.
                Vector2 outward = st.Frame(StationShotKind.Board, out var bcam,
                                           out _, out _, out _)
                    ? (XZ(bcam) - c).normalized : Vector2.up;
                // The stand spot is 1.3 m out from the board's centre toward the framed camera.
                // Without a frame it falls back to +z.
                w.offers.Add(new WalkOffer { item = Board, at = c + outward * 1.3f,
                                             reach = 1.5f, name = "the departures board" });
            }
            if (Solid(st, "booth table", out var tb))
            {
                var c = XZ(tb.center);
                Vector2 outward = st.Frame(StationShotKind.Booth, out var cam, out _, out _, out _)
                    ? (XZ(cam) - c).normalized : Vector2.right;
                w.offers.Add(new WalkOffer { item = Booth, at = c + outward * 1.0f,
                                             reach = 1.25f, name = "the booth" });
            }
            if (Solid(st, "stair step 1", out var s1))
            {
                // Which way the flight runs along the hall.
                float sign = st.layout != null && st.layout.stairDir < 0 ? -1f : 1f;
                // With sign +1 the foot is the step's max z edge, and with -1 its min z edge. The
                // offsets below all lean along sign from here.
                float atZ = sign > 0 ? s1.max.z : s1.min.z;   // The foot of the flight.
                var c = new Vector2(s1.center.x, atZ);
                w.offers.Add(new WalkOffer { item = Rerun,
                                             at = c + new Vector2(0, 0.35f * sign),
                                             reach = 0.85f, name = "the stair" });

                // Where walking it lands the visitor, and which way they face.
                w.Arrive = c + new Vector2(0.25f, (st.layout != null ? st.layout.arriveOut : 0.55f) * sign);
                // 45 degrees faces between +x and +z, and 135 between +x and -z.
                w.ArriveYaw = sign > 0 ? 45f : 135f;

                // The stair wall: read off the runs the station built.
                float wallX = s1.max.x;
                // Wall runs are looked up as 1 to 30, and missing numbers are skipped. Each run
                // can only push wallX outward, so with none found it stays at the step's own max
                // x.
                for (int i = 1; i <= 30; i++)
                    if (Solid(st, "stair wall " + i, out var sw))
                        wallX = Mathf.Max(wallX, sw.max.x);
                // The rack stands 0.1 m outside the wall and 1.05 m back from the foot, against
                // the way the flight runs.
                w.Rack = new Vector3(wallX + 0.1f, st.floorY, atZ - 1.05f * sign);
                w.RackWallX = wallX;
                w.RackYaw = sign > 0 ? 0f : 180f;
                w.offers.Add(new WalkOffer { item = Shop,
                                             at = new Vector2(wallX + 0.85f, atZ - 2.0f * sign),
                                             reach = 0.6f, name = "the way out to the shop" });
            }
            else
            {
                // Without a stair there is no Rerun or Shop offer. RackWallX and RackYaw stay 0.
                w.Arrive = XZ(st.stand);
                w.ArriveYaw = st.standYaw;
                w.Rack = st.stand + Vector3.right * 0.8f;
            }
            return w;
        }

        /// <summary>Which thing the visitor at this point, facing this yaw, is
        /// at: the nearest one in reach that is not behind them. The current
        /// one keeps a little extra reach and is kept even when behind.</summary>
        public int Pick(Vector2 p, float yaw)
        {
            // Yaw 0 faces +z and yaw 90 faces +x. In the XZ plane this gives fwd (0,1) and (1,0).
            Vector3 f3 = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            var fwd = new Vector2(f3.x, f3.z);
            int best = -1;
            float bestD = float.MaxValue;
            foreach (var o in offers)
            {
                Vector2 d = o.at - p;
                float dist = d.magnitude;
                // The extra 0.25 m on the current item stops the pick flipping on and off at the
                // edge of its reach.
                float reach = o.item == Current ? o.reach + 0.25f : o.reach;
                if (dist > reach) continue;
                // Not the one behind: a visitor turned away from it is not
                // looking at it.
                if (dist > 0.45f && Vector2.Dot(d / dist, fwd) < -0.35f
                    && o.item != Current) continue;
                // Strict less-than, so on equal distance the earlier offer in the list wins.
                if (dist < bestD) { bestD = dist; best = o.item; }
            }
            // Set even to -1, which drops the extra reach and the behind-exemption from the next
            // call.
            Current = best;
            return best;
        }

        public bool TryGet(int item, out WalkOffer offer)
        {
            // The first offer with that item wins.
            foreach (var o in offers)
                if (o.item == item) { offer = o; return true; }
            offer = default; return false;
        }
    }
}
