/*
 * Builds a display-only copy of the local rider's visual and drives it from received snapshots.
 * Build clones the player's hierarchy, strips the components that would act on their own, binds
 * the skeleton, board and springs to the copy, and adds the copy to All. Each frame a caller feeds
 * ApplyRiding or ApplyOnFoot. Both write the pose, use onFootLast to toggle the board's renderers
 * and schedule a spring reset when the mode changes, then call StepSprings. IsRemote and
 * FindPlayer use the copies' parentage and All to tell the player's components from the copies'.
 */
using System.Diagnostics;
using System.Collections.Generic;
using UnityEngine;
using NorvaLor.Rig;
using NorvaLor.Menu;
using NorvaLor.Station.Walk;

namespace NorvaLor.Online
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(220)]
    public sealed class RemoteRiderView : MonoBehaviour
    {
        /// <summary>
        /// Build adds each copy and OnDestroy removes it; FindPlayer reads the count to skip the
        /// full scan when no copies exist.
        /// </summary>
        public static readonly List<RemoteRiderView> All = new List<RemoteRiderView>();

        readonly RigSkeleton skel = new RigSkeleton();
        BoardRig board;
        SpringChains springs;
        RigTuning tuning;
        Transform character;
        Renderer[] boardRenderers;
        WalkPose walk;
        float floorY;
        /// <summary>
        /// snapNext starts true so the first StepSprings resets spring state instead of stepping.
        /// onFootLast records which apply ran last.
        /// </summary>
        bool wasAir, walkPlaced, onFootLast, snapNext = true;
        /// <summary>
        /// Starts large so it never reads as a fresh takeoff before one is seen; ApplyRiding zeroes
        /// it on the grounded-to-airborne edge and otherwise adds dt.
        /// </summary>
        float sinceTakeoff = 1e3f;
        public string Wearing { get; private set; } = "";

        /// <summary>The copy's own skeleton, not the player's.</summary>
        public RigSkeleton Skeleton => skel;
        public BoardRig Board => board;
        public SpringChains Springs => springs;
        public bool Shown => gameObject.activeSelf;
        public bool IsBound => skel.IsBound;

        /// <summary>How long the last apply cost, in milliseconds of real time.</summary>
        public float LastApplyMs { get; private set; }

        // ------------------------------------------------------------------
        // Telling the player apart from the copies
        // ------------------------------------------------------------------

        /// <summary>True for a copy; false for the local player's body.</summary>
        public static bool IsRemote(Component c) =>
            c != null && c.GetComponentInParent<RemoteRiderView>(true) != null;

        /// <summary>The first match that is not one of our copies.</summary>
        public static T FindPlayer<T>() where T : Component
        {
            // With no copies alive, any match is the player's, so one lookup is enough.
            if (All.Count == 0)
                return FindAnyObjectByType<T>();
            // Otherwise every match is checked, and the result is null when all of them belong to
            // copies.
            foreach (T c in FindObjectsByType<T>(FindObjectsSortMode.None))
                if (!IsRemote(c))
                    return c;
            return null;
        }

        /// <summary>
        /// Copy a rider's visual. The copy keeps its transforms, renderers, board
        /// and springs, and loses every script, collider, rigidbody, camera, audio
        /// source and light: ours replace them.
        /// </summary>
        public static RemoteRiderView Build(RiderRig player, RigRest rest, string wearing, string name = "Remote rider")
        {
            if (player == null || !player.IsBound)
                throw new System.InvalidOperationException("the player's rig is not bound");

            Transform src = player.transform;
            // Cloning under an inactive holder keeps the clone inactive in the hierarchy, so its
            // scripts are not enabled before the strip below removes them.
            var holder = new GameObject(name + " (making)");
            holder.SetActive(false);
            var root = new GameObject(name);
            root.layer = src.gameObject.layer;
            root.transform.SetParent(holder.transform, false);

            var copy = Object.Instantiate(src.gameObject, root.transform, false);
            copy.name = src.name;
            copy.transform.SetLocalPositionAndRotation(src.localPosition, src.localRotation);
            copy.transform.localScale = src.localScale;
            rest?.ApplyTo(copy.transform);

            // Strip before binding: transforms, renderers, the board and the
            // springs stay; whatever would act on its own goes.
            foreach (Component c in copy.GetComponentsInChildren<Component>(true))
            {
                // Kept types are tested first, so BoardRig and SpringChains survive the broader
                // checks that follow.
                if (c == null || c is Transform || c is Renderer || c is MeshFilter
                    || c is LODGroup || c is BoardRig || c is SpringChains)
                    continue;
                // DestroyImmediate removes them within this call, before binding; a deferred
                // Destroy would leave them until the end of the frame.
                if (c is MonoBehaviour || c is Collider || c is Rigidbody || c is Camera
                    || c is AudioSource || c is AudioListener || c is Light)
                    Object.DestroyImmediate(c);
            }

            var view = root.AddComponent<RemoteRiderView>();
            // The player's references point into the player's hierarchy, so each is resolved to
            // its twin in the copy.
            view.character = FindSame(src, copy.transform, player.characterRoot);
            view.board = copy.GetComponent<BoardRig>();
            view.springs = copy.GetComponent<SpringChains>();
            // Without a library the copy falls back to default tuning.
            view.tuning = player.Library != null ? player.Library.tuning : new RigTuning();

            if (!view.skel.Bind(view.character, out string problem))
                throw new System.InvalidOperationException("the copy's skeleton: " + problem);

            if (view.board != null)
            {
                // The board is rebound to the copy's board transforms, and a failed bind only
                // warns, so the copy is still built.
                view.board.boardRoot = FindSame(src, copy.transform, player.BoardRoot);
                if (!view.board.Bind(out problem))
                    UnityEngine.Debug.LogWarning("[Online] the copy's board: " + problem);
                // Cached for SetBoardShown; an empty array when the board has no root.
                view.boardRenderers = view.board.boardRoot != null
                    ? view.board.boardRoot.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            }
            if (view.springs != null)
            {
                // The springs are pointed at the copy's skeleton, bound at rest, then given the
                // same tuning as the player's.
                view.springs.manualStep = true;
                view.springs.skeletonRoot = view.character;
                view.springs.BindAtRest();
                RiderRig.ApplySpringTuning(view.springs, view.tuning);
            }
            if (!string.IsNullOrEmpty(wearing))
                view.Dress(wearing);

            // Hidden until it is shown, and taken out of the holder before the
            // holder is destroyed.
            root.SetActive(false);
            // Detached with worldPositionStays false, so the root keeps its local values as world
            // values.
            root.transform.SetParent(null, false);
            // Destroy is not allowed outside play mode, hence DestroyImmediate there.
            if (Application.isPlaying) Object.Destroy(holder); else Object.DestroyImmediate(holder);

            All.Add(view);
            return view;
        }

        /// <summary>
        /// The transform in the copy at the path of an original. The two have
        /// identical hierarchy, so the path of sibling indices finds its twin no
        /// matter how deep.
        /// </summary>
        static Transform FindSame(Transform originalRoot, Transform copyRoot, Transform original)
        {
            if (original == null)
                return null;
            if (original == originalRoot)
                return copyRoot;
            // Example: a bone that is child 0 of the root's child 2 records [0, 2] while climbing,
            // and the walk below reads it backwards: GetChild(2), then GetChild(0). An index past
            // childCount yields null.
            var path = new System.Collections.Generic.List<int>();
            for (Transform c = original; c != null && c != originalRoot; c = c.parent)
                path.Add(c.GetSiblingIndex());
            Transform t = copyRoot;
            for (int i = path.Count - 1; i >= 0 && t != null; i--)
                t = path[i] < t.childCount ? t.GetChild(path[i]) : null;
            return t;
        }

        /// <summary>Put the saved gear list on the copy.</summary>
        public void Dress(string wearing)
        {
            // A null list is stored as empty.
            Wearing = wearing ?? "";
            var cat = GearCatalogue.FirstBuild;
            var wardrobe = new RiderWardrobe(transform);
            // The saved form is comma-separated, so "a,b" becomes two entries.
            wardrobe.Wear(cat, Loadout.FromSaved(cat, Wearing.Split(','), null));
        }

        void OnDestroy()
        {
            All.Remove(this);
        }

        public void Show()
        {
            // Repeated calls do nothing; a real show arms a spring reset so state from before
            // hiding is not carried on.
            if (gameObject.activeSelf) return;
            gameObject.SetActive(true);
            snapNext = true;
        }

        public void Hide()
        {
            if (!gameObject.activeSelf) return;
            gameObject.SetActive(false);
        }

        /// <summary>Reset the springs on the next apply.</summary>
        public void Snap() => snapNext = true;

        // ------------------------------------------------------------------
        // Poses
        // ------------------------------------------------------------------

        /// <summary>Put the body where the snapshot says.</summary>
        public void ApplyRiding(RiderSnapshot s, Vector3 velocity, Vector3 acceleration, float dt)
        {
            long t0 = Stopwatch.GetTimestamp();
            // Coming back from on foot, the board is shown again and the springs restart.
            if (onFootLast)
            {
                SetBoardShown(true);
                onFootLast = false;
                snapNext = true;
            }

            transform.SetPositionAndRotation(s.rootPosition, s.rootRotation);

            Transform[] bones = skel.bones;
            // Snapshot bone i goes to skeleton bone 1 + i; bone 0 is not written here.
            for (int i = 0; i < RiderSnapshot.BoneCount; i++)
                bones[1 + i].localRotation = s.bones[i];
            // The hips sit where the snapshot puts them, relative to the root.
            bones[1].position = s.rootPosition + s.rootRotation * s.hipsPosition;
            // Finger curl is written per hand, left then right.
            RiderRig.WriteFingers(skel, true, s.curlLeft);
            RiderRig.WriteFingers(skel, false, s.curlRight);

            if (board != null)
                board.Apply(s.rootPosition + s.rootRotation * s.boardPosition,
                    s.rootRotation * s.boardRotation, s.flexNose, s.flexTail);

            // Example: grounded, then airborne, sets sinceTakeoff to 0; each later frame adds dt,
            // airborne or not.
            if (s.airborne && !wasAir) sinceTakeoff = 0f; else sinceTakeoff += dt;
            wasAir = s.airborne;

            StepSprings(velocity, acceleration, s.airborne, dt);
            // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency.
            LastApplyMs = (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>Put the body where a walking snapshot says, feet on the floor.</summary>
        public void ApplyOnFoot(RiderSnapshot s, float floor, float dt)
        {
            long t0 = Stopwatch.GetTimestamp();

            // The walk pose is rebuilt when none exists, the floor height moved, or the last apply
            // was riding. The rest pose is restored first, so the soles are found on an unposed
            // skeleton.
            if (walk == null || !Mathf.Approximately(floorY, floor) || !onFootLast)
            {
                floorY = floor;
                skel.RestoreRest();
                walk = new WalkPose(skel, floor);
                walk.FindSoles(character.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                walkPlaced = false;
            }
            if (!onFootLast)
            {
                SetBoardShown(false);
                onFootLast = true;
                snapNext = true;
            }

            // Height is pinned to the floor and only the heading's yaw is used; the snapshot's
            // root rotation is ignored on foot.
            Vector3 pos = new Vector3(s.rootPosition.x, floor, s.rootPosition.z);
            Quaternion rot = Quaternion.Euler(0f, s.heading, 0f);
            transform.SetPositionAndRotation(pos, rot);

            // Place runs once per rebuild; after that Apply moves the feet from the horizontal
            // velocity only.
            if (!walkPlaced)
            {
                walk.Place(pos, rot);
                walkPlaced = true;
            }
            walk.Apply(pos, rot, new Vector2(s.velocity.x, s.velocity.z), dt, false);

            // Cleared so that the next riding snapshot that is airborne counts as a takeoff.
            wasAir = false;
            StepSprings(s.velocity, Vector3.zero, false, dt);
            LastApplyMs = (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>The walking pose, or null before the first on-foot apply.</summary>
        public WalkPose WalkPoseNow => walk;

        void StepSprings(Vector3 velocity, Vector3 acceleration, bool air, float dt)
        {
            // A zero or negative dt steps nothing and also leaves a pending reset for later.
            if (springs == null || dt <= 0f)
                return;
            // A reset uses up this frame; stepping starts on the next one.
            if (snapNext)
            {
                springs.ResetState();
                snapNext = false;
                return;
            }
            // Non-finite inputs are zeroed, not passed to the spring step.
            if (!RigMath.IsFinite(velocity)) velocity = Vector3.zero;
            if (!RigMath.IsFinite(acceleration)) acceleration = Vector3.zero;
            // dt is capped at 0.1 s, so a 0.5 s hitch steps the springs by only 0.1 s.
            RiderRig.StepSprings(springs, tuning, -velocity, velocity, air, acceleration, sinceTakeoff, Mathf.Min(dt, 0.1f));
        }

        void SetBoardShown(bool on)
        {
            // Null when the copy had no board, so toggling does nothing.
            if (boardRenderers == null)
                return;
            foreach (Renderer r in boardRenderers)
                if (r != null) r.enabled = on;
        }
    }
}
