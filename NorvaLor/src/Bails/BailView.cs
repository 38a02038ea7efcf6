using UnityEngine;

namespace NorvaLor.Bails
{
    // Where the camera should sit around a rider, including a pivot that is lying somewhere.
    public static class BailView
    {
        /// <summary>
        /// Returns zero when there is no rider or no ragdoll, so callers can always add it.
        /// </summary>
        public static Vector3 Offset(RiderController rider)
        {
            if (rider == null) return Vector3.zero;
            var r = BailRagdoll.For(rider);
            return r != null ? r.ViewOffset : Vector3.zero;
        }
    }
}
