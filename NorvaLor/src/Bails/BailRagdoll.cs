/*
 * Turns a rider's bail into a physics fall and plays it back on the rider's skeleton. When the
 * rider raises Bailed, Begin builds the thirteen part bodies once and reuses them afterwards,
 * poses them from the skeleton and copies the street around the run into the BailWorld. It then
 * joins the parts with limited ConfigurableJoints, binds the board to both shins and launches the
 * body with the run's velocity. FixedUpdate steps that world itself and moves the body from
 * falling, through easing with rising damping and friction, to resting, where the parts become
 * kinematic and are hidden. LateUpdate writes the interpolated part poses onto the skeleton and
 * the board every frame, adds a breathing tilt to the chest at rest, and reports how far the hips
 * moved as ViewOffset. Stop runs on reset, on disable and when the rider stops riding; it removes
 * the joints and bindings and hides the parts, so the next bail makes them afresh.
 */
using System;
using System.Collections.Generic;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Bails
{
    /// <summary>
    /// On a bail the rider's skeleton is handed to thirteen rigidbodies joined along it,
    /// with the board bound to both boots. The body falls, settles, eases to rest and
    /// breathes there, and its pose is written back onto the skeleton every frame.
    /// </summary>
    [DefaultExecutionOrder(97)]
    [DisallowMultipleComponent]
    public sealed class BailRagdoll : MonoBehaviour
    {
        /// <summary>The thirteen parts the body is made of.</summary>
        public const int PHips = 0, PBelly = 1, PChest = 2, PHead = 3,
            PUArmL = 4, PFArmL = 5, PUArmR = 6, PFArmR = 7,
            PThighL = 8, PShinL = 9, PThighR = 10, PShinR = 11, PBoard = 12, PartCount = 13;

        /// <summary>Each part's bone, or -1 for the board, which has no bone of its own.</summary>
        static int[] boneOf;
        /// <summary>For each bone, the part it is, or -1.</summary>
        static int[] partOfBone;

        /// <summary>
        /// Every enabled ragdoll. OnEnable adds to it, OnDisable removes from it, and For searches
        /// it by rider.
        /// </summary>
        public static readonly List<BailRagdoll> All = new List<BailRagdoll>();
        /// <summary>
        /// A global switch read by OnBailed; while it is false, bails start no fall.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Indexed by the part constants; Build names each part's GameObject "bail " plus this
        /// name, for example "bail shin_l".
        /// </summary>
        public static readonly string[] PartNames = { "hips", "belly", "chest", "head", "upperarm_l", "forearm_l",
                                                      "upperarm_r", "forearm_r", "thigh_l", "shin_l", "thigh_r", "shin_r", "board" };
        /// <summary>
        /// The part each part is jointed to, or -1 for the hips (the root) and the board (held only
        /// by the two bindings). For example head 3 joins chest 2, and shin_l 9 joins thigh_l 8,
        /// which joins hips 0. IgnoreIfTouching also uses it to stop joined pairs colliding.
        /// </summary>
        static readonly int[] ParentOf = { -1, 0, 1, 2, 2, 4, 2, 6, 0, 8, 0, 10, -1 };

        /// <summary>
        /// Begin moves the body from Off to Falling, Rest moves it from Falling to Resting, and
        /// Stop returns it to Off from either.
        /// </summary>
        public enum Phase { Off, Falling, Resting }

        /// <summary>
        /// Set by Attach. The rig supplies the Skeleton and the BoardRoot, and the rider's Bailed
        /// and ResetPerformed events drive the body.
        /// </summary>
        public RiderRig rig;
        public RiderController rider;
        public BailTuning tuning = BailTuning.Default;

        /// <summary>
        /// Cached by Build from the rig and BailWorld.Get.
        /// </summary>
        RigSkeleton skel;
        Transform boardRoot;
        BailWorld world;
        /// <summary>
        /// Set once Build has run; the parts, their rigidbodies and the materials are kept and
        /// reused for every later bail.
        /// </summary>
        bool built;
        /// <summary>
        /// Index of the binding whose boot sits at the smaller board-space z; it gets
        /// tuning.bindingBreakRear instead of tuning.bindingBreak.
        /// </summary>
        int rearBinding;
        /// <summary>
        /// False until clock reaches tuning.bindingArm; until then both bindings keep an infinite
        /// break force.
        /// </summary>
        bool armed;
        /// <summary>
        /// Made in Build and shared by all of the body's shapes or the board's deck, so one change
        /// in Grip reaches all of them at once.
        /// </summary>
        PhysicsMaterial bodyMat;
        PhysicsMaterial boardMat;
        /// <summary>
        /// The rider's velocity, sampled each physics step while no fall is running and the rider
        /// is not yet in the Bailed state, so that Launch starts from the run's speed.
        /// </summary>
        Vector3 velNow;
        /// <summary>
        /// Seconds since Begin; advanced only while Falling.
        /// </summary>
        float clock;
        /// <summary>
        /// Seconds in a row for which every part has been at or below tuning.settleSpeed; any
        /// faster part resets it to zero.
        /// </summary>
        float stillFor;
        float toneNow;
        /// <summary>
        /// Launch records these at the bail, and Guard uses them to cap the speed and upward
        /// velocity of each part.
        /// </summary>
        float startSpeed;
        float startRise;
        /// <summary>
        /// Easing starts when the body settles. From then on, easeFor counts the seconds spent
        /// blending damping and friction toward their resting values.
        /// </summary>
        bool easing;
        float easeFor;
        float restFor;
        float restSpeed;
        bool boardFree;
        int bails;
        /// <summary>
        /// Light linear and angular damping for the fall. Begin restores these values, and easing
        /// blends from them toward the resting damping.
        /// </summary>
        const float FallDamping = 0.02f;
        const float FallAngularDamping = 0.6f;
        /// <summary>The sense a joint's +X turns in against AngleAxis, measured once.</summary>
        public static float BendSignOfX;
        float breathPhase;
        Vector3 rigHipsNow;

        /// <summary>
        /// Indexed by part constant: each part's GameObject, its Rigidbody, its child shapes and
        /// its joint to the parent part (null for the hips and the board).
        /// </summary>
        readonly GameObject[] go = new GameObject[13];
        readonly Rigidbody[] rb = new Rigidbody[13];
        readonly List<Collider>[] shapes = new List<Collider>[13];
        readonly ConfigurableJoint[] joint = new ConfigurableJoint[13];
        /// <summary>
        /// binding[0] fixes the left shin to the board and binding[1] the right. Unity destroys a
        /// joint whose break force is exceeded, and FixedUpdate reads that null as the binding
        /// letting go.
        /// </summary>
        readonly ConfigurableJoint[] binding = new ConfigurableJoint[2];
        /// <summary>
        /// Poses of each part at the last two physics steps; LateUpdate interpolates between them
        /// so the skeleton moves smoothly between fixed steps.
        /// </summary>
        readonly Vector3[] prevP = new Vector3[13];
        readonly Vector3[] curP = new Vector3[13];
        readonly Quaternion[] prevR = new Quaternion[13];
        readonly Quaternion[] curR = new Quaternion[13];
        /// <summary>
        /// Local rotations of all 23 skeleton bones at the bail; WritePose holds the bones that
        /// have no part at these.
        /// </summary>
        readonly Quaternion[] frozenLocal = new Quaternion[23];
        /// <summary>
        /// Each boot's ankle in board space at the bail. It anchors the bindings and, in
        /// BindingError, gives the point on the board that should hold each boot.
        /// </summary>
        readonly Vector3[] bootInBoard = new Vector3[2];
        readonly bool[] bound = new bool[2];
        /// <summary>
        /// The clock value of each part's last Hit event, set to -1 by Begin; OnPartHit uses it to
        /// let a part report at most once per 0.08 s.
        /// </summary>
        readonly float[] lastHit = new float[13];
        float breathSign = 1f;
        /// <summary>
        /// Result buffer for ResolveStart's overlap queries; at most 64 colliders are seen per
        /// query.
        /// </summary>
        readonly Collider[] near = new Collider[64];

        /// <summary>What this body is doing now.</summary>
        public Phase State { get; private set; }

        /// <summary>How the body fell.</summary>
        public BailReason Reason { get; private set; }
        /// <summary>How far the hips have moved from where the rig had them this frame.</summary>
        public Vector3 ViewOffset { get; private set; }
        /// <summary>Seconds the body has been falling.</summary>
        public float Clock => clock;
        /// <summary>True once a binding has let go of the board.</summary>
        public bool BoardFree => boardFree;
        /// <summary>How many falls this body has begun.</summary>
        public int Bails => bails;
        /// <summary>Part p's Rigidbody.</summary>
        public Rigidbody Part(int p) => rb[p];
        /// <summary>Part p's collider shapes.</summary>
        public IReadOnlyList<Collider> Shapes(int p) => shapes[p];
        /// <summary>Part p's joint to its parent, or null.</summary>
        public ConfigurableJoint JointOf(int p) => joint[p];
        /// <summary>One of the two bindings fixing a boot to the board; null once it lets go.</summary>
        public ConfigurableJoint Binding(int i) => binding[i];
        public BailWorld World => world;
        /// <summary>The body's speed at the bail.</summary>
        public float StartSpeed => startSpeed;
        /// <summary>How long the body has been at rest.</summary>
        public float RestFor => State == Phase.Resting ? restFor : 0f;
        /// <summary>The fastest part's linear speed when the body came to rest.</summary>
        public float RestSpeed => restSpeed;

        /// <summary>The body has settled and starts easing to rest.</summary>
        public event Action<BailRagdoll> Settled;
        /// <summary>The body has come to rest.</summary>
        public event Action<BailRagdoll> Rested;

        /// <summary>A part of the body has struck something: the contact point, the normal,
        /// the impact speed, and whether it was the ground.</summary>
        public event Action<BailRagdoll, Vector3, Vector3, float, bool> Hit;

        /// <summary>
        /// Builds the two static bone maps once for all instances. The hips, belly, chest and head
        /// map to bones 1, 2, 4 and 6. The limbs take their bones from Side, and the board has none
        /// (-1).
        /// </summary>
        static void MapBones()
        {
            if (boneOf != null) return;
            boneOf = new int[]
            {
                1, 2, 4, 6,
                Side(1, true), Side(2, true), Side(1, false), Side(2, false),
                Side(4, true), Side(5, true), Side(4, false), Side(5, false), -1
            };
            // The skeleton has 23 bone slots here and in frozenLocal; a bone missing from boneOf
            // stays at -1, and WritePose then holds it at its frozen rotation.
            partOfBone = new int[23];
            for (int bone = 0; bone < partOfBone.Length; bone++) partOfBone[bone] = -1;
            for (int p = 0; p < PartCount; p++) if (boneOf[p] >= 0) partOfBone[boneOf[p]] = p;
        }

        /// <summary>The body bound to a rider, or null.</summary>
        public static BailRagdoll For(RiderController r)
        {
            // A destroyed entry compares equal to null under Unity's operator and is skipped.
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].rider == r) return All[i];
            return null;
        }

        /// <summary>
        /// Adds the component to the rig's own GameObject and then wires it. Unity runs OnEnable
        /// inside AddComponent, before rig and rider are assigned here, so that OnEnable sees no
        /// rider and subscribes nothing; Start makes up for it.
        /// </summary>
        public static BailRagdoll Attach(RiderRig rig, RiderController rider)
        {
            BailRagdoll ragdoll = rig.gameObject.AddComponent<BailRagdoll>();
            ragdoll.rig = rig;
            ragdoll.rider = rider;
            return ragdoll;
        }

        /// <summary>
        /// Registers the body and subscribes to the rider when it is already set, for example when
        /// the component is enabled again later.
        /// </summary>
        void OnEnable()
        {
            All.Add(this);
            if (rider != null)
            {
                rider.Bailed += OnBailed;
                rider.ResetPerformed += OnReset;
            }
        }

        void Start()
        {
            // Runs after Attach has set rider. It registers the body if OnEnable could not, and it
            // unsubscribes before subscribing, so the handlers are attached exactly once whether
            // or not OnEnable already did so.
            if (rider != null && !All.Contains(this)) All.Add(this);
            if (rider != null)
            {
                rider.Bailed -= OnBailed;
                rider.ResetPerformed -= OnReset;
                rider.Bailed += OnBailed;
                rider.ResetPerformed += OnReset;
            }
        }

        void OnDisable()
        {
            All.Remove(this);
            if (rider != null)
            {
                rider.Bailed -= OnBailed;
                rider.ResetPerformed -= OnReset;
            }
            // Ends any running fall, so a disabled component leaves no active parts or joints.
            Stop();
        }

        void OnDestroy()
        {
            // The parts' GameObjects are made in Build rather than as components of this object,
            // so they are destroyed here explicitly; their shapes are children of them and their
            // joints are components on them.
            for (int p = 0; p < PartCount; p++)
                if (go[p] != null) Destroy(go[p]);
        }

        void OnBailed(BailReason reason)
        {
            // No fall without the global switch, a bound and active rig, and (below) a rider who
            // is riding.
            if (!Enabled || rig == null || !rig.IsBound || !rig.isActiveAndEnabled) return;
            if (!Riding)
            {
                Debug.Log($"[Bails] a bail ({reason}) of a rider who is not riding (held by the menu): no fall");
                return;
            }
            // Reason must be set before Begin, because Launch reads it to decide whether the edge
            // bites.
            Reason = reason;
            Begin();
        }

        void OnReset()
        {
            Stop();
        }

        /// <summary>
        /// The rider counts as riding only while its component is active and enabled; FixedUpdate
        /// and LateUpdate end a running fall as soon as this turns false.
        /// </summary>
        bool Riding => rider != null && rider.isActiveAndEnabled;

        /// <summary>
        /// Resets the view offset, destroys every joint and binding and hides the parts. The
        /// rigidbodies, shapes and materials stay, so Begin can reuse them.
        /// </summary>
        void Stop()
        {
            State = Phase.Off;
            ViewOffset = Vector3.zero;
            for (int p = 0; p < PartCount; p++)
            {
                if (joint[p] != null) { Destroy(joint[p]); joint[p] = null; }
                if (go[p] != null) go[p].SetActive(false);
            }
            for (int i = 0; i < 2; i++)
            {
                if (binding[i] != null) Destroy(binding[i]);
                // Cleared even when the binding had already broken and Unity had destroyed it.
                binding[i] = null;
                bound[i] = false;
            }
        }

        // ------------------------------------------------------------------ build

        void Build()
        {
            // Creates the bone maps, caches the rig's skeleton and board, and makes one Rigidbody
            // with a BailPart per part, all inactive until Begin.
            MapBones();
            skel = rig.Skeleton;
            boardRoot = rig.BoardRoot;
            world = BailWorld.Get();
            // Body friction comes from tuning.snowFriction, with static friction 0.1 higher, and
            // the body does not bounce; Grip blends these toward the resting friction later on.
            bodyMat = new PhysicsMaterial("Bail body")
            {
                dynamicFriction = tuning.snowFriction, staticFriction = tuning.snowFriction + 0.1f,
                bounciness = 0f, frictionCombine = PhysicsMaterialCombine.Average, bounceCombine = PhysicsMaterialCombine.Minimum
            };
            boardMat = new PhysicsMaterial("Bail board")
            {
                dynamicFriction = tuning.boardFriction, staticFriction = tuning.boardFriction + 0.05f,
                bounciness = 0.05f, frictionCombine = PhysicsMaterialCombine.Minimum, bounceCombine = PhysicsMaterialCombine.Minimum
            };
            // Masses in part order; the left and right limbs share the same tuning values.
            float[] mass = { tuning.massHips, tuning.massBelly, tuning.massChest, tuning.massHead,
                             tuning.massUpperArm, tuning.massForearm, tuning.massUpperArm, tuning.massForearm,
                             tuning.massThigh, tuning.massShin, tuning.massThigh, tuning.massShin, tuning.massBoard };
            for (int p = 0; p < PartCount; p++)
            {
                var go = new GameObject("bail " + PartNames[p]);
                world.Adopt(go);
                var r = go.AddComponent<Rigidbody>();
                r.mass = mass[p];
                r.linearDamping = FallDamping;
                r.angularDamping = FallAngularDamping;
                // No Unity interpolation, because LateUpdate interpolates between prevP and curP
                // itself.
                r.interpolation = RigidbodyInterpolation.None;
                r.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                r.solverIterations = tuning.iterations;
                r.solverVelocityIterations = tuning.velocityIterations;
                r.maxDepenetrationVelocity = tuning.depenetration;
                // Caps any part's spin at 30 rad/s.
                r.maxAngularVelocity = 30f;
                if (p == PBoard)
                {
                    // The board is the thin long body that hits rails and snow.
                    r.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    // The board gets the stronger continuous mode and three times the
                    // depenetration speed of the other parts.
                    r.maxDepenetrationVelocity = tuning.depenetration * 3f;
                }
                // Reuses the 0.02 value of FallDamping as the body's sleep threshold.
                r.sleepThreshold = FallDamping;
                // The BailPart marks the colliders as the body's own; ResolveStart looks it up
                // through GetComponentInParent to skip them.
                var part = go.AddComponent<BailPart>();
                part.Init(this, p);
                this.go[p] = go;
                rb[p] = r;
                shapes[p] = new List<Collider>(2);
                go.SetActive(false);
            }
            built = true;
        }

        /// <summary>A capsule from a to b (part space), as child shape
        /// slot <paramref name="slot"/> of part p.</summary>
        Collider Capsule(int p, int slot, Vector3 a, Vector3 b, float radius, PhysicsMaterial mat)
        {
            // Lays a Y-axis capsule on a child object at the midpoint of a and b, turned so its
            // local Y runs along a to b. The height adds both radii so the cap centres sit on a
            // and b: for a (0,0,0), b (0,0.4,0) and radius 0.05, the child sits at (0,0.2,0) with
            // height 0.5. If a and b coincide, the rotation is left as identity.
            var c = Shape<CapsuleCollider>(p, slot);
            Vector3 d = b - a;
            float len = d.magnitude;
            c.transform.localPosition = (a + b) * 0.5f;
            c.transform.localRotation = len > 1e-5f ? Quaternion.FromToRotation(Vector3.up, d / len) : Quaternion.identity;
            c.direction = 1;              // local Y
            c.radius = radius;
            c.height = len + 2f * radius;
            c.center = Vector3.zero;
            c.sharedMaterial = mat;
            return c;
        }

        /// <summary>
        /// The slot's shape, made or converted to the requested type. A shape of a
        /// different type is destroyed and made afresh rather than added alongside.
        /// </summary>
        T Shape<T>(int p, int slot) where T : Collider
        {
            // Pads the list with nulls up to the slot, so a part can be given slot 1 before slot 0
            // exists.
            var list = shapes[p];
            while (list.Count <= slot) list.Add(null);
            // An existing shape of the right type is reused and only resized by the caller.
            if (list[slot] is T made) return made;
            // A shape of another type has its whole child object destroyed before a new one takes
            // the slot.
            if (list[slot] != null) Destroy(list[slot].gameObject);
            GameObject g = new GameObject("shape");
            // Parented with worldPositionStays false, so the caller's local position and rotation
            // place it in part space.
            g.transform.SetParent(go[p].transform, false);
            T fresh = g.AddComponent<T>();
            list[slot] = fresh;
            return fresh;
        }

        /// <summary>A world point in the space of part's bone.</summary>
        Vector3 LocalOf(int part, Vector3 worldPoint)
        {
            // Uses only the bone's position and rotation, not its scale. That matches the part
            // frame, because Begin places each part exactly at its bone's position and rotation.
            Transform t = BoneT(part);
            return Quaternion.Inverse(t.rotation) * (worldPoint - t.position);
        }

        Transform BoneT(int part) => part != PBoard ? skel.bones[boneOf[part]] : boardRoot;

        Transform B(int bone) => skel.bones[bone];

        static int Side(int part, bool left) => RigSkeleton.SideBone(part, left);

        /// <summary>
        /// Sizes every shape from the skeleton's pose at this bail, in each part's bone space. It
        /// runs before the parts are moved onto the bones, and the shapes line up once they are.
        /// </summary>
        void Shapes()
        {
            // The hips capsule spans the two thigh bones.
            Vector3 legL = LocalOf(PHips, B(Side(4, true)).position);
            Vector3 legR = LocalOf(PHips, B(Side(4, false)).position);
            Capsule(PHips, 0, legL, legR, tuning.rHips, bodyMat);
            // The belly capsule runs from its own bone toward the chest bone and stops at 85% of
            // the way.
            Capsule(PBelly, 0, Vector3.zero, LocalOf(PBelly, B(4).position) * 0.85f, tuning.rBelly, bodyMat);

            Vector3 armL = LocalOf(PChest, B(Side(1, true)).position);
            Vector3 armR = LocalOf(PChest, B(Side(1, false)).position);
            Vector3 neck = LocalOf(PChest, B(5).position);
            // Shifts the chest capsule 6 cm away from the neck bone. The capsule covers the middle
            // of the line between the two upper arms, from 18% to 82% of its length.
            Vector3 back = -neck.normalized * 0.06f;
            Capsule(PChest, 0, Vector3.Lerp(armL, armR, 0.18f) + back, Vector3.Lerp(armL, armR, 0.82f) + back, tuning.rChest, bodyMat);

            var head = Shape<SphereCollider>(PHead, 0);
            // The head sphere sits 10 cm out from the head bone, along the direction from bone 5
            // to bone 6.
            Vector3 up = LocalOf(PHead, B(6).position) - LocalOf(PHead, B(5).position);
            head.transform.localPosition = up.normalized * 0.1f;
            head.transform.localRotation = Quaternion.identity;
            head.radius = tuning.rHead;
            head.center = Vector3.zero;
            head.sharedMaterial = bodyMat;

            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                int upper = left ? PUArmL : PUArmR;
                int fore = left ? PFArmL : PFArmR;
                int thigh = left ? PThighL : PThighR;
                int shin = left ? PShinL : PShinR;

                Vector3 elbow = LocalOf(upper, B(Side(2, left)).position);
                // Each limb capsule starts a little past its joint and ends short of the next one;
                // the forearm instead reaches 25% beyond the hand bone.
                Capsule(upper, 0, elbow * 0.12f, elbow * 0.92f, tuning.rUpperArm, bodyMat);
                Vector3 hand = LocalOf(fore, B(Side(3, left)).position);
                Capsule(fore, 0, hand * 0.1f, hand * 1.25f, tuning.rForearm, bodyMat);
                Vector3 knee = LocalOf(thigh, B(Side(5, left)).position);
                Capsule(thigh, 0, knee * 0.1f, knee * 0.92f, tuning.rThigh, bodyMat);
                Vector3 ankle = LocalOf(shin, B(Side(6, left)).position);
                Capsule(shin, 0, ankle * 0.08f, ankle * 0.9f, tuning.rShin, bodyMat);
                // The boot: a second capsule on the shin, from the ankle to the toe.
                Vector3 toe = LocalOf(shin, B(Side(7, left)).position);
                // The boot capsule runs from 4 cm behind the ankle to 5 cm past the toe, with a
                // fixed radius of 0.055.
                Capsule(shin, 1, ankle + (ankle - toe).normalized * 0.04f, toe + (toe - ankle).normalized * 0.05f, 0.055f, bodyMat);
            }

            // The deck is a 3 cm box whose underside lies on the board meshes' lowest point,
            // centred on them in x and z. Its width is clamped to 0.2–0.3 (a 0.35 wide mesh gives
            // 0.3), and its length is at least 0.3.
            var deck = Shape<BoxCollider>(PBoard, 0);
            Bounds bounds = BoardBounds();
            deck.transform.localPosition = Vector3.zero;
            deck.transform.localRotation = Quaternion.identity;
            float thickness = 0.03f;
            deck.center = new Vector3(bounds.center.x, bounds.min.y + thickness * 0.5f, bounds.center.z);
            deck.size = new Vector3(Mathf.Clamp(bounds.size.x, 0.2f, 0.3f), thickness, Mathf.Max(0.3f, bounds.size.z));
            deck.sharedMaterial = boardMat;
        }

        /// <summary>The board's meshes in board space, or a plain deck if it has none.</summary>
        Bounds BoardBounds()
        {
            // Takes the eight corners of each mesh's local bounds into boardRoot space and
            // encloses them. The first corner seeds the box, so the board origin is not pulled in
            // unless a mesh reaches it.
            var bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (Renderer r in boardRoot.GetComponentsInChildren<Renderer>())
            {
                // Skinned renderers give the bounds of their shared mesh, not of the current
                // skinned pose.
                Mesh mesh = r is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null;
                if (mesh == null) continue;
                Bounds mb = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the sign of x, y and z; for example i = 5 gives
                    // (+, −, +).
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                    Vector3 local = boardRoot.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any)
                    {
                        bounds = new Bounds(local, Vector3.zero);
                        any = true;
                    }
                    else bounds.Encapsulate(local);
                }
            }
            // Used when no renderer under the board has a mesh.
            if (!any) bounds = new Bounds(new Vector3(0f, 0.01f, 0f), new Vector3(0.28f, 0.025f, 1.55f));
            return bounds;
        }

        // ------------------------------------------------------------------ fall

        void Begin()
        {
            // The order matters here. Shapes are sized before the parts are moved onto the bones,
            // the body is pushed out of the street before the self-collision pairs are set, and
            // the joints are made from the final start pose before Launch sets velocities.
            if (!built) Build();
            if (skel == null || !skel.IsBound || boardRoot == null) return;
            // Measured lazily and once per process, because the value is static; zero means not
            // yet measured.
            if (BendSignOfX == 0f) BendSignOfX = MeasureBendSign(world);
            // Clears the joints and bindings of any earlier fall before new ones are made.
            Stop();
            // Restores sliding friction after a previous fall's rest had raised it.
            Grip(0f);
            // Copies the street around the rider into the bail world, leaving out the layers
            // StreetMask removes.
            world.CopyAround(rider.transform.position, tuning.copyRadius, StreetMask());
            Shapes();
            // Freezes every bone's local rotation, so the bones without a part hold the bail pose
            // during the fall.
            for (int bone = 0; bone < 23; bone++)
                frozenLocal[bone] = skel.bones[bone] != null ? skel.bones[bone].localRotation : Quaternion.identity;
            for (int p = 0; p < PartCount; p++)
            {
                Transform at = BoneT(p);
                go[p].transform.SetPositionAndRotation(at.position, at.rotation);
                go[p].SetActive(true);
                // Setting both the transform and the Rigidbody puts the part at the bone
                // immediately, and clears any motion or kinematic state left by the last rest.
                rb[p].isKinematic = false;
                rb[p].linearDamping = FallDamping;
                rb[p].angularDamping = FallAngularDamping;
                rb[p].position = at.position;
                rb[p].rotation = at.rotation;
                rb[p].linearVelocity = Vector3.zero;
                rb[p].angularVelocity = Vector3.zero;
                // Setting the previous pose equal to the current one keeps the first interpolated
                // frame from jumping.
                curP[p] = prevP[p] = at.position;
                curR[p] = prevR[p] = at.rotation;
            }
            ResolveStart();
            // Checks each of the 78 unordered part pairs once.
            for (int p = 0; p < PartCount; p++)
                for (int q = p + 1; q < PartCount; q++)
                    IgnoreIfTouching(p, q);
            // Only the eleven parts with a parent get a joint; the hips and the board do not.
            for (int p = 0; p < PartCount; p++)
                if (ParentOf[p] >= 0) joint[p] = MakeJoint(p);
            MakeBindings();
            Launch();
            // Clock and timers restart for the new fall; the bail counter below keeps counting
            // across falls.
            clock = stillFor = easeFor = restFor = restSpeed = 0f;
            easing = false;
            armed = false;
            for (int p = 0; p < PartCount; p++) lastHit[p] = -1f;
            toneNow = tuning.tone;
            boardFree = false;
            ViewOffset = Vector3.zero;
            State = Phase.Falling;
            bails++;
            // Slot 0 of the board is the BoxCollider that Shapes made.
            Vector3 deckSize = ((BoxCollider)shapes[PBoard][0]).size;
            Debug.Log("[Bails] bail " + bails + " reason=" + Reason + " speed=" + startSpeed.ToString("0.0")
                + " copies=" + world.CopyCount + " board " + deckSize.ToString("0.000"));
        }

        /// <summary>Push the whole body out of the street if it starts inside it.</summary>
        void ResolveStart()
        {
            // Up to four passes. Each finds the single deepest overlap of any shape with the
            // copied street and moves the whole body along it plus 5 mm. It stops once the deepest
            // overlap is under 3 mm.
            for (int pass = 0; pass < 4; pass++)
            {
                Vector3 push = Vector3.zero;
                float deepest = 0f;
                for (int p = 0; p < PartCount; p++)
                {
                    foreach (Collider mine in shapes[p])
                    {
                        if (mine == null) continue;
                        Bounds b = mine.bounds;
                        // The query sphere covers the shape's bounds plus 2 cm, on all layers and
                        // without triggers.
                        int count = world.Physics.OverlapSphere(b.center, b.extents.magnitude + 0.02f, near, -1, QueryTriggerInteraction.Ignore);
                        for (int i = 0; i < count; i++)
                        {
                            Collider other = near[i];
                            // The body's own colliders are skipped, so only the street pushes.
                            if (other == null || other.GetComponentInParent<BailPart>() != null) continue;
                            if (Physics.ComputePenetration(mine, mine.transform.position, mine.transform.rotation,
                                    other, other.transform.position, other.transform.rotation,
                                    out Vector3 direction, out float distance) && distance > deepest)
                            {
                                deepest = distance;
                                push = direction * (distance + 0.005f);
                            }
                        }
                    }
                }
                if (deepest < 0.003f)
                {
                    if (pass > 0) Debug.Log($"[Bails] started inside the street: moved out in {pass} pass(es)");
                    return;
                }
                for (int p = 0; p < PartCount; p++)
                {
                    go[p].transform.position += push;
                    rb[p].position = go[p].transform.position;
                    curP[p] = prevP[p] = rb[p].position;
                }
                // Syncs the moved transforms into physics so that the next pass queries the new
                // positions.
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// All layers except those named, when they exist; NameToLayer gives -1 for a missing name,
        /// and that name is skipped.
        /// </summary>
        static int StreetMask()
        {
            int mask = -1;
            foreach (string layerName in new[] { "Rider", "RailIntent", "Finish", "Ignore Raycast", "UI", "TransparentFX" })
            {
                int layer = LayerMask.NameToLayer(layerName);
                if (layer >= 0) mask &= ~(1 << layer);
            }
            return mask;
        }

        /// <summary>Joined parts, the board and the shins, and parts that start overlapping never collide.</summary>
        void IgnoreIfTouching(int p, int q)
        {
            // Jointed pairs and the board against either shin are always ignored. Any other pair
            // is ignored only if it overlaps at the start.
            bool always = ParentOf[p] == q || ParentOf[q] == p
                || (p == PBoard && (q == PShinL || q == PShinR))
                || (q == PBoard && (p == PShinL || p == PShinR));
            foreach (Collider mine in shapes[p])
            {
                foreach (Collider theirs in shapes[q])
                {
                    if (mine == null || theirs == null) continue;
                    bool ignore = always || Physics.ComputePenetration(mine, mine.transform.position, mine.transform.rotation,
                        theirs, theirs.transform.position, theirs.transform.rotation, out _, out _);
                    // Passing false turns collision back on for pairs that an earlier bail had
                    // ignored.
                    Physics.IgnoreCollision(mine, theirs, ignore);
                }
            }
        }

        /// <summary>
        /// Builds a joint with locked position and limited rotation, driven by a slerp spring
        /// toward the rotation it had when made. The spring starts at tuning.tone, and FixedUpdate
        /// fades it.
        /// </summary>
        ConfigurableJoint MakeJoint(int p)
        {
            int parent = ParentOf[p];
            var j = go[p].AddComponent<ConfigurableJoint>();
            j.connectedBody = rb[parent];
            j.anchor = Vector3.zero;
            // The connected anchor is computed from the current pose, so the joint holds the
            // bones' present offset.
            j.autoConfigureConnectedAnchor = true;
            j.enableCollision = false;
            j.enablePreprocessing = false;
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
            j.projectionMode = JointProjectionMode.PositionAndRotation;
            j.projectionDistance = 0.01f;
            j.projectionAngle = 3f;
            j.rotationDriveMode = RotationDriveMode.Slerp;
            j.slerpDrive = new JointDrive { positionSpring = tuning.tone, positionDamper = tuning.jointDamper, maximumForce = float.MaxValue };
            // A ConfigurableJoint's target rotation is relative to its orientation at creation, so
            // identity pulls toward the bail pose.
            j.targetRotation = Quaternion.identity;

            int bone = boneOf[p];
            Transform t = skel.bones[bone];
            bool left = p == PUArmL || p == PFArmL || p == PThighL || p == PShinL;
            bool hinge = p == PFArmL || p == PFArmR || p == PShinL || p == PShinR;
            float swingY, swingZ;
            // Forearms and shins are hinges: X is the bend axis with one-sided limits, and Y and Z
            // swing only 5 degrees.
            if (hinge)
            {
                // Elbows and knees bend one way only, from the bend they are held in now.
                bool knee = p == PShinL || p == PShinR;
                // The bend axis is right for knees, up for the left elbow and down for the right
                // one, taken through the inverse of the bone's restRot.
                Vector3 bendAxis = knee ? Vector3.right : left ? Vector3.up : Vector3.down;
                Vector3 axis = (Quaternion.Inverse(skel.restRot[bone]) * bendAxis).normalized;
                Transform above = skel.bones[boneOf[parent]];
                Transform below = skel.bones[Side(knee ? 6 : 3, left)];
                Vector3 upper = (t.position - above.position).normalized;
                Vector3 lower = (below.position - t.position).normalized;
                // Angle between the upper and lower segment: 0 when they run straight on, 90 for a
                // right-angled knee.
                float bend = Mathf.Clamp(Vector3.Angle(upper, lower), 0f, 179f);
                float most = knee ? tuning.kneeBend : tuning.elbowBend;
                // The secondary axis is the lower segment in bone space with its hinge-axis part
                // removed; if that is near zero, a cross with up is used instead.
                Vector3 secondary = Vector3.ProjectOnPlane(Quaternion.Inverse(t.rotation) * lower, axis).normalized;
                if (secondary.sqrMagnitude < 0.5f) secondary = Vector3.Cross(axis, Vector3.up).normalized;
                swingY = swingZ = 5f;
                j.axis = axis;
                j.secondaryAxis = secondary;
                BendSign(j, bend, most);
            }
            else
            {
                (float twist, float swing) = p switch
                {
                    PBelly => (tuning.spineTwist, tuning.spineSwing),
                    PChest => (tuning.chestTwist, tuning.chestSwing),
                    PHead => (tuning.neckTwist, tuning.neckSwing),
                    PUArmL => (tuning.shoulderTwist, tuning.shoulderSwing),
                    PUArmR => (tuning.shoulderTwist, tuning.shoulderSwing),
                    _ => (tuning.hipTwist, tuning.hipSwing),
                };
                swingY = swingZ = swing;
                // The twist axis points from the bone toward ChildPoint in bone space, with up as
                // a fallback when the two coincide.
                Vector3 axis = (Quaternion.Inverse(t.rotation) * (ChildPoint(p) - t.position)).normalized;
                if (axis.sqrMagnitude < 0.5f) axis = Vector3.up;
                // The secondary axis is made perpendicular with right, or with forward when the
                // axis lies within about 25 degrees of right, where the cross would be too small.
                Vector3 secondary = Vector3.Cross(axis,
                    Mathf.Abs(Vector3.Dot(axis, Vector3.right)) < 0.9f ? Vector3.right : Vector3.forward).normalized;
                j.axis = axis;
                j.secondaryAxis = secondary;
                j.lowAngularXLimit = new SoftJointLimit { limit = -twist };
                j.highAngularXLimit = new SoftJointLimit { limit = twist };
            }
            // Swing limits are kept at or below 177 degrees.
            j.angularYLimit = new SoftJointLimit { limit = Mathf.Min(177f, swingY) };
            j.angularZLimit = new SoftJointLimit { limit = Mathf.Min(177f, swingZ) };
            return j;
        }

        /// <summary>
        /// Which way a joint's +X turns against AngleAxis: a test pendulum far below
        /// the world is spun about +X and then -X, and the angle it reached decides.
        /// </summary>
        public static float MeasureBendSign(BailWorld w)
        {
            // Works 5000 m below the scene with two bodies that are destroyed again. Each attempt
            // spins the swing body for 40 steps of 0.01 s at 4 rad/s, about 92 degrees if it were
            // free. One sense reaches the 80-degree high limit and the other stops near the
            // 2-degree low one, so a reading beyond 20 degrees gives the sign.
            Vector3 at = new Vector3(0f, -5000f, 0f);
            float sign = 1f;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var anchorGo = new GameObject("bail sign a");
                var swingGo = new GameObject("bail sign b");
                w.Adopt(anchorGo);
                w.Adopt(swingGo);
                anchorGo.transform.position = at;
                swingGo.transform.position = at + Vector3.down * 0.4f;
                var anchorBody = anchorGo.AddComponent<Rigidbody>();
                anchorBody.isKinematic = true;
                var swingBody = swingGo.AddComponent<Rigidbody>();
                swingBody.useGravity = false;
                swingBody.angularDamping = 0f;
                swingGo.AddComponent<SphereCollider>().radius = 0.05f;
                var j = swingGo.AddComponent<ConfigurableJoint>();
                j.connectedBody = anchorBody;
                j.anchor = Vector3.zero;
                j.axis = Vector3.right;
                j.secondaryAxis = Vector3.up;
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
                j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
                j.lowAngularXLimit = new SoftJointLimit { limit = -2f };
                j.highAngularXLimit = new SoftJointLimit { limit = 80f };
                j.angularYLimit = new SoftJointLimit { limit = 2f };
                j.angularZLimit = new SoftJointLimit { limit = 2f };
                // Attempt 0 spins about +X and attempt 1 about −X. If the first run stops at the
                // low limit, the second reaches the high one and reads about −80, giving −1.
                Vector3 spin = Vector3.right * (attempt == 0 ? 4f : -4f);
                swingBody.angularVelocity = spin;
                for (int step = 0; step < 40; step++)
                {
                    // The spin is reapplied each step so that only the joint limit stops the
                    // motion.
                    swingBody.angularVelocity = spin;
                    w.Physics.Simulate(0.01f);
                }
                // Reads how far the body's forward turned about +X, with the sign taken about that
                // axis.
                float turned = Vector3.SignedAngle(Vector3.forward, swingBody.rotation * Vector3.forward, Vector3.right);
                // Destroyed at once, since this all runs inside one call.
                DestroyImmediate(anchorGo);
                DestroyImmediate(swingGo);
                if (Mathf.Abs(turned) > 20f)
                {
                    sign = Mathf.Sign(turned);
                    Debug.Log("[Bails] a joint's +X turns " + (sign > 0f ? "with" : "against") + " AngleAxis (" + turned.ToString("0") + " deg)");
                    return sign;
                }
            }
            Debug.LogWarning("[Bails] could not measure the joint's sense; taking +1");
            return sign;
        }

        /// <summary>The hinge limits on the side the measured sense says the joint bends to.</summary>
        static void BendSign(ConfigurableJoint j, float bend, float most)
        {
            // With a positive sign, negative X straightens the joint and positive X bends it. For
            // bend 30 and most 140, the low limit is −29 (nearly straight) and the high is 110
            // (bending to 140 in all). A negative sign mirrors the two limits.
            if (BendSignOfX > 0f)
            {
                j.lowAngularXLimit = new SoftJointLimit { limit = -Mathf.Max(1f, bend - 1f) };
                j.highAngularXLimit = new SoftJointLimit { limit = Mathf.Max(0f, most - bend) };
                return;
            }
            j.lowAngularXLimit = new SoftJointLimit { limit = -Mathf.Max(0f, most - bend) };
            j.highAngularXLimit = new SoftJointLimit { limit = Mathf.Max(1f, bend - 1f) };
        }

        /// <summary>Where part p's bone points: the next bone along it.</summary>
        Vector3 ChildPoint(int p)
        {
            // The head extends past bone 6 by the bone 5 to 6 vector; the default offsets 10 cm
            // along the bone's up.
            switch (p)
            {
                case PBelly: return B(4).position;
                case PChest: return B(5).position;
                case PHead: return B(6).position + (B(6).position - B(5).position);
                case PUArmL: return B(Side(2, true)).position;
                case PUArmR: return B(Side(2, false)).position;
                case PThighL: return B(Side(5, true)).position;
                case PThighR: return B(Side(5, false)).position;
                default: return BoneT(p).position + BoneT(p).up * 0.1f;
            }
        }

        /// <summary>Both boots bound to the board where they stand on it now.</summary>
        void MakeBindings()
        {
            // Each ankle's position in board space at the bail; index 0 is the left ankle.
            for (int i = 0; i < 2; i++)
                bootInBoard[i] = boardRoot.InverseTransformPoint(B(Side(6, i == 0)).position);
            // The boot with the smaller board-space z counts as the rear one.
            int rear = bootInBoard[0].z < bootInBoard[1].z ? 0 : 1;
            for (int i = 0; i < 2; i++)
            {
                int shin = i == 0 ? PShinL : PShinR;
                var j = go[PBoard].AddComponent<ConfigurableJoint>();
                j.connectedBody = rb[shin];
                j.anchor = bootInBoard[i];
                j.autoConfigureConnectedAnchor = true;
                j.enableCollision = false;
                j.enablePreprocessing = false;
                j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
                j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
                j.lowAngularXLimit = new SoftJointLimit { limit = -tuning.ankleSwing };
                j.highAngularXLimit = new SoftJointLimit { limit = tuning.ankleSwing };
                j.angularYLimit = new SoftJointLimit { limit = tuning.ankleSwing };
                // The Z swing is half the other ankle limits.
                j.angularZLimit = new SoftJointLimit { limit = tuning.ankleSwing * 0.5f };
                j.projectionMode = JointProjectionMode.PositionAndRotation;
                j.projectionDistance = 0.01f;
                j.projectionAngle = 3f;
                // Unbreakable until FixedUpdate arms the bindings after tuning.bindingArm seconds,
                // so the first contacts cannot tear the board off.
                j.breakForce = float.PositiveInfinity;
                binding[i] = j;
                bound[i] = true;
            }
            rearBinding = rear;
        }

        /// <summary>
        /// Give the body the run's velocity and spin. A sideways landing or a hard impact
        /// bites the edge: the board and legs lose some of their slide, and what they
        /// lose tips the body over.
        /// </summary>
        void Launch()
        {
            // Every part gets the run's velocity plus the spin about the mass-weighted centre. The
            // spin is the rider's air yaw rate, converted from degrees to radians.
            Vector3 v = velNow;
            startSpeed = v.magnitude;
            startRise = Mathf.Max(0f, v.y);
            Vector3 centre = Vector3.zero;
            float mass = 0f;
            for (int p = 0; p < PartCount; p++)
            {
                centre += rb[p].position * rb[p].mass;
                mass += rb[p].mass;
            }
            centre /= mass;
            Vector3 spin = Vector3.up * (rider.AirYawRate * Mathf.Deg2Rad);
            Vector3 flat = Vector3.ProjectOnPlane(v, Vector3.up);
            bool edge = Reason == BailReason.SidewaysLanding || Reason == BailReason.HardImpact;
            float keep = 1f;
            // The edge bites only on a sideways landing or a hard impact with more than 0.5 m/s of
            // horizontal speed. For a sideways landing at 8 m/s with edgeBite 0.4, keep is 0.4 and
            // 4.8 m/s is lost. A hard impact keeps halfway between edgeBite and 1.
            if (edge && flat.sqrMagnitude > 0.25f)
            {
                keep = Reason == BailReason.SidewaysLanding ? tuning.edgeBite : Mathf.Lerp(tuning.edgeBite, 1f, 0.5f);
                float lost = flat.magnitude * (1f - keep);
                // The tip axis is up × travel, horizontal and across the motion, which turns the
                // top of the body toward the direction of travel, capped at tuning.tumbleMax.
                spin += Vector3.Cross(Vector3.up, flat.normalized) * Mathf.Min(tuning.tumbleMax, tuning.tumblePerSpeed * lost);
            }
            for (int p = 0; p < PartCount; p++)
            {
                Vector3 arm = rb[p].position - centre;
                Vector3 pv = v + Vector3.Cross(spin, arm);
                // The board and legs keep only the kept share of horizontal velocity and only the
                // yaw part of the spin in their linear velocity, while the upper body gets the
                // full tip. All parts share the same angular velocity.
                if (p == PBoard || p == PShinL || p == PShinR || p == PThighL || p == PThighR)
                    pv = new Vector3(v.x * keep, v.y, v.z * keep) + Vector3.Cross(Vector3.up * spin.y, arm);
                rb[p].linearVelocity = pv;
                rb[p].angularVelocity = spin;
            }
        }

        void FixedUpdate()
        {
            if (rider == null) return;
            // velNow is sampled here, before the rider enters the Bailed state.
            if (State == Phase.Off && rider.State != RideState.Bailed) velNow = rider.Velocity;
            if (State != Phase.Off && !Riding)
            {
                Stop();
                return;
            }
            float dt = Time.fixedDeltaTime;
            // At rest the bodies are kinematic and hidden; only the rest time advances, and
            // LateUpdate uses it for breathing.
            if (State == Phase.Resting)
            {
                restFor += dt;
                return;
            }
            if (State != Phase.Falling) return;

            clock += dt;
            // The joint spring fades linearly to zero over tuning.toneFade seconds: with tone 200
            // and toneFade 1, it is 150 at 0.25 s.
            toneNow = tuning.tone * Mathf.Clamp01(1f - clock / Mathf.Max(0.001f, tuning.toneFade));
            for (int p = 0; p < PartCount; p++)
            {
                if (joint[p] == null) continue;
                JointDrive drive = joint[p].slerpDrive;
                drive.positionSpring = toneNow;
                joint[p].slerpDrive = drive;
            }
            // Happens once per fall; the rear binding gets its own break force.
            if (!armed && clock >= tuning.bindingArm)
            {
                armed = true;
                for (int i = 0; i < 2; i++)
                    if (binding[i] != null)
                        binding[i].breakForce = i == rearBinding ? tuning.bindingBreakRear : tuning.bindingBreak;
            }

            // The bail world is stepped here with the tuned substeps, and then Guard clamps the
            // new velocities.
            world.StepOnce(dt, tuning.substeps);
            Guard(dt);

            bool still = true;
            float fastest = 0f, fastestTurn = 0f;
            // Shifts the pose history for interpolation and finds the fastest linear and angular
            // speed among the parts.
            for (int p = 0; p < PartCount; p++)
            {
                prevP[p] = curP[p];
                prevR[p] = curR[p];
                curP[p] = rb[p].position;
                curR[p] = rb[p].rotation;
                float speed = rb[p].linearVelocity.magnitude;
                if (speed > tuning.settleSpeed) still = false;
                fastest = Mathf.Max(fastest, speed);
                fastestTurn = Mathf.Max(fastestTurn, rb[p].angularVelocity.magnitude);
            }
            for (int i = 0; i < 2; i++)
            {
                // Unity destroys a broken binding, so null with bound still set means it let go on
                // this step; a single break frees the board.
                if (bound[i] && binding[i] == null)
                {
                    bound[i] = false;
                    boardFree = true;
                    Debug.Log("[Bails] binding " + (i == 0 ? "left" : "right") + " let go at " + clock.ToString("0.00") + " s");
                }
            }
            stillFor = still ? stillFor + dt : 0f;

            // Ends the fall when the hips drop tuning.floor below the rider's own height.
            if (curP[PHips].y < rider.transform.position.y - tuning.floor)
            {
                Debug.Log("[Bails] fell through the world at " + clock.ToString("0.00") + " s: ended");
                Stop();
                return;
            }
            // Easing starts once the body has been still for settleHold, or once settleMax seconds
            // have passed regardless.
            if (!easing && (stillFor >= tuning.settleHold || clock >= tuning.settleMax))
            {
                easing = true;
                easeFor = 0f;
                Debug.Log("[Bails] settled at " + clock.ToString("0.00") + " s, "
                    + Vector3.Distance(curP[PHips], rider.transform.position).ToString("0.0") + " m from the run's body"
                    + (boardFree ? ", board free" : ""));
                Settled?.Invoke(this);
            }
            if (!easing) return;

            easeFor += dt;
            // ease goes 0 to 1 over restEase along a smoothstep. After restEase, damping also
            // grows: with restDampingGrowth 2, half a second later it is doubled.
            float ease = Smooth(easeFor / Mathf.Max(0.001f, tuning.restEase));
            float growth = 1f + Mathf.Max(0f, easeFor - tuning.restEase) * tuning.restDampingGrowth;
            for (int p = 0; p < PartCount; p++)
            {
                rb[p].linearDamping = Mathf.Lerp(FallDamping, tuning.restDamping, ease) * growth;
                rb[p].angularDamping = Mathf.Lerp(FallAngularDamping, tuning.restAngularDamping, ease) * growth;
            }
            Grip(ease);
            // Rests when every part is slow and half the ease has passed, or when restMax is
            // reached.
            if ((fastest <= tuning.restSpeed && fastestTurn <= tuning.restTurn && easeFor >= tuning.restEase * 0.5f)
                || easeFor >= tuning.restMax)
                Rest(fastest);
        }

        /// <summary>Cap the parts' speed and rise, and pull the body back once it strays past the leash.</summary>
        void Guard(float dt)
        {
            // The caps come from the launch: speed up to startSpeed plus headroom, and rise up to
            // startRise plus riseMax. The leash measures only horizontal distance from the rider
            // to the hips. With leash 6, hips 8 m away, leashDrag 5 and dt 0.02, over is 2 and
            // drag 0.2.
            float maxSpeed = startSpeed + tuning.speedHeadroom;
            float maxRise = startRise + tuning.riseMax;
            Vector3 run = rider.transform.position;
            Vector3 away = rb[PHips].position - run;
            away.y = 0f;
            float over = away.magnitude - tuning.leash;
            float drag = over > 0f ? Mathf.Clamp01(tuning.leashDrag * over * dt) : 0f;
            for (int p = 0; p < PartCount; p++)
            {
                Vector3 v = rb[p].linearVelocity;
                if (v.y > maxRise) v.y = maxRise;
                float speed = v.magnitude;
                if (speed > maxSpeed) v *= maxSpeed / speed;
                if (drag > 0f)
                {
                    Vector3 flat = new Vector3(v.x, 0f, v.z);
                    // Only parts moving outward lose that share of their horizontal velocity.
                    if (Vector3.Dot(flat, away) > 0f) v -= flat * drag;
                }
                rb[p].linearVelocity = v;
            }
        }

        /// <summary>Blend the materials' friction from sliding (0) to resting (1).</summary>
        void Grip(float k)
        {
            // Returns early if Build has not yet made the materials.
            if (bodyMat == null) return;
            bodyMat.dynamicFriction = Mathf.Lerp(tuning.snowFriction, tuning.restFriction, k);
            bodyMat.staticFriction = bodyMat.dynamicFriction + 0.1f;
            boardMat.dynamicFriction = Mathf.Lerp(tuning.boardFriction, tuning.restFriction, k);
            boardMat.staticFriction = boardMat.dynamicFriction + 0.05f;
            // While sliding, the board takes the lower friction of the pair. Once easing starts it
            // takes the average, and past half the ease the body takes the higher friction.
            boardMat.frictionCombine = k > 0f ? PhysicsMaterialCombine.Average : PhysicsMaterialCombine.Minimum;
            bodyMat.frictionCombine = k > 0.5f ? PhysicsMaterialCombine.Maximum : PhysicsMaterialCombine.Average;
        }

        void Rest(float speed)
        {
            // Freezes the last step as the pose. prev equal to cur makes the interpolation
            // constant, and the kinematic parts are hidden.
            restSpeed = speed;
            restFor = 0f;
            for (int p = 0; p < PartCount; p++)
            {
                prevP[p] = curP[p] = rb[p].position;
                prevR[p] = curR[p] = rb[p].rotation;
                rb[p].isKinematic = true;
                go[p].SetActive(false);
            }
            Vector3 neck = skel.bones[5].position - skel.bones[4].position;
            // The sign of the vertical part of BreathAxis × neck, which depends on how the body
            // lies, sets the sense of the chest's breathing tilt.
            breathSign = Vector3.Cross(BreathAxis(), neck).y >= 0f ? 1f : -1f;
            State = Phase.Resting;
            Debug.Log("[Bails] at rest at " + clock.ToString("0.00") + " s (fastest body " + (speed * 1000f).ToString("0")
                + " mm/s), " + Vector3.Distance(curP[PHips], rider.transform.position).ToString("0.0") + " m from the run's body");
            Rested?.Invoke(this);
        }

        /// <summary>
        /// The chest part's rotation applied to right, taken through the inverse of bone 4's
        /// restRot.
        /// </summary>
        Vector3 BreathAxis() => curR[PChest] * Quaternion.Inverse(skel.restRot[4]) * Vector3.right;

        void LateUpdate()
        {
            if (State != Phase.Off && !Riding) Stop();
            if (State == Phase.Off || skel == null)
            {
                ViewOffset = Vector3.zero;
                return;
            }
            // The hips bone is read here before WritePose moves it, so ViewOffset compares the
            // written pose against the rig's own.
            Transform hips = skel.bones[1];
            CaptureRig();
            Vector3 rigHips = rigHipsNow;
            if (State == Phase.Falling)
            {
                // The fraction of a fixed step since the last one: with fixedDeltaTime 0.02 and
                // 0.005 s elapsed, t is 0.25.
                float t = Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime);
                WritePose(t, 0f);
            }
            else
            {
                // The rest time includes the part of a step since the last FixedUpdate, so
                // breathing ramps smoothly between physics steps.
                float rested = restFor + (Time.time - Time.fixedTime);
                // The breath period eases from breathPeriodFirst to breathPeriod over the first 8
                // s of rest.
                float period = Mathf.Lerp(tuning.breathPeriodFirst, tuning.breathPeriod, Mathf.Clamp01(rested / 8f));
                breathPhase += Time.deltaTime / Mathf.Max(0.2f, period);
                // The amplitude ramps in over breathIn, and the raised cosine runs from 0 to 1 and
                // back once per period, starting at 0.
                float breath = tuning.breath * Mathf.Clamp01(rested / Mathf.Max(0.001f, tuning.breathIn))
                    * (0.5f - 0.5f * Mathf.Cos(breathPhase * 2f * Mathf.PI));
                WritePose(1f, breath * breathSign);
            }
            ViewOffset = hips.position - rigHips;
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0.25 gives 0.15625 and 0.5 gives 0.5.
        /// </summary>
        static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>Write the parts onto the skeleton and the board, interpolated by t;
        /// bones that are no part keep the rotation they had at the bail.</summary>
        void WritePose(float t, float breath)
        {
            // Starts at bone 1. Only the hips bone is moved in position; the other bones take
            // rotation only and hang from it through the hierarchy.
            for (int bone = 1; bone < 23; bone++)
            {
                Transform tr = skel.bones[bone];
                if (tr == null) continue;
                int p = partOfBone[bone];
                if (p < 0)
                {
                    tr.localRotation = frozenLocal[bone];
                    continue;
                }
                Quaternion rot = Quaternion.Slerp(prevR[p], curR[p], t);
                // The breathing tilt turns only the chest, about BreathAxis.
                if (p == PChest && breath != 0f) rot = Quaternion.AngleAxis(breath, BreathAxis()) * rot;
                tr.rotation = rot;
                if (bone == 1) tr.position = Vector3.Lerp(prevP[p], curP[p], t);
            }
            Quaternion boardRot = Quaternion.Slerp(prevR[PBoard], curR[PBoard], t);
            Vector3 boardPos = Vector3.Lerp(prevP[PBoard], curP[PBoard], t);
            // While both boots are still bound, the board shifts by the boots' average offset, so
            // it stays under the boots as written on the skeleton; once a binding has let go, the
            // physics pose is used as is.
            if (!boardFree) boardPos += BindingError(boardPos, boardRot);
            boardRoot.SetPositionAndRotation(boardPos, boardRot);
        }

        /// <summary>How far the bound boots are from where the board holds them, on average.</summary>
        Vector3 BindingError(Vector3 boardPos, Quaternion boardRot)
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            for (int i = 0; i < 2; i++)
            {
                if (!bound[i]) continue;
                // The skeleton's ankle bone is compared with the point the board holds it at,
                // given the interpolated board pose.
                Vector3 boot = skel.bones[Side(6, i == 0)].position;
                Vector3 held = boardPos + boardRot * bootInBoard[i];
                sum += boot - held;
                count++;
            }
            // With no bound boot the board is not shifted.
            return count <= 0 ? Vector3.zero : sum / count;
        }

        void CaptureRig()
        {
            // The rig's hips position for this frame, before WritePose overwrites it.
            rigHipsNow = skel.bones[1].position;
        }

        internal void OnPartHit(int part, Collision c)
        {
            // Hits are reported only while falling and only for collisions with contacts.
            if (State != Phase.Falling || c.contactCount == 0) return;
            float speed = c.relativeVelocity.magnitude;
            // Slow touches below tuning.snowHitMin are ignored, and a part reports at most once
            // per 0.08 s of fall time.
            if (speed < tuning.snowHitMin || clock - lastHit[part] < 0.08f) return;
            lastHit[part] = clock;
            ContactPoint contact = c.GetContact(0);
            // A hit counts as ground when the other collider is on the layer named "Ground".
            bool ground = c.collider != null && c.collider.gameObject.layer == LayerMask.NameToLayer("Ground");
            Hit?.Invoke(this, contact.point, contact.normal, speed, ground);
        }
    }
}
