using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// A capsule the spring chains are pushed out of: the segment a to b, relative to the chains'
    /// sim origin, swept by radius.
    /// </summary>
    public struct SpringCapsule
    {
        public Vector3 a;
        public Vector3 b;
        public float radius;
    }
}
