/*
 * Holds every measurement for one station: the room, stair, columns, lamps, train, portal, light
 * settings, named floor areas and spawn spots. Field initializers give the default room; Today()
 * keeps those and adds areas and one spawn, while Civic() overwrites most fields for a larger room
 * with more areas and spawns. ById maps a layout id to one of these two factories. Each factory
 * call returns a new instance, so a caller can change it without affecting later calls.
 */
using System;
using UnityEngine;

namespace NorvaLor.Station
{
    // The station's shape in local metres: floor, walls, columns, the stair,
    // the train and the arrivals portal, plus the named areas and spawn spots.
    // Local coordinates, +Z the forward, the running lines at x = trackX.
    [Serializable]
    public sealed class StationLayout
    {
        public const string TodayId = "today";
        public const string CivicId = "civic";

        [Header("The return portal (not in use)")]
        public bool hasPortal;
        public float portalX0;
        public float portalX1;
        public float portalZ;
        public float portalHeight;

        // The height a spawn is given above its area's floor.
        public const float SpawnClear = 0.5f;

        /// <summary>
        /// Side-to-side size of the platform room: with the defaults 4 - (-4) = 8 m, and in Civic()
        /// 9 - (-9) = 18 m.
        /// </summary>
        public float Width => edgeX - backX;
        /// <summary>
        /// Front-to-back size: 6 - (-6) = 12 m by default, 30 - (-30) = 60 m in Civic().
        /// </summary>
        public float Length => z1 - z0;

        /// <summary>
        /// Scans areas in order with ordinal string comparison, so with duplicate ids the first one
        /// wins.
        /// </summary>
        public bool TryArea(string areaId, out StationLayout.Area a)
        {
            foreach (var area in areas)
            {
                if (area.id == areaId)
                {
                    a = area;
                    return true;
                }
            }
            // On a miss the out value is a default Area: null id and label, zero centre and size.
            a = default(StationLayout.Area);
            return false;
        }

        /// <summary>
        /// Matches TodayId, so a layout left at its initializers identifies itself as the today
        /// layout.
        /// </summary>
        public string id = "today";
        public string title = "GOUGH ST.";

        // ---- the room (local m; a Gough-like westbound stop) ----

        [Header("The room (local m)")]
        public float backX = -4f;
        [Header("The room (local m)")]
        public float edgeX = 4f;
        [Header("The room (local m)")]
        public float farX = 8f;
        public float z0 = -6f;
        public float z1 = 6f;
        public float trackBedY = -1.1f;
        /// <summary>
        /// The running line sits 1.85 m past the platform edge in both layouts: 4 + 1.85 = 5.85
        /// here and 9 + 1.85 = 10.85 in Civic().
        /// </summary>
        public float trackX = 5.85f;
        public float ceiling = 4.2f;
        public float beamDepth = 0.3f;
        public float beamEvery = 1.5f;
        public float edgeLimit = 0.38f;

        [Header("The stair from the hill")]
        public float stairX0 = -4f;
        [Header("The stair from the hill")]
        public float stairX1 = -1.95f;
        [Header("The stair from the hill")]
        public float stairFootZ = -2.6f;
        public float stairDir = 1f;
        /// <summary>
        /// Civic() leaves the step count, tread and rise at these values, so its stair has the same
        /// 19 steps: 19 × 0.32 = 6.08 m of run and 19 × 0.17 = 3.23 m of rise.
        /// </summary>
        public int stairSteps = 19;
        public float arriveOut = 0.55f;
        public float stairTread = 0.32f;
        public float stairRise = 0.17f;

        [Header("Columns, lamps, train")]
        public float columnX = 2.6f;
        public float[] columnZ = { -3.2f, 4.6f };
        public float[] lampRowX = { -1.4f, 2f };
        public float lampEvery = 3f;
        public int trainUnits = 1;
        public float trainStopZ = 5.6f;

        [Header("Places")]
        public StationLayout.Area[] areas = { };
        public StationLayout.Spot[] spawns = { };
        public Vector2 guestArrive = new Vector2(1.5f, 0f);

