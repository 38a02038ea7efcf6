/*
 * Frames one split-screen player's camera so the measured rider body stays in view. Each
 * LateUpdate it sets the camera's aspect from its viewport rect and measures padded points on the
 * rider's bones and board into Body. It then searches for the smallest field of view at which the
 * point set passes Fits, eases toward it, and aims so the body centre sits at Centre. While the
 * session is paused it holds the last saved pose. Bind must run first, because it supplies
 * session, player and the chase rig, and Release hands the camera back.
 */
using UnityEngine;

namespace NorvaLor.Local
{
    /// <summary>Keeps the entire board rider on one split half.</summary>
    [DefaultExecutionOrder(200)]
    public sealed partial class LocalCameraFraming : MonoBehaviour
    {
        public LocalSession session;
        public int player;

        /// <summary>
        /// Scratch buffer that Measure refills each frame, with pointCount marking how many entries
        /// are live. Each Include adds six points, and Measure makes at most eleven Include calls,
        /// so at most 66 of the 96 slots are used.
        /// </summary>
        private readonly Vector3[] points = new Vector3[96];
        private int pointCount;
        private CameraRig chase;
        /// <summary>
        /// oldTrick and oldAir hold the chase rig's settings from Bind so Release can put them
        /// back; proof turns on the unsafe-frame log.
        /// </summary>
        private bool oldTrick, oldAir, proof;
        private Camera eye;
        private NorvaLor.Rig.RiderRig rig;
        /// <summary>
        /// framedFov is the eased field of view and fovSpeed is SmoothDamp's velocity for it. Zero
        /// means framedFov is not yet set, so the first frame starts at the target.
        /// </summary>
        private float framedFov, fovSpeed;
        /// <summary>
        /// haveView turns true at the first SaveView, and the pause path restores a pose only once
        /// one exists. wasSafe starts true so that the first unsafe frame is logged.
        /// </summary>
        private bool haveView, wasPaused, wasSafe = true;
        /// <summary>
        /// Pose, field of view and picture size from the last framed frame, restored while paused.
        /// </summary>
        private Vector3 savedPosition;
        private Quaternion savedRotation;
        private float savedFov;
        private Vector2Int savedPicture;

        // The whole board rider, with a small readable free strip round it.
        private static readonly int[] BodyBones =
        {
            NorvaLor.Rig.RigSkeleton.Hips,
            NorvaLor.Rig.RigSkeleton.Spine,
            NorvaLor.Rig.RigSkeleton.SideBone(NorvaLor.Rig.RigSkeleton.UpperLeg, true),
            NorvaLor.Rig.RigSkeleton.SideBone(NorvaLor.Rig.RigSkeleton.UpperLeg, false),
            NorvaLor.Rig.RigSkeleton.SideBone(NorvaLor.Rig.RigSkeleton.LowerLeg, true),
            NorvaLor.Rig.RigSkeleton.SideBone(NorvaLor.Rig.RigSkeleton.LowerLeg, false),
            NorvaLor.Rig.RigSkeleton.SideBone(NorvaLor.Rig.RigSkeleton.UpperArm, true),
            NorvaLor.Rig.RigSkeleton.SideBone(NorvaLor.Rig.RigSkeleton.UpperArm, false)
        };
        /// <summary>
        /// World-space box round every point from the latest Measure.
        /// </summary>
        public Bounds Body { get; private set; }
        /// <summary>
        /// Viewport spot where the body centre is placed: centred horizontally and 0.06 below the
        /// middle, reached through the pitch in Aim.
        /// </summary>
        public static readonly Vector2 Centre = new Vector2(0.5f, 0.44f);
        public static readonly Rect SafeArea = Rect.MinMaxRect(0.1f, 0.23f, 0.9f, 0.68f);
        public bool Safe { get; private set; }
        /// <summary>
        /// Degrees added on top of the needed field of view whenever it must widen, leaving slack
        /// before the next widening.
        /// </summary>
        private const float FitMargin = 1.5f;

        /// <summary>
        /// Stores the owner and player index, caches the CameraRig on this object, and saves its
        /// trick camera and air swing before turning both off. The -localExperience argument
        /// enables the unsafe-frame log.
        /// </summary>
        public void Bind(LocalSession owner, int index)
        {
            session = owner;
            player = index;
            chase = GetComponent<CameraRig>();
            oldTrick = chase.trickCamera; oldAir = chase.airSwing;
            proof = LocalSession.Arg("-localExperience") != null;
            // Use the camera's normal rolling mode for a round or a static proof.
            chase.trickCamera = false;
            chase.airSwing = false;
        }

