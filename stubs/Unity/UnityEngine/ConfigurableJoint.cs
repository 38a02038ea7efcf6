// Stand-in for UnityEngine.ConfigurableJoint: a configurable joint (settings kept; no joint solver).
namespace UnityEngine
{
    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive slerpDrive { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public JointProjectionMode projectionMode { get; set; }
        public float projectionAngle { get; set; } = 180f;
        public float projectionDistance { get; set; } = 0.1f;
    }
}