        public Vector3 stand = new Vector3(1.15f, 0f, 0.75f);
        public float standYaw = -28f;

        [Header("A blockout's own light (off: the mood's alone)")]
        public StationLayout.BlockoutLight light = new StationLayout.BlockoutLight();

        /// <summary>
        /// Every scale starts at 1 and every other number at 0, and on starts false.
        /// </summary>
        [Serializable]
        public sealed class BlockoutLight
        {
            public bool on;
            public float ambientScale = 1f;
            public float ambientGrey;
            public float tubeScale = 1f;
            public float tubeRange;
            public float tubeKelvin;
            public float tubeVary;
            public float hazeScale = 1f;
            public float floorGrey;
            public float wallGrey;
            public float ceilingGrey;
            public float solidGrey;
            public float wallRow;
            public float innerRow;
            public float poolScale;
            public Vector2 poolAt;
        }

        [Serializable]
        public struct Area
        {
            public string id;
            public string label;
            public Vector3 centre;
            public Vector2 size;
        }

        [Serializable]
        public struct Spot
        {
            public string id;
            public Vector3 at;
            public float yaw;
        }

        // The layout the game was built in: the room's defaults with its areas
        // and the arrive spot.
        public static StationLayout Today()
        {
            // Only areas and spawns are set here. Every other field keeps its initializer,
            // including hasPortal = false and the default BlockoutLight with on = false.
            var layout = new StationLayout();
            layout.areas = new StationLayout.Area[]
            {
                new StationLayout.Area { id = "board", label = "BOARD", centre = new Vector3(0.5f, 0f, -3.4f), size = new Vector2(2.9f, 1.2f) },
                new StationLayout.Area { id = "booth", label = "BOOTH", centre = new Vector3(-2.65f, 0f, 0.5f), size = new Vector2(1.6f, 3.6f) },
                new StationLayout.Area { id = "stair", label = "STAIR", centre = new Vector3(-2.975f, 0f, -5.64f), size = new Vector2(2.05f, 6.08f) },
            };
            layout.spawns = new StationLayout.Spot[]
            {
                new StationLayout.Spot { id = "arrive", at = new Vector3(-2.725f, 0f, -2.05f), yaw = 45f },
            };
            return layout;
        }