        private void LateUpdate()
        {
            // Nothing runs until Bind has set a session with players.
            if (session == null || session.Players == null) return;
            if (!eye) eye = GetComponent<Camera>();
            RiderController rider = session.Players[player].rider;
            // The rig is looked up once in the rider's children and cached; without a bound rig,
            // Measure falls back to points on the root.
            if (!rig)
                rig = rider.GetComponentInChildren<NorvaLor.Rig.RiderRig>();
            var rect = session.Cameras[player].rect;
            // Aspect follows this player's share of the picture: a 1920 by 1080 picture with a
            // half-width, full-height rect gives 960 / 1080, about 0.89.
            eye.aspect = session.PictureSize.x * rect.width / (session.PictureSize.y * rect.height);
            // Paused with a saved view: restore it, and refit only when the pause has just begun
            // or the picture size has changed, stepping up from the saved field of view.
            if (session.Paused && haveView)
            {
                transform.SetPositionAndRotation(savedPosition, savedRotation);
                eye.fieldOfView = savedFov;
                if (!wasPaused || savedPicture != session.PictureSize)
                {
                    Body = Measure(rig, rider.transform.position);
                    Fit(eye, points, pointCount, Body.center, savedFov);
                    Safe = Fits(eye, points, pointCount);
                    SaveView();
                }
                wasPaused = true; return;
            }
            wasPaused = false;
            Body = Measure(rig, rider.transform.position);
            float current = eye.fieldOfView;
            // Uses Time.deltaTime when a capture frame rate is set, so easing follows captured
            // frames; otherwise unscaled time keeps easing moving whatever the time scale is.
            float dt = Time.captureDeltaTime > 0 ? Time.deltaTime : Time.unscaledDeltaTime;
            // NeedFov leaves the camera aimed at its last trial; Aim below sets the final
            // rotation.
            float needed = NeedFov(eye, points, pointCount, Body.center, current);
            // Widen only when the needed value beats the current one by more than 0.01 degree,
            // then add the margin, capped at 100. For example, needed 61 with current 58 gives a
            // target of 62.5. Otherwise the target is the current value.
            float target = needed > current + 0.01f
                ? Mathf.Min(100, needed + FitMargin) : current;
            if (framedFov <= 0) framedFov = target;
            // Widening eases over about 0.12 seconds and narrowing over 0.9; the delta time is
            // floored at 0.0001 so SmoothDamp never gets zero.
            framedFov = Mathf.SmoothDamp(framedFov, target, ref fovSpeed,
                target > framedFov ? 0.12f : 0.9f, float.PositiveInfinity,
                Mathf.Max(dt, 0.0001f));
            // The clamp keeps the result at or above both the starting and the needed field of
            // view and at most 100, so easing never lags behind what the body needs.
            framedFov = Mathf.Clamp(framedFov, Mathf.Max(current, needed), 100);
            Aim(eye, Body.center, framedFov);
            Safe = Fits(eye, points, pointCount);
            // With proof on, logs once on each change from safe to unsafe, including the viewport
            // range covered by all points.
            if (proof && !Safe && wasSafe)
            {
                // The range starts inverted at ±1000 so the first point sets both ends; each
                // point's depth is dropped when it becomes a Vector2.
                var min = Vector2.one * 1000; var max = -Vector2.one * 1000;
                for (int i = 0; i < pointCount; i++)
                {
                    Vector3 viewport = eye.WorldToViewportPoint(points[i]);
                    min = Vector2.Min(min, viewport); max = Vector2.Max(max, viewport);
                }
                Debug.Log($"[LocalFrame] unsafe player={player + 1} time={session.Players[player].RunTime} " +
                          $"mode={session.Players[player].Mode} state={rider.State} " +
                          $"fov={eye.fieldOfView} distance={Vector3.Distance(transform.position, Body.center)} " +
                          $"min={min} max={max}");
            }
            wasSafe = Safe;
            SaveView();
        }

        /// <summary>
        /// Must run after the camera is aimed, because it records the transform and field of view
        /// as they now stand.
        /// </summary>
        private void SaveView()
        {
            haveView = true;
            savedPosition = transform.position;
            savedRotation = transform.rotation;
            savedFov = eye.fieldOfView;
            savedPicture = session.PictureSize;
        }

        // Pads each measured point with a small box so the limbs keep some room.
        private void Include(Vector3 at)
        {
            // Each call adds six points, ±0.18 along world x and z and ±0.10 along y, so one point
            // becomes a 0.36 by 0.2 by 0.36 box.
            points[pointCount++] = at + Vector3.right * 0.18f;
            points[pointCount++] = at - Vector3.right * 0.18f;
            points[pointCount++] = at + Vector3.forward * 0.18f;
            points[pointCount++] = at - Vector3.forward * 0.18f;
            points[pointCount++] = at + Vector3.up * 0.10f;
            points[pointCount++] = at - Vector3.up * 0.10f;
        }

