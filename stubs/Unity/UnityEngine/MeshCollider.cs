// Stand-in for UnityEngine.MeshCollider: a collider on a mesh's triangles (world triangles cached per pose).
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        Vector3[] m_World;
        Matrix4x4 m_Pose;
        int m_Version = -1;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_World = null; } }
        /// <summary>
        /// Here convex only changes the last flag passed to RayTriangle, and no hull is built.
        /// Unity collides a convex MeshCollider against the convex hull of the mesh rather than its
        /// triangles.
        /// </summary>
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }

        internal override Vector3[] Triangles()
        {
            if (m_Mesh == null) return null;
            Matrix4x4 pose = transform.localToWorldMatrix;
            if (m_World != null && pose == m_Pose && m_Version == m_Mesh.m_Version) return m_World;
            Vector3[] v = m_Mesh.vertices;
            int[] t = m_Mesh.triangles;
            var w = new Vector3[t.Length];
            for (int i = 0; i < t.Length; i++) w[i] = pose.MultiplyPoint3x4(v[t[i]]);
            m_World = w; m_Pose = pose; m_Version = m_Mesh.m_Version;
            return w;
        }

        internal override Bounds WorldBounds()
        {
            Vector3[] t = Triangles();
            if (t == null || t.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(t[0], Vector3.zero);
            foreach (Vector3 p in t) b.Encapsulate(p);
            return b;
        }

        internal override Vector3 Closest(Vector3 p)
        {
            Vector3[] t = Triangles();
            if (t == null || t.Length == 0) return transform.position;
            Vector3 best = t[0];
            float bd = float.MaxValue;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 c = Geometry.ClosestOnTriangle(p, t[i], t[i + 1], t[i + 2]);
                float d = (c - p).sqrMagnitude;
                if (d < bd) { bd = d; best = c; }
            }
            return best;
        }

        internal override bool Ray(Vector3 o, Vector3 d, float max, out RaycastHit hit)
        {
            hit = default;
            Vector3[] t = Triangles();
            if (t == null) return false;
            float best = float.MaxValue;
            for (int i = 0; i + 2 < t.Length; i += 3)
                if (Geometry.RayTriangle(o, d, t[i], t[i + 1], t[i + 2], !convex, out float tt) && tt <= max && tt < best)
                {
                    best = tt;
                    Vector3 n = Vector3.Cross(t[i + 1] - t[i], t[i + 2] - t[i]).normalized;
                    if (Vector3.Dot(n, d) > 0f) n = -n;
                    hit = Hit(tt, o + d * tt, n);
                }
            return best < float.MaxValue;
        }

        internal override bool Sweep(Vector3 o, float r, Vector3 d, float max, out RaycastHit hit) => SweepTriangles(o, r, d, max, out hit);
    }
}
