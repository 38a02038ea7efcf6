using UnityEngine;

namespace NorvaLor.Bails
{
    /// <summary>
    /// One body part of a bail ragdoll; passes its collisions on to the ragdoll that owns it.
    /// </summary>
    public sealed class BailPart : MonoBehaviour
    {
        BailRagdoll owner;
        int part;

        /// <summary>
        /// Index is the part number the owner passed to Init, and it is handed back unchanged with
        /// every hit.
        /// </summary>
        public int Index { get { return part; } }
        public BailRagdoll Owner { get { return owner; } }

        public void Init(BailRagdoll o, int p)
        {
            owner = o;
            part = p;
        }

        void OnCollisionEnter(Collision c)
        {
            // A part whose owner was never set drops its collisions.
            if (owner != null) owner.OnPartHit(part, c);
        }
    }
}