        private Bounds Measure(NorvaLor.Rig.RiderRig pose, Vector3 root)
        {
            // Resetting the count on each call means Body reflects only this frame's pose.
            pointCount = 0;
            if (pose != null && pose.IsBound)
            {
                var bones = pose.Skeleton.bones;
                foreach (int index in BodyBones)
                    if (bones[index] != null) Include(bones[index].position);
                // Adds a point 0.22 above the bone at skeleton index 6, whatever the BodyBones
                // list holds.
                Include(bones[6].position + Vector3.up * 0.22f);
                if (pose.BoardRoot != null)
                {
                    // Both board ends, 0.85 ahead of and behind the board root along its forward
                    // axis.
                    Include(pose.BoardRoot.position + pose.BoardRoot.forward * 0.85f);
                    Include(pose.BoardRoot.position - pose.BoardRoot.forward * 0.85f);
                }
            }
            else
            {
                // Without a bound rig, the body is approximated by the root and a point 1.8 above
                // it.
                Include(root); Include(root + Vector3.up * 1.8f);
            }
            // Both branches call Include at least once, so points[0] is always set before the box
            // grows from it.
            var bounds = new Bounds(points[0], Vector3.zero);
            for (int i = 1; i < pointCount; i++) bounds.Encapsulate(points[i]);
            return bounds;
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick the x, y and z signs; i = 5 (binary 101) gives the centre plus
        /// (+x, -y, +z) extents.
        /// </summary>
        public static Vector3 Corner(Bounds b, int i) => b.center + Vector3.Scale(b.extents,
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));

        /// <summary>
        /// Fits an eight-corner box by stepping the field of view up from minimumFov.
        /// </summary>
        public static void Fit(Camera camera, Bounds body, float minimumFov)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = Corner(body, i);
            Fit(camera, corners, 8, body.center, minimumFov);
        }

        private static void Aim(Camera camera, Vector3 centre, float fov)
        {
            camera.fieldOfView = fov;
            // Pitches the camera up so the look target lands at Centre.y. The 0.06 offset is 0.12
            // of the half-height, so pitch = atan(0.12 × tan(fov/2)), which is about 3.96 degrees
            // at 60.
            float pitch = Mathf.Atan((0.5f - Centre.y) * 2 * Mathf.Tan(fov * Mathf.Deg2Rad / 2)) * Mathf.Rad2Deg;
            camera.transform.rotation = Quaternion.LookRotation(
                centre - camera.transform.position, Vector3.up) * Quaternion.AngleAxis(-pitch, Vector3.right);
        }

        /// <summary>
        /// Binary search, to within 0.1 degree, for the smallest field of view in [minimumFov, 100]
        /// at which the points fit. It returns minimumFov if that already fits and 100 if even 100
        /// fails. From 60 to 100 it takes nine halvings.
        /// </summary>
        private static float NeedFov(Camera camera, Vector3[] body, int count,
            Vector3 centre, float minimumFov)
        {
            Aim(camera, centre, minimumFov);
            if (Fits(camera, body, count)) return minimumFov;
            float low = minimumFov, high = 100;
            Aim(camera, centre, high);
            if (!Fits(camera, body, count)) return high;
            while (high - low > 0.1f)
            {
                float mid = (low + high) * .5f;
                Aim(camera, centre, mid);
                if (Fits(camera, body, count)) high = mid; else low = mid;
            }
            return high;
        }

        /// <summary>
        /// Coarser than NeedFov: raises the field of view in 2-degree steps, using the same pitch
        /// rule as Aim, until the points fit or 100 is reached. Starting from 60, a body that first
        /// fits at 63 stops at 64.
        /// </summary>
        private static void Fit(Camera camera, Vector3[] body, int count, Vector3 centre,
            float minimumFov)
        {
            float fov = minimumFov;
            while (true)
            {
                camera.fieldOfView = fov;
                float pitch = Mathf.Atan((0.5f - Centre.y) * 2 *
                    Mathf.Tan(fov * Mathf.Deg2Rad / 2)) * Mathf.Rad2Deg;
                camera.transform.rotation = Quaternion.LookRotation(
                    centre - camera.transform.position, Vector3.up) *
                    Quaternion.AngleAxis(-pitch, Vector3.right);
                if (Fits(camera, body, count) || fov >= 100) return;
                fov = Mathf.Min(100, fov + 2);
            }
        }

        /// <summary>
        /// Box version of the fit test, which checks only the box's eight corners.
        /// </summary>
        public static bool Fits(Camera camera, Bounds body)
        {
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = Corner(body, i);
            return Fits(camera, corners, 8);
        }

        /// <summary>
        /// Undoes Bind: stops updates, gives the camera back its automatic aspect, restores the
        /// chase rig's flags and removes this component.
        /// </summary>
        public void Release()
        {
            enabled = false;
            if (eye != null) eye.ResetAspect();
            if (chase != null) { chase.trickCamera = oldTrick; chase.airSwing = oldAir; }
            Destroy(this);
        }
    }
}
