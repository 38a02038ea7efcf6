// Stand-in for UnityEngine.CollisionDetectionMode: rigidbody collision detection.
namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
}