        // The civic layout, measured from its blockout, with its own light.
        public static StationLayout Civic()
        {
            var layout = new StationLayout();
            // title is set to the same text as its initializer, so the two layouts share a title
            // and differ by id.
            layout.id = CivicId;
            layout.title = "GOUGH ST.";
            layout.backX = -9f;
            layout.edgeX = 9f;
            // farX stays 4 m beyond edgeX, as in the defaults (8 - 4 = 13 - 9).
            layout.farX = 13f;
            layout.z0 = -30f;
            layout.z1 = 30f;
            layout.trackBedY = -1.1f;
            layout.trackX = 10.85f;
            layout.ceiling = 4.2f;
            layout.beamDepth = 0.3f;
            layout.beamEvery = 1.5f;
            layout.stairX0 = -9f;
            layout.stairX1 = -6f;
            layout.stairFootZ = -10f;
            layout.stairDir = 1f;
            layout.arriveOut = 2.6f;
            // The portal opening spans x -6 to -1 on the far wall (portalZ 30 equals z1). The
            // "portal" area below covers that same span: -3.5 ± 2.5 in x and 25 to 30 in z.
            layout.hasPortal = true;
            layout.portalX0 = -6f;
            layout.portalX1 = -1f;
            layout.portalZ = 30f;
            layout.portalHeight = 3f;
            layout.columnX = 3f;
            // Ten columns, 6 m apart, placed symmetrically from -27 to 27 inside the 60 m length.
            layout.columnZ = new float[] { -27f, -21f, -15f, -9f, -3f, 3f, 9f, 15f, 21f, 27f };
            layout.lampRowX = new float[] { -7f, -2f, 5.5f };
            layout.lampEvery = 3f;
            layout.trainUnits = 2;
            layout.trainStopZ = 16f;
            layout.guestArrive = new Vector2(0.71f, -0.99f);
            // floorGrey, wallGrey, ceilingGrey and solidGrey are not set here, so they stay 0.
            layout.light = new StationLayout.BlockoutLight
            {
                on = true,
                ambientScale = 2.5f,
                ambientGrey = 0.07f,
                tubeScale = 1.55f,
                tubeRange = 8f,
                tubeKelvin = 4300f,
                tubeVary = 0.25f,
                hazeScale = 0.35f,
                wallRow = 0.75f,
                innerRow = 1.3f,
                poolScale = 1.3f,
                poolAt = new Vector2(-6.4f, -4.5f),
            };
            layout.stand = new Vector3(-1.2f, 0f, -5.2f);
            layout.standYaw = 160f;
            layout.areas = new StationLayout.Area[]
            {
                new StationLayout.Area { id = "board", label = "BOARD", centre = new Vector3(-2f, 0f, -1f), size = new Vector2(6f, 4f) },
                new StationLayout.Area { id = "gear", label = "GEAR", centre = new Vector3(-7f, 0f, -6f), size = new Vector2(4f, 7f) },
                new StationLayout.Area { id = "booth", label = "BOOTH", centre = new Vector3(-7f, 0f, 5f), size = new Vector2(4f, 6f) },
                new StationLayout.Area { id = "tapes", label = "TAPES", centre = new Vector3(-7f, 0f, 9.5f), size = new Vector2(4f, 3f) },
                new StationLayout.Area { id = "stair", label = "STAIR", centre = new Vector3(-7.5f, 0f, -13.04f), size = new Vector2(3f, 6.08f) },
                new StationLayout.Area { id = "portal", label = "ARRIVALS", centre = new Vector3(-3.5f, 0f, 27.5f), size = new Vector2(5f, 5f) },
                new StationLayout.Area { id = "boarding", label = "BOARDING", centre = new Vector3(6.6f, 0f, 10.5f), size = new Vector2(3.2f, 7f) },
            };
            layout.spawns = new StationLayout.Spot[]
            {
                new StationLayout.Spot { id = "arrive", at = new Vector3(-7.25f, 0f, -7.4f), yaw = 45f },
                new StationLayout.Spot { id = "arrive 2", at = new Vector3(-6.54f, 0f, -8.39f), yaw = 45f },
                new StationLayout.Spot { id = "spine 1", at = new Vector3(-3.5f, 0f, -7.5f), yaw = 0f },
                new StationLayout.Spot { id = "spine 2", at = new Vector3(-0.5f, 0f, -7f), yaw = 340f },
                new StationLayout.Spot { id = "spine 3", at = new Vector3(-0.2f, 0f, 2.5f), yaw = 180f },
                new StationLayout.Spot { id = "spine 4", at = new Vector3(-3.6f, 0f, 1.8f), yaw = 160f },
                new StationLayout.Spot { id = "island 1", at = new Vector3(1.6f, 0f, -6f), yaw = 290f },
                new StationLayout.Spot { id = "island 2", at = new Vector3(1.6f, 0f, 6f), yaw = 250f },
                new StationLayout.Spot { id = "booth floor", at = new Vector3(-4.4f, 0f, 7.6f), yaw = 280f },
                new StationLayout.Spot { id = "edge 1", at = new Vector3(7.2f, 0f, -4f), yaw = 90f },
                new StationLayout.Spot { id = "edge 2", at = new Vector3(7.2f, 0f, 4f), yaw = 90f },
                new StationLayout.Spot { id = "edge 3", at = new Vector3(7f, 0f, 12f), yaw = 180f },
                new StationLayout.Spot { id = "portal 1", at = new Vector3(-4.5f, 0f, 26.5f), yaw = 180f },
                new StationLayout.Spot { id = "portal 2", at = new Vector3(-2.5f, 0f, 26.5f), yaw = 180f },
            };
            return layout;
        }

        public static StationLayout ById(string id)
        {
            // Comparison is exact and case-sensitive. Null, "today" and any unknown id all fall
            // through to Today().
            if (id == CivicId)
            {
                return Civic();
            }
            return Today();
        }
    }
}
