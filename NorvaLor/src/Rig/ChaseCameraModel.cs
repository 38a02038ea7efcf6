using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// The chase camera as the silhouette probes see it: 5.24 m from a point 1 m above the board
    /// root, behind the direction of travel (the heading below 0.5 m/s) and 15 degrees above it,
    /// following that direction with a 0.25 s lag. SideView is a fixed side camera on the rider's
    /// right.
    /// </summary>
    public sealed class ChaseCameraModel
    {
        public const float Distance = 5.24f;
        public const float Height = 1f;
        public const float PitchDeg = 15f;
        public const float Lag = 0.25f;

        private Vector3 dir;
        private bool have;

        public Vector3 Position { get; private set; }
        public Quaternion Rotation { get; private set; } = Quaternion.identity;

        public void Reset() { have = false; }

        public void Update(RigInput input, float dt)
        {
            Vector3 up = RigMath.SafeNormalize(input.surfaceNormal, Vector3.up);
            Vector3 flatV = Vector3.ProjectOnPlane(input.velocity, Vector3.up);
            Vector3 want = flatV.sqrMagnitude > 0.25f ? flatV.normalized : Vector3.ProjectOnPlane(input.heading, Vector3.up).normalized;
            if (want.sqrMagnitude < 0.5f) want = Vector3.forward;
            dir = have ? Vector3.Slerp(dir, want, 1f - Mathf.Exp(-dt / Lag)).normalized : want;
            have = true;
            Vector3 target = input.rootPosition + up * Height;
            Vector3 back = Quaternion.AngleAxis(-PitchDeg, Vector3.Cross(Vector3.up, dir)) * -dir;
            Position = target + back * Distance;
            Rotation = Quaternion.LookRotation(target - Position, Vector3.up);
        }

        /// <summary>A camera 4.5 m to the rider's right at hip height, looking at the rider.</summary>
        public static void SideView(RigInput input, out Vector3 position, out Quaternion rotation)
        {
            Vector3 up = RigMath.SafeNormalize(input.surfaceNormal, Vector3.up);
            Vector3 fwd = Vector3.ProjectOnPlane(input.heading, up);
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.ProjectOnPlane(Vector3.forward, up);
            Vector3 right = Vector3.Cross(up, fwd.normalized);
            Vector3 target = input.rootPosition + up * 0.9f;
            position = target + right * 4.5f;
            rotation = Quaternion.LookRotation(target - position, up);
        }
    }
}
