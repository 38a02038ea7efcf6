using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Station
{
    /// <summary>
    /// The rider's station in the scene: where the rider stands, the station's own parts, the train,
    /// the board, the street's lights borrowed while inside, and the baked views and solids. A scene may
    /// hold two layouts, "today" and "civic"; the "today" one binds itself to the station look.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class StationRoot : MonoBehaviour
    {
        public const string NoStationFlag = "-noStation";

        /// <summary>
        /// With DefaultExecutionOrder -200, these statics are set in Awake before scripts at the
        /// default order run theirs.
        /// </summary>
        static StationRoot todayRoot;
        static StationRoot civicRoot;

        public StationLayout layout;

        /// <summary>The station in use: the one the look is bound to while inside, else the chosen
        /// layout's root (null in a level with none).</summary>
        public static StationRoot Instance
        {
            get
            {
                // While inside, the bound root always wins. Otherwise the civic root is used only
                // when that layout is chosen and one exists. The result may be null.
                if (StationLook.Inside && StationLook.Bound != null) return StationLook.Bound;
                if (StationLayouts.Chosen == "civic" && civicRoot != null) return civicRoot;
                return todayRoot;
            }
        }

        public static StationRoot TodayRoot => todayRoot;
        public static StationRoot CivicRoot => civicRoot;

        [Header("Where the rider stands")]
        public float floorY;
        public Vector2 floorMin;
        public Vector2 floorMax;
        public Vector3 stand;
        public float standYaw;

        [Header("The station's own parts")]
        public GameObject interior;
        public Volume volume;
        public Light riderLamp;
        public Material ledMaterial;
        public Material boothBeamMaterial;
        public Transform crowdRoot;

        [Header("The train")]
        public Transform train;
        public Transform newspaperPage;
        public Material trainLitMaterial;
        public float trainStopZ;

        [Header("The board")]
        public Renderer boardRenderer;
        public Material boardMaterial;

        [Header("The street's, borrowed while inside")]
        public Light sun;
        public Light riderKey, riderRim;
        public ParticleSystem snowfall;
        public Look.StreetLook streetLook;

        public float FloorY => floorY;
        public Vector3 Stand => stand;
        public Quaternion Facing => Quaternion.Euler(0f, standYaw, 0f);

        void Awake()
        {
            // Returning before registration keeps the statics from pointing at a root that is
            // about to be destroyed.
            if (System.Array.IndexOf(Environment.GetCommandLineArgs(), NoStationFlag) >= 0)
            {
                Debug.Log("[Station] " + NoStationFlag + ": the station is removed");
                Destroy(gameObject);
                return;
            }
            // Only an exact "civic" counts as civic; any other id registers as today. A later root
            // with the same layout replaces the earlier one in its slot.
            bool civic = layoutId == "civic";
            if (civic) civicRoot = this;
            else todayRoot = this;
            if (!civic) StationLook.Bind(this);
            // Hiding the interior here means the root becoming active never shows the inside on
            // its own.
            if (interior != null) interior.SetActive(false); // root activation never brings a parked run alive
            if (civic)
            {
                Debug.Log("[Station] the grey station (" + layoutId + ") in the scene: " + solids.Length
                          + " solids, " + crowd.Length + " riders standing about, " + shots.Length
                          + " views; colliders " + GetComponentsInChildren<Collider>(true).Length
                          + "; the player's is " + StationLayouts.Chosen);
                return;
            }
            Debug.Log("[Station] in the scene: floor " + floorY.ToString("0.00") + " m, stand " + stand.ToString("F2")
                      + ", " + shots.Length + " views, " + solids.Length + " solids, "
                      + crowd.Length + " riders standing about, " + places.Length
                      + " places for the owner's pieces; colliders "
                      + GetComponentsInChildren<Collider>(true).Length);
        }

        void OnDestroy()
        {
            // Only the registered root clears its slot, so a replaced root being destroyed never
            // clears its successor.
            if (todayRoot == this || civicRoot == this)
            {
                // Leave runs while this root is still bound. The binding is cleared only
                // afterwards.
                if (StationLook.Inside && StationLook.Bound == this) StationLook.Leave();
                if (StationLook.Bound == this) StationLook.Bind(null);
                if (todayRoot == this) todayRoot = null;
                else civicRoot = null;
            }
        }

        void Update()
        {
            // Only the bound root ticks the look, so the tick runs once per frame even with two
            // roots in the scene.
            if (StationLook.Inside && StationLook.Bound == this) StationLook.Tick();
        }

        /// <summary>The floor under a point: the station's own floor's Y while the point is over it;
        /// false where it is not.</summary>
        public bool Ground(Vector3 at, out float y)
        {
            // floorMin and floorMax hold world x and z in their x and y. The edges count as floor,
            // and the point's height is ignored.
            if (at.x >= floorMin.x && at.x <= floorMax.x && at.z >= floorMin.y && at.z <= floorMax.y)
            {
                y = floorY;
                return true;
            }
            y = 0f;
            return false;
        }

        /// <summary>The picture by its title.</summary>
        public bool TryGetShot(StationShotKind kind, out StationShot shot)
        {
            // The first view with a matching kind wins.
            foreach (var s in shots)
                if (s.kind == kind) { shot = s; return true; }
            shot = default;
            return false;
        }

        /// <summary>Where to point the lens for a title, as its baked view records it; without one, a
        /// view from behind and above the stand (and false).</summary>
        public bool Frame(StationShotKind kind, out Vector3 eye, out Vector3 aim,
                          out float fieldOfView, out float focus)
        {
            if (!TryGetShot(kind, out var shot))
            {
                // The fallback offsets are in world axes and ignore standYaw. For a stand at the
                // origin, the eye is at (0, 1.6, -4) and the aim at (0, 1, 0).
                eye = stand + Vector3.up * 1.6f + Vector3.back * 4f;
                aim = stand + Vector3.up;
                fieldOfView = 45f;
                focus = 4f;
                return false;
            }
            eye = shot.eye;
            aim = shot.aim;
            fieldOfView = shot.fieldOfView;
            focus = shot.focus;
            return true;
        }

        /// <summary>The room a title's baked view records; 0 when there is no such view.</summary>
        public float Room(StationShotKind kind) =>
            TryGetShot(kind, out var s) ? s.room : 0f;

        /// <summary>Index of the station solid containing a point within a margin (-1 if none).</summary>
        public int SolidAt(Vector3 p, float margin = 0.001f)
        {
            for (var i = 0; i < solids.Length; i++)
            {
                var b = solids[i];
                var c = p - b.center;
                // The margin shrinks each box, and the test below is strict. With extents of 1 and
                // the default margin, |c.x| must be under 0.999. A margin larger than an extent
                // never matches that box. Where boxes overlap, the lowest index wins.
                var e = b.extents - Vector3.one * margin;
                if (Mathf.Abs(c.x) < e.x && Mathf.Abs(c.y) < e.y && Mathf.Abs(c.z) < e.z) return i;
            }
            return -1;
        }

        [Header("The layout")]
        public string layoutId = "today";   // "today" | "civic"

        public StationShot[] shots = Array.Empty<StationShot>();
        public Light[] tubeLights = Array.Empty<Light>();
        public Light[] boothLamps = Array.Empty<Light>();       // the lamps at the booth
        public Color[] boothColours = Array.Empty<Color>();     // each booth lamp's authored colour
        public Light[] signLights = Array.Empty<Light>();
        public Material[] glowMaterials = Array.Empty<Material>();
        public StationCrowdMember[] crowd = Array.Empty<StationCrowdMember>(); // the standing riders
        public Transform[] doors = Array.Empty<Transform>();                   // the doors
        public float[] doorSign = Array.Empty<float>();                        // and which way each slides
        public float doorTravel = 0.62f;                                       // how far a leaf parts

        public Light[] headlights = Array.Empty<Light>();
        public Light[] carLights = Array.Empty<Light>();

        [Header("For the checks")]
        public Bounds[] solids = Array.Empty<Bounds>();
        public string[] solidNames = Array.Empty<string>();   // for the checks' failure lines
        public StationPlaceMark[] places = Array.Empty<StationPlaceMark>();

        /// <summary>The train's clock, when a test or a still drives it (-1 = the clock drove it).</summary>
        [NonSerialized] public float trainTimeOverride = -1f;
        /// <summary>The beat, when a test or a still drives it (-1 = none).</summary>
        [NonSerialized] public double beatOverride = -1.0;
    }
}
