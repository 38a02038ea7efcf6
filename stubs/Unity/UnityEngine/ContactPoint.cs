// Stand-in for UnityEngine.ContactPoint: a point of contact of a collision.
namespace UnityEngine
{
    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Separation;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float separation => m_Separation;
    }
}
