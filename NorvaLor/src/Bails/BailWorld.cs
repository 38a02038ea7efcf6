/*
 * Runs a separate physics scene holding copies of the static and kinematic colliders near a point.
 * Get lazily creates one shared world and rebuilds it if its scene is no longer loaded. CopyAround
 * adds copies in range, moves those whose source moved, and drops those whose source or copy is
 * gone; copies only follow their sources when it runs again. StepOnce advances the scene's physics
 * by hand, and Adopt moves objects into it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NorvaLor.Bails
{
    /// <summary>
    /// A private physics world holding copies of the static and kinematic colliders near the character.
    ///
    /// The copies are taken from the scene rather than listed by name, and follow their sources when
    /// those move; a ragdoll in this world cannot push the real scenery.
    /// </summary>
    public sealed class BailWorld
    {
        /// <summary>
        /// Source transform values as last copied, so unchanged colliders can be skipped.
        /// </summary>
        struct Copy
        {
            public Collider source;
            public GameObject go;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }

        static BailWorld instance;

        readonly Dictionary<Collider, Copy> copies = new Dictionary<Collider, Copy>(256);
        /// <summary>
        /// OverlapSphereNonAlloc fills at most this many, so beyond 1024 colliders in range the
        /// rest are left out for that call.
        /// </summary>
        readonly Collider[] found = new Collider[1024];
        /// <summary>
        /// Keys are collected first because removing from a dictionary while enumerating it throws.
        /// </summary>
        readonly List<Collider> stale = new List<Collider>(32);
        UnityEngine.SceneManagement.Scene scene;
        UnityEngine.PhysicsScene physics;
        PhysicsMaterial snow;
        PhysicsMaterial hard;
        /// <summary>
        /// Negative infinity makes the first StepOnce call always step.
        /// </summary>
        float steppedAt = float.NegativeInfinity;

        public PhysicsScene Physics { get { return physics; } }
        public UnityEngine.SceneManagement.Scene Scene { get { return scene; } }
        public int CopyCount { get { return copies.Count; } }

        public static BailWorld Get()
        {
            // A scene struct can outlive its scene, so validity and loaded state are both checked
            // before reuse.
            if (instance == null || !instance.scene.IsValid() || !instance.scene.isLoaded)
                instance = new BailWorld();
            return instance;
        }

        BailWorld()
        {
            // LocalPhysicsMode gives the scene its own physics scene, which Unity does not
            // simulate automatically; StepOnce does it.
            scene = SceneManager.CreateScene(
                "Bail physics " + Time.frameCount,
                new CreateSceneParameters(LocalPhysicsMode.Physics3D));
            physics = scene.GetPhysicsScene();

            // Minimum bounce combine keeps snow contacts from bouncing whatever the other material
            // says.
            snow = new PhysicsMaterial("Bail snow")
            {
                dynamicFriction = BailTuning.Default.snowFriction,
                staticFriction = BailTuning.Default.snowFriction + 0.1f,
                bounciness = 0f,
                frictionCombine = PhysicsMaterialCombine.Average,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };
            hard = new PhysicsMaterial("Bail hard")
            {
                dynamicFriction = 0.5f,
                staticFriction = 0.6f,
                bounciness = 0.05f,
                frictionCombine = PhysicsMaterialCombine.Average,
                bounceCombine = PhysicsMaterialCombine.Average
            };
        }

        /// <summary>
        /// MoveGameObjectToScene only accepts root GameObjects.
        /// </summary>
        public void Adopt(GameObject go) { SceneManager.MoveGameObjectToScene(go, scene); }

        /// <summary>
        /// Keeps copies in step with the scene around the character, building new ones and dropping the
        /// ones whose source has gone.
        /// </summary>
        public int CopyAround(Vector3 centre, float radius, int mask)
        {
            stale.Clear();
            foreach (KeyValuePair<Collider, Copy> kv in copies)
                if (kv.Value.source == null || kv.Value.go == null) stale.Add(kv.Key);
            for (int i = 0; i < stale.Count; i++)
            {
                if (copies[stale[i]].go != null) Object.Destroy(copies[stale[i]].go);
                copies.Remove(stale[i]);
            }

            int n = UnityEngine.Physics.OverlapSphereNonAlloc(centre, radius, found, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = found[i];
                if (c == null || !c.enabled || c.isTrigger) continue;
                // Only static and kinematic colliders are copied.
                if (c.attachedRigidbody != null && !c.attachedRigidbody.isKinematic) continue;

                Transform t = c.transform;
                Copy have;
                if (copies.TryGetValue(c, out have))
                {
                    // Unity's Vector3 and Quaternion equality are approximate, so very small moves
                    // are not followed.
                    if (have.position == t.position && have.rotation == t.rotation && have.scale == t.lossyScale) continue;
                    have.go.transform.SetPositionAndRotation(t.position, t.rotation);
                    have.go.transform.localScale = t.lossyScale;
                    have.position = t.position; have.rotation = t.rotation; have.scale = t.lossyScale;
                    // Copy is a struct, so the updated value must be written back.
                    copies[c] = have;
                    continue;
                }

                GameObject go = MakeCopy(c);
                // Unsupported collider types return null and are never recorded.
                if (go == null) continue;
                copies.Add(c, new Copy
                {
                    source = c,
                    go = go,
                    position = t.position,
                    rotation = t.rotation,
                    scale = t.lossyScale
                });
            }
            return copies.Count;
        }

        GameObject MakeCopy(Collider c)
        {
            Transform t = c.transform;
            GameObject go = new GameObject("copy " + c.name);
            // Keeping the layer keeps layer-based collision rules the same as for the source.
            go.layer = c.gameObject.layer;
            go.transform.SetPositionAndRotation(t.position, t.rotation);
            // The copy is a root object, so localScale equals its world scale.
            go.transform.localScale = t.lossyScale;

            Collider made = null;
            // NameToLayer returns -1 when no such layer exists, and then only terrain counts as
            // ground.
            bool ground = c.gameObject.layer == LayerMask.NameToLayer("Ground");

            switch (c)
            {
                case BoxCollider b:
                {
                    BoxCollider bb = go.AddComponent<BoxCollider>();
                    bb.center = b.center; bb.size = b.size;
                    made = bb;
                    break;
                }
                case SphereCollider s:
                {
                    SphereCollider ss = go.AddComponent<SphereCollider>();
                    ss.center = s.center; ss.radius = s.radius;
                    made = ss;
                    break;
                }
                case CapsuleCollider cap:
                {
                    CapsuleCollider cc = go.AddComponent<CapsuleCollider>();
                    cc.center = cap.center; cc.radius = cap.radius; cc.height = cap.height; cc.direction = cap.direction;
                    made = cc;
                    break;
                }
                case MeshCollider m:
                {
                    // The mesh is copied as it is, convex or not, with its own cooking options.
                    if (m.sharedMesh == null) break;
                    MeshCollider mm = go.AddComponent<MeshCollider>();
                    mm.cookingOptions = m.cookingOptions;
                    mm.convex = m.convex;
                    mm.sharedMesh = m.sharedMesh;
                    made = mm;
                    break;
                }
                case TerrainCollider tc:
                {
                    if (tc.terrainData == null) break;
                    TerrainCollider nc = go.AddComponent<TerrainCollider>();
                    nc.terrainData = tc.terrainData;
                    // Terrain always gets the snow material, whatever its layer.
                    ground = true;
                    made = nc;
                    break;
                }
            }
            if (made == null) { Object.Destroy(go); return null; }

            made.sharedMaterial = ground ? snow : hard;
            Adopt(go);
            return go;
        }

        /// <summary>One physics step per fixed frame, no matter how many callers ask for it that frame.</summary>
        public void StepOnce(float dt, int substeps)
        {
            // Time.fixedTime is the same for every caller within one fixed step, so only the first
            // caller simulates. With dt 0.02 and 4 substeps it runs four 0.005 steps.
            if (Time.fixedTime == steppedAt) return;
            steppedAt = Time.fixedTime;
            // Max guards the division only: with substeps 0 the loop runs no steps, yet steppedAt
            // is already set.
            float s = dt / Mathf.Max(1, substeps);
            for (int i = 0; i < substeps; i++) physics.Simulate(s);
        }
    }
}
