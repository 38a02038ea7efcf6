// Stand-in for UnityEngine.JointProjectionMode: joint error projection.
namespace UnityEngine
{
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1 }
}
