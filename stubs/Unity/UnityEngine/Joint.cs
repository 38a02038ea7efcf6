// Stand-in for UnityEngine.Joint: the base of joints (settings kept; the stand-in has no joint solver).
namespace UnityEngine
{
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }
}
