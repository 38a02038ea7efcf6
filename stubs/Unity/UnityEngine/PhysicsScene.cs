// Stand-in for UnityEngine.PhysicsScene: the physics of a scene (the default one, or a created scene's own:
// its colliders answer only its queries and its bodies move only on its Simulate).
namespace UnityEngine
{
    public struct PhysicsScene
    {
        internal int m_Handle;

        /// <summary>
        /// Always true in this stub, even for a default or destroyed scene; Unity checks that the
        /// scene still exists.
        /// </summary>
        public bool IsValid() => true;
        public static bool operator ==(PhysicsScene a, PhysicsScene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(PhysicsScene a, PhysicsScene b) => a.m_Handle != b.m_Handle;
        public override bool Equals(object other) => other is PhysicsScene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public void Simulate(float step) => Physics.Step(step, m_Handle);

        public int OverlapSphere(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = Physics.Overlap(position, radius, layerMask, queryTriggerInteraction, m_Handle);
            int n = System.Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Physics.CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, m_Handle);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
    }
}
