// Stand-in for UnityEngine.Collision: a collision reported to OnCollisionEnter/Stay/Exit.
namespace UnityEngine
{
    public class Collision
    {
        internal Collider m_Collider;
        internal ContactPoint[] m_Contacts = new ContactPoint[0];
        internal Vector3 m_RelativeVelocity, m_Impulse;

        public Collider collider => m_Collider;
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public Vector3 impulse => m_Impulse;
        public int contactCount => m_Contacts.Length;
        /// <summary>
        /// Gives the stored array itself, unlike Unity, which returns a fresh copy each call.
        /// </summary>
        public ContactPoint[] contacts => m_Contacts;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }
}
