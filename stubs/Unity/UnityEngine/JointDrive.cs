// Stand-in for UnityEngine.JointDrive: a joint's spring drive.
namespace UnityEngine
{
    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }
}
