// Stand-in for UnityEngine.Physics: queries (Raycast, SphereCast, Linecast, CheckSphere, OverlapSphere, the
// All/NonAlloc forms, layer masks, triggers) against the live colliders of the scene, and the step: bodies
// integrate at the fixed step (or on Simulate when simulationMode is Script), are pushed out of the colliders
// they overlap (velocity into the surface removed, friction and bounce from the materials), and triggers and
// collisions report Enter/Stay/Exit. No joint solver.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        static Dictionary<(Collider, Collider), bool> triggerPairs = new Dictionary<(Collider, Collider), bool>();
        static Dictionary<(Collider, Collider), Collision> contactPairs = new Dictionary<(Collider, Collider), Collision>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
        public static bool autoSyncTransforms { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;
        public static float bounceThreshold { get; set; } = 2f;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        public static PhysicsScene defaultPhysicsScene => new PhysicsScene();

        static Physics()
        {
            PlayerLoopRunner.FixedStep += () => { if (simulationMode == SimulationMode.FixedUpdate) Step(Time.fixedDeltaTime, 0); };
        }

        // The physics scene a collider or body belongs to: its scene's own, or the default (0).
        internal static int SceneOf(Component c) => SceneOf(c.gameObject.scene.handle);
        internal static int SceneOf(int sceneHandle) => SceneManagement.SceneManager.localPhysics.Contains(sceneHandle) ? sceneHandle : 0;

        /// <summary>
        /// This does nothing here; in Unity it pushes pending Transform changes into the physics
        /// engine.
        /// </summary>
        public static void SyncTransforms() { }
        public static void Simulate(float step) => Step(step, 0);

        static bool Accept(Collider c, int mask, QueryTriggerInteraction q, int scene)
        {
            if (!c.Live || (mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return SceneOf(c) == scene;
        }

        /// <summary>
        /// Hits come back sorted nearest first, so RaycastAll returns them in that order, and the
        /// NonAlloc forms fill a short buffer with the nearest hits. Unity leaves the order of
        /// these results unspecified.
        /// </summary>
        internal static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q, int scene)
        {
            var hits = new List<RaycastHit>();
            float len = direction.magnitude;
            if (len < 1e-9f) return hits;
            Vector3 d = direction / len;
            foreach (Collider c in colliders.ToArray())
            {
                if (!Accept(c, mask, q, scene)) continue;
                Bounds b = c.WorldBounds();
                b.Expand(2f * radius + 0.001f);
                if (!b.Contains(origin) && (!b.IntersectRay(new Ray(origin, d), out float enter) || enter > maxDistance)) continue;
                bool hit = radius > 0f ? c.Sweep(origin, radius, d, maxDistance, out RaycastHit h) : c.Ray(origin, d, maxDistance, out h);
                if (hit) hits.Add(h);
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, 0), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, 0).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, 0), results);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            First(CastAll(origin, Math.Max(radius, 1e-6f), direction, maxDistance, layerMask, queryTriggerInteraction, 0), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll(origin, Math.Max(radius, 1e-6f), direction, maxDistance, layerMask, queryTriggerInteraction, 0), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        internal static List<Collider> Overlap(Vector3 position, float radius, int mask, QueryTriggerInteraction q, int scene)
        {
            var found = new List<Collider>();
            foreach (Collider c in colliders.ToArray())
            {
                if (!Accept(c, mask, q, scene)) continue;
                if (c.WorldBounds().SqrDistance(position) > radius * radius) continue;
                if ((c.Closest(position) - position).sqrMagnitude <= radius * radius || Inside(c, position)) found.Add(c);
            }
            return found;
        }

        static bool Inside(Collider c, Vector3 p)
        {
            if (c.Box(out Vector3 bc, out Vector3[] u, out Vector3 h))
            {
                Vector3 d = p - bc;
                return Math.Abs(Vector3.Dot(d, u[0])) <= h.x && Math.Abs(Vector3.Dot(d, u[1])) <= h.y && Math.Abs(Vector3.Dot(d, u[2])) <= h.z;
            }
            return false;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction, 0).Count > 0;
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(position, radius, layerMask, queryTriggerInteraction, 0).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlap(position, radius, layerMask, queryTriggerInteraction, 0);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains((collider1, collider2));

        // The smallest move of A (at its given pose) out of B: direction (unit, from B to A) and distance.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Transform ta = colliderA.transform, tb = colliderB.transform;
            Vector3 pa = ta.position, pb = tb.position;
            Quaternion ra = ta.rotation, rb = tb.rotation;
            ta.SetPositionAndRotation(positionA, rotationA);
            // When both colliders share one transform, B is tested at A's pose rather than at
            // positionB and rotationB; Unity uses each given pose on its own.
            if (tb != ta) tb.SetPositionAndRotation(positionB, rotationB);
            bool hit = Penetration(colliderA, colliderB, out direction, out distance, out _);
            ta.SetPositionAndRotation(pa, ra);
            if (tb != ta) tb.SetPositionAndRotation(pb, rb);
            if (!hit) { direction = Vector3.zero; distance = 0f; }
            return hit;
        }

        // Overlap of A and B: push direction for A (from B to A), depth, and a contact point.
        internal static bool Penetration(Collider a, Collider b, out Vector3 normal, out float depth, out Vector3 point)
        {
            normal = Vector3.zero; depth = 0f; point = Vector3.zero;
            if (!a.WorldBounds().Intersects(b.WorldBounds())) return false;
            if (a.Round(out Vector3 a0, out Vector3 a1, out float r))
            {
                if (b.Round(out Vector3 b0, out Vector3 b1, out float rb))
                {
                    float dist = Geometry.SegmentToConvex(a0, a1, p => Geometry.ClosestOnSegment(p, b0, b1), out Vector3 sa, out Vector3 sb);
                    if (dist >= r + rb) return false;
                    normal = dist > 1e-6f ? (sa - sb) / dist : Vector3.up;
                    depth = r + rb - dist; point = sb + normal * rb;
                    return true;
                }
                if (b.Box(out Vector3 bc, out Vector3[] bu, out Vector3 bh))
                {
                    float dist = Geometry.SegmentToConvex(a0, a1, b.Closest, out Vector3 sa, out Vector3 sb);
                    if (dist >= r) return false;
                    if (dist > 1e-6f) { normal = (sa - sb) / dist; depth = r - dist; point = sb; return true; }
                    // The core is inside the box: out through the nearest face.
                    Vector3 d = sa - bc;
                    float best = float.MaxValue;
                    for (int i = 0; i < 3; i++)
                    {
                        float s = Vector3.Dot(d, bu[i]), pen = bh[i] - Math.Abs(s);
                        if (pen < best) { best = pen; normal = s >= 0f ? bu[i] : -bu[i]; }
                    }
                    depth = best + r; point = sa + normal * best;
                    return true;
                }
                Vector3[] tris = b.Triangles();
                if (tris == null) return false;
                Bounds ab = a.WorldBounds();
                bool any = false;
                Vector3 push = Vector3.zero;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 t0 = tris[i], t1 = tris[i + 1], t2 = tris[i + 2];
                    if (!Collider.Intersects(ab, t0, t1, t2)) continue;
                    float dist = Geometry.SegmentToConvex(a0, a1, p => Geometry.ClosestOnTriangle(p, t0, t1, t2), out Vector3 sa, out Vector3 sb);
                    if (dist >= r) continue;
                    Vector3 n = dist > 1e-6f ? (sa - sb) / dist : Vector3.Cross(t1 - t0, t2 - t0).normalized;
                    float pen = r - dist;
                    float along = Vector3.Dot(push, n);
                    if (pen > along) push += n * (pen - along);
                    point = sb; any = true;
                }
                if (!any) return false;
                depth = push.magnitude;
                normal = depth > 1e-9f ? push / depth : Vector3.up;
                return depth > 0f;
            }
            if (b.Round(out _, out _, out _))
            {
                if (!Penetration(b, a, out normal, out depth, out point)) return false;
                normal = -normal;
                return true;
            }
            if (a.Box(out Vector3 ac, out Vector3[] au, out Vector3 ah))
            {
                if (b.Box(out Vector3 bc, out Vector3[] bu, out Vector3 bh))
                {
                    if (!Geometry.SatBoxBox(ac, au, ah, bc, bu, bh, out normal, out depth)) return false;
                    point = b.Closest(ac);
                    return true;
                }
                Vector3[] tris = b.Triangles();
                if (tris == null) return false;
                Bounds ab = a.WorldBounds();
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    if (!Collider.Intersects(ab, tris[i], tris[i + 1], tris[i + 2])) continue;
                    if (Geometry.SatBoxTriangle(ac, au, ah, tris[i], tris[i + 1], tris[i + 2], out Vector3 n, out float pen) && pen > depth)
                    {
                        depth = pen; normal = n; point = Geometry.ClosestOnTriangle(ac, tris[i], tris[i + 1], tris[i + 2]);
                    }
                }
                return depth > 0f;
            }
            if (b.Box(out _, out _, out _))
            {
                if (!Penetration(b, a, out normal, out depth, out point)) return false;
                normal = -normal;
                return true;
            }
            // Two colliders that are neither round nor box shaped, such as mesh against mesh,
            // never overlap here; Unity does test convex mesh colliders against each other.
            return false;
        }

        static float Combine(float a, float b, PhysicsMaterialCombine mode) => mode switch
        {
            PhysicsMaterialCombine.Minimum => Math.Min(a, b),
            PhysicsMaterialCombine.Maximum => Math.Max(a, b),
            PhysicsMaterialCombine.Multiply => a * b,
            _ => (a + b) * 0.5f,
        };

        // One physics step of a physics scene: bodies move, contacts push them out, triggers and collisions report.
        internal static void Step(float dt, int scene)
        {
            if (dt <= 0f) return;
            var liveBodies = bodies.FindAll(b => !b.m_Destroyed && b.gameObject.activeInHierarchy && SceneOf(b) == scene);
            var contacts = new Dictionary<(Collider, Collider), Collision>();
            foreach (Rigidbody body in liveBodies)
            {
                body.Integrate(dt);
                if (body.isKinematic || !body.detectCollisions) continue;
                Collider[] own = body.GetComponentsInChildren<Collider>();
                // There are at most four push-out rounds per body per step, a fixed count; Unity
                // runs its solver for the iteration count set by defaultSolverIterations or by the
                // body's solverIterations.
                for (int iter = 0; iter < 4; iter++)
                {
                    bool moved = false;
                    foreach (Collider a in own)
                    {
                        if (!a.Live || a.isTrigger || a.attachedRigidbody != body) continue;
                        foreach (Collider b in colliders.ToArray())
                        {
                            if (b == a || !b.Live || b.isTrigger || SceneOf(b) != scene || b.attachedRigidbody == body || ignored.Contains((a, b))) continue;
                            if (!Penetration(a, b, out Vector3 n, out float depth, out Vector3 point) || depth <= 1e-6f) continue;
                            // Only this body is moved, by the full depth, and only its velocity
                            // changes. Unity shares the response between two dynamic bodies by
                            // their masses. Here the other body, handled later in the loop,
                            // usually finds the overlap already gone.
                            body.transform.position += n * depth;
                            moved = true;
                            Vector3 v = body.linearVelocity;
                            Vector3 other = b.attachedRigidbody != null ? b.attachedRigidbody.linearVelocity : Vector3.zero;
                            Vector3 rel = v - other;
                            float vn = Vector3.Dot(rel, n);
                            if (!contacts.TryGetValue((a, b), out Collision col))
                                contacts[(a, b)] = col = new Collision { m_Collider = b, m_RelativeVelocity = rel };
                            col.m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = n, m_Separation = -depth } };
                            if (vn < 0f)
                            {
                                PhysicsMaterial ma = a.sharedMaterial, mb = b.sharedMaterial;
                                // Only dynamic friction is read, also for bodies at rest; Unity
                                // uses static friction for contacts that are not sliding.
                                float fa = ma?.dynamicFriction ?? 0.6f, fb = mb?.dynamicFriction ?? 0.6f;
                                float mu = Combine(fa, fb, (PhysicsMaterialCombine)Math.Max((int)(ma?.frictionCombine ?? 0), (int)(mb?.frictionCombine ?? 0)));
                                float bounce = Combine(ma?.bounciness ?? 0f, mb?.bounciness ?? 0f, (PhysicsMaterialCombine)Math.Max((int)(ma?.bounceCombine ?? 0), (int)(mb?.bounceCombine ?? 0)));
                                Vector3 vt = rel - n * vn;
                                float jn = -vn;
                                rel -= n * vn;
                                if (bounce > 0f && jn > bounceThreshold) rel += n * (jn * bounce);
                                float vtm = vt.magnitude;
                                if (vtm > 1e-9f) rel -= vt / vtm * Math.Min(vtm, mu * jn);
                                body.linearVelocity = rel + other;
                                col.m_Impulse += n * (jn * body.mass);
                            }
                        }
                    }
                    if (!moved) break;
                }
            }
            Report(contacts, scene);
            Triggers(scene);
        }

        static void Report(Dictionary<(Collider, Collider), Collision> now, int scene)
        {
            foreach (var pair in now)
            {
                string msg = contactPairs.ContainsKey(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Send(pair.Key.Item1, msg, pair.Value);
                var back = new Collision { m_Collider = pair.Key.Item1, m_RelativeVelocity = -pair.Value.m_RelativeVelocity, m_Impulse = -pair.Value.m_Impulse, m_Contacts = pair.Value.m_Contacts };
                Send(pair.Key.Item2, msg, back);
            }
            foreach (var pair in contactPairs)
                if (!now.ContainsKey(pair.Key) && SceneOf(pair.Key.Item1) == scene)
                {
                    Send(pair.Key.Item1, "OnCollisionExit", pair.Value);
                    Send(pair.Key.Item2, "OnCollisionExit", new Collision { m_Collider = pair.Key.Item1 });
                }
            var keep = new Dictionary<(Collider, Collider), Collision>(now);
            foreach (var pair in contactPairs) if (SceneOf(pair.Key.Item1) != scene) keep[pair.Key] = pair.Value;
            contactPairs = keep;
        }

        static void Triggers(int scene)
        {
            var now = new Dictionary<(Collider, Collider), bool>();
            foreach (Collider t in colliders.ToArray())
            {
                if (!t.isTrigger || !t.Live || SceneOf(t) != scene) continue;
                Rigidbody tb = t.attachedRigidbody;
                foreach (Collider c in colliders.ToArray())
                {
                    if (c == t || !c.Live || SceneOf(c) != scene) continue;
                    Rigidbody cb = c.attachedRigidbody;
                    if (tb == null && cb == null) continue;
                    if (tb != null && cb == tb) continue;
                    if (c.isTrigger && now.ContainsKey((c, t))) continue;
                    if (Penetration(c, t, out _, out _, out _)) now[(t, c)] = true;
                }
            }
            foreach (var pair in now.Keys)
            {
                string msg = triggerPairs.ContainsKey(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                Send(pair.Item1, msg, pair.Item2);
                Send(pair.Item2, msg, pair.Item1);
            }
            foreach (var pair in triggerPairs.Keys)
                if (!now.ContainsKey(pair) && SceneOf(pair.Item1) == scene)
                {
                    if (pair.Item1 != null && pair.Item2 != null)
                    {
                        Send(pair.Item1, "OnTriggerExit", pair.Item2);
                        Send(pair.Item2, "OnTriggerExit", pair.Item1);
                    }
                }
            foreach (var pair in triggerPairs) if (SceneOf(pair.Key.Item1) != scene) now[pair.Key] = true;
            triggerPairs = now;
        }

        // A physics message goes to the collider's object and to its body's object when that is another one.
        static void Send(Collider to, string message, object arg)
        {
            if (to == null || to.m_Destroyed) return;
            var targets = new List<GameObject> { to.gameObject };
            Rigidbody rb = to.attachedRigidbody;
            if (rb != null && rb.gameObject != to.gameObject) targets.Add(rb.gameObject);
            foreach (GameObject go in targets)
                foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
                    if (!b.m_Destroyed && Messages.Has(b.GetType(), message)) Messages.Run(b, message, arg);
        }
    }
}
