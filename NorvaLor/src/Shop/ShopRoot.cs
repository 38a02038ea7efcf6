using System;
using UnityEngine;
using NorvaLor.Look;

namespace NorvaLor.Shop
{
    /// <summary>
    /// The one object that knows there is a shop: where it is, what is in it, where the rider may stand.
    /// The rider and the flow look the place up here instead of carrying its measurements again.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class ShopRoot : MonoBehaviour
    {
        /// <summary>-noShop removes it from a run.</summary>
        public const string NoShopFlag = "-noShop";
        /// <summary>
        /// This stays null while the shop is removed by the flag, and again after the bound one is
        /// destroyed.
        /// </summary>
        public static ShopRoot Instance { get; private set; }

        [Header("Where the rider stands")]
        /// <summary>Floor height of the interior.</summary>
        public float floorY = 0.3f;
        public Vector2 floorMin;
        public Vector2 floorMax;
        public Vector3 stand;
        public float menuYaw = 180f;
        public float closeYaw;
        public ShopShot[] shots = Array.Empty<ShopShot>();

        [Header("The shop's own parts")]
        public GameObject interior;
        /// <summary>A backing behind the window glass.</summary>
        public GameObject windowBacking;
        public ParticleSystem outsideSnow;
        public UnityEngine.Rendering.Volume volume;
        public Light riderLamp;
        public Light[] pendants = Array.Empty<Light>();
        public Light windowLight;
        public Renderer tvFilm;
        public Material bulbMaterial;
        public Color bulbEmission = new Color(1f, 0.72f, 0.42f);
        public Light[] signLights = Array.Empty<Light>();
        public Material[] signMaterials = Array.Empty<Material>();
        public Color[] signEmission = Array.Empty<Color>();
        public Material[] glowMaterials = Array.Empty<Material>();
        public bool[] glowOutside = Array.Empty<bool>();
        public Material[] neonMaterials = Array.Empty<Material>();
        public Color[] neonEmission = Array.Empty<Color>();

        [Header("The street's, borrowed while inside")]
        public Light sun;
        public Light riderKey;
        public Light riderRim;
        public ParticleSystem snowfall;
        public StreetLook streetLook;

        [Header("For the checks")]
        public Bounds[] solids = Array.Empty<Bounds>();
        public string[] solidNames = Array.Empty<string>();
        /// <summary>Small footprints where the owner lays pieces down.</summary>
        public ShopPlaceMark[] places = Array.Empty<ShopPlaceMark>();

        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>Where the rider's feet stand: the floor, not the point.</summary>
        public float FloorY => floorY;
        public Vector3 Stand => stand;
        public Quaternion MenuFacing => Quaternion.Euler(0f, menuYaw, 0f);
        public Quaternion CloseFacing => Quaternion.Euler(0f, closeYaw, 0f);

        public Quaternion Facing(bool close) => close ? CloseFacing : MenuFacing;

        void Awake()
        {
            // The flag is checked before Instance is set, so the OnDestroy that follows Destroy
            // leaves ShopLook and Instance untouched.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), NoShopFlag) >= 0)
            {
                Debug.Log("[Shop] -noShop: the shop is removed");
                Destroy(gameObject);
                return;
            }
            Instance = this;
            ShopLook.Bind(this);
            if (interior) interior.SetActive(false);
            if (windowBacking) windowBacking.SetActive(true);
            Debug.Log($"[Shop] in the scene: floor {floorY:0.00} m, stand {stand:F2}, {shots.Length} shots, " +
                      $"{solids.Length} solids, {places.Length} places for the owner's pieces; " +
                      $"colliders {GetComponentsInChildren<Collider>(true).Length}");
        }

        /// <summary>The tubes breathe while anyone is inside; nothing runs the rest of the time.</summary>
        void Update()
        {
            if (!ShopLook.Inside || neonMaterials.Length == 0) return;
            float b = ShopLook.Breath(Time.time);
            // Materials and colours pair by index. The shorter array sets the count, and extra
            // entries are ignored.
            for (int i = 0; i < neonMaterials.Length && i < neonEmission.Length; i++)
                if (neonMaterials[i] != null) neonMaterials[i].SetColor(EmissionColor, neonEmission[i] * b);
        }

        void OnDestroy()
        {
            // This puts each tube back to its unpulsed emission so the last pulsed value is not
            // left on the material.
            for (int i = 0; i < neonMaterials.Length && i < neonEmission.Length; i++)
                if (neonMaterials[i] != null) neonMaterials[i].SetColor(EmissionColor, neonEmission[i]);
            // Only the instance that bound ShopLook clears it. A copy removed by the flag, or a
            // second copy, leaves the live one bound. Leave runs before Bind(null) so ShopLook
            // still has this shop while leaving.
            if (Instance == this)
            {
                if (ShopLook.Inside) ShopLook.Leave();
                Instance = null;
                ShopLook.Bind(null);
            }
        }

        /// <summary>The floor's height where the rider stands, false where there is none.</summary>
        public bool Ground(Vector3 at, out float y)
        {
            // The edges are inclusive, and floorMin/floorMax.y is compared against world z.
            if (at.x >= floorMin.x && at.x <= floorMax.x && at.z >= floorMin.y && at.z <= floorMax.y)
            { y = floorY; return true; }
            y = 0f; return false;
        }

        /// <summary>The shot of this kind, false where the scene has none.</summary>
        public bool TryGetShot(ShopShotKind kind, out ShopShot shot)
        {
            // With duplicate kinds, the first in the array wins.
            foreach (var s in shots) if (s.kind == kind) { shot = s; return true; }
            shot = default;
            return false;
        }

        /// <summary>The camera's place for a shot, turned to the shot's facing around the stand.</summary>
        public bool Frame(ShopShotKind kind, out Vector3 eye, out Vector3 aim, out float fieldOfView, out float focus)
        {
            if (!TryGetShot(kind, out var s))
            { eye = stand + Vector3.up * 1.5f; aim = stand + Vector3.up; fieldOfView = 40f; focus = 3f; return false; }
            var rot = Facing(s.close);
            // The offsets are turned by the shot's yaw around the stand. With eyeLocal (0, 1.6, 2)
            // and menuYaw 180, the eye is stand + (0, 1.6, -2).
            eye = stand + rot * s.eyeLocal;
            aim = stand + rot * s.aimLocal;
            fieldOfView = s.fieldOfView;
            focus = s.focus;
            return true;
        }

        /// <summary>The room value of the shot of this kind: 0 where there is none.</summary>
        public float Room(ShopShotKind kind) => TryGetShot(kind, out var s) ? s.room : 0f;

        /// <summary>The solid a point is inside, -1 where none.</summary>
        public int SolidAt(Vector3 p, float margin = 0.001f)
        {
            for (int i = 0; i < solids.Length; i++)
            {
                var b = solids[i];
                Vector3 d = p - b.center;
                // The margin shrinks each box, and the test is strict, so a point on a face is
                // outside. With extents 0.5 and margin 0.001, only |d| < 0.499 counts. An extent
                // below the margin never matches.
                Vector3 e = b.extents - Vector3.one * margin;
                if (Mathf.Abs(d.x) < e.x && Mathf.Abs(d.y) < e.y && Mathf.Abs(d.z) < e.z) return i;
            }
            return -1;
        }
    }
}
